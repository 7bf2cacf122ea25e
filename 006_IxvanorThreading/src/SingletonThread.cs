/*
 * Runs queued callbacks in order on one shared worker thread of highest priority, which Instance
 * creates on first use. Do blocks its caller until the callback has run, while DoAsync returns
 * once the item is queued. AddRef and Release count owners. When Release brings the count to zero,
 * Close stops the worker and runs any items still queued on the closing thread. The next static
 * call then builds a new instance with a new thread. The queue, its lock and the m_Drained flag
 * are shared between callers, the worker and Close.
 */
using System.Collections.Generic;
using System.Threading;

namespace Ixvanor.Threading
{
    public class SingletonThread
    {
        private readonly Queue<WorkItem> m_WorkQueue = new Queue<WorkItem>();
        private readonly EventWaitHandle m_ThreadWaitHandle = new ManualResetEvent(false);
        private readonly EventWaitHandle m_WorkArrived = new AutoResetEvent(false);

        private Thread m_WorkerThread;
        private volatile bool m_Terminated;
        private long m_Owners;
        private bool m_Drained;

        private static SingletonThread m_SingletonThread;

        private static SingletonThread Instance
        {
            get
            {
                if (m_SingletonThread == null)
                {
                    var thread = new SingletonThread();

                    // When two threads race here, only one instance is installed and started. The
                    // loser's object is dropped unstarted, and both return the installed one.
                    var replaced = Interlocked.CompareExchange(ref m_SingletonThread, thread, null);
                    if (replaced == null)
                    {
                        //Succesfully replaced, start new thread
                        m_SingletonThread.Start();
                    }
                }
                return m_SingletonThread;
            }
        }

        public static void AddRef()
        {
            Instance.InternalAddRef();
        }

        public static void Release()
        {
            Instance.InternalRelease();
        }

        /// <summary>
        /// Must not be called from inside a queued callback: the worker would then wait for an item
        /// that only it can run.
        /// </summary>
        public static void Do(WaitCallback work, object state = null)
        {
            Instance.InternalDo(new WorkItem(work, state, new AutoResetEvent(false), true));
        }

        public static void DoAsync(WaitCallback work, object state = null)
        {
            Instance.InternalDo(new WorkItem(work, state, new AutoResetEvent(false), false));
        }

        private SingletonThread()
        {
        }

        private void InternalAddRef()
        {
            Interlocked.Increment(ref m_Owners);
        }

        private void InternalRelease()
        {
            // The caller whose decrement reaches zero runs Close itself and blocks until the
            // worker thread has left its loop.
            if (Interlocked.Decrement(ref m_Owners) == 0)
            {
                Close();
            }
        }

        private void Start()
        {
            // The lock and the null check make a second Start a no-op, so only one worker thread
            // is ever created per instance.
            lock (this)
            {
                if (m_WorkerThread != null)
                    return;

                m_WorkerThread = new Thread(DoWork)
                {
                    Priority = ThreadPriority.Highest
                };
                m_WorkerThread.Start();
            }
        }

        private void DoWork()
        {
            while (!m_Terminated)
            {
                // Several Sets before the wake-up count as one. That is enough, because
                // ExecuteAllWorkItems empties the whole queue.
                m_WorkArrived.WaitOne();
                // Close sets m_WorkArrived only to wake this thread. Breaking here leaves any
                // queued items for Close's own drain.
                if (m_Terminated) break;
                ExecuteAllWorkItems();
            }
            m_ThreadWaitHandle.Set();
        }

        private void Close()
        {
            // The static is cleared first, so calls made during shutdown already go to a new
            // instance.
            m_SingletonThread = null;
            m_Terminated = true;
            m_WorkArrived.Set();
            m_ThreadWaitHandle.WaitOne();
            // Items queued after the worker left still run here on the closing thread, so callers
            // waiting in Do are released; later ones go to the next instance.
            lock (m_WorkQueue)
            {
                ExecuteAllWorkItems();
                // InternalDo reads this flag under the same lock. An item arriving after the final
                // drain is therefore forwarded instead of being queued where nothing would run it.
                m_Drained = true;
            }
        }

        private void ExecuteAllWorkItems()
        {
            lock (m_WorkQueue)
            {
                while (m_WorkQueue.Count > 0)
                {
                    var item = m_WorkQueue.Dequeue();
                    // A failing item is dropped, so later items still run and its caller is released.
                    try
                    {
                        item.Work(item.State);
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // Only Do items are signalled. The handle of a DoAsync item is never set.
                        if (item.WaitForCompletion)
                            item.WaitHandle.Set();
                    }
                }
                // Enqueue takes the same lock, so no item can arrive between the empty check and
                // this reset.
                m_WorkArrived.Reset();
            }
        }

        private void InternalDo(WorkItem work)
        {
            bool drained;
            lock (m_WorkQueue)
            {
                drained = m_Drained;
                if (!drained)
                {
                    m_WorkQueue.Enqueue(work);
                    m_WorkArrived.Set();
                }
            }

            if (drained)
            {
                // Close has cleared the static, so this builds or reuses the current instance and
                // runs the whole call, including the wait, there.
                Instance.InternalDo(work);
                return;
            }

            // The wait happens after the lock is released, since the worker needs that lock to run
            // the item.
            if (work.WaitForCompletion)
                work.WaitHandle.WaitOne();
        }

        private class WorkItem
        {
            public readonly WaitCallback Work;
            public readonly EventWaitHandle WaitHandle;
            public readonly object State;
            public readonly bool WaitForCompletion;

            public WorkItem(WaitCallback work, object state, EventWaitHandle waitHandle, bool waitForCompletion)
            {
                Work = work;
                WaitHandle = waitHandle;
                WaitForCompletion = waitForCompletion;
                State = state;
            }
        }
    }
}
