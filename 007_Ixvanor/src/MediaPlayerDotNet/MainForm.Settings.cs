using System;
using Ixvanor.Config;

namespace MediaPlayerDotNet
{
    public partial class MainForm
    {
        private Configuration m_Config = new Configuration();

        private void QuickSave(object sender, EventArgs e)
        {
        }

        private void ClearRecentFiles(object sender, EventArgs e)
        {
        }

        private void menuViewShowUiOnLoad_Click(object sender, EventArgs e)
        {
        }

        private void menuViewShowTitleBarOnLoad_Click(object sender, EventArgs e)
        {
        }

        private void menuViewShowTrackbarOnLoad_Click(object sender, EventArgs e)
        {
        }

        private void menuViewShowSidebarOnLoad_Click(object sender, EventArgs e)
        {
        }

        private void menuViewLeftBottom_Click(object sender, EventArgs e)
        {
        }

        private void menuViewLeftAbove_Click(object sender, EventArgs e)
        {
        }

        private void menuViewLeftBelow_Click(object sender, EventArgs e)
        {
        }

        private void menuViewShowSidebarButtons_Click(object sender, EventArgs e)
        {
        }
    }
}
