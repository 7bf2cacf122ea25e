/*
 * Runs delegates one at a time on a single dedicated thread, in the order they were queued.
 * Callers add work items to a queue under a lock on it and signal an auto-reset event, and the
 * thread's loop empties the queue each time it wakes. Invoke blocks on the item's own event and
 * rethrows any captured exception, while InvokeAsync returns at once. Invoke reads the Thread
 * property, so Start must run first. Terminate and Dispose wake the thread and wait until the
 * queued items have run.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Ixvanor.Utilities;

namespace Ixvanor.Threading
{
    public class TaskThread : IDisposable
    {
        #region Private nested classes

        private class WorkItem
        {
            public readonly WaitCallback Work;
            public readonly EventWaitHandle WaitHandle;
            public readonly object State;
            /// <summary>
            /// Written on the worker thread and read by the waiting caller only after WaitHandle is
            /// signalled.
            /// </summary>
            public Exception Exception;

            public WorkItem(WaitCallback work, object state, EventWaitHandle waitHandle)
            {
                Work = work;
                WaitHandle = waitHandle;
                State = state;
            }
        }

        #endregion

        private readonly Queue<WorkItem> m_WorkQueue = new Queue<WorkItem>();
        private readonly EventWaitHandle m_WorkArrived = new AutoResetEvent(false);
        private readonly EventWaitHandle m_CompletedEvent = new ManualResetEvent(false);
        private volatile bool m_Terminated;
        private WinApi.ThreadPriority m_Priority;
        private bool m_Disposed;

        public Thread Thread { get; private set; }
        public bool Terminated { get { return m_Terminated; } }

        public void Invoke(WaitCallback work, object state = null)
        {
            // A call from the worker itself runs inline, because queuing it and waiting would
            // block the only thread that could run it.
            if (Thread.CurrentThread.ManagedThreadId == Thread.ManagedThreadId)
            {
                work.Invoke(state);
                return;
            }
            InternalInvoke(new WorkItem(work, state, new AutoResetEvent(false)), wait: true);
        }

        public void InvokeAsync(WaitCallback work, object state = null)
        {
            InternalInvoke(new WorkItem(work, state, new AutoResetEvent(false)), wait: false);
        }

        public void Start(WinApi.ThreadPriority priority = WinApi.ThreadPriority.Normal)
        {
            if (Thread != null) return;
            m_Priority = priority;
            Thread = new Thread(DoWork);
            Thread.SetApartmentState(ApartmentState.MTA);
            Thread.Start();
        }

        public void Terminate()
        {
            if (Thread == null)
                return;
            m_Terminated = true;
            m_WorkArrived.Set();
            // Waits with no timeout (uint.MaxValue) for DoWork to run its final pass over the
            // queue and set m_CompletedEvent.
            if (Thread.IsAlive)
                WinApi.WaitForSingleObject(m_CompletedEvent.SafeWaitHandle, uint.MaxValue);
        }

        ~TaskThread()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (m_Disposed) return;
            Terminate();
            m_Disposed = true;
            GC.SuppressFinalize(this);
        }

        private void DoWork()
        {
            WinApi.SetThreadPriority(WinApi.GetCurrentThread(), m_Priority);
            while (!m_Terminated)
            {
                m_WorkArrived.WaitOne();
                // Terminate also sets m_WorkArrived, so a wake-up may mean shutdown rather than
                // new work. Queued items are then run after the loop.
                if (m_Terminated)
                    break;
                ExecuteAllWorkItems();
            }
            // The final pass and the completed signal happen under one lock, so no item can be
            // queued between them and then never run.
            lock (m_WorkQueue)
            {
                ExecuteAllWorkItems();
                m_CompletedEvent.Set();
            }
        }

        private void ExecuteAllWorkItems()
        {
            lock (m_WorkQueue)
            {
                while (m_WorkQueue.Count > 0)
                {
                    var work = m_WorkQueue.Dequeue();
                    try
                    {
                        work.Work.Invoke(work.State);
                    }
                    catch (Exception e)
                    {
                        work.Exception = e;
                    }
                    // Signalled even when the delegate threw, so a blocked Invoke always wakes.
                    work.WaitHandle.Set();
                }
                // Items queued after the wake-up were run in this pass, so their leftover signal
                // is cleared. None can be added while the lock is held.
                m_WorkArrived.Reset();
            }
        }

        private void InternalInvoke(WorkItem work, bool wait)
        {
            lock (m_WorkQueue)
            {
                // Zero-timeout check made under the same lock as the final pass. Once the thread
                // has finished, each new item fails here instead of being queued.
                if (m_CompletedEvent.WaitOne(0))
                {
                    work.Exception = new InvalidOperationException("The task thread has terminated.");
                    work.WaitHandle.Set();
                }
                else
                {
                    m_WorkQueue.Enqueue(work);
                    m_WorkArrived.Set();
                }
            }
            if (!wait) return;
            work.WaitHandle.WaitOne();
            // The worker's exception becomes the InnerException, so the caller sees what the
            // delegate threw.
            if (work.Exception != null)
                throw new TargetInvocationException(work.Exception);
        }
    }
}
