// Stand-in for the LAV Video Decoder DirectShow filter (LAV Filters, not on this system), created by
// its class id through Stubs.Windows.Ole32. Decoded pixels cannot be had here: each sample on its
// "Input" pin becomes a blank (black) NV12 frame of the stream's picture size on its "Output" pin,
// with the sample's times; the output type is a VIDEOINFOHEADER2 with the input's size, frame
// duration and aspect ratio.
using System;
using System.Runtime.InteropServices;
using DirectShowLib;
using Stubs.DirectShow;

namespace Stubs.LAVFilters
{
    internal class LAVVideoDecoder : BaseFilter
    {
        public static readonly Guid ClassId = new Guid("EE30215D-164F-4A92-A4EB-9D4C13390F9F");

        private const int NV12_FOURCC = 0x3231564E;

        private readonly InputPin m_Input;
        private readonly OutputPin m_Output;
        private Sample m_Frame;

        public LAVVideoDecoder() : base(ClassId)
        {
            m_Input = new InputPin(this, "Input", mt => mt.majorType == MediaType.Video &&
                (mt.formatType == FormatType.VideoInfo2 || mt.formatType == FormatType.VideoInfo), Receive,
                () => m_Output.DeliverEndOfStream());
            m_Output = new OutputPin(this, "Output", OutputType);
            Pins = new IPin[] {m_Input, m_Output};
        }

        /// <summary>
        /// NV12 of the input's picture: a full-size luma plane and a half-size interleaved chroma
        /// plane.
        /// </summary>
        private AMMediaType OutputType()
        {
            var input = m_Input.MediaType;
            if (input == null)
                return null;
            var format = new VideoInfoHeader2();
            if (input.formatType == FormatType.VideoInfo2)
            {
                Marshal.PtrToStructure(input.formatPtr, format);
            }
            else
            {
                var v1 = (VideoInfoHeader) Marshal.PtrToStructure(input.formatPtr, typeof (VideoInfoHeader));
                format.SrcRect = v1.SrcRect;
                format.TargetRect = v1.TargetRect;
                format.AvgTimePerFrame = v1.AvgTimePerFrame;
                format.BmiHeader = v1.BmiHeader;
                format.PictAspectRatioX = v1.BmiHeader.Width;
                format.PictAspectRatioY = v1.BmiHeader.Height;
            }
            var bmi = format.BmiHeader;
            int width = bmi.Width, height = Math.Abs(bmi.Height);
            format.BmiHeader = new BitmapInfoHeader
            {
                Size = Marshal.SizeOf(typeof (BitmapInfoHeader)),
                Width = width,
                Height = height,
                Planes = 1,
                BitCount = 12,
                Compression = NV12_FOURCC,
                ImageSize = width*height + 2*((width + 1)/2)*((height + 1)/2)
            };
            var mediaType = new AMMediaType
            {
                majorType = MediaType.Video,
                subType = MediaSubType.NV12,
                fixedSizeSamples = true,
                sampleSize = format.BmiHeader.ImageSize,
                formatType = FormatType.VideoInfo2,
                formatSize = Marshal.SizeOf(typeof (VideoInfoHeader2))
            };
            mediaType.formatPtr = Marshal.AllocCoTaskMem(mediaType.formatSize);
            Marshal.StructureToPtr(format, mediaType.formatPtr, false);
            return mediaType;
        }

        /// <summary>
        /// One blank frame, made at the first sample, goes downstream for every sample with its
        /// times (the downstream filters copy what they keep).
        /// </summary>
        private int Receive(IMediaSample sample)
        {
            if (m_Frame == null)
            {
                var output = new AMMediaType();
                m_Output.ConnectionMediaType(output);
                var frame = new byte[output.sampleSize];
                var format = (VideoInfoHeader2) Marshal.PtrToStructure(output.formatPtr, typeof (VideoInfoHeader2));
                int luma = format.BmiHeader.Width*format.BmiHeader.Height;
                DsUtils.FreeAMMediaType(output);
                for (int i = 0; i < frame.Length; i++)
                    frame[i] = (byte) (i < luma ? 16 : 128);
                m_Frame = new Sample(frame);
            }
            long start, end;
            sample.GetTime(out start, out end);
            m_Frame.SetTime(start, end);
            return m_Output.Deliver(m_Frame);
        }
    }
}
