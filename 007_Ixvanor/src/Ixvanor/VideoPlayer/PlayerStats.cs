/*
 * Gathers video playback statistics: rolling windows of presented-frame intervals, source-frame
 * intervals, present durations and render durations, plus counters for dropped, delayed and
 * repeated frames and present glitches. It also estimates how fast a reference clock runs against
 * the performance counter. Callers push QPC tick values or microsecond sample times through the
 * Add and Render methods, and the properties average or take the maximum on read, converting ticks
 * to microseconds. DWM frame counters are read live and reported as the change since the last
 * ResetCounters. Each rolling window serves as its own lock, and a separate lock covers the
 * clock-deviation fields.
 */
using System;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;

using Ixvanor.Utilities;
using Ixvanor.Threading;
using Ixvanor.Utilities.Timer.HighResolution;

namespace Ixvanor.VideoPlayer
{
    using Math = System.Math;

    public class PlayerStats : IPlayerStats
    {
        /// <summary>
        /// Intervals in QPC ticks between successive AddFrameRateData calls; this object is also
        /// the lock for m_LastPresentFormTickQpc.
        /// </summary>
        readonly RollingStats m_PresentedFrameIntervalStats;
        /// <summary>
        /// Previous presented tick; 0 means none yet, so the next call only records a starting
        /// point.
        /// </summary>
        long m_LastPresentFormTickQpc;
        readonly RollingStats m_PresentDurationStats;
        readonly RollingStats m_RenderDurationStats;
        long m_RenderBeginQpc;
        /// <summary>
        /// Source-frame intervals kept in microseconds, so its property returns the average without
        /// conversion.
        /// </summary>
        readonly RollingStats m_ActualFrameIntervalStats;
        /// <summary>
        /// long.MinValue marks no previous sample, leaving 0 and negative values usable as real
        /// sample times.
        /// </summary>
        long m_LastActualFrameSampleUsec;

        readonly object m_RefClockDeviationLock = new object();
        /// <summary>
        /// Counter-side start of the current measurement in 100-ns units; 0 means none is running.
        /// </summary>
        long m_MeasurementStartQtc;
        /// <summary>
        /// Reference time seen when the current measurement started.
        /// </summary>
        long m_MeasurementStartTime;
        long m_MeasurementEndTime;
        /// <summary>
        /// Counter time of the last accepted UpdateReferenceTime call, which limits accepted calls
        /// to one per second.
        /// </summary>
        long m_LastRefClockDeviationQtc;
        long m_LastReferenceTime;
        /// <summary>
        /// Relative stretch of the reference clock against the counter; it stays PositiveInfinity
        /// until a measurement spans two seconds.
        /// </summary>
        double m_RefClockDeviation;

        long m_DroppedFrameCount;
        long m_DelayedFrameCount;
        long m_RepeatedFrameCount;
        long m_PresentGlitchCount;

        /// <summary>
        /// Snapshot of the DWM cumulative counters taken by ResetCounters, subtracted on read.
        /// </summary>
        long m_FramesLate;
        long m_FramesDropped;
        long m_FramesMissed;

        /// <summary>
        /// Last DWM timing data; it keeps older values when no new data is obtained.
        /// </summary>
        WinApi.DwmTimingInfo m_DwmTimingInfo;

        public double ActualPresentedVideoIntervalUsec
        {
            get
            {
                lock (m_PresentedFrameIntervalStats)
                    return HighResTimer.QpcToUsec(m_PresentedFrameIntervalStats.Average());
            }
        }

        public double ActualSourceVideoIntervalUsec
        {
            get
            {
                lock (m_ActualFrameIntervalStats)
                    return m_ActualFrameIntervalStats.Average();
            }
        }

        public double PresentDurationUsec
        {
            get
            {
                lock (m_PresentDurationStats)
                    return HighResTimer.QpcToUsec(m_PresentDurationStats.Average());
            }
        }

        /// <summary>
        /// Largest present duration held in the window, or 0 when the window is empty.
        /// </summary>
        public double PresentDurationMaxUsec
        {
            get
            {
                lock (m_PresentDurationStats)
                    return HighResTimer.QpcToUsec(m_PresentDurationStats.Max());
            }
        }

        public double RenderDurationUsec
        {
            get
            {
                lock (m_RenderDurationStats)
                    return HighResTimer.QpcToUsec(m_RenderDurationStats.Average());
            }
        }

        public double RenderDurationMaxUsec
        {
            get
            {
                lock (m_RenderDurationStats)
                    return HighResTimer.QpcToUsec(m_RenderDurationStats.Max());
            }
        }

        /// <summary>
        /// Reads PositiveInfinity after ResetClkDeviation until UpdateReferenceTime has two seconds
        /// of data.
        /// </summary>
        public double RefClockDeviation
        {
            get
            {
                lock (m_RefClockDeviationLock)
                    return m_RefClockDeviation;
            }
        }

        /// <summary>
        /// The display refresh period DWM reports, e.g. about 16666.7 at 60 Hz.
        /// </summary>
        public double DisplayRefreshIntervalUsec
        {
            get
            {
                // When DWM gives no data, this returns the last period obtained, or 0 if none was
                // ever obtained.
                UpdateDwmTimingInfo();
                return HighResTimer.QpcToUsec((double) m_DwmTimingInfo.qpcRefreshPeriod);
            }
        }

        public long DroppedFrameCount
        {
            get { return Atomic.Read64(ref m_DroppedFrameCount); }
        }

        public long DelayedFrameCount
        {
            get { return Atomic.Read64(ref m_DelayedFrameCount); }
        }

        public long RepeatedFrameCount
        {
            get { return Atomic.Read64(ref m_RepeatedFrameCount); }
        }

        public long PresentGlitchCount
        {
            get { return Atomic.Read64(ref m_PresentGlitchCount); }
        }

        /// <summary>
        /// Sum of the late, dropped and missed counts DWM reported since ResetCounters; 130 late
        /// now against 120 at reset, with no other change, gives 10.
        /// </summary>
        public long DwmDroppedFrameCount
        {
            get
            {
                UpdateDwmTimingInfo();
                long deltaLate = (long) m_DwmTimingInfo.cFramesLate - Atomic.Read64(ref m_FramesLate);
                long deltaDrop = (long) m_DwmTimingInfo.cFramesDropped - Atomic.Read64(ref m_FramesDropped);
                long deltaMissed = (long) m_DwmTimingInfo.cFramesMissed - Atomic.Read64(ref m_FramesMissed);

                return deltaLate + deltaDrop + deltaMissed;
            }
        }

        /// <summary>
        /// framesPerSec only sizes the windows, and values of 0 or less become 1 because a
        /// zero-capacity window would make Push divide by zero. At 25 fps the interval windows hold
        /// 50 samples and the duration windows 125.
        /// </summary>
        public PlayerStats(int framesPerSec)
        {
            m_LastActualFrameSampleUsec = long.MinValue;

            if (framesPerSec <= 0)
                framesPerSec = 1;
            m_PresentedFrameIntervalStats = new RollingStats(framesPerSec*2); // capacity ~2 sec of playback
            m_ActualFrameIntervalStats = new RollingStats(framesPerSec*2); // capacity ~2 sec of playback
            m_PresentDurationStats = new RollingStats(framesPerSec*5); // capacity ~5 sec of playback
            m_RenderDurationStats = new RollingStats(framesPerSec*5); // capacity ~5 sec of playback
            // cbSize must be set before the first DWM query, which ResetCounters makes on the next
            // line.
            m_DwmTimingInfo.cbSize = (uint) Marshal.SizeOf(typeof (WinApi.DwmTimingInfo));
            ResetCounters();
        }

        /// <summary>
        /// Zeroes the player's own counters and snapshots DWM's cumulative counts, so
        /// DwmDroppedFrameCount starts again from 0.
        /// </summary>
        public void ResetCounters()
        {
            UpdateDwmTimingInfo();
            Atomic.Write64(ref m_FramesLate, (long) m_DwmTimingInfo.cFramesLate);
            Atomic.Write64(ref m_FramesDropped, (long) m_DwmTimingInfo.cFramesDropped);
            Atomic.Write64(ref m_FramesMissed, (long) m_DwmTimingInfo.cFramesMissed);
            Atomic.Write64(ref m_DroppedFrameCount, 0);
            Atomic.Write64(ref m_DelayedFrameCount, 0);
            Atomic.Write64(ref m_RepeatedFrameCount, 0);
            Atomic.Write64(ref m_PresentGlitchCount, 0);
        }

        public void IncrementDroppedFrameCount(long count = 1)
        {
            Interlocked.Add(ref m_DroppedFrameCount, count);
        }

        public void IncrementDelayedFrameCount(long count = 1)
        {
            Interlocked.Add(ref m_DelayedFrameCount, count);
        }

        public void IncrementRepeatedFrameCount(long count = 1)
        {
            Interlocked.Add(ref m_RepeatedFrameCount, count);
        }

        public void IncrementPresentGlitchCount(long count = 1)
        {
            Interlocked.Add(ref m_PresentGlitchCount, count);
        }

        /// <summary>
        /// qpc is a duration in QPC ticks; it is converted to microseconds only when read.
        /// </summary>
        public void AddPresentDurationData(long qpc)
        {
            lock (m_PresentDurationStats)
                m_PresentDurationStats.Push(qpc);
        }

        public void AddFrameRateData(long presentedTickQpc)
        {
            lock (m_PresentedFrameIntervalStats)
                AddFrameRateDataNoLock(presentedTickQpc);
        }

        public void AddActualFrameRateData(long sampleUsec)
        {
            lock (m_ActualFrameIntervalStats)
                AddActualFrameRateDataNoLock(sampleUsec);
        }

        /// <summary>
        /// RenderBegin and RenderEnd form a pair: the render duration is the end tick minus the
        /// most recent begin tick, so the calls must alternate.
        /// </summary>
        public void RenderBegin()
        {
            long renderBeginQpc = HighResTimer.QpcTickCount;

            lock (m_RefClockDeviationLock)
                m_RenderBeginQpc = renderBeginQpc;
        }

        public void RenderEnd()
        {
            long renderEndQpc = HighResTimer.QpcTickCount;

            lock (m_RenderDurationStats)
                m_RenderDurationStats.Push(renderEndQpc - m_RenderBeginQpc);
        }

        /// <summary>
        /// Clears both duration windows while holding both locks, taking the present lock first and
        /// then the render lock.
        /// </summary>
        public void ResetDx()
        {
            lock (m_PresentDurationStats)
            {
                lock (m_RenderDurationStats)
                {
                    m_PresentDurationStats.Reset();
                    m_RenderDurationStats.Reset();
                }
            }
        }

        /// <summary>
        /// Marks no measurement and sets the deviation to PositiveInfinity, so the next accepted
        /// UpdateReferenceTime starts afresh.
        /// </summary>
        public void ResetClkDeviation()
        {
            lock (m_RefClockDeviationLock)
            {
                m_MeasurementStartQtc = 0;
                m_RefClockDeviation = double.PositiveInfinity;
            }
        }

        /// <summary>
        /// Restores both sentinels so the first frame after this call does not record an interval
        /// across the gap.
        /// </summary>
        public void ResetFrameInterval()
        {
            lock (m_PresentedFrameIntervalStats)
            {
                m_LastPresentFormTickQpc = 0;
                m_PresentedFrameIntervalStats.Reset();
            }

            lock (m_ActualFrameIntervalStats)
            {
                m_LastActualFrameSampleUsec = long.MinValue;
                m_ActualFrameIntervalStats.Reset();
            }
        }

        /// <summary>
        /// Estimates the reference clock's rate relative to the performance counter and smooths it
        /// into m_RefClockDeviation.
        /// </summary>
        public void UpdateReferenceTime(long referenceTime)
        {
            // Current counter time in 100-ns units, computed as ticks * 10,000,000 / frequency;
            // referenceTime is compared with it directly, so it is treated in the same units.
            long target = (long)(HighResTimer.QpcTickCount * 10000000.0 / HighResTimer.Frequency);

            lock (m_RefClockDeviationLock)
            {
                // Calls less than one second (10,000,000 units) after the last accepted call are
                // dropped.
                if (target - m_LastRefClockDeviationQtc < 10000000)
                    return; // Ignore...

                m_LastRefClockDeviationQtc = target;

                // && binds tighter than ||, so a measurement restarts when none is running, when
                // its start reference is 0, or when the counter-minus-reference offset has moved
                // by more than 5000 units (0.5 ms) since the last call while the measurement is
                // under two seconds old. Jumps after that point are absorbed into the average.
                if (m_MeasurementStartQtc == 0 || m_MeasurementStartTime == 0 ||
                    Math.Abs((target - referenceTime) - (m_MeasurementEndTime - m_LastReferenceTime)) > 5000 &&
                    target - m_MeasurementStartQtc < 20000000)
                {
                    // If something went wrong, invalidate.
                    m_MeasurementStartQtc = target;
                    m_MeasurementStartTime = referenceTime;
                    m_RefClockDeviation = double.PositiveInfinity;
                }

                m_MeasurementEndTime = target;
                m_LastReferenceTime = referenceTime;

                // A value is computed only once two seconds separate start and now; right after a
                // restart the start equals target and this returns.
                if (m_MeasurementStartQtc == target ||
                    m_MeasurementEndTime - m_MeasurementStartQtc < 20000000)
                    return; // Not enough data...

                long measurementDuration = m_MeasurementEndTime - m_MeasurementStartQtc;
                long qtcDuration = m_LastReferenceTime - m_MeasurementStartTime;
                // Reference elapsed over counter elapsed, minus 1: the reference advancing
                // 20,002,000 while the counter advances 20,000,000 gives 0.0001, a clock running
                // 0.01% fast.
                double qtcStretch = qtcDuration/(double) measurementDuration - 1.0;

                // The first value is taken as-is, and later ones are blended 90% old and 10% new.
                m_RefClockDeviation = double.IsInfinity(m_RefClockDeviation)
                                          ? qtcStretch
                                          : m_RefClockDeviation*0.9f + qtcStretch*0.1f;
            }
        }

        /// <summary>
        /// Callers hold m_PresentedFrameIntervalStats; the first call after a reset only stores the
        /// tick.
        /// </summary>
        private void AddFrameRateDataNoLock(long presentedTickQpc)
        {
            if (m_LastPresentFormTickQpc == 0)
            {
                m_LastPresentFormTickQpc = presentedTickQpc;
                return;
            }

            m_PresentedFrameIntervalStats.Push(presentedTickQpc - m_LastPresentFormTickQpc);
            m_LastPresentFormTickQpc = presentedTickQpc;
        }

        /// <summary>
        /// Callers hold m_ActualFrameIntervalStats; this pushes sample-time differences in
        /// microseconds.
        /// </summary>
        private void AddActualFrameRateDataNoLock(long sampleUsec)
        {
            if (m_LastActualFrameSampleUsec == long.MinValue)
            {
                m_LastActualFrameSampleUsec = sampleUsec;
                return;
            }

            m_ActualFrameIntervalStats.Push(sampleUsec - m_LastActualFrameSampleUsec);
            m_LastActualFrameSampleUsec = sampleUsec;
        }

        /// <summary>
        /// Any nonzero result from DwmIsCompositionEnabled skips the timing query, as does
        /// composition being off.
        /// </summary>
        private void UpdateDwmTimingInfo()
        {
            bool dwmEnabled;

            if (WinApi.DwmIsCompositionEnabled(out dwmEnabled) != 0)
                return;

            if (!dwmEnabled)
                return;

            WinApi.DwmGetCompositionTimingInfo(IntPtr.Zero, ref m_DwmTimingInfo);
        }

        #region RollingStats

        /// <summary>
        /// Fixed-size ring of the latest samples: slots fill from 0 upward until full, then the
        /// oldest is overwritten, so the first m_Count slots always hold exactly the retained
        /// samples that Average and Max scan.
        /// </summary>
        private class RollingStats
        {
            readonly int m_Capacity;
            readonly double[] m_Samples;
            int m_Count;
            int m_Head;

            public RollingStats(int capacity)
            {
                m_Capacity = capacity;
                m_Samples = new double[capacity];
            }

            public double Average()
            {
                if (m_Count == 0)
                    return 0;

                double sum = 0;
                for (int i = 0; i < m_Count; i++)
                    sum += m_Samples[i];

                sum /= m_Count;
                return sum;
            }

            /// <summary>
            /// Starts from double.MinValue so negative samples still count; an empty window gives
            /// 0.
            /// </summary>
            public double Max()
            {
                if (m_Count == 0)
                    return 0;

                double max = double.MinValue;
                for (int i = 0; i < m_Count; i++)
                {
                    max = Math.Max(max, m_Samples[i]);
                }

                return max;
            }

            /// <summary>
            /// With capacity 3, four pushes leave head at 1, count at 3, and the fourth sample in
            /// slot 0 in place of the first.
            /// </summary>
            public void Push(double sample)
            {
                m_Samples[m_Head] = sample;
                m_Head = (m_Head + 1)%m_Capacity;
                if (m_Count < m_Capacity)
                    m_Count++;
            }

            /// <summary>
            /// Old values stay in the array but are hidden, because only the first m_Count slots
            /// are read.
            /// </summary>
            public void Reset()
            {
                m_Count = 0;
                m_Head = 0;
            }
        }

        #endregion
    }
}
