/*
 * Builds a fixed-size About dialog in code: the given icon as a 48x48 picture, the product name
 * from the assembly's AssemblyProductAttribute (or the assembly's simple name when that attribute
 * is absent), and the assembly version.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace MediaPlayerDotNet
{
    /// <summary>
    /// Help > About: the product name and version of the program's assembly.
    /// </summary>
    public class AboutForm : Form
    {
        public AboutForm(Icon icon)
        {
            var assembly = Assembly.GetExecutingAssembly();
            // Null when the assembly carries no product attribute, which the name label falls back
            // from.
            var product = (AssemblyProductAttribute) assembly.GetCustomAttribute(typeof(AssemblyProductAttribute));

            // A null icon leaves the picture box empty rather than failing.
            var picture = new PictureBox
            {
                Image = icon == null ? null : icon.ToBitmap(),
                Location = new Point(12, 12),
                Size = new Size(48, 48),
                SizeMode = PictureBoxSizeMode.CenterImage
            };
            var name = new Label
            {
                AutoSize = true,
                Font = new Font(Font.FontFamily, 12, FontStyle.Bold),
                Location = new Point(72, 14),
                Text = product != null ? product.Product : assembly.GetName().Name
            };
            var version = new Label
            {
                AutoSize = true,
                Location = new Point(72, 42),
                Text = "Version " + assembly.GetName().Version
            };
            var ok = new Button
            {
                DialogResult = DialogResult.OK,
                Location = new Point(213, 76),
                Text = "OK"
            };

            // OK is both the accept and the cancel button, so Enter and Escape both close the
            // dialog with DialogResult.OK.
            AcceptButton = ok;
            CancelButton = ok;
            ClientSize = new Size(300, 110);
            Controls.AddRange(new Control[] {picture, name, version, ok});
            // A fixed border with no minimize or maximize keeps the hand-placed layout at its
            // 300x110 client size.
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "About";
        }
    }
}
