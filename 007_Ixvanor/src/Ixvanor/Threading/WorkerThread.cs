/*
 * Wraps a thread that runs a supplied method and gives it a cooperative shutdown: Terminate sets
 * Terminated and TerminateEvent, which the method can poll or wait on, then blocks until the
 * method has returned. The thread is created in the constructor but runs only after Start. A
 * wrapper around the method sets an internal stopped event when the method returns, and Terminate
 * waits on that event.
 */
namespace Ixvanor.Threading
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using Thread = System.Threading.Thread;

    public class WorkerThread : IDisposable
    {
        /// <summary>
        /// Manual reset, so once Terminate sets it every waiter, now or later, sees it signalled.
        /// </summary>
        private readonly EventWaitHandle myTerminateEvent;
        private readonly EventWaitHandle myThreadStopped;
        private readonly Thread myThread;
        private volatile bool myThreadTerminated;

        public Thread Thread
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return myThread; }
        }

        public bool Terminated
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return myThreadTerminated; }
        }

        public EventWaitHandle TerminateEvent
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return myTerminateEvent; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public WorkerThread(ThreadStart method)
        {
            myTerminateEvent = new ManualResetEvent(false);
            myThreadStopped = new ManualResetEvent(false);
            myThread = new Thread(() =>
            {
                method();
                // Set only after the method returns; Terminate waits on it.
                myThreadStopped.Set();
            });

            myThreadTerminated = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public WorkerThread(ParameterizedThreadStart method)
        {
            myTerminateEvent = new ManualResetEvent(false);
            myThreadStopped = new ManualResetEvent(false);
            myThread = new Thread(o =>
            {
                method(o);
                myThreadStopped.Set();
            });

            myThreadTerminated = false;
            myTerminateEvent.Reset();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            myThread.Start();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start(object o)
        {
            // Only for the ParameterizedThreadStart constructor; a thread built from a ThreadStart
            // throws InvalidOperationException when started with an argument.
            myThread.Start(o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Terminate()
        {
            myThreadTerminated = true;
            myTerminateEvent.Set();
            // A thread not yet started, or already finished, is not alive and is not waited on;
            // otherwise the wait has no timeout.
            if (myThread.IsAlive)
                Ixvanor.Utilities.WinApi.WaitForSingleObject(myThreadStopped.SafeWaitHandle, uint.MaxValue);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // Terminating first sets the event and waits for the thread before the event is
            // disposed.
            Terminate();
            myTerminateEvent.Dispose();
        }
    }
}
