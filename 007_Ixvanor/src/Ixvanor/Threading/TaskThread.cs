/*
 * Owns one MTA thread that runs queued callbacks in submission order. Invoke queues a callback and
 * blocks until it has run, rethrowing any failure wrapped; it runs the callback inline when called
 * on the worker itself. InvokeAsync only queues. Terminate sets the flag, wakes the loop and waits
 * while the worker runs what is still queued and signals myThreadStopped. Once terminated,
 * submissions fail at once with InvalidOperationException.
 */
namespace Ixvanor.Threading
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using Ixvanor.Utilities;

    public class TaskThread : IDisposable
    {
        private class WorkItem
        {
            public readonly WaitCallback Work;
            public readonly EventWaitHandle WorkDone;
            public readonly object WorkState;
            /// <summary>
            /// Written by the worker before WorkDone is set and read by the waiter only after
            /// WaitOne returns, so the event orders the write before the read.
            /// </summary>
            public Exception WorkException;

            public WorkItem(WaitCallback work, object state, EventWaitHandle workDone)
            {
                Work = work;
                WorkDone = workDone;
                WorkState = state;
            }
        }

        private volatile bool myThreadTerminated;

        private readonly Queue<WorkItem> myWorkQueue = new Queue<WorkItem>();
        private readonly EventWaitHandle myWorkItemEvent = new EventWaitHandle(false, EventResetMode.AutoReset);
        private readonly EventWaitHandle myThreadStopped = new EventWaitHandle(false, EventResetMode.ManualReset);

        private bool myDisposed;
        private Utilities.WinApi.ThreadPriority myPriority;

        private Thread myThread;
        public Thread Thread
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return myThread; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set { myThread = value; }
        }

        public bool Terminated
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return myThreadTerminated; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Invoke(WaitCallback work, object state = null)
        {
            // Requires Start to have been called, since Thread is null before then. On the worker
            // itself the callback runs directly, so it never waits on an item only it could
            // process, and exceptions propagate unwrapped.
            if (Thread.CurrentThread.ManagedThreadId == Thread.ManagedThreadId)
            {
                work(state);
                return;
            }

            HostWork(new WorkItem(work, state, new AutoResetEvent(false)), true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InvokeAsync(WaitCallback work, object state = null)
        {
            HostWork(new WorkItem(work, state, new AutoResetEvent(false)), false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start(Utilities.WinApi.ThreadPriority priority = Utilities.WinApi.ThreadPriority.THREAD_PRIORITY_NORMAL)
        {
            // Thread stays set after Terminate, so an instance can be started only once.
            if (Thread != null)
                return;

            myPriority = priority;

            Thread = new Thread(HostStart);
            Thread.SetApartmentState(ApartmentState.MTA);
            Thread.Start();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Terminate()
        {
            if (Thread == null)
                return;

            myThreadTerminated = true;
            myWorkItemEvent.Set();
            if (Thread.IsAlive)
                WinApi.WaitForSingleObject(myThreadStopped.SafeWaitHandle, uint.MaxValue);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        ~TaskThread()
        {
            Dispose();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            if (myDisposed)
                return;

            // Guarded by myDisposed, so a second Dispose, including one from the finalizer,
            // returns early.
            Terminate();
            myDisposed = true;
            GC.SuppressFinalize(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HostStart()
        {
            WinApi.SetThreadPriority(WinApi.GetCurrentThread(), myPriority);

            while (!myThreadTerminated)
            {
                // Terminate's Set wakes this wait so the flag check right after it can end the
                // loop.
                myWorkItemEvent.WaitOne();

                if (myThreadTerminated)
                    break;

                HostProcessWork();
            }

            // Runs items queued before termination so their callers are released.
            HostProcessWork();
            myThreadStopped.Set();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HostProcessWork()
        {
            lock (myWorkQueue)
            {
                while (myWorkQueue.Count > 0)
                {
                    var item = myWorkQueue.Dequeue();
                    try
                    {
                        item.Work(item.WorkState);
                    }
                    catch (Exception e)
                    {
                        item.WorkException = e;
                    }
                    finally
                    {
                        // Set in finally so a callback that throws still releases a waiting
                        // Invoke; events of async items are set with no one waiting.
                        item.WorkDone.Set();
                    }
                }

                // Enqueue and Set happen under this same lock, so no Set issued for an item still
                // in the queue can be cleared here.
                myWorkItemEvent.Reset();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HostWork(WorkItem item, bool waitUntilCompleted)
        {
            lock (myWorkQueue)
            {
                // The worker reads the flag as set before its final drain takes this lock, so each
                // item is either refused here or queued in time for that drain.
                if (myThreadTerminated)
                {
                    item.WorkException = new InvalidOperationException("The task thread has been terminated.");
                    item.WorkDone.Set();
                }
                else
                {
                    myWorkQueue.Enqueue(item);
                    myWorkItemEvent.Set();
                }
            }
            if (!waitUntilCompleted)
                return;
            item.WorkDone.WaitOne();
            // Failures reach only blocking callers; the caller gets a TargetInvocationException
            // with the original as inner exception.
            if (item.WorkException != null)
                throw new TargetInvocationException(item.WorkException);
        }
    }
}
