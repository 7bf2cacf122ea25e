/*
 * Process-wide log sink: callers enqueue entries on a lock-free queue, and one thread-pool worker
 * at a time drains it to System.Diagnostics.Trace. The m_Writing flag is 1 while a worker is
 * scheduled or running. Add starts a worker only when it moves the flag from 0 to 1, and the
 * worker gives the flag back before it exits.
 */
using System;
using System.Threading;
using Ixvanor.Collection.LockFree;
using Ixvanor.Utilities.Timer.HighResolution;

namespace Ixvanor.Logging
{
    internal class OutputWriter
    {
        private static OutputWriter s_Instance;
        private readonly LockFreeQueue<IOutputInfo> m_Queue;
        private int m_Writing;

        private OutputWriter()
        {
            m_Queue = new LockFreeQueue<IOutputInfo>();
        }

        /// <summary>
        /// Racing first calls may each build an instance, but CompareExchange stores only the first
        /// one, and every caller returns the stored instance.
        /// </summary>
        public static OutputWriter Instance { get { if (s_Instance == null) { var temp = new OutputWriter(); Interlocked.CompareExchange(ref s_Instance, temp, null); } return s_Instance; } }

        public static void Write(IOutputInfo info)
        {
            Instance.Add(info);
        }

        private void Add(IOutputInfo info)
        {
            m_Queue.Enqueue(info);

            if (Interlocked.Exchange(ref m_Writing, 1) == 0)
            {
                ThreadPool.QueueUserWorkItem(ProcessQueue);
            }
        }

        private void ProcessQueue(object state)
        {
            // Waiting before the drain lets entries written in a burst go out in one pass.
            HighResTimer.Sleep(1000);

            var next = true;
            while (next)
            {
                next = false;
                IOutputInfo info;
                while (m_Queue.Dequeue(out info))
                {
                    // A message that fails to format is dropped so the drain keeps running.
                    try { System.Diagnostics.Trace.Write(FormatInfo(info)); }
                    catch (Exception) { }
                }

                HighResTimer.Sleep(1000);
                // The flag is cleared before the queue is checked, so an Add arriving now either
                // sees 0 and schedules a new worker, or its entry is caught by the Peek below.
                Interlocked.Exchange(ref m_Writing, 0);
                if (!m_Queue.Peek(out info))
                    break;
                // If an entry slipped in, this worker takes the flag back and loops; if a
                // concurrent Add already took it, that Add's worker drains the queue and this one
                // stops.
                if (Interlocked.Exchange(ref m_Writing, 1) == 0)
                {
                    next = true;
                }
            }
        }

        private static string FormatInfo(IOutputInfo info)
        {
            // The prefix is the entry's tick timestamp divided by 1000, followed by the message
            // and a newline.
            return string.Format("{0}: {1}{2}", info.TimeStamp / 1000.0, info.Message, Environment.NewLine);
        }
    }
}
