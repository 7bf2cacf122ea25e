/*
 * Bundles an audio buffer's input and output wave formats with the DirectShow media samples that
 * carry its input and output data.
 */
using DirectShowLib;

namespace Ixvanor.AudioScript
{
    public interface IAudio
    {
        WaveFormatExtensible InputFormat { get; }
        WaveFormatExtensible OutputFormat { get; }

        IMediaSample Input { get; }
        IMediaSample Output { get; }
    }
}
