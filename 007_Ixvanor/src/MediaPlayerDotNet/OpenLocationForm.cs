/*
 * Collects one media location in a small fixed dialog. The caller may seed MediaLocation, shows
 * the form modally, and reads MediaLocation back only after an OK result. Enter and Escape reach
 * the same handlers as the buttons through AcceptButton and CancelButton, so the empty check in
 * OkButton_Click also guards Enter.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MediaPlayerDotNet
{
    /// <summary>
    /// File > Open Location: asks for a file path or URL. OK refuses an empty entry.
    /// </summary>
    public class OpenLocationForm : Form
    {
        private readonly TextBox m_Location;
        private readonly Button m_OkButton;
        private readonly Button m_CancelButton;

        public OpenLocationForm()
        {
            var label = new Label
            {
                AutoSize = true,
                Location = new Point(12, 12),
                Text = "File path or URL:"
            };
            m_Location = new TextBox
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Location = new Point(12, 32),
                Size = new Size(396, 20)
            };
            // Unlike Cancel, OK has no DialogResult of its own, so a click does not close the
            // form; OkButton_Click decides whether it closes.
            m_OkButton = new Button
            {
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                Location = new Point(252, 66),
                Text = "OK"
            };
            m_CancelButton = new Button
            {
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
                DialogResult = DialogResult.Cancel,
                Location = new Point(333, 66),
                Text = "Cancel"
            };
            m_OkButton.Click += OkButton_Click;

            AcceptButton = m_OkButton;
            CancelButton = m_CancelButton;
            ClientSize = new Size(420, 100);
            Controls.AddRange(new Control[] {label, m_Location, m_OkButton, m_CancelButton});
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Open Location";
        }

        /// <summary>
        /// The entry without surrounding blanks.
        /// </summary>
        public string MediaLocation
        {
            // Trimming on every read makes an all-blank entry count as empty. A value set with
            // blanks is shown as given but read back without them.
            get { return m_Location.Text.Trim(); }
            set { m_Location.Text = value; }
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            // Leaving DialogResult unset keeps the dialog open, and focus returns to the box for
            // typing.
            if (MediaLocation.Length == 0)
            {
                m_Location.Focus();
                return;
            }
            DialogResult = DialogResult.OK;
        }
    }
}
