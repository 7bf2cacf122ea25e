/*
 * Runs a delegate on its own thread and offers cooperative stopping. Terminate sets the Terminated
 * flag and TerminateEvent, which the delegate has to poll or wait on itself. Terminate then blocks
 * until m_CompletedEvent shows that the delegate has returned. Dispose terminates before disposing
 * the terminate event.
 */
using System;
using System.Threading;

using Ixvanor.Utilities;

namespace Ixvanor.Threading
{
    public class WorkerThread : IDisposable
    {
        private readonly Thread m_Thread;

        public Thread Thread
        {
            get { return m_Thread; }
        }

        private volatile bool m_Terminated;

        public bool Terminated
        {
            get { return m_Terminated; }
        }

        private readonly EventWaitHandle m_TerminateEvent = new ManualResetEvent(false);
        private readonly EventWaitHandle m_CompletedEvent = new ManualResetEvent(false);

        public EventWaitHandle TerminateEvent
        {
            get { return m_TerminateEvent; }
        }

        public WorkerThread(ThreadStart method)
        {
            m_Terminated = false;
            m_Thread = new Thread(() =>
            {
                method();
                // This is set only after the delegate returns, and Terminate waits on it.
                m_CompletedEvent.Set();
            });
        }

        public WorkerThread(ParameterizedThreadStart method)
        {
            m_Terminated = false;
            m_TerminateEvent.Reset();
            m_Thread = new Thread(o =>
            {
                method(o);
                m_CompletedEvent.Set();
            });
        }

        public void Start()
        {
            m_Thread.Start();
        }

        public void Start(object o)
        {
            m_Thread.Start(o);
        }

        /// <summary>
        /// Calling this from inside the delegate's own thread blocks, because the wait is for that
        /// same delegate to return.
        /// </summary>
        public void Terminate()
        {
            m_Terminated = true;
            m_TerminateEvent.Set();
            //Wait till event signals work is completed
            //Unless thread is already terminated
            if (m_Thread.IsAlive)
                WinApi.WaitForSingleObject(m_CompletedEvent.SafeWaitHandle, uint.MaxValue);
        }

        public void Dispose()
        {
            // Dispose blocks until the delegate returns, because it terminates first.
            Terminate();
            m_TerminateEvent.Dispose();
        }
    }
}
