/*
 * Wraps System.Threading.Timer to raise TimerTick on pool threads every Interval milliseconds,
 * after a start delay. All state changes are made under m_CsLock. Each start creates a fresh
 * TimerState that is shared with the callback. StopTimer marks that state Cancelled, so a tick
 * already queued for a disposed timer returns without raising the event. A handler stops the timer
 * by setting Cancelled on its event args.
 */
using System.Threading;

namespace Ixvanor.Threading
{
    public class Timer
    {
        private System.Threading.Timer m_Timer;
        private TimerState m_TimerState;

        private readonly object m_CsLock = new object();
        private int m_Interval = 1000;

        public event TimerTickEventHandler TimerTick;

        protected virtual void OnTimerTick(object sender, TimerTickEventArgs e)
        {
            var handler = TimerTick;
            if (handler != null) handler(sender, e);
        }

        public int Interval
        {
            get
            {
                lock (m_CsLock)
                {
                    return m_Interval;
                }
            }
            set
            {
                lock (m_CsLock)
                {
                    if (m_Interval == value)
                        return;

                    // A running timer is rescheduled with the new value as both due time and
                    // period. For example, changing 1000 to 250 gives a tick 250 ms after the
                    // change and then every 250 ms.
                    if (m_Timer != null)
                        m_Timer.Change(value, value);

                    m_Interval = value;
                }
            }
        }

        public void StopTimer()
        {
            lock (m_CsLock)
            {
                if (m_Timer == null)
                    return;

                // Ticks can still arrive after Dispose, and this flag makes them return at once.
                m_TimerState.Cancelled = true;
                m_Timer.Dispose();
                m_Timer = null;
                m_TimerState = null;
            }
        }

        public void StartTimer(object sender)
        {
            // The start delay defaults to Interval, so the first tick comes one full interval
            // after the start.
            StartTimer(sender, Interval);
        }

        public void StartTimer(object sender, int startDelayMs)
        {
            lock (m_CsLock)
            {
                // StopTimer takes m_CsLock again, which works because Monitor locks are re-entrant
                // on the same thread.
                StopTimer();

                m_TimerState = new TimerState
                {
                    State = sender,
                    Cancelled = false,
                    Timer = this
                };
                // Starting again without StopTimer replaces the field; the previous timer is
                // stopped first so it no longer fires.
                m_Timer = new System.Threading.Timer(TimerTask, m_TimerState, startDelayMs, Interval);
            }
        }

        private static void TimerTask(object state)
        {
            var timerState = (TimerState) state;

            if (timerState.Cancelled)
                return;

            var timerArgs = new TimerTickEventArgs(timerState.Timer, timerState.Cancelled);
            timerState.Timer.OnTimerTick(timerState.State, timerArgs);

            // StopTimer runs here on the pool thread and takes m_CsLock, so it waits for any
            // Interval change or start in progress.
            if (timerArgs.Cancelled)
                timerState.Timer.StopTimer();
        }

        public delegate void TimerTickEventHandler(object sender, TimerTickEventArgs e);

        private class TimerState
        {
            public object State;
            public Timer Timer;
            public bool Cancelled;
        }
    }

    public class TimerTickEventArgs
    {
        public Timer Timer { get; private set; }

        public bool Cancelled { get; set; }

        public TimerTickEventArgs(Timer timer, bool cancelled)
        {
            Timer = timer;
            Cancelled = cancelled;
        }
    }
}
