using System;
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
                // the loop's synchronization context.
                var thread = new Thread(() => {
                    WinApi.SetThreadPriority(WinApi.GetCurrentThread(), m_Priority);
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
            // Send waits for ExitThread to run, so the message loop is ending before the context
            // is cleared.
            m_Context.Send((state) => Application.ExitThread(), null);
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
    }
}
