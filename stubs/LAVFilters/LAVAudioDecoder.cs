// Stand-in for the LAV Audio Decoder DirectShow filter (LAV Filters, not on this system), created by
// its class id through Stubs.Windows.Ole32. Decoded sound cannot be had here: each sample on its
// "Input" pin becomes silence on its "Output" pin, 16-bit PCM at the stream's rate and channels,
// as long as the sample lasts, with its times.
using System;
using System.Runtime.InteropServices;
using DirectShowLib;
using Stubs.DirectShow;

namespace Stubs.LAVFilters
{
    internal class LAVAudioDecoder : BaseFilter
    {
        public static readonly Guid ClassId = new Guid("E8E73B6B-4CB3-44A4-BE99-4F7BCB96E491");

        private const int WAVEFORMATEX_SIZE = 18;

        private readonly InputPin m_Input;
        private readonly OutputPin m_Output;
        private int m_Rate;
        private int m_BlockAlign;

        public LAVAudioDecoder() : base(ClassId)
        {
            m_Input = new InputPin(this, "Input", mt => mt.majorType == MediaType.Audio && mt.formatType == FormatType.WaveEx,
                Receive, () => m_Output.DeliverEndOfStream());
            m_Output = new OutputPin(this, "Output", OutputType);
            Pins = new IPin[] {m_Input, m_Output};
        }

        /// <summary>
        /// WAVEFORMATEX: format tag, channels, samples per second, bytes per second, block align,
        /// bits per sample, extra size.
        /// </summary>
        private AMMediaType OutputType()
        {
            var input = m_Input.MediaType;
            if (input == null)
                return null;
            short channels = Marshal.ReadInt16(input.formatPtr, 2);
            m_Rate = Marshal.ReadInt32(input.formatPtr, 4);
            m_BlockAlign = channels*2;
            var mediaType = new AMMediaType
            {
                majorType = MediaType.Audio,
                subType = MediaSubType.PCM,
                fixedSizeSamples = true,
                sampleSize = m_BlockAlign,
                formatType = FormatType.WaveEx,
                formatSize = WAVEFORMATEX_SIZE,
                formatPtr = Marshal.AllocCoTaskMem(WAVEFORMATEX_SIZE)
            };
            Marshal.Copy(new byte[WAVEFORMATEX_SIZE], 0, mediaType.formatPtr, WAVEFORMATEX_SIZE);
            Marshal.WriteInt16(mediaType.formatPtr, 0, 1); // WAVE_FORMAT_PCM
            Marshal.WriteInt16(mediaType.formatPtr, 2, channels);
            Marshal.WriteInt32(mediaType.formatPtr, 4, m_Rate);
            Marshal.WriteInt32(mediaType.formatPtr, 8, m_Rate*m_BlockAlign);
            Marshal.WriteInt16(mediaType.formatPtr, 12, (short) m_BlockAlign);
            Marshal.WriteInt16(mediaType.formatPtr, 14, 16);
            return mediaType;
        }

        private int Receive(IMediaSample sample)
        {
            long start, end;
            sample.GetTime(out start, out end);
            long frames = Math.Max(0, end - start)*m_Rate/10000000;
            var silence = new Sample(new byte[frames*m_BlockAlign]);
            silence.SetTime(start, end);
            return m_Output.Deliver(silence);
        }
    }
}
