using System;
using System.Threading;
using System.Windows.Forms;
using Ixvanor;
using Ixvanor.VideoPlayer.UserControls;

namespace MediaPlayerDotNet
{
    /// <summary>
    /// The main window: it holds the settings and the player, and routes the menus, buttons, keys
    /// and timers to them. The code half is split by job: settings (MainForm.Settings.cs), command
    /// line (MainForm.CommandLine.cs), playback (MainForm.Player.cs) and the other windows
    /// (MainForm.Windows.cs).
    /// </summary>
    public partial class MainForm : Form
    {
        // How long the mouse must rest over the video before the control bar hides itself.
        private static readonly TimeSpan AutoHideDelay = TimeSpan.FromSeconds(3);

        private DateTime m_LastMouseMove = DateTime.UtcNow;
        private bool m_ContextMenuOpen;

        public MainForm()
        {
            InitializeComponent();
            LoadSettings();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        public void HandleException(object sender, ThreadExceptionEventArgs e)
        {
            HandleException(e.Exception);
        }

        public void HandleException(object sender, UnhandledExceptionEventArgs e)
        {
            HandleException((Exception) e.ExceptionObject, e.IsTerminating);
        }

        public void HandleException(Exception exception)
        {
            HandleException(exception, false);
        }

        /// <summary>
        /// Shows the error box on the UI thread; a terminating exception is critical.
        /// </summary>
        private void HandleException(Exception exception, bool critical)
        {
            if (InvokeRequired && !IsDisposed)
            {
                Invoke((MethodInvoker) (() => HandleException(exception, critical)));
                return;
            }
            ExceptionBox.Show(IsDisposed ? null : this, exception, critical);
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            ListenForOtherInstances();
            timerGui.Start();
            timeHider.Start();
            m_GuiTimer.Start();
            m_TimerStatus.Start();
            m_TimerInit.Start();
            SetUpPlayerControl();
            LoadExtensions();
        }

        private void MainForm_Shown(object sender, EventArgs e)
        {
            RaisePlayerLoaded();
            OpenCommandLineFile();
        }

        private void MainForm_Activated(object sender, EventArgs e)
        {
            // Coming back to the window shows the control bar again.
            m_LastMouseMove = DateTime.UtcNow;
        }

        private void MainForm_Resize(object sender, EventArgs e)
        {
            PlaceCaptionButtons();
        }

        private void MainForm_ResizeEnd(object sender, EventArgs e)
        {
            if (m_Config.GeneralSettings.LockToAspectRatio && WindowState == FormWindowState.Normal)
            {
                FitAspectRatio();
            }
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            m_TimerSync.Stop();
            timerGui.Stop();
            timeHider.Stop();
            m_GuiTimer.Stop();
            m_TimerStatus.Stop();
            m_TimerInit.Stop();
            ClosePlayer();
            SaveSettingsOnClose();
            DestroyExtensions();
        }

        private void TimerInit_Tick(object sender, EventArgs e)
        {
            // Deferred start-up work runs once, after the window is up.
            m_TimerInit.Stop();
            if (m_Config.GeneralSettings.PlayerStartupMode == Ixvanor.Config.PlayerStartupMode.FullScreen)
            {
                GoFullScreen();
            }
        }

        private void m_ContextMenu_File_Exit_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void Minimize(object sender, EventArgs e)
        {
            WindowState = FormWindowState.Minimized;
        }

        private void ResizeButton(object sender, EventArgs e)
        {
            WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
        }

        private void AnyButton_MouseDown(object sender, MouseEventArgs e)
        {
            // The caption buttons take the press themselves: the window is not dragged by it.
            m_LastMouseMove = DateTime.UtcNow;
        }

        private void AnyButton_MouseUp(object sender, MouseEventArgs e)
        {
            m_LastMouseMove = DateTime.UtcNow;
        }

        private void m_ContextMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The control bar stays up while the menu is open.
            m_ContextMenuOpen = true;
            panel8.Visible = true;
        }

        private void m_ContextMenu_Opened(object sender, EventArgs e)
        {
            m_LastMouseMove = DateTime.UtcNow;
        }

        private void m_ContextMenu_Closed(object sender, ToolStripDropDownClosedEventArgs e)
        {
            m_ContextMenuOpen = false;
            m_LastMouseMove = DateTime.UtcNow;
        }

        private void m_VideoPanel_MouseMove(object sender, MouseEventArgs e)
        {
            m_LastMouseMove = DateTime.UtcNow;
        }

        private void timerGui_Tick(object sender, EventArgs e)
        {
            PlaceCaptionButtons();
        }

        /// <summary>
        /// Without a title bar, the caption buttons stand in the window's top right corner.
        /// </summary>
        private void PlaceCaptionButtons()
        {
            panel6.Visible = FormBorderStyle == FormBorderStyle.None;
            if (panel6.Visible)
            {
                panel6.Location = new System.Drawing.Point(ClientSize.Width - panel6.Width, 0);
                panel6.BringToFront();
            }
        }

        private void GuiTimer_Tick(object sender, EventArgs e)
        {
            ApplyAlwaysOnTop();
        }

        private void timeHider_Tick(object sender, EventArgs e)
        {
            // The control bar hides while the mouse rests over the video, when the settings ask it to.
            var hide = m_Config.GeneralSettings.AutoHideControlBar && !m_ContextMenuOpen && DateTime.UtcNow - m_LastMouseMove > AutoHideDelay &&
                       m_VideoPanel.ClientRectangle.Contains(m_VideoPanel.PointToClient(Cursor.Position));
            if (panel8.Visible == hide)
            {
                panel8.Visible = !hide;
            }
        }
    }
}
