using System;
using System.Collections.Concurrent;
using System.Windows.Forms;
using System.Threading;

using Ixvanor.Utilities;

namespace Ixvanor.Threading
{
    public class StaThread : IDisposable
    {
        private WinApi.ThreadPriority m_Priority;
        private ManualResetEvent m_Event;
        private SynchronizationContext m_Context;

        public void Start(WinApi.ThreadPriority priority = default(WinApi.ThreadPriority))
        {
            // A second Start while the thread is running does nothing.
            if (m_Context != null) return;
            m_Priority = priority;

            using (m_Event = new ManualResetEvent(false))
            {
                // Application.Run gives this thread a message loop; its first Idle event captures
                // the loop's synchronization context. Off Windows the thread runs its calls from a
                // queue instead: under Mono a second WinForms loop reads the X events of the UI
                // thread's display connection, and the UI thread waits for good for those it takes.
                var thread = new Thread(() => {
                    WinApi.SetThreadPriority(WinApi.GetCurrentThread(), m_Priority);
                    if (!WinApi.IsWindows)
                    {
                        var calls = new CallQueue();
                        m_Context = calls;
                        m_Event.Set();
                        calls.Run();
                        return;
                    }
                    Application.Idle += Initialize;
                    Application.Run();
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                // Blocks until Initialize has set the context, so BeginInvoke and Invoke work as
                // soon as Start returns.
                m_Event.WaitOne();
            }
        }

        public void Dispose()
        {
            if (m_Context == null) return;
            // Send waits for ExitThread (off Windows, the end of the queue) to run, so the loop is
            // ending before the context is cleared.
            var calls = m_Context as CallQueue;
            m_Context.Send((state) => { if (calls == null) Application.ExitThread(); else calls.Complete(); }, null);
            m_Context = null;
        }

        public void BeginInvoke(Delegate d, params object[] args)
        {
            if (m_Context == null) throw new ObjectDisposedException("StaThread");
            m_Context.Post((state) => d.DynamicInvoke(args), null);
        }

        public void Invoke(Delegate d, params object[] args)
        {
            if (m_Context == null) throw new ObjectDisposedException("StaThread");
            m_Context.Send((state) => d.DynamicInvoke(args), null);
        }

        protected virtual void Initialize(object sender, EventArgs e)
        {
            m_Context = SynchronizationContext.Current;
            m_Event.Set();
            // Unhooked after the first idle so later idle events do not overwrite the context or
            // signal a disposed event.
            Application.Idle -= Initialize;
        }

        /// <summary>
        /// The STA thread's loop off Windows: runs the calls it is given, in order, on the thread
        /// that created it, until Complete. Send waits for its call and rethrows what it threw.
        /// </summary>
        private class CallQueue : SynchronizationContext
        {
            private readonly BlockingCollection<Action> m_Calls = new BlockingCollection<Action>();
            private readonly Thread m_Thread = Thread.CurrentThread;

            public void Run()
            {
                foreach (var call in m_Calls.GetConsumingEnumerable())
                    call();
            }

            public void Complete()
            {
                m_Calls.CompleteAdding();
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                m_Calls.Add(() => d(state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                // A call from the loop's own thread runs at once, as a message loop runs it.
                if (Thread.CurrentThread == m_Thread)
                {
                    d(state);
                    return;
                }
                Exception error = null;
                using (var done = new ManualResetEventSlim())
                {
                    m_Calls.Add(() =>
                    {
                        try { d(state); }
                        catch (Exception ex) { error = ex; }
                        finally { done.Set(); }
                    });
                    done.Wait();
                }
                if (error != null)
                    throw error;
            }
        }
    }
}
