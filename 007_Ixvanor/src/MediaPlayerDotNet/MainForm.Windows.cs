using System;

namespace MediaPlayerDotNet
{
    public partial class MainForm
    {
        private void OpenLocation(object sender, EventArgs e)
        {
        }

        private void ShowConfig(object sender, EventArgs e)
        {
        }

        private void menuViewVideoInfo_Click(object sender, EventArgs e)
        {
        }

        private void OpenConsole(object sender, EventArgs e)
        {
        }

        private void ShowKeyboardShortcuts(object sender, EventArgs e)
        {
        }

        private void ShowAbout(object sender, EventArgs e)
        {
        }
    }
}
