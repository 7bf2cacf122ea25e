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
        private Control m_Context;
        private Form m_Window;

        public void Start(WinApi.ThreadPriority priority = default(WinApi.ThreadPriority))
        {
            // A second Start while the thread is running does nothing.
            if (m_Context != null) return;
            m_Priority = priority;

            using (m_Event = new ManualResetEvent(false))
            {
                // Application.Run gives this thread a message loop; its first Idle event takes the
                // loop's hidden main window as the target of Invoke and BeginInvoke. With a main
                // window of its own, ExitThread ends this loop only (Mono posts the quit to the
                // thread's main window, or else to the application's first UI thread).
                var thread = new Thread(() => {
                    WinApi.SetThreadPriority(WinApi.GetCurrentThread(), m_Priority);
                    Application.Idle += Initialize;
                    Application.Run(new ApplicationContext(m_Window = new HiddenWindow()));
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
            // Invoke waits for ExitThread to run, so the message loop is ending before the context
            // is cleared.
            m_Context.Invoke(new MethodInvoker(Application.ExitThread));
            m_Context = null;
        }

        public void BeginInvoke(Delegate d, params object[] args)
        {
            if (m_Context == null) throw new ObjectDisposedException("StaThread");
            m_Context.BeginInvoke(d, args);
        }

        public void Invoke(Delegate d, params object[] args)
        {
            if (m_Context == null) throw new ObjectDisposedException("StaThread");
            m_Context.Invoke(d, args);
        }

        protected virtual void Initialize(object sender, EventArgs e)
        {
            // Reading Handle creates the window here, on the STA thread; Invoke needs it.
            var handle = m_Window.Handle;
            m_Context = m_Window;
            m_Event.Set();
            // Unhooked after the first idle so later idle events do not overwrite the context or
            // signal a disposed event.
            Application.Idle -= Initialize;
        }

        /// <summary>
        /// Never shown, whatever the message loop asks.
        /// </summary>
        private class HiddenWindow : Form
        {
            protected override void SetVisibleCore(bool value)
            {
                base.SetVisibleCore(false);
            }
        }
    }
}
