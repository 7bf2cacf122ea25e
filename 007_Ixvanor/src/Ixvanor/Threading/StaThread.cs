/*
 * Runs a Windows Forms message loop on a dedicated STA thread and marshals actions onto it through
 * the loop's SynchronizationContext. Start launches the thread, which sets its priority, hooks
 * Application.Idle and runs the loop; the first Idle event captures the context and releases
 * Start. Invoke runs an action synchronously and rethrows any failure on the caller, BeginInvoke
 * only queues it, and Dispose makes the loop exit.
 */
namespace Ixvanor.Threading
{
    using System;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Windows.Forms;
    using Ixvanor.Utilities;

    public class StaThread : IDisposable
    {
        private Utilities.WinApi.ThreadPriority myPriority;
        private ManualResetEvent myStarted;
        private SynchronizationContext myContext;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start(Utilities.WinApi.ThreadPriority priority = Utilities.WinApi.ThreadPriority.THREAD_PRIORITY_NORMAL)
        {
            // A captured context means the thread is already running, so a second Start does
            // nothing.
            if (myContext != null)
                return;

            myPriority = priority;
            // Start blocks until Initialize sets the event, and the using block disposes the event
            // after that wait returns.
            using (myStarted = new ManualResetEvent(false))
            {
                var thread = new Thread(RunApplication);
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                myStarted.WaitOne();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            if (myContext == null)
                return;

            // Send blocks until ExitThread has run on the loop thread; clearing the context
            // afterwards makes Invoke and BeginInvoke throw.
            myContext.Send(s => Application.ExitThread(), null);
            myContext = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginInvoke(Action action)
        {
            if (myContext == null)
                throw new ObjectDisposedException("STA Thread already disposed. Please call STA.Start()");
            myContext.Post(o => action(), null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Invoke(Action action)
        {
            if (myContext == null)
                throw new ObjectDisposedException("STA Thread already disposed. Please call STA.Start()");

            // The exception is caught on the loop thread, so it cannot escape into the message
            // loop, and is rethrown here on the caller with the original as its inner exception.
            Exception exception = null;
            myContext.Send(o =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    exception = ex;
                }
            }, null);

            if (exception == null)
                return;
            
            throw new TargetInvocationException(exception);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void Initialize(object sender, EventArgs e)
        {
            // Runs inside Application.Run, so Current is the context the running loop installed on
            // this thread.
            myContext = SynchronizationContext.Current;
            myStarted.Set();

            // Unhooking makes this run once, so later idle events neither replace the context nor
            // touch the already disposed start event.
            Application.Idle -= Initialize;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RunApplication()
        {
            WinApi.SetThreadPriority(WinApi.GetCurrentThread(), myPriority);

            Application.Idle += Initialize;
            Application.Run();
        }
    }
}
