// Stand-in for Microsoft.ExceptionMessageBox (Microsoft.SqlServer.MessageBox, not served here): shows
// the exception's messages and its details (Data entries and stack trace) in a plain WinForms dialog
// with the caller's buttons.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace Microsoft.SqlServer.MessageBox
{
    public enum ExceptionMessageBoxButtons
    {
        OK,
        Custom
    }

    public enum ExceptionMessageBoxSymbol
    {
        None,
        Error
    }

    public enum ExceptionMessageBoxDialogResult
    {
        None,
        Button1,
        Button2,
        Button3,
        Button4,
        Button5
    }

    public class ExceptionMessageBox
    {
        public const string AbortButtonText = "Abort";
        public const string IgnoreButtonText = "Ignore";

        private readonly Exception m_Exception;
        private string[] m_ButtonTexts = { "OK" };

        public ExceptionMessageBox(Exception exception)
        {
            m_Exception = exception;
        }

        /// <summary>
        /// Buttons and Symbol are stored but never read in this stub: the buttons always come from
        /// SetButtonText (one OK by default), and no icon is drawn, whereas the library shows the
        /// standard buttons that Buttons names and the icon that Symbol names.
        /// </summary>
        public ExceptionMessageBoxButtons Buttons { get; set; }
        public string Caption { get; set; }
        /// <summary>
        /// In this stub ShowToolBar only shows or hides the details text box, whereas the library
        /// uses it to show a toolbar above the message.
        /// </summary>
        public bool ShowToolBar { get; set; }
        public ExceptionMessageBoxSymbol Symbol { get; set; }
        public ExceptionMessageBoxDialogResult CustomDialogResult { get; private set; }

        public void SetButtonText(params string[] texts)
        {
            m_ButtonTexts = texts;
        }

        public DialogResult Show(IWin32Window owner)
        {
            using (var form = new Form())
            {
                form.Text = Caption;
                form.Size = new Size(640, 420);
                form.StartPosition = FormStartPosition.CenterScreen;
                form.ShowInTaskbar = owner == null;

                var message = new Label
                {
                    Dock = DockStyle.Top,
                    Height = 80,
                    Padding = new Padding(8),
                    Text = string.Join(Environment.NewLine, Messages(m_Exception))
                };
                var details = new TextBox
                {
                    Dock = DockStyle.Fill,
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Both,
                    Text = Details(m_Exception),
                    Visible = ShowToolBar
                };
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
                for (var i = m_ButtonTexts.Length - 1; i >= 0; i--)
                {
                    var result = ExceptionMessageBoxDialogResult.Button1 + i;
                    var button = new Button { Text = m_ButtonTexts[i], AutoSize = true };
                    button.Click += (sender, args) =>
                    {
                        CustomDialogResult = result;
                        form.DialogResult = DialogResult.OK;
                    };
                    buttons.Controls.Add(button);
                }
                form.Shown += (sender, args) => details.Select(0, 0);
                form.Controls.Add(details);
                form.Controls.Add(message);
                form.Controls.Add(buttons);
                return owner == null ? form.ShowDialog() : form.ShowDialog(owner);
            }
        }

        private static string[] Messages(Exception exception)
        {
            var messages = new List<string>();
            for (var ex = exception; ex != null; ex = ex.InnerException)
            {
                messages.Add(ex.Message);
            }
            return messages.ToArray();
        }

        private static string Details(Exception exception)
        {
            var text = new StringBuilder();
            foreach (DictionaryEntry entry in exception.Data)
            {
                text.AppendLine(entry.Key + ": " + entry.Value);
            }
            text.AppendLine();
            text.Append(exception.InnerException != null ? exception.InnerException.ToString() : exception.ToString());
            return text.ToString();
        }
    }
}
