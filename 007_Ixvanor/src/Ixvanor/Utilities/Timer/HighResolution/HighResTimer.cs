/*
 * Provides microsecond timing and sleeping on Windows by pairing Stopwatch timestamps with a
 * per-thread waitable timer. Stopwatch ticks are converted to and from microseconds through
 * Frequency. Each Sleep overload arms the calling thread's timer through SetWaitableTimer and then
 * waits on it, either alone or alongside caller handles. Every arm also asks the system for a 0.5
 * ms timer resolution, and Available reports whether that resolution is reachable.
 */
#region

using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

#endregion

namespace Ixvanor.Utilities.Timer.HighResolution
{
    public static class HighResTimer
    {
        /// <summary>
        /// Each thread gets its own timer, created on first use and kept afterwards, so threads
        /// sleeping at the same time never rearm each other's timer.
        /// </summary>
        [ThreadStatic]
        private static SafeWaitHandle waitableHandle;

        public static long TickCount
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return QpcToUsec(QpcTickCount); }
        }

        public static long QpcTickCount
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return Stopwatch.GetTimestamp(); }
        }

        public static long Frequency
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return Stopwatch.Frequency; }
        }

        public static bool Available
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return Stopwatch.IsHighResolution && TimerResolutionLessThan(5000u); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static double QpcToUsec(double qpcTick)
        {
            // Multiplying before dividing keeps precision; at a Frequency of 10,000,000, 25,000
            // ticks gives 25,000 * 1e6 / 1e7 = 2,500 µs.
            return qpcTick*1e6/Frequency;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static long QpcToUsec(long qpcTick)
        {
            // The cast truncates toward zero, so fractional microseconds are dropped.
            return (long) QpcToUsec((double) qpcTick);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static double UsecToQpc(double tickUsec)
        {
            // Inverse of QpcToUsec; at 10,000,000 Hz, 2,500 µs gives 25,000 ticks.
            return tickUsec/1e6*Frequency;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static long UsecToQpc(long tickUsec)
        {
            return (long) UsecToQpc((double) tickUsec);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Sleep(long usec)
        {
            // uint.MaxValue is the infinite timeout, so this returns only once the timer fires.
            WinApi.WaitForSingleObject(SetWaitableTimer(usec), uint.MaxValue);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Sleep(long usec, WaitHandle waitHandle1)
        {
            var waitHandles = new[]
                              {
                                  new NativeWaitHandle(SetWaitableTimer(usec)),
                                  waitHandle1
                              };
            // Returns true when the timer signaled and false when waitHandle1 did; WaitAny reports
            // the lowest signaled index, so the timer wins a tie.
            return WaitHandle.WaitAny(waitHandles) == 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Sleep(long usec, WaitHandle waitHandle1, WaitHandle waitHandle2)
        {
            var waitHandles = new[]
                              {
                                  new NativeWaitHandle(SetWaitableTimer(usec)),
                                  waitHandle1,
                                  waitHandle2
                              };
            // Returns 0 for the timer, or 1 or 2 for the caller handles.
            return WaitHandle.WaitAny(waitHandles);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Sleep(long usec, WaitHandle waitHandle1, WaitHandle waitHandle2, WaitHandle waitHandle3)
        {
            var waitHandles = new[]
                              {
                                  new NativeWaitHandle(SetWaitableTimer(usec)),
                                  waitHandle1,
                                  waitHandle2,
                                  waitHandle3
                              };
            return WaitHandle.WaitAny(waitHandles);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Sleep(long usec, params WaitHandle[] waitHandles)
        {
            // Slot 0 holds the timer, so a returned index i above 0 means waitHandles[i - 1];
            // WaitAny accepts at most 64 handles, leaving room for 63 of the caller's.
            var allHandles = new WaitHandle[waitHandles.Length + 1];
            for (int i = 0; i < waitHandles.Length; i++)
                allHandles[i + 1] = waitHandles[i];
            allHandles[0] = new NativeWaitHandle(SetWaitableTimer(usec));
            return WaitHandle.WaitAny(allHandles);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SafeWaitHandle SetWaitableTimer(long usec)
        {
            RequestTimerResolution();

            // A zero or negative delay makes the timer due at once.
            if (usec <= 0)
            {
                usec = 0;
            }

            // The due time is in 100 ns units, and a negative value means relative to now; for
            // example, 1,500 µs becomes -15,000.
            var nanosec100 = usec*10L;
            var waitUntil = -nanosec100;
            SafeWaitHandle waitableTimer = GetWaitableTimer();
            // A period of 0 makes this a one-shot timer; arming it again also clears any earlier
            // signal.
            WinApi.SetWaitableTimer(waitableTimer, ref waitUntil, 0, null, IntPtr.Zero, false);
            return waitableTimer;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static SafeWaitHandle GetWaitableTimer()
        {
            return waitableHandle ?? (waitableHandle = CreateWaitableHandle());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static SafeWaitHandle CreateWaitableHandle()
        {
            // The timer is created as manual-reset, so it stays signaled after firing until it is
            // armed again.
            return new SafeWaitHandle(
                WinApi.CreateWaitableTimer(IntPtr.Zero, true, null), true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RequestTimerResolution()
        {
            // Request 0.5ms
            uint curRes;
            // The value is in 100 ns units, so 5000 is 0.5 ms; the reported current resolution is
            // ignored.
            WinApi.NtSetTimerResolution(5000u, true, out curRes);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool TimerResolutionLessThan(uint time)
        {
            uint curRes, minRes, maxRes;
            WinApi.NtQueryTimerResolution(out maxRes, out minRes, out curRes);
            // The second value reported by the query must be at or below time, in 100 ns units.
            return minRes <= time;
        }
    }
}
