// Stand-in for the DirectShow base classes (the SDK's C++ filter, output pin and media sample
// classes, not served here), for the managed stand-in filters and the program's managed callback
// filter: a filter keeps its state, clock, graph and pins; an output pin offers its filter's media
// type and pushes samples downstream; a sample is a block of unmanaged memory with its times.
using System;
using System.Runtime.InteropServices;
using DirectShowLib;

namespace Stubs.DirectShow
{
    public abstract class BaseFilter : IBaseFilter
    {
        private readonly Guid m_ClassId;
        private string m_Name;

        protected internal IPin[] Pins = new IPin[0];
        protected IFilterGraph Graph;
        protected volatile FilterState State;
        protected IReferenceClock Clock;

        protected BaseFilter(Guid classId)
        {
            m_ClassId = classId;
        }

        public int GetClassID(out Guid pClassID)
        {
            pClassID = m_ClassId;
            return 0;
        }

        public virtual int Stop()
        {
            State = FilterState.Stopped;
            return 0;
        }

        public virtual int Pause()
        {
            State = FilterState.Paused;
            return 0;
        }

        public virtual int Run(long tStart)
        {
            State = FilterState.Running;
            return 0;
        }

        public int GetState(int dwMilliSecsTimeout, out FilterState filtState)
        {
            filtState = State;
            return 0;
        }

        public int SetSyncSource(IReferenceClock pClock)
        {
            Clock = pClock;
            return 0;
        }

        public int GetSyncSource(out IReferenceClock pClock)
        {
            pClock = Clock;
            return 0;
        }

        public int EnumPins(out IEnumPins ppEnum)
        {
            ppEnum = new PinEnum(Pins);
            return 0;
        }

        public int QueryFilterInfo(out FilterInfo pInfo)
        {
            pInfo = new FilterInfo {achName = m_Name, pGraph = Graph};
            return 0;
        }

        public int JoinFilterGraph(IFilterGraph pGraph, string pName)
        {
            Graph = pGraph;
            m_Name = pName;
            return 0;
        }

        /// <summary>
        /// A renderer's stream has ended: the graph is told.
        /// </summary>
        protected void NotifyComplete()
        {
            (Graph as IMediaEventSink)?.Notify(EventCode.Complete, IntPtr.Zero, IntPtr.Zero);
        }
    }
}

namespace DirectShowLib
{
    /// <summary>
    /// An output pin: Connect offers the filter's current type (null while it has none, e.g. before
    /// its input is connected), refusing a caller's type of another major type; Deliver and
    /// EndOfStream go to the connected input pin.
    /// </summary>
    internal class OutputPin : IPin
    {
        private const int E_UNEXPECTED = unchecked((int) 0x8000FFFF);
        private const int VFW_E_ALREADY_CONNECTED = unchecked((int) 0x80040204);
        private const int VFW_E_INVALID_DIRECTION = unchecked((int) 0x80040208);
        private const int VFW_E_NOT_CONNECTED = unchecked((int) 0x80040209);
        private const int VFW_E_TYPE_NOT_ACCEPTED = unchecked((int) 0x8004022A);

        private readonly IBaseFilter m_Filter;
        private readonly string m_Name;
        private readonly Func<AMMediaType> m_MediaType;
        private IPin m_Connected;
        private AMMediaType m_Connection;

        public OutputPin(IBaseFilter filter, string name, Func<AMMediaType> mediaType)
        {
            m_Filter = filter;
            m_Name = name;
            m_MediaType = mediaType;
        }

        public bool IsConnected
        {
            get { return m_Connected != null; }
        }

        public int Connect(IPin pReceivePin, AMMediaType pmt)
        {
            if (m_Connected != null)
                return VFW_E_ALREADY_CONNECTED;
            var mediaType = m_MediaType();
            if (mediaType == null)
                return VFW_E_NOT_CONNECTED;
            if (pmt != null && pmt.majorType != Guid.Empty && pmt.majorType != mediaType.majorType)
            {
                DsUtils.FreeAMMediaType(mediaType);
                return VFW_E_TYPE_NOT_ACCEPTED;
            }
            int hr = pReceivePin.ReceiveConnection(this, mediaType);
            if (hr != 0)
            {
                DsUtils.FreeAMMediaType(mediaType);
                return hr;
            }
            m_Connected = pReceivePin;
            m_Connection = mediaType;
            return 0;
        }

        public int ReceiveConnection(IPin pConnector, AMMediaType pmt)
        {
            return VFW_E_INVALID_DIRECTION;
        }

        public int ConnectedTo(out IPin ppPin)
        {
            ppPin = m_Connected;
            return m_Connected == null ? VFW_E_NOT_CONNECTED : 0;
        }

        public int ConnectionMediaType(AMMediaType pmt)
        {
            if (m_Connected == null)
                return VFW_E_NOT_CONNECTED;
            InputPin.CopyMediaType(m_Connection, pmt);
            return 0;
        }

        public int QueryPinInfo(out PinInfo pInfo)
        {
            pInfo = new PinInfo {filter = m_Filter, dir = PinDirection.Output, name = m_Name};
            return 0;
        }

        public int QueryDirection(out PinDirection pPinDir)
        {
            pPinDir = PinDirection.Output;
            return 0;
        }

        public int EndOfStream()
        {
            return E_UNEXPECTED;
        }

        public int Deliver(IMediaSample sample)
        {
            var input = m_Connected as IMemInputPin;
            return input == null ? VFW_E_NOT_CONNECTED : input.Receive(sample);
        }

        public void DeliverEndOfStream()
        {
            m_Connected?.EndOfStream();
        }
    }

    /// <summary>
    /// A media sample over unmanaged memory of the given content, with start and end times in
    /// 100 ns units.
    /// </summary>
    internal class Sample : IMediaSample
    {
        private const int VFW_E_SAMPLE_TIME_NOT_SET = unchecked((int) 0x80040249);

        private readonly IntPtr m_Buffer;
        private readonly int m_Size;
        private long m_Start = -1;
        private long m_End = -1;

        public Sample(byte[] content)
        {
            m_Size = content.Length;
            m_Buffer = Marshal.AllocHGlobal(Math.Max(m_Size, 1));
            Marshal.Copy(content, 0, m_Buffer, m_Size);
        }

        ~Sample()
        {
            Marshal.FreeHGlobal(m_Buffer);
        }

        public void SetTime(long start, long end)
        {
            m_Start = start;
            m_End = end;
        }

        public int GetPointer(out IntPtr ppBuffer)
        {
            ppBuffer = m_Buffer;
            return 0;
        }

        public int GetSize()
        {
            return m_Size;
        }

        public int GetTime(out long pTimeStart, out long pTimeEnd)
        {
            pTimeStart = m_Start;
            pTimeEnd = m_End;
            return m_Start < 0 ? VFW_E_SAMPLE_TIME_NOT_SET : 0;
        }

        public int GetActualDataLength()
        {
            return m_Size;
        }

        /// <summary>
        /// S_FALSE: no sample here is a preroll sample (one before the seek position).
        /// </summary>
        public int IsPreroll()
        {
            return 1;
        }
    }
}
