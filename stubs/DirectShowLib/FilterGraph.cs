// Stand-in for DirectShowLib (not served here): the Filter Graph Manager, as a plain managed
// class (the library's creatable class is a COM object). It keeps its filters, state, clock,
// positions and rate in memory and passes state and clock changes on to its filters. Nothing
// streams through it here, so it never queues a graph event.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;

namespace DirectShowLib
{
    public class FilterGraph : IFilterGraph2, IMediaControl, IMediaSeeking, IMediaEventEx, IMediaFilter,
        IVideoFrameStep
    {
        private const int E_ABORT = unchecked((int) 0x80004004);
        private const int E_INVALIDARG = unchecked((int) 0x80070057);
        private const int VFW_E_FRAME_STEP_UNSUPPORTED = unchecked((int) 0x8004028E);
        private static readonly Guid s_ClassId = new Guid("e436ebb3-524f-11ce-9f53-0020af0ba770");

        private readonly List<IBaseFilter> m_Filters = new List<IBaseFilter>();
        private readonly ManualResetEvent m_EventPending = new ManualResetEvent(false);
        private FilterState m_State;
        private IReferenceClock m_Clock;
        private bool m_ClockSetByApp;
        private long m_Current;
        private long m_Stop;
        private double m_Rate = 1.0;

        #region IFilterGraph2

        public int AddFilter(IBaseFilter pFilter, string pName)
        {
            int hr = pFilter.JoinFilterGraph(this, pName);
            if (hr != 0)
                return hr;
            m_Filters.Add(pFilter);
            return 0;
        }

        public int EnumFilters(out IEnumFilters ppEnum)
        {
            ppEnum = new FilterEnum(m_Filters.ToArray());
            return 0;
        }

        /// <summary>
        /// As in DirectShow, the output pin makes the connection; no filter is put in between.
        /// </summary>
        public int ConnectDirect(IPin ppinOut, IPin ppinIn, AMMediaType pmt)
        {
            return ppinOut.Connect(ppinIn, pmt);
        }

        public int AddSourceFilterForMoniker(IMoniker pMoniker, IBindCtx pCtx, string lpcwstrFilterName,
            out IBaseFilter ppFilter)
        {
            object filter;
            Guid iid = typeof (IBaseFilter).GUID;
            pMoniker.BindToObject(pCtx, null, ref iid, out filter);
            ppFilter = (IBaseFilter) filter;
            return AddFilter(ppFilter, lpcwstrFilterName);
        }

        #endregion

        #region IMediaControl, IMediaFilter

        public int Run()
        {
            return Run(0);
        }

        public int Run(long tStart)
        {
            if (m_State == FilterState.Stopped)
                Pause();
            foreach (var filter in m_Filters)
                filter.Run(tStart);
            m_State = FilterState.Running;
            return 0;
        }

        /// <summary>
        /// Leaving the stopped state, the graph takes the system clock unless the application
        /// chose a clock (or none) through SetSyncSource.
        /// </summary>
        public int Pause()
        {
            if (m_Clock == null && !m_ClockSetByApp)
                SetClock(new SystemClock());
            foreach (var filter in m_Filters)
                filter.Pause();
            m_State = FilterState.Paused;
            return 0;
        }

        public int Stop()
        {
            foreach (var filter in m_Filters)
                filter.Stop();
            m_State = FilterState.Stopped;
            return 0;
        }

        public int GetState(int msTimeout, out FilterState pfs)
        {
            pfs = m_State;
            return 0;
        }

        public int SetSyncSource(IReferenceClock pClock)
        {
            m_ClockSetByApp = true;
            SetClock(pClock);
            return 0;
        }

        public int GetSyncSource(out IReferenceClock pClock)
        {
            pClock = m_Clock;
            return 0;
        }

        public int GetClassID(out Guid pClassID)
        {
            pClassID = s_ClassId;
            return 0;
        }

        private void SetClock(IReferenceClock clock)
        {
            m_Clock = clock;
            foreach (var filter in m_Filters)
                filter.SetSyncSource(clock);
        }

        #endregion

        #region IMediaSeeking

        public int GetCurrentPosition(out long pCurrent)
        {
            pCurrent = m_Current;
            return 0;
        }

        public int SetPositions(DsLong pCurrent, AMSeekingSeekingFlags dwCurrentFlags, DsLong pStop,
            AMSeekingSeekingFlags dwStopFlags)
        {
            if (pCurrent != null && dwCurrentFlags.HasFlag(AMSeekingSeekingFlags.AbsolutePositioning))
                m_Current = pCurrent.ToInt64();
            if (pStop != null && dwStopFlags.HasFlag(AMSeekingSeekingFlags.AbsolutePositioning))
                m_Stop = pStop.ToInt64();
            return 0;
        }

        public int GetPositions(out long pCurrent, out long pStop)
        {
            pCurrent = m_Current;
            pStop = m_Stop;
            return 0;
        }

        public int SetRate(double dRate)
        {
            if (dRate == 0)
                return E_INVALIDARG;
            m_Rate = dRate;
            return 0;
        }

        public int GetRate(out double pdRate)
        {
            pdRate = m_Rate;
            return 0;
        }

        #endregion

        #region IMediaEventEx

        /// <summary>
        /// A real waitable handle, signalled while an event is pending.
        /// </summary>
        public int GetEventHandle(out IntPtr hEvent)
        {
            hEvent = m_EventPending.SafeWaitHandle.DangerousGetHandle();
            return 0;
        }

        public int GetEvent(out EventCode lEventCode, out IntPtr lParam1, out IntPtr lParam2, int msTimeout)
        {
            lEventCode = 0;
            lParam1 = IntPtr.Zero;
            lParam2 = IntPtr.Zero;
            return E_ABORT;
        }

        public int FreeEventParams(EventCode lEvCode, IntPtr lParam1, IntPtr lParam2)
        {
            return 0;
        }

        #endregion

        /// <summary>
        /// No filter here can step frames.
        /// </summary>
        public int Step(int dwFrames, object pStepObject)
        {
            return VFW_E_FRAME_STEP_UNSUPPORTED;
        }

        private class FilterEnum : IEnumFilters
        {
            private readonly IBaseFilter[] m_Items;
            private int m_Next;

            public FilterEnum(IBaseFilter[] items)
            {
                m_Items = items;
            }

            public int Next(int cFilters, IBaseFilter[] ppFilter, IntPtr pcFetched)
            {
                int fetched = 0;
                while (fetched < cFilters && m_Next < m_Items.Length)
                    ppFilter[fetched++] = m_Items[m_Next++];
                if (pcFetched != IntPtr.Zero)
                    Marshal.WriteInt32(pcFetched, fetched);
                return fetched == cFilters ? 0 : 1;
            }
        }
    }

    /// <summary>
    /// The system reference clock: time since an arbitrary start, in 100 ns units.
    /// </summary>
    public class SystemClock : IReferenceClock
    {
        public int GetTime(out long pTime)
        {
            pTime = (long) (Stopwatch.GetTimestamp()*(10000000.0/Stopwatch.Frequency));
            return 0;
        }
    }
}
