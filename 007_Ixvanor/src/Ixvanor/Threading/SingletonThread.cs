/*
 * Runs callbacks on one shared, lazily started, highest-priority thread. Do and DoAsync wrap a
 * callback in a WorkItem and queue it on the current host; Do then blocks until the item's event
 * is set. AddRef and Release count users, and when the count falls to zero the host detaches
 * itself, stops its thread, runs the items still queued on the releasing thread and marks itself
 * drained. Submissions that reach a drained host are handed on to whatever host Host returns next.
 * The queue lock guards both the queue and the drained flag.
 */
namespace Ixvanor.Threading
{
    using System.Collections.Generic;
    using System.Threading;

    public class SingletonThread
    {
        private static SingletonThread myHost;
        private static SingletonThread Host
        {
            get
            {
                if (myHost == null)
                {
                    var host = new SingletonThread();
                    // Only the host that wins this swap becomes myHost and gets its thread
                    // started; a host built by a losing thread is dropped without ever starting
                    // one.
                    if (Interlocked.CompareExchange(ref myHost, host, null) == null)
                        myHost.HostStart();
                }
                return myHost;
            }
        }

        private class WorkItem
        {
            public WorkItem(WaitCallback work, object state, EventWaitHandle workDone, bool waitUntilCompleted)
            {
                Work = work;
                WorkDone = workDone;
                WaitUntilCompleted = waitUntilCompleted;
                WorkState = state;
            }

            public readonly WaitCallback Work;
            public readonly EventWaitHandle WorkDone;
            public readonly object WorkState;
            public readonly bool WaitUntilCompleted;
        }

        private Thread myThread;
        private volatile bool myThreadTerminated;

        private readonly Queue<WorkItem> myWorkQueue = new Queue<WorkItem>();
        private readonly EventWaitHandle myThreadStopped = new ManualResetEvent(false);
        private readonly EventWaitHandle myWorkItemEvent = new AutoResetEvent(false);
        /// <summary>
        /// Only a Release that brings the count to exactly zero shuts the host down.
        /// </summary>
        private long myRefCount;
        /// <summary>
        /// Set under the queue lock after the final drain, and read under the same lock in
        /// HostWork, so no item can be queued once that last pass has finished.
        /// </summary>
        private bool myDrained;

        public static void AddRef()
        {
            Host.HostWorkAddRef();
        }

        public static void Release()
        {
            Host.HostWorkRelease();
        }

        public static void Do(WaitCallback work, object state = null)
        {
            Host.HostWork(new WorkItem(work, state, new AutoResetEvent(false), true));
        }

        public static void DoAsync(WaitCallback work, object state = null)
        {
            // WaitUntilCompleted is false, so the created event is never set or waited on.
            Host.HostWork(new WorkItem(work, state, new AutoResetEvent(false), false));
        }

        private SingletonThread() : base()
        {
        }

        private void HostWorkAddRef()
        {
            Interlocked.Increment(ref myRefCount);
        }

        private void HostWorkRelease()
        {
            if (Interlocked.Decrement(ref myRefCount) == 0)
            {
                HostRelease();
            }
        }
        
        private void HostStart()
        {
            lock (this)
            {
                if (myThread != null)
                    return;

                myThread = new Thread(HostStartWork)
                {
                    Priority = ThreadPriority.Highest
                };
                myThread.Start();
            }
        }

        private void HostStartWork()
        {
            while (!myThreadTerminated)
            {
                // An auto-reset event wakes the loop once per Set; items queued while a pass is
                // running are still taken, because each pass empties the whole queue.
                myWorkItemEvent.WaitOne();

                if (myThreadTerminated)
                    break;

                HostProcessWork();
            }

            // Releases HostRelease, which is blocked waiting for the loop to exit.
            myThreadStopped.Set();
        }

        private void HostRelease()
        {
            // Clearing the shared host first makes later calls through Host create and start a new
            // host instead of using this one.
            myHost = null;
            myThreadTerminated = true;
            myWorkItemEvent.Set();
            // After this wait the worker thread has left its loop, so the final drain runs on the
            // releasing thread with nothing else taking items.
            myThreadStopped.WaitOne();
            lock (myWorkQueue)
            {
                // The lock is re-entrant, so the lock taken again inside HostProcessWork succeeds
                // on this thread.
                HostProcessWork();
                myDrained = true;
            }
        }

        private void HostProcessWork()
        {
            lock (myWorkQueue)
            {
                while (myWorkQueue.Count > 0)
                {
                    var item = myWorkQueue.Dequeue();
                    // An exception here is discarded so later items still run and a waiting
                    // caller is still signalled.
                    try
                    {
                        item.Work(item.WorkState);
                    }
                    catch
                    {
                    }
                    finally
                    {
                        if (item.WaitUntilCompleted)
                            item.WorkDone.Set();
                    }
                }

                // Enqueue and Set happen under this same lock, so no Set issued for an item still
                // in the queue can be cleared by this Reset.
                myWorkItemEvent.Reset();
            }
        }

        private void HostWork(WorkItem item)
        {
            bool drained;
            lock (myWorkQueue)
            {
                drained = myDrained;
                if (!drained)
                {
                    myWorkQueue.Enqueue(item);
                    myWorkItemEvent.Set();
                }
            }

            if (drained)
            {
                // The refused item goes to the host Host returns now, which may be a newly started
                // one.
                Host.HostWork(item);
                return;
            }

            if (item.WaitUntilCompleted)
                item.WorkDone.WaitOne();
        }
    }
}
