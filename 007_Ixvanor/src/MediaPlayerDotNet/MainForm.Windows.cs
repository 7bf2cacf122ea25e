using System;
using System.Windows.Forms;
using Ixvanor;
using Ixvanor.GUI.VideoInfo;

namespace MediaPlayerDotNet
{
    public partial class MainForm
    {
        private ConsolePane m_ConsolePane;

        private void OpenLocation(object sender, EventArgs e)
        {
            using (var dialog = new OpenLocationForm())
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;

                OpenMedia(dialog.MediaLocation);
            }
        }

        private void ShowConfig(object sender, EventArgs e)
        {
            ShowOptions();
        }

        /// <summary>
        /// The options dialog (Tools > Options, key O, IPlayerControl.ShowOptionsDialog). After OK
        /// with a changed choice the player picks up the settings and Quick Save is enabled.
        /// </summary>
        private void ShowOptions()
        {
            using (var dialog = new OptionsForm(m_Config))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK || !dialog.SettingsChanged)
                    return;
            }

            var player = this as IPlayerControl;
            if (player != null)
            {
                player.RefreshSettings();
            }
            PlayerControl.OnSettingsChanged();
        }

        private void menuViewVideoInfo_Click(object sender, EventArgs e)
        {
            // The window reads the player through IPlayerControl, which this form implements.
            using (var form = new VideoInfoForm(this as IPlayerControl))
            {
                form.ShowDialog(this);
            }
        }

        private void OpenConsole(object sender, EventArgs e)
        {
            if (m_ConsolePane == null || m_ConsolePane.IsDisposed)
            {
                m_ConsolePane = new ConsolePane {Owner = this};
                // The pane only hides when closed, so it goes with the main window.
                FormClosed += (o, args) => m_ConsolePane.Dispose();
            }
            m_ConsolePane.Show();
            m_ConsolePane.Activate();
        }

        private void ShowKeyboardShortcuts(object sender, EventArgs e)
        {
            using (var form = new KeyboardShortcutsForm(menu))
            {
                form.ShowDialog(this);
            }
        }

        private void ShowAbout(object sender, EventArgs e)
        {
            using (var form = new AboutForm(Icon))
            {
                form.ShowDialog(this);
            }
        }
    }
}
