using System;
using System.Windows.Forms;

namespace MediaPlayerDotNet
{
    public partial class MainForm
    {
        private void OpenFileWrapper(object sender, EventArgs e)
        {
        }

        private void CloseFile(object sender, EventArgs e)
        {
        }

        private void menuPlaybackPlay_Click(object sender, EventArgs e)
        {
        }

        private void menuPlaybackPause_Click(object sender, EventArgs e)
        {
        }

        private void PauseToggle(object sender, EventArgs e)
        {
        }

        private void menuPlaybackNext_Click(object sender, EventArgs e)
        {
        }

        private void menuPlaybackPrevious_Click(object sender, EventArgs e)
        {
        }

        private void m_NextButton_Click(object sender, EventArgs e)
        {
        }

        private void menuPlaybackReset_Click(object sender, EventArgs e)
        {
        }

        private void menuPlaybackSpeedDecrease_Click(object sender, EventArgs e)
        {
        }

        private void menuPlaybackSpeedIncrease_Click(object sender, EventArgs e)
        {
        }

        private void menuPlaybackSpeedReset_Click(object sender, EventArgs e)
        {
        }

        private void m_DecreaseSpeedButton_Click(object sender, EventArgs e)
        {
        }

        private void m_IncreaseSpeedButton_Click(object sender, EventArgs e)
        {
        }

        private void Mute(object sender, EventArgs e)
        {
        }

        private void menuPlaybackZoom_Click(object sender, EventArgs e)
        {
        }

        private void Fullscreen(object sender, EventArgs e)
        {
        }

        private void m_Trackbar_ValueChanged(object sender, EventArgs e)
        {
        }

        private void m_Trackbar_MouseDown(object sender, MouseEventArgs e)
        {
        }

        private void m_Trackbar_MouseUp(object sender, MouseEventArgs e)
        {
        }

        private void m_VideoPanel_MouseDoubleClick(object sender, MouseEventArgs e)
        {
        }

        private void m_VideoPanel_MouseDown(object sender, MouseEventArgs e)
        {
        }

        private void m_VideoPanel_MouseUp(object sender, MouseEventArgs e)
        {
        }

        private void TimerSync_Tick(object sender, EventArgs e)
        {
        }

        private void TimerStatus_Tick(object sender, EventArgs e)
        {
        }

        private void MainForm_DragEnter(object sender, DragEventArgs e)
        {
        }

        private void MainForm_DragDrop(object sender, DragEventArgs e)
        {
        }

        private void MainForm_KeyDown(object sender, KeyEventArgs e)
        {
        }
    }
}
