/*
 * Holds the player's settings as a tree of plain objects: a Configuration root owns one version
 * record and three settings sections. Each of these is built with defaults in the root's
 * constructor, so a new root has no null section. GeneralSettings carries window, playback and
 * display flags plus two recent-item arrays, and FilePosition pairs a file name with a stored
 * position. Every member is a public read-write property, and each class has a parameterless
 * constructor.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Serialization;
using YAXLib;

namespace MediaPlayerDotNet.Config
{
    public class Configuration
    {
        /// <summary>
        /// Creating every section here lets callers read, for example, GeneralSettings.Volume from
        /// a new Configuration without null checks. A setter can still replace a section with null
        /// afterwards.
        /// </summary>
        public Configuration()
        {
            ConfigVersion = new Version();
            GeneralSettings = new GeneralSettings();
            DirectShowSettings = new DirectShowSettings();
            VideoRendererSettings = new VideoRendererSettings();
        }

        public Version ConfigVersion { get; set; }
        public GeneralSettings GeneralSettings { get; set; }
        public DirectShowSettings DirectShowSettings { get; set; }
        public VideoRendererSettings VideoRendererSettings { get; set; }
    }

    public class Version
    {
        /// <summary>
        /// A new Version reads 2.0 from these constants. Because Major and Minor are settable, an
        /// instance can later hold a pair that differs from the constants.
        /// </summary>
        public const int CONFIG_VER_MAJOR = 2;
        public const int CONFIG_VER_MINOR = 0;

        public Version()
        {
            Major = CONFIG_VER_MAJOR;
            Minor = CONFIG_VER_MINOR;
        }

        public int Major { get; set; }
        public int Minor { get; set; }
    }

    public class GeneralSettings
    {
        private string[] recentFiles;
        private FilePosition[] recentPlaybackPositions;

        /// <summary>
        /// A new instance starts with the menu, status and caption bars shown, volume at 100 with
        /// mute off, and an empty WindowBounds with the Normal window state.
        /// </summary>
        public GeneralSettings()
        {
            UseDebugDialog = false;
            OptionsDialogSelectedNodePath = string.Empty;
            ShowPlayerStats = false;
            ResumePlaybackPosition = false;

            ShowMenuBar = true;
            ShowStatusBar = true;
            ShowCaptionBar = true;

            AutoHideControlBar = false;

            LockToAspectRatio = false;
            SnapToScreenEdges = false;
            AlwaysOnTop = false;
            LockWindowSize = false;
            LastSelectedMediaFileName = string.Empty;
            Volume = 100;
            Mute = false;
            ResizeWindowToFitVideo = true;
            ResetWindowSize = true;
            RememberWindowSizePos = false;

            WindowBounds = Rectangle.Empty;
            WindowState = FormWindowState.Normal;

            PlayerStartupMode = PlayerStartupMode.Normal;

            SeekBarSizeInFullScreen = SeekBarSize.Medium;
            AlwaysOnTopMode = AlwaysOnTopMode.Always;
        }

        /// <summary>
        /// Both getters replace a null field with a zero-length array and keep it. Assigning null
        /// and then reading therefore yields an empty array, not null, and later reads return that
        /// same array.
        /// </summary>
        public string[] RecentMediaFiles { get { return recentFiles ?? (recentFiles = new string[0]); } set { recentFiles = value; } }
        public FilePosition[] RecentPlaybackPositions { get { return recentPlaybackPositions ?? (recentPlaybackPositions = new FilePosition[0]); } set { recentPlaybackPositions = value; } }
        public string OptionsDialogSelectedNodePath { get; set; }
        public PlayerStartupMode PlayerStartupMode { get; set; }
        public bool ShowPlayerStats { get; set; }
        public bool ResumePlaybackPosition { get; set; }
        public bool ShowMenuBar { get; set; }
        public bool ShowStatusBar { get; set; }
        public bool ShowCaptionBar { get; set; }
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
        public Rectangle WindowBounds { get; set; }
        public FormWindowState WindowState { get; set; }
        public bool UseDebugDialog { get; set; }
        public SeekBarSize SeekBarSizeInFullScreen { get; set; }
        public AlwaysOnTopMode AlwaysOnTopMode { get; set; }
    }

    public class FilePosition
    {
        /// <summary>
        /// Leaves FileName null and Position at zero.
        /// </summary>
        public FilePosition()
        {
        }

        public FilePosition(string filename, long position)
        {
            FileName = filename;
            Position = position;
        }
        public string FileName { get; set; }
        public long Position { get; set; }
    }
}
