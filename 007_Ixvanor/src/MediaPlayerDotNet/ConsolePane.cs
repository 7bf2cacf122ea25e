using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace MediaPlayerDotNet
{
    /// <summary>
    /// View > Console Pane: the program's trace output (Ixvanor.Logging writes through
    /// System.Diagnostics.Trace) as it arrives. Closing the pane only hides it, so it keeps
    /// collecting until its owner closes.
    /// </summary>
    public class ConsolePane : Form
    {
        private readonly TextBox m_Output;
        private readonly PaneListener m_Listener;

        public ConsolePane()
        {
            m_Output = new TextBox
            {
                Dock = DockStyle.Fill,
                Font = new Font(FontFamily.GenericMonospace, 9),
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Both,
                WordWrap = false
            };
            m_Listener = new PaneListener(this);

            ClientSize = new Size(640, 320);
            Controls.Add(m_Output);
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Console";
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The lines are posted to this window, so they are taken only once it has a handle.
            Trace.Listeners.Add(m_Listener);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Trace.Listeners.Remove(m_Listener);
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Trace output comes from any thread (the logger writes from a pool thread): the text is
        /// appended on the pane's own thread.
        /// </summary>
        private void Post(string text)
        {
            if (IsDisposed)
                return;

            try
            {
                BeginInvoke((MethodInvoker) (() => m_Output.AppendText(text)));
            }
            catch (InvalidOperationException)
            {
                // The pane's handle went away while the line was on its way.
            }
        }

        private class PaneListener : TraceListener
        {
            private readonly ConsolePane m_Pane;

            public PaneListener(ConsolePane pane)
            {
                m_Pane = pane;
            }

            public override void Write(string message)
            {
                m_Pane.Post(message);
            }

            public override void WriteLine(string message)
            {
                m_Pane.Post(message + Environment.NewLine);
            }
        }
    }
}
