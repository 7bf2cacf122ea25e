/*
 * Lists every menu command that shows a shortcut. It walks the given ToolStrip recursively and
 * fills a two-column details list with each command's path and the key text the item displays.
 * Only ShortcutKeyDisplayString is read, so a command is listed exactly as its menu item shows it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MediaPlayerDotNet
{
    /// <summary>
    /// Help > Keyboard Shortcuts: the keys the menu items display, read from the menus.
    /// </summary>
    public class KeyboardShortcutsForm : Form
    {
        private readonly ListView m_List;

        public KeyboardShortcutsForm(ToolStrip menu)
        {
            m_List = new ListView
            {
                Dock = DockStyle.Fill,
                FullRowSelect = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                View = View.Details
            };
            m_List.Columns.Add("Command", 260);
            m_List.Columns.Add("Keys", 120);
            AddShortcuts(menu.Items, "");
            var close = new Button
            {
                DialogResult = DialogResult.Cancel,
                Dock = DockStyle.Bottom,
                Text = "Close"
            };

            CancelButton = close;

            ClientSize = new Size(400, 420);
            Controls.Add(m_List);
            Controls.Add(close);
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Keyboard Shortcuts";
        }

        /// <summary>
        /// Depth-first in menu order, with path carrying the parents: File then Open gives "File
        /// &gt; Open". Ampersands are removed so mnemonic markers don't show. Items without key
        /// text are not listed, but their submenus are still searched. Separators and other
        /// non-menu items are skipped.
        /// </summary>
        private void AddShortcuts(ToolStripItemCollection items, string path)
        {
            foreach (ToolStripItem item in items)
            {
                var menuItem = item as ToolStripMenuItem;
                if (menuItem == null)
                    continue;

                var text = path + menuItem.Text.Replace("&", "");
                if (!string.IsNullOrEmpty(menuItem.ShortcutKeyDisplayString))
                {
                    m_List.Items.Add(new ListViewItem(new[] {text, menuItem.ShortcutKeyDisplayString}));
                }
                AddShortcuts(menuItem.DropDownItems, text + " > ");
            }
        }
    }
}
