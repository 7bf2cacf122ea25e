/*
 * Static properties forward the current input and output wave formats and media samples from a
 * single stored IAudio instance, so callers need no reference to it.
 */
using DirectShowLib;
using Ixvanor.AudioScript;

namespace Ixvanor
{
    public static class Audio
    {
        private static IAudio s_Audio;

        /// <summary>
        /// Must be called before any property is read, because each getter dereferences the stored
        /// instance; a later call replaces it for all readers.
        /// </summary>
        public static void SetAudioInstance(IAudio instance)
        {
            s_Audio = instance;
        }

        public static WaveFormatExtensible InputFormat
        {
            get { return s_Audio.InputFormat; }
        }

        public static WaveFormatExtensible OutputFormat
        {
            get { return s_Audio.OutputFormat; }
        }

        public static IMediaSample Input
        {
            get { return s_Audio.Input; }
        }

        public static IMediaSample Output
        {
            get { return s_Audio.Output; }
        }
    }
}
