// Stand-in for DirectShow's DirectSound Audio Renderer (the "Default DirectSound Device" filter of
// Windows, not on this system), created by its class id through Stubs.Windows.Ole32: one input pin
// that takes PCM audio only, so compressed audio needs a decoder in between; it drops the samples
// (there is no sound device), keeps the volume set through IBasicAudio, and reports EC_COMPLETE at
// the end of its stream.
using System;
using DirectShowLib;

namespace Stubs.DirectShow
{
    internal class DSoundRenderer : BaseFilter, IBasicAudio
    {
        public static readonly Guid ClassId = new Guid("79376820-07D0-11CF-A24D-0020AFD79767");

        private const int E_INVALIDARG = unchecked((int) 0x80070057);

        private int m_Volume;

        public DSoundRenderer() : base(ClassId)
        {
            Pins = new IPin[]
            {
                new InputPin(this, "Audio Input pin", mt => mt.majorType == MediaType.Audio && mt.subType == MediaSubType.PCM,
                    endOfStream: NotifyComplete)
            };
        }

        /// <summary>
        /// In hundredths of a decibel, from -10000 (silence) to 0 (full volume).
        /// </summary>
        public int put_Volume(int lVolume)
        {
            if (lVolume < -10000 || lVolume > 0)
                return E_INVALIDARG;
            m_Volume = lVolume;
            return 0;
        }

        public int get_Volume(out int plVolume)
        {
            plVolume = m_Volume;
            return 0;
        }
    }
}
