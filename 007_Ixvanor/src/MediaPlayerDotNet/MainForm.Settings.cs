/*
 * Reads and writes the player's settings file and keeps the window and its menus in step with
 * m_Config. LoadSettings runs at startup: it replaces m_Config from the file, sizes the window,
 * sets the bars and subscribes to PlayerControl.SettingsChanged. SaveSettingsOnClose undoes that
 * subscription, records the window's bounds and state, and writes the file. Every change made
 * here, or reported through SettingsChanged, enables the Quick Save items; SaveSettings disables
 * them again. The recent-files list is stored in the settings and copied into both the menu bar
 * and the context menu, and m_RecentFileItems tracks those copies so they can be rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Ixvanor;
using Ixvanor.Config;

namespace MediaPlayerDotNet
{
    public partial class MainForm
    {
        // How many files File > Recent Files lists.
        private const int MAX_RECENT_FILES = 10;

        /// <summary>
        /// Holds defaults until LoadSettings replaces the whole object.
        /// </summary>
        private Configuration m_Config = new Configuration();

        /// <summary>
        /// Holds the items added to both Recent Files menus, so the next rebuild can dispose all of
        /// them.
        /// </summary>
        private readonly List<ToolStripItem> m_RecentFileItems = new List<ToolStripItem>();

        /// <summary>
        /// Reads the settings file (defaults when it is missing or unreadable) and applies what the
        /// window uses: its size and place, the bars shown on load, always on top, the menus.
        /// </summary>
        private void LoadSettings()
        {
            m_Config = ConfigurationSerializer.Load(AppPath.GetUserAppConfigFilePath());
            var settings = m_Config.GeneralSettings;

            // The border goes first: changing it keeps the client size, not the bounds.
            if (!settings.ShowCaptionBar)
            {
                FormBorderStyle = FormBorderStyle.None;
            }
            // Empty bounds mean no size was ever stored, and the designer's size is kept.
            if (settings.RememberWindowSizePos && settings.WindowBounds != Rectangle.Empty)
            {
                Bounds = settings.WindowBounds;
            }
            // The Maximized startup mode wins even with remembering off. Otherwise the window is
            // maximized only when remembering is on and the saved state is Maximized.
            if (settings.PlayerStartupMode == PlayerStartupMode.Maximized ||
                settings.RememberWindowSizePos && settings.WindowState == FormWindowState.Maximized)
            {
                WindowState = FormWindowState.Maximized;
            }

            menu.Visible = settings.ShowMenuBar;
            statusStrip.Visible = settings.ShowStatusBar;
            m_Trackbar.Visible = settings.ShowSeekBar;

            // Needs the loaded m_Config, so it must come after the load above.
            ApplyAlwaysOnTop();
            UpdateViewMenus();
            UpdateRecentFilesMenus();
            // After this point, any settings change an extension reports enables Quick Save; the
            // handler is removed in SaveSettingsOnClose.
            PlayerControl.SettingsChanged += PlayerControl_SettingsChanged;
        }

        /// <summary>
        /// Keeps the window's size, place and state, and writes the settings file.
        /// </summary>
        private void SaveSettingsOnClose()
        {
            PlayerControl.SettingsChanged -= PlayerControl_SettingsChanged;

            var settings = m_Config.GeneralSettings;
            // While maximized or minimized, Bounds does not give the normal window, so
            // RestoreBounds is stored instead and the next start gets the normal size back.
            settings.WindowBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            // Minimized is stored as Normal, so the next start never opens minimized; Maximized is
            // kept.
            settings.WindowState = WindowState == FormWindowState.Minimized ? FormWindowState.Normal : WindowState;
            SaveSettings();
        }

        private void SaveSettings()
        {
            ConfigurationSerializer.Save(m_Config, AppPath.GetUserAppConfigFilePath());
            // The file now matches m_Config, so Quick Save is disabled.
            SetSettingsChanged(false);
        }

        /// <summary>
        /// Quick Save is enabled while there are changes that are not in the file yet.
        /// </summary>
        private void SetSettingsChanged(bool changed)
        {
            menuFileRuntimeConfigSave.Enabled = changed;
            m_ContextMenu_File_RuntimeConfig.Enabled = changed;
        }

        private void PlayerControl_SettingsChanged(object sender, EventArgs e)
        {
            SetSettingsChanged(true);
        }

        /// <summary>
        /// Keeps the window above the others when the settings ask it to: always, or only while
        /// playing.
        /// </summary>
        private void ApplyAlwaysOnTop()
        {
            var settings = m_Config.GeneralSettings;
            // The cast reaches PlayerState, which is implemented explicitly.
            var player = this as IPlayerControl;
            // For example, with AlwaysOnTop on, a mode other than Always and the player paused,
            // onTop is false.
            var onTop = settings.AlwaysOnTop &&
                        (settings.AlwaysOnTopMode == AlwaysOnTopMode.Always ||
                         player != null && player.PlayerState == PlayerState.Playing);
            if (TopMost != onTop)
            {
                TopMost = onTop;
            }
        }

        /// <summary>
        /// Puts filename first in the recent files, without duplicates, keeping at most
        /// MAX_RECENT_FILES, and rebuilds both menus.
        /// </summary>
        private void AddToRecentFiles(string filename)
        {
            var settings = m_Config.GeneralSettings;
            // For example, with [b, a, c] stored and a opened, the list becomes [a, b, c]. Names
            // are compared exactly, including case.
            settings.RecentMediaFiles = new[] {filename}
                .Concat(settings.RecentMediaFiles.Where(file => file != filename))
                .Take(MAX_RECENT_FILES)
                .ToArray();
            UpdateRecentFilesMenus();
            SetSettingsChanged(true);
        }

        /// <summary>
        /// Lists the recent files, newest first, above the separator of each Recent Files menu.
        /// </summary>
        private void UpdateRecentFilesMenus()
        {
            // Old items from both menus are disposed before new ones are added, so repeated
            // rebuilds don't pile up entries.
            foreach (var item in m_RecentFileItems)
            {
                item.Dispose();
            }
            m_RecentFileItems.Clear();

            var files = m_Config.GeneralSettings.RecentMediaFiles;
            AddRecentFileItems(menuFileRecentFiles.DropDownItems, m_SeparatorRecentFilesList, files);
            AddRecentFileItems(m_ContextMenu_File_RecentFiles.DropDownItems, m_ContextMenu_SeparatorRecentFiles, files);
        }

        private void AddRecentFileItems(ToolStripItemCollection items, ToolStripItem separator, string[] files)
        {
            foreach (var file in files)
            {
                // Each click handler captures its own file name.
                var filename = file;
                var item = new ToolStripMenuItem(filename, null, (sender, e) => OpenMedia(filename));
                // Each item goes in at the separator's current index, which pushes the separator
                // down, so the list keeps its order: for [a, b] the menu shows a, b, then the
                // separator.
                items.Insert(items.IndexOf(separator), item);
                m_RecentFileItems.Add(item);
            }
            // The separator is hidden when the list is empty.
            separator.Visible = files.Length > 0;
        }

        private void QuickSave(object sender, EventArgs e)
        {
            // Extensions are told before the write and after it; anything they put into m_Config
            // on the first event is saved with the rest.
            PlayerControl.OnSettingsCommitting();
            SaveSettings();
            PlayerControl.OnSettingsCommitted();
        }

        private void ClearRecentFiles(object sender, EventArgs e)
        {
            // An empty array rather than null, because AddRecentFileItems loops over the list and
            // reads its Length.
            m_Config.GeneralSettings.RecentMediaFiles = new string[0];
            UpdateRecentFilesMenus();
            SetSettingsChanged(true);
        }

        /// <summary>
        /// The View menu and its context-menu twin show the "on load" settings.
        /// </summary>
        private void UpdateViewMenus()
        {
            var settings = m_Config.GeneralSettings;
            // Checked only when both bars are on; menu bar on and status bar off shows unchecked.
            SetChecked(menuViewShowUiOnLoad, m_ContextMenu_Config_ShowUiOnLoad, settings.ShowMenuBar && settings.ShowStatusBar);
            SetChecked(menuViewShowTitleBarOnLoad, m_ContextMenu_Config_ShowTitleBarOnLoad, settings.ShowCaptionBar);
            SetChecked(menuViewShowTrackbarOnLoad, m_ContextMenu_Config_ShowTrackbarOnLoad, settings.ShowSeekBar);
            SetChecked(menuViewShowSidebarOnLoad, m_ContextMenu_Config_ShowSidebarOnLoad, settings.ShowSidebar);
            SetChecked(menuViewLeftBottom, m_ContextMenu_Config_LeftBottom, settings.ShowVideoInfoBottomLeft);
            SetChecked(menuViewLeftAbove, m_ContextMenu_Config_LeftAbove, settings.ShowVideoInfoAboveSidebar);
            SetChecked(menuViewLeftBelow, m_ContextMenu_Config_LeftBelow, settings.ShowVideoInfoBelowSidebar);
            SetChecked(menuViewShowSidebarButtons, m_ContextMenu_Config_ShowSidebarButtons, settings.ShowSidebarButtons);
        }

        /// <summary>
        /// Keeps the menu bar item and its context-menu twin showing the same check mark.
        /// </summary>
        private static void SetChecked(ToolStripMenuItem barItem, ToolStripMenuItem contextItem, bool isChecked)
        {
            barItem.Checked = isChecked;
            contextItem.Checked = isChecked;
        }

        /// <summary>
        /// These handlers change only the saved "on load" values; the window itself changes only
        /// when LoadSettings next reads them.
        /// </summary>
        private void ViewSettingChanged()
        {
            UpdateViewMenus();
            SetSettingsChanged(true);
        }

        private void menuViewShowUiOnLoad_Click(object sender, EventArgs e)
        {
            // The UI is the menu bar and the status bar.
            var settings = m_Config.GeneralSettings;
            // Both bars follow the check mark: if either was off (unchecked), the click turns both
            // on; if both were on, it turns both off.
            settings.ShowMenuBar = settings.ShowStatusBar = !menuViewShowUiOnLoad.Checked;
            ViewSettingChanged();
        }

        private void menuViewShowTitleBarOnLoad_Click(object sender, EventArgs e)
        {
            m_Config.GeneralSettings.ShowCaptionBar = !m_Config.GeneralSettings.ShowCaptionBar;
            ViewSettingChanged();
        }

        private void menuViewShowTrackbarOnLoad_Click(object sender, EventArgs e)
        {
            m_Config.GeneralSettings.ShowSeekBar = !m_Config.GeneralSettings.ShowSeekBar;
            ViewSettingChanged();
        }

        private void menuViewShowSidebarOnLoad_Click(object sender, EventArgs e)
        {
            m_Config.GeneralSettings.ShowSidebar = !m_Config.GeneralSettings.ShowSidebar;
            ViewSettingChanged();
        }

        private void menuViewLeftBottom_Click(object sender, EventArgs e)
        {
            m_Config.GeneralSettings.ShowVideoInfoBottomLeft = !m_Config.GeneralSettings.ShowVideoInfoBottomLeft;
            ViewSettingChanged();
        }

        private void menuViewLeftAbove_Click(object sender, EventArgs e)
        {
            m_Config.GeneralSettings.ShowVideoInfoAboveSidebar = !m_Config.GeneralSettings.ShowVideoInfoAboveSidebar;
            ViewSettingChanged();
        }

        private void menuViewLeftBelow_Click(object sender, EventArgs e)
        {
            m_Config.GeneralSettings.ShowVideoInfoBelowSidebar = !m_Config.GeneralSettings.ShowVideoInfoBelowSidebar;
            ViewSettingChanged();
        }

        private void menuViewShowSidebarButtons_Click(object sender, EventArgs e)
        {
            m_Config.GeneralSettings.ShowSidebarButtons = !m_Config.GeneralSettings.ShowSidebarButtons;
            ViewSettingChanged();
        }
    }
}
