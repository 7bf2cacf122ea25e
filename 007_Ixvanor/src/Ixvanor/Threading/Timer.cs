/*
 * Wraps System.Threading.Timer so that TimerTick is raised periodically on thread-pool threads.
 * Each start builds a new Params object and passes it as the timer's state; stopping marks that
 * object canceled and disposes the timer, so callbacks already dispatched for it return without
 * raising the event. A handler can stop the timer by setting Cancelled on its event args.
 * myTimerSync guards the timer, its params and the interval, while event subscription uses a
 * lock-free compare-and-swap loop.
 */
namespace Ixvanor.Threading
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Threading;

    public class Timer
    {
        private readonly object myTimerSync;
        private System.Threading.Timer myTimerThread;
        private int myTimerInterval;
        /// <summary>
        /// Belongs to the current run only; StopTimer clears it, and the canceled instance stays
        /// reachable from that run's callbacks.
        /// </summary>
        private Params myTimerParams;

        private class Params
        {
            public object Sender;
            public Timer Timer;
            public bool Canceled;
        }

        public event TimerTickEventHandler TimerTick
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add
            {
                TimerTickEventHandler handler;
                TimerTickEventHandler desired;
                // Retries when another thread changed the delegate between the read and the swap;
                // e.g. two concurrent adds each combine onto the same old value, only one swap
                // succeeds, and the other recombines onto the new value.
                do {
                    handler = myTimerTick;
                    desired = (TimerTickEventHandler) Delegate.Combine(handler, value);
                } while (Interlocked.CompareExchange(ref myTimerTick, desired, handler) != handler);
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove
            {
                TimerTickEventHandler handler;
                TimerTickEventHandler desired;
                do {
                    handler = myTimerTick;
                    desired = (TimerTickEventHandler) Delegate.Remove(handler, value);
                } while (Interlocked.CompareExchange(ref myTimerTick, desired, handler) != handler);
            }
        }

        public delegate void TimerTickEventHandler(object sender, TimerTickEventArgs e);

        private TimerTickEventHandler myTimerTick;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void OnTimerTick(object sender, TimerTickEventArgs e)
        {
            // A local copy keeps a concurrent remove from nulling the delegate between the check
            // and the call.
            var handler = myTimerTick;
            if (handler != null)
                handler(sender, e);
        }

        public int Interval
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                lock (myTimerSync)
                    return myTimerInterval;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                lock (myTimerSync)
                {
                    if (myTimerInterval == value)
                        return;

                    // A running timer gets the new value as both due time and period, so its next
                    // tick comes that many milliseconds after the change.
                    if (myTimerThread != null)
                        myTimerThread.Change(value, value);
                    myTimerInterval = value;
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopTimer()
        {
            lock (myTimerSync)
            {
                if (myTimerThread == null)
                    return;

                // Set before disposal so callbacks already dispatched with these params see it and
                // return.
                myTimerParams.Canceled = true;
                myTimerThread.Dispose();
                myTimerThread = null;
                myTimerParams = null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartTimer(object sender)
        {
            // The current interval also serves as the delay before the first tick.
            StartTimer(sender, Interval);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartTimer(object sender, int startDelayMs)
        {
            // Starting again while running stops and disposes the earlier timer first; its queued
            // ticks see their own params and return.
            lock (myTimerSync)
            {
                // myTimerSync is re-entrant for this thread, so StopTimer's own lock on it
                // succeeds here.
                StopTimer();
                myTimerParams = new Params
                {
                    Sender = sender,
                    Canceled = false,
                    Timer = this
                };
                // The first tick comes after startDelayMs and later ticks every Interval
                // milliseconds; the Interval getter takes the same re-entrant lock.
                myTimerThread = new System.Threading.Timer(HostTimerProc, myTimerParams, startDelayMs, Interval);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void HostTimerProc(Object state)
        {
            var param = (Params)state;
            if (param.Canceled)
                return;

            // The args start with the Canceled value just checked, normally false, so a handler
            // has to set Cancelled to stop the timer.
            var e = new TimerTickEventArgs(param.Timer, param.Canceled);
            param.Timer.OnTimerTick(param.Sender, e);
 
            if (e.Cancelled)
                param.Timer.StopTimer();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Timer()
        {
            myTimerSync = new object();
            // Default period is 1000 ms until Interval is set.
            myTimerInterval = 1000;
        }
    }
}
