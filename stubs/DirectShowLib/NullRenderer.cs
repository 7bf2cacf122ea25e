// Stand-in for DirectShowLib (not served here): the Null Renderer filter, a plain managed class
// (the library's creatable class is a COM object). It has one input pin, "In", that accepts any
// media type and keeps the type it was connected with; it drops the samples it receives and, as a
// renderer, reports EC_COMPLETE to its graph at the end of the stream.
using System;
using System.Runtime.InteropServices;

namespace DirectShowLib
{
    public class NullRenderer : Stubs.DirectShow.BaseFilter
    {
        public NullRenderer() : base(new Guid("C1F400A4-3F08-11d3-9F0B-006008039E37"))
        {
            Pins = new IPin[] {new InputPin(this, "In", endOfStream: NotifyComplete)};
        }
    }

    /// <summary>
    /// An input pin: the upstream output pin connects to it through ReceiveConnection (refused for a
    /// type the filter does not accept), then pushes samples to Receive and ends with EndOfStream;
    /// the filter gives what to do with each.
    /// </summary>
    internal class InputPin : IPin, IMemInputPin
    {
        private const int VFW_E_ALREADY_CONNECTED = unchecked((int) 0x80040204);
        private const int VFW_E_INVALID_DIRECTION = unchecked((int) 0x80040208);
        private const int VFW_E_NOT_CONNECTED = unchecked((int) 0x80040209);
        private const int VFW_E_TYPE_NOT_ACCEPTED = unchecked((int) 0x8004022A);

        private readonly IBaseFilter m_Filter;
        private readonly string m_Name;
        private readonly Func<AMMediaType, bool> m_Accept;
        private readonly Func<IMediaSample, int> m_Receive;
        private readonly Action m_EndOfStream;
        private IPin m_Connected;
        private AMMediaType m_MediaType;

        public InputPin(IBaseFilter filter, string name, Func<AMMediaType, bool> accept = null,
            Func<IMediaSample, int> receive = null, Action endOfStream = null)
        {
            m_Filter = filter;
            m_Name = name;
            m_Accept = accept;
            m_Receive = receive;
            m_EndOfStream = endOfStream;
        }

        /// <summary>
        /// The connection type (the pin's own copy), or null while unconnected.
        /// </summary>
        public AMMediaType MediaType
        {
            get { return m_Connected == null ? null : m_MediaType; }
        }

        public int Connect(IPin pReceivePin, AMMediaType pmt)
        {
            return VFW_E_INVALID_DIRECTION;
        }

        public int ReceiveConnection(IPin pConnector, AMMediaType pmt)
        {
            if (m_Connected != null)
                return VFW_E_ALREADY_CONNECTED;
            if (m_Accept != null && !m_Accept(pmt))
                return VFW_E_TYPE_NOT_ACCEPTED;
            m_Connected = pConnector;
            m_MediaType = new AMMediaType();
            CopyMediaType(pmt, m_MediaType);
            return 0;
        }

        public int ConnectedTo(out IPin ppPin)
        {
            ppPin = m_Connected;
            return m_Connected == null ? VFW_E_NOT_CONNECTED : 0;
        }

        public int Receive(IMediaSample pSample)
        {
            return m_Receive == null ? 0 : m_Receive(pSample);
        }

        public int EndOfStream()
        {
            m_EndOfStream?.Invoke();
            return 0;
        }

        public int ConnectionMediaType(AMMediaType pmt)
        {
            if (m_Connected == null)
                return VFW_E_NOT_CONNECTED;
            CopyMediaType(m_MediaType, pmt);
            return 0;
        }

        public int QueryPinInfo(out PinInfo pInfo)
        {
            pInfo = new PinInfo {filter = m_Filter, dir = PinDirection.Input, name = m_Name};
            return 0;
        }

        public int QueryDirection(out PinDirection pPinDir)
        {
            pPinDir = PinDirection.Input;
            return 0;
        }

        internal static void CopyMediaType(AMMediaType src, AMMediaType dst)
        {
            dst.majorType = src.majorType;
            dst.subType = src.subType;
            dst.fixedSizeSamples = src.fixedSizeSamples;
            dst.temporalCompression = src.temporalCompression;
            dst.sampleSize = src.sampleSize;
            dst.formatType = src.formatType;
            dst.unkPtr = IntPtr.Zero;
            dst.formatSize = src.formatSize;
            dst.formatPtr = IntPtr.Zero;
            if (src.formatSize > 0 && src.formatPtr != IntPtr.Zero)
            {
                var format = new byte[src.formatSize];
                Marshal.Copy(src.formatPtr, format, 0, format.Length);
                dst.formatPtr = Marshal.AllocCoTaskMem(format.Length);
                Marshal.Copy(format, 0, dst.formatPtr, format.Length);
            }
        }
    }

    internal class PinEnum : IEnumPins
    {
        private readonly IPin[] m_Pins;
        private int m_Next;

        public PinEnum(IPin[] pins)
        {
            m_Pins = pins;
        }

        public int Next(int cPins, IPin[] ppPins, IntPtr pcFetched)
        {
            int fetched = 0;
            while (fetched < cPins && m_Next < m_Pins.Length)
                ppPins[fetched++] = m_Pins[m_Next++];
            if (pcFetched != IntPtr.Zero)
                Marshal.WriteInt32(pcFetched, fetched);
            return fetched == cPins ? 0 : 1;
        }
    }
}
