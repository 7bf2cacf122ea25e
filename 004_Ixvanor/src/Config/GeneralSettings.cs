/*
 * Holds the player's general user settings: recent files and playback positions, window layout and
 * state, visible bars and panels, volume, hang handling and scaler UI choices. The constructor
 * sets every default. The two recent-item arrays and the audio script guard against null, so code
 * reading those three never sees null after construction.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Ixvanor.Config
{
    public class GeneralSettings
    {
        /// <summary>
        /// Defaults worth knowing: volume 100 with mute off and a hang timeout of 15. The caption,
        /// menu, status and seek bars are shown and the sidebar is hidden. Window bounds start
        /// empty with a normal window state, and each of the four scaler UI slots gets its own
        /// fresh ScalerUiSettings.
        /// </summary>
        public GeneralSettings()
        {
            OptionsDialogSelectedNodePath = string.Empty;
            LumaUpscalerUiSettings = new ScalerUiSettings();
            ChromaUpscalerUiSettings = new ScalerUiSettings();
            LumaDownscalerUiSettings = new ScalerUiSettings();
            ChromaDownscalerUiSettings = new ScalerUiSettings();
            LastSelectedMediaFileName = string.Empty;
            PlayerStartupMode = PlayerStartupMode.Normal;
            ShowPlayerStats = false;
            ResumePlaybackPosition = false;
            ResizeWindowToFitVideo = true;
            ResetWindowSize = true;
            RememberWindowSizePos = false;
            LaunchMediaInFullScreen = false;
            WindowBounds = Rectangle.Empty;
            WindowState = FormWindowState.Normal;
            ShowMenuBar = true;
            ShowStatusBar = true;
            ShowCaptionBar = true;
            ShowSeekBar = true;
            ShowSidebar = false;
            ShowSidebarButtons = false;
            ShowVideoInfoBottomLeft = false;
            ShowVideoInfoAboveSidebar = false;
            ShowVideoInfoBelowSidebar = false;
            AutoHideControlBar = false;
            LockToAspectRatio = false;
            SnapToScreenEdges = false;
            AlwaysOnTop = false;
            LockWindowSize = false;
            Volume = 100;
            Mute = false;
            UseDebugDialog = false;
            ForceCrashOnAppHang = false;
            AppHangTimeoutSeconds = 15;
            SeekBarSizeInFullScreen = SeekBarSize.Medium;
            AlwaysOnTopMode = AlwaysOnTopMode.Always;
            UseDarkThemeControlBar = false;
            DoNotShowGetExtensionsDialog = false;
            m_AudioScript = new AudioScript();
        }

        /// <summary>
        /// The constructor leaves this null; the RecentMediaFiles getter creates the array on first
        /// read.
        /// </summary>
        private string[] m_RecentMediaFiles;

        public string[] RecentMediaFiles
        {
            // A null backing value becomes a zero-length array on the next read, and that array is
            // kept. Callers can therefore loop or take Length without a null check, and assigning
            // null simply resets the list to empty.
            get { return m_RecentMediaFiles ?? (m_RecentMediaFiles = new string[0]); }
            set { m_RecentMediaFiles = value; }
        }

        /// <summary>
        /// Follows the same lazy rule as the recent files: it reads back as a zero-length array
        /// when unset or set to null.
        /// </summary>
        private FilePosition[] m_RecentPlaybackPositions;

        public FilePosition[] RecentPlaybackPositions
        {
            get { return m_RecentPlaybackPositions ?? (m_RecentPlaybackPositions = new FilePosition[0]); }
            set { m_RecentPlaybackPositions = value; }
        }

        public string OptionsDialogSelectedNodePath { get; set; }
        public ScalerUiSettings LumaUpscalerUiSettings { get; set; }
        public ScalerUiSettings ChromaUpscalerUiSettings { get; set; }
        public ScalerUiSettings LumaDownscalerUiSettings { get; set; }
        public ScalerUiSettings ChromaDownscalerUiSettings { get; set; }
        public PlayerStartupMode PlayerStartupMode { get; set; }
        public bool ShowPlayerStats { get; set; }
        public bool ResumePlaybackPosition { get; set; }
        public bool ShowMenuBar { get; set; }
        public bool ShowStatusBar { get; set; }
        public bool ShowCaptionBar { get; set; }
        /// <summary>
        /// The View menu's "on load" toggles that no other setting covers: the seek bar, the
        /// sidebar and its buttons, and the three places of the video information.
        /// </summary>
        public bool ShowSeekBar { get; set; }
        public bool ShowSidebar { get; set; }
        public bool ShowSidebarButtons { get; set; }
        public bool ShowVideoInfoBottomLeft { get; set; }
        public bool ShowVideoInfoAboveSidebar { get; set; }
        public bool ShowVideoInfoBelowSidebar { get; set; }
        public bool AutoHideControlBar { get; set; }
        public bool LockToAspectRatio { get; set; }
        public bool SnapToScreenEdges { get; set; }
        public bool AlwaysOnTop { get; set; }
        public bool LockWindowSize { get; set; }
        public string LastSelectedMediaFileName { get; set; }
        public int Volume { get; set; }
        public bool Mute { get; set; }
        public bool ResizeWindowToFitVideo { get; set; }
        public bool ResetWindowSize { get; set; }
        public bool RememberWindowSizePos { get; set; }
        public bool LaunchMediaInFullScreen { get; set; }
        /// <summary>
        /// Starts as Rectangle.Empty, with position and size all zero, until bounds are stored.
        /// </summary>
        public Rectangle WindowBounds { get; set; }
        public FormWindowState WindowState { get; set; }
        public bool UseDebugDialog { get; set; }
        public bool ForceCrashOnAppHang { get; set; }
        public int AppHangTimeoutSeconds { get; set; }
        public SeekBarSize SeekBarSizeInFullScreen { get; set; }
        public AlwaysOnTopMode AlwaysOnTopMode { get; set; }
        public bool UseDarkThemeControlBar { get; set; }
        public bool DoNotShowGetExtensionsDialog { get; set; }

        /// <summary>
        /// The constructor fills this with a new AudioScript.
        /// </summary>
        private AudioScript m_AudioScript;

        public AudioScript AudioScript
        {
            get { return m_AudioScript; }
            // Null assignments are dropped and the current script is kept, so AudioScript can
            // never become null; to reset it, assign a new AudioScript instead.
            set
            {
                if (value == null)
                    return;

                m_AudioScript = value;
            }
        }
    }
}
