// Stand-in for DirectShowLib (not served here): the Filter Graph Manager, as a plain managed
// class (the library's creatable class is a COM object). It keeps its filters, state, clock and
// rate, and passes state, clock and seeks on to its filters. While it runs, the position is the
// last seek's plus the clock's time since then times the rate, clamped at the stop (the duration
// unless set); its filters' streaming threads pace themselves against it. When every renderer has
// reported the end of its stream, it queues EC_COMPLETE and signals its event handle.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;

namespace DirectShowLib
{
    public class FilterGraph : IFilterGraph2, IMediaControl, IMediaSeeking, IMediaEventEx, IMediaFilter,
        IVideoFrameStep, IMediaEventSink
    {
        private const int E_ABORT = unchecked((int) 0x80004004);
        private const int E_INVALIDARG = unchecked((int) 0x80070057);
        private const int VFW_E_FRAME_STEP_UNSUPPORTED = unchecked((int) 0x8004028E);
        private static readonly Guid s_ClassId = new Guid("e436ebb3-524f-11ce-9f53-0020af0ba770");

        private readonly List<IBaseFilter> m_Filters = new List<IBaseFilter>();
        private readonly ManualResetEvent m_EventPending = new ManualResetEvent(false);
        private readonly Queue<Tuple<EventCode, IntPtr, IntPtr>> m_Events = new Queue<Tuple<EventCode, IntPtr, IntPtr>>();
        private readonly object m_PositionLock = new object();
        private volatile FilterState m_State;
        private IReferenceClock m_Clock;
        private bool m_ClockSetByApp;
        private long m_Start;
        private long m_StreamTime;
        private long m_RunStart;
        private long? m_Stop;
        private double m_Rate = 1.0;
        private int m_Completed;

        #region IFilterGraph2

        public int AddFilter(IBaseFilter pFilter, string pName)
        {
            int hr = pFilter.JoinFilterGraph(this, pName);
            if (hr != 0)
                return hr;
            m_Filters.Add(pFilter);
            pFilter.SetSyncSource(m_Clock);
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

        /// <summary>
        /// The stream time goes on from where a pause left it: the filters get the clock time at
        /// which it was 0 (the tStart given is not used; the graph works it out, as IMediaControl.Run
        /// does).
        /// </summary>
        public int Run(long tStart)
        {
            if (m_State == FilterState.Stopped)
                Pause();
            if (m_State == FilterState.Running)
                return 0;
            lock (m_PositionLock)
            {
                m_RunStart = Now() - m_StreamTime;
                m_State = FilterState.Running;
            }
            foreach (var filter in m_Filters)
                filter.Run(m_RunStart);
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
            lock (m_PositionLock)
            {
                if (m_State == FilterState.Running)
                    m_StreamTime = Now() - m_RunStart;
                else if (m_State == FilterState.Stopped)
                    m_Completed = 0;
                m_State = FilterState.Paused;
            }
            foreach (var filter in m_Filters)
                filter.Pause();
            return 0;
        }

        /// <summary>
        /// The position reached stays: the filters are stopped, then seeked there, so the next run
        /// goes on from it.
        /// </summary>
        public int Stop()
        {
            long current;
            lock (m_PositionLock)
            {
                current = Position();
                Rebase(current);
                m_State = FilterState.Stopped;
            }
            foreach (var filter in m_Filters)
                filter.Stop();
            return SetPositions(current, AMSeekingSeekingFlags.AbsolutePositioning, null,
                AMSeekingSeekingFlags.NoPositioning);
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
            lock (m_PositionLock)
                pCurrent = Position();
            return 0;
        }

        /// <summary>
        /// A new current position starts the stream time again from it, and reaches the filters
        /// that seek (the source), which restart their streams there.
        /// </summary>
        public int SetPositions(DsLong pCurrent, AMSeekingSeekingFlags dwCurrentFlags, DsLong pStop,
            AMSeekingSeekingFlags dwStopFlags)
        {
            if (pStop != null && dwStopFlags.HasFlag(AMSeekingSeekingFlags.AbsolutePositioning))
                m_Stop = pStop.ToInt64();
            if (pCurrent == null || !dwCurrentFlags.HasFlag(AMSeekingSeekingFlags.AbsolutePositioning))
                return 0;
            lock (m_PositionLock)
                Rebase(pCurrent.ToInt64());
            Interlocked.Exchange(ref m_Completed, 0);
            foreach (var filter in m_Filters)
            {
                var seeking = filter as IMediaSeeking;
                if (seeking != null)
                    seeking.SetPositions(pCurrent, dwCurrentFlags, null, AMSeekingSeekingFlags.NoPositioning);
            }
            return 0;
        }

        public int GetPositions(out long pCurrent, out long pStop)
        {
            lock (m_PositionLock)
                pCurrent = Position();
            pStop = StopPosition();
            return 0;
        }

        /// <summary>
        /// The longest of the filters' durations.
        /// </summary>
        public int GetDuration(out long pDuration)
        {
            pDuration = 0;
            foreach (var filter in m_Filters)
            {
                var seeking = filter as IMediaSeeking;
                long duration;
                if (seeking != null && seeking.GetDuration(out duration) == 0)
                    pDuration = Math.Max(pDuration, duration);
            }
            return 0;
        }

        /// <summary>
        /// The position goes on from where it is at the new rate.
        /// </summary>
        public int SetRate(double dRate)
        {
            if (dRate == 0)
                return E_INVALIDARG;
            lock (m_PositionLock)
            {
                Rebase(Position());
                m_Rate = dRate;
            }
            return 0;
        }

        public int GetRate(out double pdRate)
        {
            pdRate = m_Rate;
            return 0;
        }

        private long Now()
        {
            long now = 0;
            if (m_Clock != null)
                m_Clock.GetTime(out now);
            return now;
        }

        /// <summary>
        /// The last seek's position plus the stream time (the clock's time since the run started,
        /// less the pauses) times the rate, clamped at the stop. Called under the position lock.
        /// </summary>
        private long Position()
        {
            long streamTime = m_State == FilterState.Running && m_Clock != null ? Now() - m_RunStart : m_StreamTime;
            long position = m_Start + (long) (streamTime*m_Rate);
            return Math.Max(0, Math.Min(position, StopPosition()));
        }

        private long StopPosition()
        {
            long duration;
            GetDuration(out duration);
            return m_Stop ?? duration;
        }

        private void Rebase(long position)
        {
            m_Start = position;
            m_StreamTime = 0;
            m_RunStart = Now();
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

        /// <summary>
        /// The oldest pending event; E_ABORT when none comes within the timeout.
        /// </summary>
        public int GetEvent(out EventCode lEventCode, out IntPtr lParam1, out IntPtr lParam2, int msTimeout)
        {
            lEventCode = 0;
            lParam1 = IntPtr.Zero;
            lParam2 = IntPtr.Zero;
            if (!m_EventPending.WaitOne(msTimeout))
                return E_ABORT;
            lock (m_Events)
            {
                if (m_Events.Count == 0)
                    return E_ABORT;
                var e = m_Events.Dequeue();
                if (m_Events.Count == 0)
                    m_EventPending.Reset();
                lEventCode = e.Item1;
                lParam1 = e.Item2;
                lParam2 = e.Item3;
            }
            return 0;
        }

        /// <summary>
        /// EC_COMPLETE from a renderer is held until every renderer (a filter with only input pins,
        /// connected) has sent it; other events are queued at once.
        /// </summary>
        public int Notify(EventCode evCode, IntPtr EventParam1, IntPtr EventParam2)
        {
            if (evCode == EventCode.Complete && Interlocked.Increment(ref m_Completed) < CountRenderers())
                return 0;
            lock (m_Events)
            {
                m_Events.Enqueue(Tuple.Create(evCode, EventParam1, EventParam2));
                m_EventPending.Set();
            }
            return 0;
        }

        private int CountRenderers()
        {
            int count = 0;
            foreach (var filter in m_Filters)
            {
                IPin output = DsFindPin.ByDirection(filter, PinDirection.Output, 0);
                IPin input = DsFindPin.ByDirection(filter, PinDirection.Input, 0);
                IPin connected;
                if (output == null && input != null && input.ConnectedTo(out connected) == 0)
                    count++;
            }
            return count;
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
