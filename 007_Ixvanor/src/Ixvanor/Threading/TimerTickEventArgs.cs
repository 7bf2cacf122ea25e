/*
 * Carries the raising Timer and a settable Cancelled flag to TimerTick handlers; once the handlers
 * return, Timer reads Cancelled and stops itself when it is true.
 */
namespace Ixvanor.Threading
{
    using System.Runtime.CompilerServices;

    public class TimerTickEventArgs
    {
        private Timer myTimer;
        public Timer Timer
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return myTimer; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set { myTimer = value; }
        }

        private bool myCancelled;
        /// <summary>
        /// All handlers of one tick share a single args object, so a later handler can clear a flag
        /// an earlier one set.
        /// </summary>
        public bool Cancelled
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return myCancelled; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { myCancelled = value; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public TimerTickEventArgs(Timer timer, bool cancelled)
        {
            Timer = timer;
            Cancelled = cancelled;
        }
    }
}
