using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Ixvanor;
using Ixvanor.VideoPlayer.UserControls;
using MediaPlayerDotNet.Properties;
using VideoInfoForm = Ixvanor.GUI.VideoInfo.VideoInfoForm;

namespace MediaPlayerDotNet
{
    public partial class MainForm
    {
        private IContainer components = null;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel labelMode;
        private ToolStripStatusLabel labelType;
        private ToolStripStatusLabel labelOsdSummary;
        private ToolStripStatusLabel labelResolution;
        
        private Timer m_TimerSync;

        private MenuStripEx menu;
        private ToolStripMenuItem menuFile;
        private ToolStripMenuItem menuFileOpenLocation;
        private ToolStripMenuItem menuFileFileOpen;
        private ToolStripMenuItem menuFileRuntimeConfigSave;
        private ToolStripSeparator m_SeparatorRecentFiles;
        private ToolStripMenuItem menuFileRecentFiles;
        private ToolStripSeparator m_SeparatorRecentFilesList;
        private ToolStripMenuItem menuFileRecentFilesClear;
        private ToolStripSeparator m_SeparatorExit;
        private ToolStripMenuItem menuFileExit;
        private ToolStripMenuItem menuPlayback;
        private ToolStripMenuItem menuPlayback50;
        private ToolStripMenuItem menuPlayback75;
        private ToolStripMenuItem menuPlayback100;
        private ToolStripMenuItem menuPlayback200;
        private ToolStripMenuItem menuPlaybackFullscreen;
        private ToolStripMenuItem menuPlaybackOptions;
        private ToolStripMenuItem menuPlay;
        private ToolStripMenuItem menuPlayChapters;
        private ToolStripMenuItem menuPlayAudio;
        private ToolStripMenuItem menuPlayVideo;
        private ToolStripMenuItem menuPlaySubtitles;
        private ToolStripMenuItem menuPlayEditions;
        private ToolStripMenuItem menuPlayNavigate;
        private ToolStripMenuItem menuView;
        private ToolStripMenuItem menuViewShowUiOnLoad;
        private ToolStripMenuItem menuViewShowSidebarOnLoad;
        private ToolStripMenuItem menuViewShowTrackbarOnLoad;
        private ToolStripMenuItem menuViewLeftBottom;
        private ToolStripMenuItem menuViewLeftAbove;
        private ToolStripMenuItem menuViewLeftBelow;
        private ToolStripMenuItem menuViewShowSidebarButtons;
        private ToolStripMenuItem menuHelp;
        private ToolStripMenuItem menuHelpShortcuts;
        private ToolStripMenuItem menuHelpAbout;

        private ContextMenuStrip m_ContextMenu;
        private ToolStripMenuItem m_ContextMenu_File;
        private ToolStripMenuItem m_ContextMenu_File_OpenLocation;
        private ToolStripMenuItem m_ContextMenu_File_Open;
        private ToolStripMenuItem m_ContextMenu_File_RuntimeConfig;
        private ToolStripMenuItem m_ContextMenu_File_RecentFiles;
        private ToolStripSeparator m_ContextMenu_SeparatorRecentFiles;
        private ToolStripMenuItem m_ContextMenu_File_RecentFilesClear;
        private ToolStripSeparator m_ContextMenu_SeparatorFile;
        private ToolStripMenuItem m_ContextMenu_Playback;
        private ToolStripMenuItem m_ContextMenu_Playback_Mute;
        private ToolStripMenuItem m_ContextMenu_Playback_50;
        private ToolStripMenuItem m_ContextMenu_Playback_75;
        private ToolStripMenuItem m_ContextMenu_Playback_100;
        private ToolStripMenuItem m_ContextMenu_Playback_200;
        private ToolStripMenuItem m_ContextMenu_Playback_Fullscreen;
        private ToolStripMenuItem m_ContextMenu_Config;
        private ToolStripMenuItem m_ContextMenu_Config_ShowUiOnLoad;
        private ToolStripMenuItem m_ContextMenu_Config_ShowTitleBarOnLoad;
        private ToolStripMenuItem m_ContextMenu_Config_ShowTrackbarOnLoad;
        private ToolStripMenuItem m_ContextMenu_Config_ShowSidebarOnLoad;
        private ToolStripMenuItem m_ContextMenu_Config_LeftBottom;
        private ToolStripMenuItem m_ContextMenu_Config_LeftAbove;
        private ToolStripMenuItem m_ContextMenu_Config_LeftBelow;
        private ToolStripMenuItem m_ContextMenu_Config_ShowSidebarButtons;
        private ToolStripMenuItem m_ContextMenu_Play;
        private ToolStripSeparator m_ContextMenu_SeparatorPlay;
        private ToolStripMenuItem m_ContextMenu_Play_Play;
        private ToolStripMenuItem m_ContextMenu_Play_Pause;
        private ToolStripMenuItem m_ContextMenu_Chapters;
        private ToolStripSeparator m_ContextMenu_SeparatorStreams;
        private ToolStripMenuItem m_ContextMenu_Audio;
        private ToolStripMenuItem m_ContextMenu_Video;
        private ToolStripMenuItem m_ContextMenu_Subtitles;
        private ToolStripMenuItem m_ContextMenu_Editions;
        private ToolStripMenuItem m_ContextMenu_Navigate;
        private ToolStripMenuItem m_ContextMenu_Navigate_Next;
        private ToolStripMenuItem m_ContextMenu_Navigate_Previous;
        private ToolStripMenuItem m_ContextMenu_Navigate_Reset;
        private ToolStripMenuItem m_ContextMenu_Speed;
        private ToolStripMenuItem m_ContextMenu_Speed_Decrease;
        private ToolStripMenuItem m_ContextMenu_Speed_Increase;
        private ToolStripMenuItem m_ContextMenu_Speed_Reset;
        private ToolStripSeparator m_ContextMenu_SeparatorHelp;
        private ToolStripMenuItem m_ContextMenu_Help;
        private ToolStripMenuItem m_ContextMenu_About;
        private ToolStripMenuItem m_ContextMenu_File_Exit;

        private Panel panel1;
        private Panel panel2;
        private VideoPanel m_VideoPanel;
        private ToolStripMenuItem m_ContextMenu_Playback_Options;
        private VideoTrackBar m_Trackbar;
        private Panel panel5;
        private ButtonEx m_PlayPauseButton;
        private Panel panel6;
        private ButtonEx m_NextButton;
        private ButtonEx m_CloseButton;
        private ButtonEx m_EjectButton;
        private Panel panel3;
        private Timer m_GuiTimer;
        private ButtonEx m_PrevButton;
        private Panel panel4;
        private Panel panel7;
        private ToolTip tipTrackbar;
        private ButtonEx m_FullscreenButton;
        private ButtonEx m_MinimizeButton;
        private ToolStripMenuItem menuViewShowTitleBarOnLoad;
        private Timer timerGui;
        private Timer timeHider;
        private Timer m_TimerInit;
        private Timer m_TimerStatus;
        private Panel panel8;
        private ButtonEx m_DecreaseSpeedButton;
        private ButtonEx m_IncreaseSpeedButton;
        private ToolStripMenuItem menuViewVideoInfo;
        private ToolStripMenuItem menuViewConsole;
        private ToolStripMenuItem m_ContextMenu_Config_Console;
        private ToolStripMenuItem m_ContextMenu_Config_VideoInfo;
        private ToolStripSeparator m_ContextMenu_Config_SeparatorVideoInfo;
        private ToolStripSeparator m_ContextMenu_Playback_SeparatorOptions;
        private ToolStripMenuItem menuPlaybackMute;
        private ToolStripMenuItem menuPlaybackReset;
        private ToolStripMenuItem menuPlaybackPlay;
        private ToolStripMenuItem menuPlaybackPause;
        private ToolStripMenuItem menuPlaybackNext;
        private ToolStripMenuItem menuPlaybackPrevious;
        private ToolStripMenuItem menuPlaybackSpeedSubmenu;
        private ToolStripMenuItem menuPlaybackSpeedDecrease;
        private ToolStripMenuItem menuPlaybackSpeedIncrease;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripSeparator toolStripSeparator4;
        private ToolStripSeparator toolStripSeparator5;
        private ToolStripMenuItem menuPlaybackSpeedReset;
        private ToolStripSeparator toolStripSeparator6;

        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof (MainForm));
            statusStrip = new StatusStrip();
            labelMode = new ToolStripStatusLabel();
            labelResolution = new ToolStripStatusLabel();
            labelOsdSummary = new ToolStripStatusLabel();
            labelType = new ToolStripStatusLabel();
            m_TimerSync = new Timer(components);
            menu = new MenuStripEx();
            menuFile = new ToolStripMenuItem();
            menuFileOpenLocation = new ToolStripMenuItem();
            menuFileFileOpen = new ToolStripMenuItem();
            menuFileRuntimeConfigSave = new ToolStripMenuItem();
            m_SeparatorRecentFiles = new ToolStripSeparator();
            menuFileRecentFiles = new ToolStripMenuItem();
            m_SeparatorRecentFilesList = new ToolStripSeparator();
            menuFileRecentFilesClear = new ToolStripMenuItem();
            m_SeparatorExit = new ToolStripSeparator();
            menuFileExit = new ToolStripMenuItem();
            menuPlayback = new ToolStripMenuItem();
            menuPlaybackMute = new ToolStripMenuItem();
            menuPlayback50 = new ToolStripMenuItem();
            menuPlayback75 = new ToolStripMenuItem();
            menuPlayback100 = new ToolStripMenuItem();
            menuPlayback200 = new ToolStripMenuItem();
            menuPlaybackFullscreen = new ToolStripMenuItem();
            toolStripSeparator2 = new ToolStripSeparator();
            menuPlaybackOptions = new ToolStripMenuItem();
            menuPlay = new ToolStripMenuItem();
            menuPlaybackPlay = new ToolStripMenuItem();
            menuPlaybackPause = new ToolStripMenuItem();
            toolStripSeparator4 = new ToolStripSeparator();
            menuPlayChapters = new ToolStripMenuItem();
            toolStripSeparator5 = new ToolStripSeparator();
            menuPlayAudio = new ToolStripMenuItem();
            menuPlayVideo = new ToolStripMenuItem();
            menuPlaySubtitles = new ToolStripMenuItem();
            menuPlayEditions = new ToolStripMenuItem();
            menuPlayNavigate = new ToolStripMenuItem();
            menuPlaybackNext = new ToolStripMenuItem();
            menuPlaybackPrevious = new ToolStripMenuItem();
            menuPlaybackReset = new ToolStripMenuItem();
            menuPlaybackSpeedSubmenu = new ToolStripMenuItem();
            menuPlaybackSpeedDecrease = new ToolStripMenuItem();
            menuPlaybackSpeedIncrease = new ToolStripMenuItem();
            menuPlaybackSpeedReset = new ToolStripMenuItem();
            menuView = new ToolStripMenuItem();
            menuViewShowUiOnLoad = new ToolStripMenuItem();
            menuViewShowTitleBarOnLoad = new ToolStripMenuItem();
            menuViewShowTrackbarOnLoad = new ToolStripMenuItem();
            menuViewShowSidebarOnLoad = new ToolStripMenuItem();
            menuViewLeftBottom = new ToolStripMenuItem();
            menuViewLeftAbove = new ToolStripMenuItem();
            menuViewLeftBelow = new ToolStripMenuItem();
            menuViewShowSidebarButtons = new ToolStripMenuItem();
            toolStripSeparator3 = new ToolStripSeparator();
            menuViewVideoInfo = new ToolStripMenuItem();
            menuViewConsole = new ToolStripMenuItem();
            menuHelp = new ToolStripMenuItem();
            menuHelpShortcuts = new ToolStripMenuItem();
            toolStripSeparator6 = new ToolStripSeparator();
            menuHelpAbout = new ToolStripMenuItem();
            m_ContextMenu = new ContextMenuStrip(components);
            m_ContextMenu_File = new ToolStripMenuItem();
            m_ContextMenu_File_OpenLocation = new ToolStripMenuItem();
            m_ContextMenu_File_Open = new ToolStripMenuItem();
            m_ContextMenu_File_RuntimeConfig = new ToolStripMenuItem();
            m_ContextMenu_File_RecentFiles = new ToolStripMenuItem();
            m_ContextMenu_SeparatorRecentFiles = new ToolStripSeparator();
            m_ContextMenu_File_RecentFilesClear = new ToolStripMenuItem();
            m_ContextMenu_SeparatorFile = new ToolStripSeparator();
            m_ContextMenu_Playback = new ToolStripMenuItem();
            m_ContextMenu_Playback_Mute = new ToolStripMenuItem();
            m_ContextMenu_Playback_50 = new ToolStripMenuItem();
            m_ContextMenu_Playback_75 = new ToolStripMenuItem();
            m_ContextMenu_Playback_100 = new ToolStripMenuItem();
            m_ContextMenu_Playback_200 = new ToolStripMenuItem();
            m_ContextMenu_Playback_Fullscreen = new ToolStripMenuItem();
            m_ContextMenu_Config = new ToolStripMenuItem();
            m_ContextMenu_Config_ShowUiOnLoad = new ToolStripMenuItem();
            m_ContextMenu_Config_ShowTitleBarOnLoad = new ToolStripMenuItem();
            m_ContextMenu_Config_ShowTrackbarOnLoad = new ToolStripMenuItem();
            m_ContextMenu_Config_ShowSidebarOnLoad = new ToolStripMenuItem();
            m_ContextMenu_Config_LeftBottom = new ToolStripMenuItem();
            m_ContextMenu_Config_LeftAbove = new ToolStripMenuItem();
            m_ContextMenu_Config_LeftBelow = new ToolStripMenuItem();
            m_ContextMenu_Config_ShowSidebarButtons = new ToolStripMenuItem();
            m_ContextMenu_Config_SeparatorVideoInfo = new ToolStripSeparator();
            m_ContextMenu_Config_VideoInfo = new ToolStripMenuItem();
            m_ContextMenu_Config_Console = new ToolStripMenuItem();
            m_ContextMenu_Play = new ToolStripMenuItem();
            m_ContextMenu_SeparatorPlay = new ToolStripSeparator();
            m_ContextMenu_Play_Play = new ToolStripMenuItem();
            m_ContextMenu_Play_Pause = new ToolStripMenuItem();
            m_ContextMenu_Playback_SeparatorOptions = new ToolStripSeparator();
            m_ContextMenu_Playback_Options = new ToolStripMenuItem();
            m_ContextMenu_Chapters = new ToolStripMenuItem();
            m_ContextMenu_SeparatorStreams = new ToolStripSeparator();
            m_ContextMenu_Audio = new ToolStripMenuItem();
            m_ContextMenu_Video = new ToolStripMenuItem();
            m_ContextMenu_Subtitles = new ToolStripMenuItem();
            m_ContextMenu_Editions = new ToolStripMenuItem();
            m_ContextMenu_Navigate = new ToolStripMenuItem();
            m_ContextMenu_Navigate_Next = new ToolStripMenuItem();
            m_ContextMenu_Navigate_Previous = new ToolStripMenuItem();
            m_ContextMenu_Navigate_Reset = new ToolStripMenuItem();
            m_ContextMenu_Speed = new ToolStripMenuItem();
            m_ContextMenu_Speed_Decrease = new ToolStripMenuItem();
            m_ContextMenu_Speed_Increase = new ToolStripMenuItem();
            m_ContextMenu_Speed_Reset = new ToolStripMenuItem();
            m_ContextMenu_SeparatorHelp = new ToolStripSeparator();
            m_ContextMenu_Help = new ToolStripMenuItem();
            m_ContextMenu_About = new ToolStripMenuItem();
            m_ContextMenu_File_Exit = new ToolStripMenuItem();
            panel1 = new Panel();
            m_VideoPanel = new VideoPanel();
            timerGui = new Timer(components);
            timeHider = new Timer(components);
            panel2 = new Panel();
            panel7 = new Panel();
            m_Trackbar = new VideoTrackBar(components);
            panel5 = new Panel();
            m_PlayPauseButton = new ButtonEx();
            panel3 = new Panel();
            m_DecreaseSpeedButton = new ButtonEx();
            m_IncreaseSpeedButton = new ButtonEx();
            panel4 = new Panel();
            m_NextButton = new ButtonEx();
            m_PrevButton = new ButtonEx();
            panel8 = new Panel();
            tipTrackbar = new ToolTip(components);
            m_CloseButton = new ButtonEx();
            m_EjectButton = new ButtonEx();
            m_FullscreenButton = new ButtonEx();
            m_MinimizeButton = new ButtonEx();
            m_GuiTimer = new Timer(components);
            panel6 = new Panel();
            m_TimerInit = new Timer(components);
            m_TimerStatus = new Timer(components);
            statusStrip.SuspendLayout();
            menu.SuspendLayout();
            m_ContextMenu.SuspendLayout();
            panel1.SuspendLayout();
            panel2.SuspendLayout();
            panel7.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize) (m_Trackbar)).BeginInit();
            panel5.SuspendLayout();
            panel3.SuspendLayout();
            panel4.SuspendLayout();
            panel8.SuspendLayout();
            panel6.SuspendLayout();
            SuspendLayout();
            //
            // statusStrip
            //
            statusStrip.AutoSize = false;
            statusStrip.Items.AddRange(new ToolStripItem[]
                                           {
                                               labelMode,
                                               labelResolution,
                                               labelOsdSummary,
                                               labelType
                                           });
            statusStrip.Location = new Point(0, 267);
            statusStrip.Name = "statusStrip";
            statusStrip.Size = new Size(392, 24);
            statusStrip.TabIndex = 44;
            statusStrip.Text = "statusStrip";
            //
            // labelMode
            //
            labelMode.BorderSides = ToolStripStatusLabelBorderSides.Right;
            labelMode.BorderStyle = Border3DStyle.Etched;
            labelMode.Name = "labelMode";
            labelMode.Overflow = ToolStripItemOverflow.Never;
            labelMode.Size = new Size(43, 19);
            labelMode.Text = "CS";
            labelMode.TextAlign = ContentAlignment.MiddleLeft;
            //
            // labelResolution
            //
            labelResolution.Name = "labelResolution";
            labelResolution.Overflow = ToolStripItemOverflow.Never;
            labelResolution.Size = new Size(47, 19);
            labelResolution.Text = "0x0 to 0x0";
            labelResolution.TextAlign = ContentAlignment.MiddleLeft;
            //
            // labelOsdSummary
            //
            labelOsdSummary.Name = "labelOsdSummary";
            labelOsdSummary.Overflow = ToolStripItemOverflow.Never;
            labelOsdSummary.Size = new Size(249, 19);
            labelOsdSummary.Spring = true;
            labelOsdSummary.Text = "CS";
            labelOsdSummary.TextAlign = ContentAlignment.MiddleRight;
            //
            // labelType
            //
            labelType.BorderSides = ToolStripStatusLabelBorderSides.Left;
            labelType.BorderStyle = Border3DStyle.Etched;
            labelType.Name = "labelType";
            labelType.Overflow = ToolStripItemOverflow.Never;
            labelType.Size = new Size(38, 19);
            labelType.Text = "Auto";
            labelType.TextAlign = ContentAlignment.MiddleRight;
            //
            // m_TimerSync
            //
            m_TimerSync.Interval = 50;
            m_TimerSync.Tick += new EventHandler(TimerSync_Tick);
            //
            // menu
            //
            menu.Dock = DockStyle.None;
            menu.Items.AddRange(new ToolStripItem[]
                                    {
                                        menuFile,
                                        menuPlayback,
                                        menuPlay,
                                        menuView,
                                        menuHelp
                                    });
            menu.Location = new Point(0, 0);
            menu.Name = "menu";
            menu.RenderMode = ToolStripRenderMode.Professional;
            menu.Size = new Size(237, 24);
            menu.TabIndex = 50;
            menu.Text = "menuStrip1";
            //
            // menuFile
            //
            menuFile.DropDownItems.AddRange(new ToolStripItem[]
                                                {
                                                    menuFileOpenLocation,
                                                    menuFileFileOpen,
                                                    menuFileRuntimeConfigSave,
                                                    m_SeparatorRecentFiles,
                                                    menuFileRecentFiles,
                                                    m_SeparatorExit,
                                                    menuFileExit
                                                });
            menuFile.Name = "menuFile";
            menuFile.ShortcutKeys = ((Keys)(((Keys.Shift | Keys.Control) | Keys.O)));
            menuFile.Size = new Size(37, 20);
            menuFile.Text = "File";
            //
            // menuFileOpenLocation
            //
            menuFileOpenLocation.Name = "menuFileOpenLocation";
            menuFileOpenLocation.ShortcutKeyDisplayString = "Ctrl+Shift+O";
            menuFileOpenLocation.Size = new Size(212, 22);
            menuFileOpenLocation.Text = "Open Location...";
            menuFileOpenLocation.Click += new EventHandler(OpenLocation);
            //
            // menuFileFileOpen
            //
            menuFileFileOpen.Name = "menuFileFileOpen";
            menuFileFileOpen.ShortcutKeyDisplayString = "Ctrl+O";
            menuFileFileOpen.Size = new Size(212, 22);
            menuFileFileOpen.Text = "Open";
            menuFileFileOpen.Click += new EventHandler(OpenFileWrapper);
            //
            // menuFileRuntimeConfigSave
            //
            menuFileRuntimeConfigSave.Enabled = false;
            menuFileRuntimeConfigSave.Name = "menuFileRuntimeConfigSave";
            menuFileRuntimeConfigSave.ShortcutKeyDisplayString = "Ctrl+S";
            menuFileRuntimeConfigSave.Size = new Size(212, 22);
            menuFileRuntimeConfigSave.Text = "Quick Save";
            menuFileRuntimeConfigSave.Click += new EventHandler(QuickSave);
            //
            // m_SeparatorRecentFiles
            //
            m_SeparatorRecentFiles.Name = "m_SeparatorRecentFiles";
            m_SeparatorRecentFiles.Size = new Size(209, 6);
            //
            // menuFileRecentFiles
            //
            menuFileRecentFiles.DropDownItems.AddRange(new ToolStripItem[]
                                                           {
                                                               m_SeparatorRecentFilesList,
                                                               menuFileRecentFilesClear
                                                           });
            menuFileRecentFiles.Name = "menuFileRecentFiles";
            menuFileRecentFiles.Size = new Size(212, 22);
            menuFileRecentFiles.Text = "Recent Files";
            //
            // m_SeparatorRecentFilesList
            //
            m_SeparatorRecentFilesList.Name = "m_SeparatorRecentFilesList";
            m_SeparatorRecentFilesList.Size = new Size(119, 6);
            //
            // menuFileRecentFilesClear
            //
            menuFileRecentFilesClear.Name = "menuFileRecentFilesClear";
            menuFileRecentFilesClear.Size = new Size(122, 22);
            menuFileRecentFilesClear.Text = "Clear List";
            menuFileRecentFilesClear.Click += new EventHandler(ClearRecentFiles);
            //
            // m_SeparatorExit
            //
            m_SeparatorExit.Name = "m_SeparatorExit";
            m_SeparatorExit.Size = new Size(209, 6);
            //
            // menuFileExit
            //
            menuFileExit.Name = "menuFileExit";
            menuFileExit.Size = new Size(212, 22);
            menuFileExit.Text = "Exit";
            menuFileExit.Click += new EventHandler(m_ContextMenu_File_Exit_Click);
            //
            // menuPlayback
            //
            menuPlayback.DropDownItems.AddRange(new ToolStripItem[]
                                                    {
                                                        menuPlaybackMute,
                                                        menuPlayback50,
                                                        menuPlayback75,
                                                        menuPlayback100,
                                                        menuPlayback200,
                                                        menuPlaybackFullscreen,
                                                        toolStripSeparator2,
                                                        menuPlaybackOptions
                                                    });
            menuPlayback.Name = "menuPlayback";
            menuPlayback.Size = new Size(44, 20);
            menuPlayback.Text = "Tools";
            //
            // menuPlaybackMute
            //
            menuPlaybackMute.CheckOnClick = true;
            menuPlaybackMute.Name = "menuPlaybackMute";
            menuPlaybackMute.ShortcutKeyDisplayString = "M";
            menuPlaybackMute.Size = new Size(201, 22);
            menuPlaybackMute.Text = "Mute";
            menuPlaybackMute.Click += new EventHandler(Mute);
            //
            // menuPlayback50
            //
            menuPlayback50.Enabled = false;
            menuPlayback50.Name = "menuPlayback50";
            menuPlayback50.ShortcutKeyDisplayString = "Ctrl+G";
            menuPlayback50.Size = new Size(201, 22);
            menuPlayback50.Tag = "50";
            menuPlayback50.Text = "50%";
            menuPlayback50.Click += new EventHandler(menuPlaybackZoom_Click);
            //
            // menuPlayback75
            //
            menuPlayback75.Enabled = false;
            menuPlayback75.Name = "menuPlayback75";
            menuPlayback75.ShortcutKeyDisplayString = "Ctrl+H";
            menuPlayback75.Size = new Size(201, 22);
            menuPlayback75.Tag = "75";
            menuPlayback75.Text = "75%";
            menuPlayback75.Click += new EventHandler(menuPlaybackZoom_Click);
            //
            // menuPlayback100
            //
            menuPlayback100.Enabled = false;
            menuPlayback100.Name = "menuPlayback100";
            menuPlayback100.ShortcutKeyDisplayString = "Ctrl+J";
            menuPlayback100.Size = new Size(201, 22);
            menuPlayback100.Tag = "100";
            menuPlayback100.Text = "100%";
            menuPlayback100.Click += new EventHandler(menuPlaybackZoom_Click);
            //
            // menuPlayback200
            //
            menuPlayback200.Enabled = false;
            menuPlayback200.Name = "menuPlayback200";
            menuPlayback200.ShortcutKeyDisplayString = "Ctrl+K";
            menuPlayback200.Size = new Size(201, 22);
            menuPlayback200.Tag = "200";
            menuPlayback200.Text = "200%";
            menuPlayback200.Click += new EventHandler(menuPlaybackZoom_Click);
            //
            // menuPlaybackFullscreen
            //
            menuPlaybackFullscreen.Enabled = false;
            menuPlaybackFullscreen.Name = "menuPlaybackFullscreen";
            menuPlaybackFullscreen.Size = new Size(201, 22);
            menuPlaybackFullscreen.Text = "Fullscreen";
            menuPlaybackFullscreen.Click += new EventHandler(Fullscreen);
            //
            // toolStripSeparator2
            //
            toolStripSeparator2.Name = "toolStripSeparator2";
            toolStripSeparator2.Size = new Size(198, 6);
            //
            // menuPlaybackOptions
            //
            menuPlaybackOptions.Name = "menuPlaybackOptions";
            menuPlaybackOptions.ShortcutKeyDisplayString = "O";
            menuPlaybackOptions.Size = new Size(201, 22);
            menuPlaybackOptions.Text = "Options...";
            menuPlaybackOptions.Click += new EventHandler(ShowConfig);
            //
            // menuPlay
            //
            menuPlay.DropDownItems.AddRange(new ToolStripItem[]
                                                {
                                                    menuPlaybackPlay,
                                                    menuPlaybackPause,
                                                    toolStripSeparator4,
                                                    menuPlayChapters,
                                                    toolStripSeparator5,
                                                    menuPlayAudio,
                                                    menuPlayVideo,
                                                    menuPlaySubtitles,
                                                    menuPlayEditions,
                                                    menuPlayNavigate,
                                                    menuPlaybackSpeedSubmenu
                                                });
            menuPlay.Name = "menuPlay";
            menuPlay.Size = new Size(41, 20);
            menuPlay.Text = "Play";
            //
            // menuPlaybackPlay
            //
            menuPlaybackPlay.Enabled = false;
            menuPlaybackPlay.Name = "menuPlaybackPlay";
            menuPlaybackPlay.ShortcutKeyDisplayString = "P";
            menuPlaybackPlay.Size = new Size(170, 22);
            menuPlaybackPlay.Text = "Play";
            menuPlaybackPlay.Click += new EventHandler(menuPlaybackPlay_Click);
            //
            // menuPlaybackPause
            //
            menuPlaybackPause.Enabled = false;
            menuPlaybackPause.Name = "menuPlaybackPause";
            menuPlaybackPause.ShortcutKeyDisplayString = "Space";
            menuPlaybackPause.Size = new Size(170, 22);
            menuPlaybackPause.Text = "Pause";
            menuPlaybackPause.Click += new EventHandler(menuPlaybackPause_Click);
            //
            // toolStripSeparator4
            //
            toolStripSeparator4.Name = "toolStripSeparator4";
            toolStripSeparator4.Size = new Size(167, 6);
            //
            // menuPlayChapters
            //
            menuPlayChapters.Enabled = false;
            menuPlayChapters.Name = "menuPlayChapters";
            menuPlayChapters.Size = new Size(170, 22);
            menuPlayChapters.Text = "Chapters";
            //
            // toolStripSeparator5
            //
            toolStripSeparator5.Name = "toolStripSeparator5";
            toolStripSeparator5.Size = new Size(167, 6);
            //
            // menuPlayAudio
            //
            menuPlayAudio.Enabled = false;
            menuPlayAudio.Name = "menuPlayAudio";
            menuPlayAudio.Size = new Size(170, 22);
            menuPlayAudio.Text = "Audio";
            //
            // menuPlayVideo
            //
            menuPlayVideo.Enabled = false;
            menuPlayVideo.Name = "menuPlayVideo";
            menuPlayVideo.Size = new Size(170, 22);
            menuPlayVideo.Text = "Video";
            //
            // menuPlaySubtitles
            //
            menuPlaySubtitles.Enabled = false;
            menuPlaySubtitles.Name = "menuPlaySubtitles";
            menuPlaySubtitles.Size = new Size(170, 22);
            menuPlaySubtitles.Text = "Subtitles";
            //
            // menuPlayEditions
            //
            menuPlayEditions.Enabled = false;
            menuPlayEditions.Name = "menuPlayEditions";
            menuPlayEditions.Size = new Size(170, 22);
            menuPlayEditions.Text = "Editions";
            //
            // menuPlayNavigate
            //
            menuPlayNavigate.DropDownItems.AddRange(new ToolStripItem[]
                                                        {
                                                            menuPlaybackNext,
                                                            menuPlaybackPrevious,
                                                            menuPlaybackReset
                                                        });
            menuPlayNavigate.Enabled = false;
            menuPlayNavigate.Name = "menuPlayNavigate";
            menuPlayNavigate.Size = new Size(170, 22);
            menuPlayNavigate.Text = "Navigate";
            //
            // menuPlaybackNext
            //
            menuPlaybackNext.Name = "menuPlaybackNext";
            menuPlaybackNext.ShortcutKeyDisplayString = "L";
            menuPlaybackNext.Size = new Size(186, 22);
            menuPlaybackNext.Text = "Next Track";
            menuPlaybackNext.Click += new EventHandler(menuPlaybackNext_Click);
            //
            // menuPlaybackPrevious
            //
            menuPlaybackPrevious.Name = "menuPlaybackPrevious";
            menuPlaybackPrevious.ShortcutKeyDisplayString = "J";
            menuPlaybackPrevious.Size = new Size(186, 22);
            menuPlaybackPrevious.Text = "Previous Track";
            menuPlaybackPrevious.Click += new EventHandler(menuPlaybackPrevious_Click);
            //
            // menuPlaybackReset
            //
            menuPlaybackReset.Name = "menuPlaybackReset";
            menuPlaybackReset.ShortcutKeyDisplayString = "A";
            menuPlaybackReset.Size = new Size(186, 22);
            menuPlaybackReset.Text = "Reset Playback";
            menuPlaybackReset.Click += new EventHandler(menuPlaybackReset_Click);
            //
            // menuPlaybackSpeedSubmenu
            //
            menuPlaybackSpeedSubmenu.DropDownItems.AddRange(new ToolStripItem[]
                                                                {
                                                                    menuPlaybackSpeedDecrease,
                                                                    menuPlaybackSpeedIncrease,
                                                                    menuPlaybackSpeedReset
                                                                });
            menuPlaybackSpeedSubmenu.Name = "menuPlaybackSpeedSubmenu";
            menuPlaybackSpeedSubmenu.Size = new Size(170, 22);
            menuPlaybackSpeedSubmenu.Text = "Playback Speed";
            //
            // menuPlaybackSpeedDecrease
            //
            menuPlaybackSpeedDecrease.Name = "menuPlaybackSpeedDecrease";
            menuPlaybackSpeedDecrease.ShortcutKeyDisplayString = "Ctrl+-";
            menuPlaybackSpeedDecrease.Size = new Size(147, 22);
            menuPlaybackSpeedDecrease.Text = "Decrease";
            menuPlaybackSpeedDecrease.Click += new EventHandler(menuPlaybackSpeedDecrease_Click);
            //
            // menuPlaybackSpeedIncrease
            //
            menuPlaybackSpeedIncrease.Name = "menuPlaybackSpeedIncrease";
            menuPlaybackSpeedIncrease.ShortcutKeyDisplayString = "Ctrl++";
            menuPlaybackSpeedIncrease.Size = new Size(147, 22);
            menuPlaybackSpeedIncrease.Text = "Increase";
            menuPlaybackSpeedIncrease.Click += new EventHandler(menuPlaybackSpeedIncrease_Click);
            //
            // menuPlaybackSpeedReset
            //
            menuPlaybackSpeedReset.Name = "menuPlaybackSpeedReset";
            menuPlaybackSpeedReset.ShortcutKeyDisplayString = "Ctrl+0";
            menuPlaybackSpeedReset.Size = new Size(147, 22);
            menuPlaybackSpeedReset.Text = "Reset";
            menuPlaybackSpeedReset.Click += new EventHandler(menuPlaybackSpeedReset_Click);
            //
            // menuView
            //
            menuView.DropDownItems.AddRange(new ToolStripItem[]
                                                {
                                                    menuViewShowUiOnLoad,
                                                    menuViewShowTitleBarOnLoad,
                                                    menuViewShowTrackbarOnLoad,
                                                    menuViewShowSidebarOnLoad,
                                                    menuViewLeftBottom,
                                                    menuViewLeftAbove,
                                                    menuViewLeftBelow,
                                                    menuViewShowSidebarButtons,
                                                    toolStripSeparator3,
                                                    menuViewVideoInfo,
                                                    menuViewConsole
                                                });
            menuView.Name = "menuView";
            menuView.Size = new Size(63, 20);
            menuView.Text = "View";
            //
            // menuViewShowUiOnLoad
            //
            menuViewShowUiOnLoad.Checked = true;
            menuViewShowUiOnLoad.CheckState = CheckState.Checked;
            menuViewShowUiOnLoad.Name = "menuViewShowUiOnLoad";
            menuViewShowUiOnLoad.Size = new Size(215, 22);
            menuViewShowUiOnLoad.Text = "Show UI on load";
            menuViewShowUiOnLoad.Click += new EventHandler(menuViewShowUiOnLoad_Click);
            //
            // menuViewShowTitleBarOnLoad
            //
            menuViewShowTitleBarOnLoad.Checked = true;
            menuViewShowTitleBarOnLoad.CheckState = CheckState.Checked;
            menuViewShowTitleBarOnLoad.Name = "menuViewShowTitleBarOnLoad";
            menuViewShowTitleBarOnLoad.Size = new Size(215, 22);
            menuViewShowTitleBarOnLoad.Text = "Show title bar on load";
            menuViewShowTitleBarOnLoad.Click += new EventHandler(menuViewShowTitleBarOnLoad_Click);
            //
            // menuViewShowTrackbarOnLoad
            //
            menuViewShowTrackbarOnLoad.Checked = true;
            menuViewShowTrackbarOnLoad.CheckState = CheckState.Checked;
            menuViewShowTrackbarOnLoad.Name = "menuViewShowTrackbarOnLoad";
            menuViewShowTrackbarOnLoad.Size = new Size(215, 22);
            menuViewShowTrackbarOnLoad.Text = "Show trackbar on load";
            menuViewShowTrackbarOnLoad.Click += new EventHandler(menuViewShowTrackbarOnLoad_Click);
            //
            // menuViewShowSidebarOnLoad
            //
            menuViewShowSidebarOnLoad.Name = "menuViewShowSidebarOnLoad";
            menuViewShowSidebarOnLoad.Size = new Size(215, 22);
            menuViewShowSidebarOnLoad.Text = "Show sidebar on load";
            menuViewShowSidebarOnLoad.Click += new EventHandler(menuViewShowSidebarOnLoad_Click);
            //
            // menuViewLeftBottom
            //
            menuViewLeftBottom.Name = "menuViewLeftBottom";
            menuViewLeftBottom.Size = new Size(215, 22);
            menuViewLeftBottom.Text = "Toggle video info (bottom left)";
            menuViewLeftBottom.Click += new EventHandler(menuViewLeftBottom_Click);
            //
            // menuViewLeftAbove
            //
            menuViewLeftAbove.Name = "menuViewLeftAbove";
            menuViewLeftAbove.Size = new Size(215, 22);
            menuViewLeftAbove.Text = "Toggle video info (above sidebar)";
            menuViewLeftAbove.Click += new EventHandler(menuViewLeftAbove_Click);
            //
            // menuViewLeftBelow
            //
            menuViewLeftBelow.Name = "menuViewLeftBelow";
            menuViewLeftBelow.Size = new Size(215, 22);
            menuViewLeftBelow.Text = "Toggle video info (below sidebar)";
            menuViewLeftBelow.Click += new EventHandler(menuViewLeftBelow_Click);
            //
            // menuViewShowSidebarButtons
            //
            menuViewShowSidebarButtons.Name = "menuViewShowSidebarButtons";
            menuViewShowSidebarButtons.Size = new Size(215, 22);
            menuViewShowSidebarButtons.Text = "Show sidebar buttons";
            menuViewShowSidebarButtons.Click += new EventHandler(menuViewShowSidebarButtons_Click);
            //
            // toolStripSeparator3
            //
            toolStripSeparator3.Name = "toolStripSeparator3";
            toolStripSeparator3.Size = new Size(212, 6);
            //
            // menuViewVideoInfo
            //
            menuViewVideoInfo.Name = "menuViewVideoInfo";
            menuViewVideoInfo.Size = new Size(215, 22);
            menuViewVideoInfo.Text = "Video Information";
            menuViewVideoInfo.Click += new EventHandler(menuViewVideoInfo_Click);
            //
            // menuViewConsole
            //
            menuViewConsole.Name = "menuViewConsole";
            menuViewConsole.Size = new Size(215, 22);
            menuViewConsole.Text = "Console Pane";
            menuViewConsole.Click += new EventHandler(OpenConsole);
            //
            // menuHelp
            //
            menuHelp.DropDownItems.AddRange(new ToolStripItem[]
                                                {
                                                    menuHelpShortcuts,
                                                    toolStripSeparator6,
                                                    menuHelpAbout
                                                });
            menuHelp.Name = "menuHelp";
            menuHelp.Size = new Size(44, 20);
            menuHelp.Text = "Help";
            //
            // menuHelpShortcuts
            //
            menuHelpShortcuts.Name = "menuHelpShortcuts";
            menuHelpShortcuts.Size = new Size(214, 22);
            menuHelpShortcuts.Text = "Keyboard Shortcuts";
            menuHelpShortcuts.Click += new EventHandler(ShowKeyboardShortcuts);
            //
            // toolStripSeparator6
            //
            toolStripSeparator6.Name = "toolStripSeparator6";
            toolStripSeparator6.Size = new Size(211, 6);
            //
            // menuHelpAbout
            //
            menuHelpAbout.Name = "menuHelpAbout";
            menuHelpAbout.Size = new Size(214, 22);
            menuHelpAbout.Text = "About";
            menuHelpAbout.Click += new EventHandler(ShowAbout);
            //
            // m_ContextMenu
            //
            m_ContextMenu.Items.AddRange(new ToolStripItem[]
                                             {
                                                 m_ContextMenu_File,
                                                 m_ContextMenu_File_RecentFiles,
                                                 m_ContextMenu_SeparatorFile,
                                                 m_ContextMenu_Playback,
                                                 m_ContextMenu_Config,
                                                 m_ContextMenu_Play,
                                                 m_ContextMenu_SeparatorPlay,
                                                 m_ContextMenu_Play_Play,
                                                 m_ContextMenu_Play_Pause,
                                                 m_ContextMenu_Playback_SeparatorOptions,
                                                 m_ContextMenu_Playback_Options,
                                                 m_ContextMenu_Chapters,
                                                 m_ContextMenu_SeparatorStreams,
                                                 m_ContextMenu_Audio,
                                                 m_ContextMenu_Video,
                                                 m_ContextMenu_Subtitles,
                                                 m_ContextMenu_Editions,
                                                 m_ContextMenu_Navigate,
                                                 m_ContextMenu_Speed,
                                                 m_ContextMenu_SeparatorHelp,
                                                 m_ContextMenu_Help,
                                                 m_ContextMenu_About,
                                                 m_ContextMenu_File_Exit
                                             });
            m_ContextMenu.Name = "m_ContextMenu";
            m_ContextMenu.Size = new Size(171, 430);
            m_ContextMenu.Closed += new ToolStripDropDownClosedEventHandler(m_ContextMenu_Closed);
            m_ContextMenu.Opening += new CancelEventHandler(m_ContextMenu_Opening);
            m_ContextMenu.Opened += new EventHandler(m_ContextMenu_Opened);
            //
            // m_ContextMenu_File
            //
            m_ContextMenu_File.DropDownItems.AddRange(new ToolStripItem[]
                                                          {
                                                              m_ContextMenu_File_OpenLocation,
                                                              m_ContextMenu_File_Open,
                                                              m_ContextMenu_File_RuntimeConfig
                                                          });
            m_ContextMenu_File.Name = "m_ContextMenu_File";
            m_ContextMenu_File.Size = new Size(170, 22);
            m_ContextMenu_File.Text = "File";
            //
            // m_ContextMenu_File_OpenLocation
            //
            m_ContextMenu_File_OpenLocation.Name = "m_ContextMenu_File_OpenLocation";
            m_ContextMenu_File_OpenLocation.ShortcutKeyDisplayString = "Ctrl+Shift+O";
            m_ContextMenu_File_OpenLocation.Size = new Size(212, 22);
            m_ContextMenu_File_OpenLocation.Text = "Open Location...";
            m_ContextMenu_File_OpenLocation.Click += new EventHandler(OpenLocation);
            //
            // m_ContextMenu_File_Open
            //
            m_ContextMenu_File_Open.Name = "m_ContextMenu_File_Open";
            m_ContextMenu_File_Open.ShortcutKeyDisplayString = "Ctrl+O";
            m_ContextMenu_File_Open.Size = new Size(212, 22);
            m_ContextMenu_File_Open.Text = "Open";
            m_ContextMenu_File_Open.Click += new EventHandler(OpenFileWrapper);
            //
            // m_ContextMenu_File_RuntimeConfig
            //
            m_ContextMenu_File_RuntimeConfig.Enabled = false;
            m_ContextMenu_File_RuntimeConfig.Name = "m_ContextMenu_File_RuntimeConfig";
            m_ContextMenu_File_RuntimeConfig.ShortcutKeyDisplayString = "Ctrl+S";
            m_ContextMenu_File_RuntimeConfig.Size = new Size(212, 22);
            m_ContextMenu_File_RuntimeConfig.Text = "Quick Save";
            m_ContextMenu_File_RuntimeConfig.Click += new EventHandler(QuickSave);
            //
            // m_ContextMenu_File_RecentFiles
            //
            m_ContextMenu_File_RecentFiles.DropDownItems.AddRange(new ToolStripItem[]
                                                                      {
                                                                          m_ContextMenu_SeparatorRecentFiles,
                                                                          m_ContextMenu_File_RecentFilesClear
                                                                      });
            m_ContextMenu_File_RecentFiles.Name = "m_ContextMenu_File_RecentFiles";
            m_ContextMenu_File_RecentFiles.Size = new Size(170, 22);
            m_ContextMenu_File_RecentFiles.Text = "Recent Files";
            //
            // m_ContextMenu_SeparatorRecentFiles
            //
            m_ContextMenu_SeparatorRecentFiles.Name = "m_ContextMenu_SeparatorRecentFiles";
            m_ContextMenu_SeparatorRecentFiles.Size = new Size(119, 6);
            //
            // m_ContextMenu_File_RecentFilesClear
            //
            m_ContextMenu_File_RecentFilesClear.Name = "m_ContextMenu_File_RecentFilesClear";
            m_ContextMenu_File_RecentFilesClear.Size = new Size(122, 22);
            m_ContextMenu_File_RecentFilesClear.Text = "Clear List";
            m_ContextMenu_File_RecentFilesClear.Click += new EventHandler(ClearRecentFiles);
            //
            // m_ContextMenu_SeparatorFile
            //
            m_ContextMenu_SeparatorFile.Name = "m_ContextMenu_SeparatorFile";
            m_ContextMenu_SeparatorFile.Size = new Size(167, 6);
            //
            // m_ContextMenu_Playback
            //
            m_ContextMenu_Playback.DropDownItems.AddRange(new ToolStripItem[]
                                                              {
                                                                  m_ContextMenu_Playback_Mute,
                                                                  m_ContextMenu_Playback_50,
                                                                  m_ContextMenu_Playback_75,
                                                                  m_ContextMenu_Playback_100,
                                                                  m_ContextMenu_Playback_200,
                                                                  m_ContextMenu_Playback_Fullscreen
                                                              });
            m_ContextMenu_Playback.Name = "m_ContextMenu_Playback";
            m_ContextMenu_Playback.Size = new Size(170, 22);
            m_ContextMenu_Playback.Text = "Tools";
            //
            // m_ContextMenu_Playback_Mute
            //
            m_ContextMenu_Playback_Mute.Name = "m_ContextMenu_Playback_Mute";
            m_ContextMenu_Playback_Mute.ShortcutKeyDisplayString = "M";
            m_ContextMenu_Playback_Mute.Size = new Size(201, 22);
            m_ContextMenu_Playback_Mute.Text = "Mute";
            m_ContextMenu_Playback_Mute.Click += new EventHandler(Mute);
            //
            // m_ContextMenu_Playback_50
            //
            m_ContextMenu_Playback_50.Enabled = false;
            m_ContextMenu_Playback_50.Name = "m_ContextMenu_Playback_50";
            m_ContextMenu_Playback_50.ShortcutKeyDisplayString = "Ctrl+G";
            m_ContextMenu_Playback_50.Size = new Size(201, 22);
            m_ContextMenu_Playback_50.Tag = "50";
            m_ContextMenu_Playback_50.Text = "50%";
            m_ContextMenu_Playback_50.ToolTipText = "50";
            m_ContextMenu_Playback_50.Click += new EventHandler(menuPlaybackZoom_Click);
            //
            // m_ContextMenu_Playback_75
            //
            m_ContextMenu_Playback_75.Enabled = false;
            m_ContextMenu_Playback_75.Name = "m_ContextMenu_Playback_75";
            m_ContextMenu_Playback_75.ShortcutKeyDisplayString = "Ctrl+H";
            m_ContextMenu_Playback_75.Size = new Size(201, 22);
            m_ContextMenu_Playback_75.Tag = "75";
            m_ContextMenu_Playback_75.Text = "75%";
            m_ContextMenu_Playback_75.ToolTipText = "75";
            m_ContextMenu_Playback_75.Click += new EventHandler(menuPlaybackZoom_Click);
            //
            // m_ContextMenu_Playback_100
            //
            m_ContextMenu_Playback_100.Enabled = false;
            m_ContextMenu_Playback_100.Name = "m_ContextMenu_Playback_100";
            m_ContextMenu_Playback_100.ShortcutKeyDisplayString = "Ctrl+J";
            m_ContextMenu_Playback_100.Size = new Size(201, 22);
            m_ContextMenu_Playback_100.Tag = "100";
            m_ContextMenu_Playback_100.Text = "100%";
            m_ContextMenu_Playback_100.ToolTipText = "100";
            m_ContextMenu_Playback_100.Click += new EventHandler(menuPlaybackZoom_Click);
            //
            // m_ContextMenu_Playback_200
            //
            m_ContextMenu_Playback_200.Enabled = false;
            m_ContextMenu_Playback_200.Name = "m_ContextMenu_Playback_200";
            m_ContextMenu_Playback_200.ShortcutKeyDisplayString = "Ctrl+K";
            m_ContextMenu_Playback_200.Size = new Size(201, 22);
            m_ContextMenu_Playback_200.Tag = "200";
            m_ContextMenu_Playback_200.Text = "200%";
            m_ContextMenu_Playback_200.ToolTipText = "200";
            m_ContextMenu_Playback_200.Click += new EventHandler(menuPlaybackZoom_Click);
            //
            // m_ContextMenu_Playback_Fullscreen
            //
            m_ContextMenu_Playback_Fullscreen.Enabled = false;
            m_ContextMenu_Playback_Fullscreen.Name = "m_ContextMenu_Playback_Fullscreen";
            m_ContextMenu_Playback_Fullscreen.Size = new Size(201, 22);
            m_ContextMenu_Playback_Fullscreen.Text = "Fullscreen";
            m_ContextMenu_Playback_Fullscreen.Click += new EventHandler(Fullscreen);
            //
            // m_ContextMenu_Config
            //
            m_ContextMenu_Config.DropDownItems.AddRange(new ToolStripItem[]
                                                            {
                                                                m_ContextMenu_Config_ShowUiOnLoad,
                                                                m_ContextMenu_Config_ShowTitleBarOnLoad,
                                                                m_ContextMenu_Config_ShowTrackbarOnLoad,
                                                                m_ContextMenu_Config_ShowSidebarOnLoad,
                                                                m_ContextMenu_Config_LeftBottom,
                                                                m_ContextMenu_Config_LeftAbove,
                                                                m_ContextMenu_Config_LeftBelow,
                                                                m_ContextMenu_Config_ShowSidebarButtons,
                                                                m_ContextMenu_Config_SeparatorVideoInfo,
                                                                m_ContextMenu_Config_VideoInfo,
                                                                m_ContextMenu_Config_Console
                                                            });
            m_ContextMenu_Config.Name = "m_ContextMenu_Config";
            m_ContextMenu_Config.Size = new Size(170, 22);
            m_ContextMenu_Config.Text = "View";
            //
            // m_ContextMenu_Config_ShowUiOnLoad
            //
            m_ContextMenu_Config_ShowUiOnLoad.Checked = true;
            m_ContextMenu_Config_ShowUiOnLoad.CheckState = CheckState.Checked;
            m_ContextMenu_Config_ShowUiOnLoad.Name = "m_ContextMenu_Config_ShowUiOnLoad";
            m_ContextMenu_Config_ShowUiOnLoad.Size = new Size(215, 22);
            m_ContextMenu_Config_ShowUiOnLoad.Text = "Show UI on load";
            m_ContextMenu_Config_ShowUiOnLoad.Click += new EventHandler(menuViewShowUiOnLoad_Click);
            //
            // m_ContextMenu_Config_ShowTitleBarOnLoad
            //
            m_ContextMenu_Config_ShowTitleBarOnLoad.Checked = true;
            m_ContextMenu_Config_ShowTitleBarOnLoad.CheckState = CheckState.Checked;
            m_ContextMenu_Config_ShowTitleBarOnLoad.Name = "m_ContextMenu_Config_ShowTitleBarOnLoad";
            m_ContextMenu_Config_ShowTitleBarOnLoad.Size = new Size(215, 22);
            m_ContextMenu_Config_ShowTitleBarOnLoad.Text = "Show title bar on load";
            m_ContextMenu_Config_ShowTitleBarOnLoad.Click += new EventHandler(menuViewShowTitleBarOnLoad_Click);
            //
            // m_ContextMenu_Config_ShowTrackbarOnLoad
            //
            m_ContextMenu_Config_ShowTrackbarOnLoad.Checked = true;
            m_ContextMenu_Config_ShowTrackbarOnLoad.CheckState = CheckState.Checked;
            m_ContextMenu_Config_ShowTrackbarOnLoad.Name = "m_ContextMenu_Config_ShowTrackbarOnLoad";
            m_ContextMenu_Config_ShowTrackbarOnLoad.Size = new Size(215, 22);
            m_ContextMenu_Config_ShowTrackbarOnLoad.Text = "Show trackbar on load";
            m_ContextMenu_Config_ShowTrackbarOnLoad.Click += new EventHandler(menuViewShowTrackbarOnLoad_Click);
            //
            // m_ContextMenu_Config_ShowSidebarOnLoad
            //
            m_ContextMenu_Config_ShowSidebarOnLoad.Name = "m_ContextMenu_Config_ShowSidebarOnLoad";
            m_ContextMenu_Config_ShowSidebarOnLoad.Size = new Size(215, 22);
            m_ContextMenu_Config_ShowSidebarOnLoad.Text = "Show sidebar on load";
            m_ContextMenu_Config_ShowSidebarOnLoad.Click += new EventHandler(menuViewShowSidebarOnLoad_Click);
            //
            // m_ContextMenu_Config_LeftBottom
            //
            m_ContextMenu_Config_LeftBottom.Name = "m_ContextMenu_Config_LeftBottom";
            m_ContextMenu_Config_LeftBottom.Size = new Size(215, 22);
            m_ContextMenu_Config_LeftBottom.Text = "Toggle video info (bottom left)";
            m_ContextMenu_Config_LeftBottom.Click += new EventHandler(menuViewLeftBottom_Click);
            //
            // m_ContextMenu_Config_LeftAbove
            //
            m_ContextMenu_Config_LeftAbove.Name = "m_ContextMenu_Config_LeftAbove";
            m_ContextMenu_Config_LeftAbove.Size = new Size(215, 22);
            m_ContextMenu_Config_LeftAbove.Text = "Toggle video info (above sidebar)";
            m_ContextMenu_Config_LeftAbove.Click += new EventHandler(menuViewLeftAbove_Click);
            //
            // m_ContextMenu_Config_LeftBelow
            //
            m_ContextMenu_Config_LeftBelow.Name = "m_ContextMenu_Config_LeftBelow";
            m_ContextMenu_Config_LeftBelow.Size = new Size(215, 22);
            m_ContextMenu_Config_LeftBelow.Text = "Toggle video info (below sidebar)";
            m_ContextMenu_Config_LeftBelow.Click += new EventHandler(menuViewLeftBelow_Click);
            //
            // m_ContextMenu_Config_ShowSidebarButtons
            //
            m_ContextMenu_Config_ShowSidebarButtons.Name = "m_ContextMenu_Config_ShowSidebarButtons";
            m_ContextMenu_Config_ShowSidebarButtons.Size = new Size(215, 22);
            m_ContextMenu_Config_ShowSidebarButtons.Text = "Show sidebar buttons";
            m_ContextMenu_Config_ShowSidebarButtons.Click += new EventHandler(menuViewShowSidebarButtons_Click);
            //
            // m_ContextMenu_Config_SeparatorVideoInfo
            //
            m_ContextMenu_Config_SeparatorVideoInfo.Name = "m_ContextMenu_Config_SeparatorVideoInfo";
            m_ContextMenu_Config_SeparatorVideoInfo.Size = new Size(212, 6);
            //
            // m_ContextMenu_Config_VideoInfo
            //
            m_ContextMenu_Config_VideoInfo.Name = "m_ContextMenu_Config_VideoInfo";
            m_ContextMenu_Config_VideoInfo.Size = new Size(215, 22);
            m_ContextMenu_Config_VideoInfo.Text = "Video Information";
            m_ContextMenu_Config_VideoInfo.Click += new EventHandler(menuViewVideoInfo_Click);
            //
            // m_ContextMenu_Config_Console
            //
            m_ContextMenu_Config_Console.Name = "m_ContextMenu_Config_Console";
            m_ContextMenu_Config_Console.Size = new Size(215, 22);
            m_ContextMenu_Config_Console.Text = "Console Pane";
            m_ContextMenu_Config_Console.Click += new EventHandler(OpenConsole);
            //
            // m_ContextMenu_Play
            //
            m_ContextMenu_Play.Name = "m_ContextMenu_Play";
            m_ContextMenu_Play.Size = new Size(170, 22);
            m_ContextMenu_Play.Text = "Play";
            m_ContextMenu_Play.Visible = false;
            //
            // m_ContextMenu_SeparatorPlay
            //
            m_ContextMenu_SeparatorPlay.Name = "m_ContextMenu_SeparatorPlay";
            m_ContextMenu_SeparatorPlay.Size = new Size(167, 6);
            //
            // m_ContextMenu_Play_Play
            //
            m_ContextMenu_Play_Play.Enabled = false;
            m_ContextMenu_Play_Play.Name = "m_ContextMenu_Play_Play";
            m_ContextMenu_Play_Play.ShortcutKeyDisplayString = "P";
            m_ContextMenu_Play_Play.Size = new Size(170, 22);
            m_ContextMenu_Play_Play.Text = "Play";
            m_ContextMenu_Play_Play.Click += new EventHandler(menuPlaybackPlay_Click);
            //
            // m_ContextMenu_Play_Pause
            //
            m_ContextMenu_Play_Pause.Enabled = false;
            m_ContextMenu_Play_Pause.Name = "m_ContextMenu_Play_Pause";
            m_ContextMenu_Play_Pause.ShortcutKeyDisplayString = "Space";
            m_ContextMenu_Play_Pause.Size = new Size(170, 22);
            m_ContextMenu_Play_Pause.Text = "Pause";
            m_ContextMenu_Play_Pause.Click += new EventHandler(menuPlaybackPause_Click);
            //
            // m_ContextMenu_Playback_SeparatorOptions
            //
            m_ContextMenu_Playback_SeparatorOptions.Name = "m_ContextMenu_Playback_SeparatorOptions";
            m_ContextMenu_Playback_SeparatorOptions.Size = new Size(167, 6);
            //
            // m_ContextMenu_Playback_Options
            //
            m_ContextMenu_Playback_Options.Name = "m_ContextMenu_Playback_Options";
            m_ContextMenu_Playback_Options.ShortcutKeyDisplayString = "O";
            m_ContextMenu_Playback_Options.Size = new Size(170, 22);
            m_ContextMenu_Playback_Options.Text = "Options...";
            m_ContextMenu_Playback_Options.Click += new EventHandler(ShowConfig);
            //
            // m_ContextMenu_Chapters
            //
            m_ContextMenu_Chapters.Enabled = false;
            m_ContextMenu_Chapters.Name = "m_ContextMenu_Chapters";
            m_ContextMenu_Chapters.Size = new Size(170, 22);
            m_ContextMenu_Chapters.Text = "Chapters";
            //
            // m_ContextMenu_SeparatorStreams
            //
            m_ContextMenu_SeparatorStreams.Name = "m_ContextMenu_SeparatorStreams";
            m_ContextMenu_SeparatorStreams.Size = new Size(167, 6);
            //
            // m_ContextMenu_Audio
            //
            m_ContextMenu_Audio.Enabled = false;
            m_ContextMenu_Audio.Name = "m_ContextMenu_Audio";
            m_ContextMenu_Audio.Size = new Size(170, 22);
            m_ContextMenu_Audio.Text = "Audio";
            //
            // m_ContextMenu_Video
            //
            m_ContextMenu_Video.Enabled = false;
            m_ContextMenu_Video.Name = "m_ContextMenu_Video";
            m_ContextMenu_Video.Size = new Size(170, 22);
            m_ContextMenu_Video.Text = "Video";
            //
            // m_ContextMenu_Subtitles
            //
            m_ContextMenu_Subtitles.Enabled = false;
            m_ContextMenu_Subtitles.Name = "m_ContextMenu_Subtitles";
            m_ContextMenu_Subtitles.Size = new Size(170, 22);
            m_ContextMenu_Subtitles.Text = "Subtitles";
            //
            // m_ContextMenu_Editions
            //
            m_ContextMenu_Editions.Enabled = false;
            m_ContextMenu_Editions.Name = "m_ContextMenu_Editions";
            m_ContextMenu_Editions.Size = new Size(170, 22);
            m_ContextMenu_Editions.Text = "Editions";
            //
            // m_ContextMenu_Navigate
            //
            m_ContextMenu_Navigate.DropDownItems.AddRange(new ToolStripItem[]
                                                              {
                                                                  m_ContextMenu_Navigate_Next,
                                                                  m_ContextMenu_Navigate_Previous,
                                                                  m_ContextMenu_Navigate_Reset
                                                              });
            m_ContextMenu_Navigate.Enabled = false;
            m_ContextMenu_Navigate.Name = "m_ContextMenu_Navigate";
            m_ContextMenu_Navigate.Size = new Size(170, 22);
            m_ContextMenu_Navigate.Text = "Navigate";
            //
            // m_ContextMenu_Navigate_Next
            //
            m_ContextMenu_Navigate_Next.Name = "m_ContextMenu_Navigate_Next";
            m_ContextMenu_Navigate_Next.ShortcutKeyDisplayString = "L";
            m_ContextMenu_Navigate_Next.Size = new Size(186, 22);
            m_ContextMenu_Navigate_Next.Text = "Next Track";
            m_ContextMenu_Navigate_Next.Click += new EventHandler(menuPlaybackNext_Click);
            //
            // m_ContextMenu_Navigate_Previous
            //
            m_ContextMenu_Navigate_Previous.Name = "m_ContextMenu_Navigate_Previous";
            m_ContextMenu_Navigate_Previous.ShortcutKeyDisplayString = "J";
            m_ContextMenu_Navigate_Previous.Size = new Size(186, 22);
            m_ContextMenu_Navigate_Previous.Text = "Previous Track";
            m_ContextMenu_Navigate_Previous.Click += new EventHandler(menuPlaybackPrevious_Click);
            //
            // m_ContextMenu_Navigate_Reset
            //
            m_ContextMenu_Navigate_Reset.Name = "m_ContextMenu_Navigate_Reset";
            m_ContextMenu_Navigate_Reset.ShortcutKeyDisplayString = "A";
            m_ContextMenu_Navigate_Reset.Size = new Size(186, 22);
            m_ContextMenu_Navigate_Reset.Text = "Reset Playback";
            m_ContextMenu_Navigate_Reset.Click += new EventHandler(menuPlaybackReset_Click);
            //
            // m_ContextMenu_Speed
            //
            m_ContextMenu_Speed.DropDownItems.AddRange(new ToolStripItem[]
                                                           {
                                                               m_ContextMenu_Speed_Decrease,
                                                               m_ContextMenu_Speed_Increase,
                                                               m_ContextMenu_Speed_Reset
                                                           });
            m_ContextMenu_Speed.Name = "m_ContextMenu_Speed";
            m_ContextMenu_Speed.Size = new Size(170, 22);
            m_ContextMenu_Speed.Text = "Playback Speed";
            //
            // m_ContextMenu_Speed_Decrease
            //
            m_ContextMenu_Speed_Decrease.Name = "m_ContextMenu_Speed_Decrease";
            m_ContextMenu_Speed_Decrease.ShortcutKeyDisplayString = "Ctrl+-";
            m_ContextMenu_Speed_Decrease.Size = new Size(147, 22);
            m_ContextMenu_Speed_Decrease.Text = "Decrease";
            m_ContextMenu_Speed_Decrease.Click += new EventHandler(menuPlaybackSpeedDecrease_Click);
            //
            // m_ContextMenu_Speed_Increase
            //
            m_ContextMenu_Speed_Increase.Name = "m_ContextMenu_Speed_Increase";
            m_ContextMenu_Speed_Increase.ShortcutKeyDisplayString = "Ctrl++";
            m_ContextMenu_Speed_Increase.Size = new Size(147, 22);
            m_ContextMenu_Speed_Increase.Text = "Increase";
            m_ContextMenu_Speed_Increase.Click += new EventHandler(menuPlaybackSpeedIncrease_Click);
            //
            // m_ContextMenu_Speed_Reset
            //
            m_ContextMenu_Speed_Reset.Name = "m_ContextMenu_Speed_Reset";
            m_ContextMenu_Speed_Reset.ShortcutKeyDisplayString = "Ctrl+0";
            m_ContextMenu_Speed_Reset.Size = new Size(147, 22);
            m_ContextMenu_Speed_Reset.Text = "Reset";
            m_ContextMenu_Speed_Reset.Click += new EventHandler(menuPlaybackSpeedReset_Click);
            //
            // m_ContextMenu_SeparatorHelp
            //
            m_ContextMenu_SeparatorHelp.Name = "m_ContextMenu_SeparatorHelp";
            m_ContextMenu_SeparatorHelp.Size = new Size(167, 6);
            //
            // m_ContextMenu_Help
            //
            m_ContextMenu_Help.Name = "m_ContextMenu_Help";
            m_ContextMenu_Help.Size = new Size(170, 22);
            m_ContextMenu_Help.Text = "Help";
            m_ContextMenu_Help.Visible = false;
            //
            // m_ContextMenu_About
            //
            m_ContextMenu_About.Name = "m_ContextMenu_About";
            m_ContextMenu_About.Size = new Size(170, 22);
            m_ContextMenu_About.Text = "About";
            m_ContextMenu_About.Click += new EventHandler(ShowAbout);
            //
            // m_ContextMenu_File_Exit
            //
            m_ContextMenu_File_Exit.Name = "m_ContextMenu_File_Exit";
            m_ContextMenu_File_Exit.Size = new Size(170, 22);
            m_ContextMenu_File_Exit.Text = "Exit";
            m_ContextMenu_File_Exit.Click += new EventHandler(m_ContextMenu_File_Exit_Click);
            //
            // panel1
            //
            panel1.BackColor = Color.Black;
            panel1.Controls.Add(m_VideoPanel);
            panel1.Dock = DockStyle.Fill;
            panel1.Location = new Point(0, 0);
            panel1.Name = "panel1";
            panel1.Size = new Size(392, 233);
            panel1.TabIndex = 0;
            //
            // m_VideoPanel
            //
            m_VideoPanel.BackColor = Color.Black;
            m_VideoPanel.ContextMenuStrip = m_ContextMenu;
            m_VideoPanel.Dock = DockStyle.Fill;
            m_VideoPanel.Font = new Font("Calibri", 9F, FontStyle.Bold,
                                         GraphicsUnit.Point, 0);
            m_VideoPanel.ForeColor = Color.Gray;
            m_VideoPanel.Location = new Point(0, 0);
            m_VideoPanel.Name = "m_VideoPanel";
            m_VideoPanel.Size = new Size(392, 233);
            m_VideoPanel.TabIndex = 47;
            m_VideoPanel.Text = null;
            m_VideoPanel.MouseDoubleClick += new MouseEventHandler(m_VideoPanel_MouseDoubleClick);
            m_VideoPanel.MouseDown += new MouseEventHandler(m_VideoPanel_MouseDown);
            m_VideoPanel.MouseMove += new MouseEventHandler(m_VideoPanel_MouseMove);
            m_VideoPanel.MouseUp += new MouseEventHandler(m_VideoPanel_MouseUp);
            //
            // timerGui
            //
            timerGui.Interval = 1000;
            timerGui.Tick += new EventHandler(timerGui_Tick);
            //
            // timeHider
            //
            timeHider.Interval = 500;
            timeHider.Tick += new EventHandler(timeHider_Tick);
            //
            // panel2
            //
            panel2.Controls.Add(panel7);
            panel2.Controls.Add(panel5);
            panel2.Controls.Add(panel4);
            panel2.Dock = DockStyle.Fill;
            panel2.Location = new Point(0, 0);
            panel2.Name = "panel2";
            panel2.Size = new Size(392, 34);
            panel2.TabIndex = 0;
            //
            // panel7
            //
            panel7.Controls.Add(m_Trackbar);
            panel7.Dock = DockStyle.Fill;
            panel7.Location = new Point(60, 0);
            panel7.Name = "panel7";
            panel7.Size = new Size(298, 34);
            panel7.TabIndex = 49;
            //
            // m_Trackbar
            //
            m_Trackbar.CurrentTime = TimeSpan.Parse(@"00:00:00");
            m_Trackbar.Cursor = Cursors.Hand;
            m_Trackbar.Dock = DockStyle.Fill;
            m_Trackbar.Enabled = false;
            m_Trackbar.EndTime = TimeSpan.Parse(@"00:00:00");
            m_Trackbar.Location = new Point(0, 0);
            m_Trackbar.Markers = null;
            m_Trackbar.Maximum = 272;
            m_Trackbar.Minimum = 0;
            m_Trackbar.Name = "m_Trackbar";
            m_Trackbar.Size = new Size(298, 34);
            m_Trackbar.StartTime = TimeSpan.Parse(@"00:00:00");
            m_Trackbar.TabIndex = 48;
            m_Trackbar.TabStop = false;
            m_Trackbar.Value = 0;
            m_Trackbar.ValueChanged += new EventHandler(m_Trackbar_ValueChanged);
            m_Trackbar.MouseDown += new MouseEventHandler(m_Trackbar_MouseDown);
            m_Trackbar.MouseUp += new MouseEventHandler(m_Trackbar_MouseUp);
            //
            // panel5
            //
            panel5.AutoSize = true;
            panel5.Controls.Add(m_PlayPauseButton);
            panel5.Controls.Add(panel3);
            panel5.Dock = DockStyle.Left;
            panel5.Location = new Point(0, 0);
            panel5.Name = "panel5";
            panel5.Padding = new Padding(4);
            panel5.Size = new Size(60, 34);
            panel5.TabIndex = 51;
            //
            // m_PlayPauseButton
            //
            m_PlayPauseButton.DisabledImage = Resources.PauseButtonDisabled;
            m_PlayPauseButton.Dock = DockStyle.Left;
            m_PlayPauseButton.Enabled = false;
            m_PlayPauseButton.FlatAppearance.BorderSize = 0;
            m_PlayPauseButton.FlatStyle = FlatStyle.Flat;
            m_PlayPauseButton.Location = new Point(30, 4);
            m_PlayPauseButton.Name = "m_PlayPauseButton";
            m_PlayPauseButton.NormalImage = Resources.PauseButtonNormal;
            m_PlayPauseButton.Size = new Size(26, 26);
            m_PlayPauseButton.TabIndex = 1;
            tipTrackbar.SetToolTip(m_PlayPauseButton, "Pause");
            m_PlayPauseButton.Click += new EventHandler(PauseToggle);
            //
            // panel3
            //
            panel3.Controls.Add(m_DecreaseSpeedButton);
            panel3.Controls.Add(m_IncreaseSpeedButton);
            panel3.Dock = DockStyle.Left;
            panel3.Location = new Point(4, 4);
            panel3.Name = "panel3";
            panel3.Size = new Size(26, 26);
            panel3.TabIndex = 0;
            //
            // m_DecreaseSpeedButton
            //
            m_DecreaseSpeedButton.DisabledImage = Resources.DecreaseSpeedButtonDisabled;
            m_DecreaseSpeedButton.Dock = DockStyle.Fill;
            m_DecreaseSpeedButton.Enabled = false;
            m_DecreaseSpeedButton.FlatAppearance.BorderSize = 0;
            m_DecreaseSpeedButton.FlatStyle = FlatStyle.Flat;
            m_DecreaseSpeedButton.Location = new Point(0, 0);
            m_DecreaseSpeedButton.Name = "m_DecreaseSpeedButton";
            m_DecreaseSpeedButton.NormalImage = Resources.DecreaseSpeedButtonNormal;
            m_DecreaseSpeedButton.Size = new Size(26, 26);
            m_DecreaseSpeedButton.TabIndex = 3;
            tipTrackbar.SetToolTip(m_DecreaseSpeedButton, "Decrease playback speed");
            m_DecreaseSpeedButton.Click += new EventHandler(m_DecreaseSpeedButton_Click);
            //
            // m_IncreaseSpeedButton
            //
            m_IncreaseSpeedButton.DisabledImage = Resources.IncreaseSpeedButtonDisabled;
            m_IncreaseSpeedButton.Dock = DockStyle.Fill;
            m_IncreaseSpeedButton.Enabled = false;
            m_IncreaseSpeedButton.FlatAppearance.BorderSize = 0;
            m_IncreaseSpeedButton.FlatStyle = FlatStyle.Flat;
            m_IncreaseSpeedButton.Location = new Point(0, 0);
            m_IncreaseSpeedButton.Name = "m_IncreaseSpeedButton";
            m_IncreaseSpeedButton.NormalImage = Resources.IncreaseSpeedButtonNormal;
            m_IncreaseSpeedButton.Size = new Size(26, 26);
            m_IncreaseSpeedButton.TabIndex = 2;
            tipTrackbar.SetToolTip(m_IncreaseSpeedButton, "Increase playback speed");
            m_IncreaseSpeedButton.Visible = false;
            m_IncreaseSpeedButton.Click += new EventHandler(m_IncreaseSpeedButton_Click);
            //
            // panel4
            //
            panel4.Controls.Add(m_NextButton);
            panel4.Controls.Add(m_PrevButton);
            panel4.Dock = DockStyle.Right;
            panel4.Location = new Point(358, 0);
            panel4.Name = "panel4";
            panel4.Padding = new Padding(4, 4, 4, 4);
            panel4.Size = new Size(34, 34);
            panel4.TabIndex = 100;
            //
            // m_NextButton
            //
            m_NextButton.DisabledImage = Resources.NextButtonDisabled;
            m_NextButton.Dock = DockStyle.Fill;
            m_NextButton.Enabled = false;
            m_NextButton.FlatAppearance.BorderSize = 0;
            m_NextButton.FlatStyle = FlatStyle.Flat;
            m_NextButton.Location = new Point(4, 4);
            m_NextButton.Name = "m_NextButton";
            m_NextButton.NormalImage = Resources.NextButtonNormal;
            m_NextButton.Size = new Size(26, 26);
            m_NextButton.TabIndex = 3;
            tipTrackbar.SetToolTip(m_NextButton, "Next");
            m_NextButton.Click += new EventHandler(m_NextButton_Click);
            //
            // m_PrevButton
            //
            m_PrevButton.DisabledImage = Resources.PrevButtonDisabled;
            m_PrevButton.Dock = DockStyle.Fill;
            m_PrevButton.Enabled = false;
            m_PrevButton.FlatAppearance.BorderSize = 0;
            m_PrevButton.FlatStyle = FlatStyle.Flat;
            m_PrevButton.Location = new Point(4, 4);
            m_PrevButton.Name = "m_PrevButton";
            m_PrevButton.NormalImage = Resources.PrevButtonNormal;
            m_PrevButton.Size = new Size(26, 26);
            m_PrevButton.TabIndex = 2;
            tipTrackbar.SetToolTip(m_PrevButton, "Previous");
            m_PrevButton.Click += new EventHandler(m_NextButton_Click);
            //
            // panel8
            //
            panel8.Controls.Add(panel2);
            panel8.Dock = DockStyle.Bottom;
            panel8.Location = new Point(0, 233);
            panel8.Name = "panel8";
            panel8.Size = new Size(392, 34);
            panel8.TabIndex = 51;
            //
            // m_CloseButton
            //
            m_CloseButton.BackColor = Color.FromArgb(150, 0, 0);
            m_CloseButton.DisabledImage = null;
            m_CloseButton.Dock = DockStyle.Left;
            m_CloseButton.FlatAppearance.BorderColor = Color.FromArgb(150, 0, 0);
            m_CloseButton.FlatAppearance.BorderSize = 0;
            m_CloseButton.FlatAppearance.CheckedBackColor = Color.Black;
            m_CloseButton.FlatAppearance.MouseDownBackColor =
                Color.FromArgb(100, 0, 0);
            m_CloseButton.FlatAppearance.MouseOverBackColor =
                Color.FromArgb(150, 60, 60);
            m_CloseButton.FlatStyle = FlatStyle.Flat;
            m_CloseButton.ForeColor = Color.White;
            m_CloseButton.Location = new Point(93, 0);
            m_CloseButton.Name = "m_CloseButton";
            m_CloseButton.NormalImage = Resources.Close;
            m_CloseButton.Size = new Size(31, 24);
            m_CloseButton.TabIndex = 2;
            m_CloseButton.TabStop = false;
            tipTrackbar.SetToolTip(m_CloseButton, "Close");
            m_CloseButton.UseMnemonic = false;
            m_CloseButton.UseVisualStyleBackColor = false;
            m_CloseButton.Click += new EventHandler(m_ContextMenu_File_Exit_Click);
            m_CloseButton.MouseDown += new MouseEventHandler(AnyButton_MouseDown);
            m_CloseButton.MouseUp += new MouseEventHandler(AnyButton_MouseUp);
            //
            // m_EjectButton
            //
            m_EjectButton.DisabledImage = null;
            m_EjectButton.Dock = DockStyle.Left;
            m_EjectButton.FlatAppearance.BorderColor = Color.Black;
            m_EjectButton.FlatAppearance.BorderSize = 0;
            m_EjectButton.FlatAppearance.CheckedBackColor = Color.Black;
            m_EjectButton.FlatAppearance.MouseDownBackColor =
                Color.FromArgb(40, 40, 40);
            m_EjectButton.FlatAppearance.MouseOverBackColor =
                Color.FromArgb(64, 64, 64);
            m_EjectButton.FlatStyle = FlatStyle.Flat;
            m_EjectButton.ForeColor = Color.White;
            m_EjectButton.Location = new Point(62, 0);
            m_EjectButton.Name = "m_EjectButton";
            m_EjectButton.NormalImage = Resources.Eject;
            m_EjectButton.Size = new Size(31, 24);
            m_EjectButton.TabIndex = 1;
            m_EjectButton.TabStop = false;
            tipTrackbar.SetToolTip(m_EjectButton, "Eject");
            m_EjectButton.UseMnemonic = false;
            m_EjectButton.UseVisualStyleBackColor = false;
            m_EjectButton.Visible = false;
            m_EjectButton.Click += new EventHandler(CloseFile);
            m_EjectButton.MouseDown += new MouseEventHandler(AnyButton_MouseDown);
            m_EjectButton.MouseUp += new MouseEventHandler(AnyButton_MouseUp);
            //
            // m_FullscreenButton
            //
            m_FullscreenButton.DisabledImage = null;
            m_FullscreenButton.Dock = DockStyle.Left;
            m_FullscreenButton.FlatAppearance.BorderColor = Color.Black;
            m_FullscreenButton.FlatAppearance.BorderSize = 0;
            m_FullscreenButton.FlatAppearance.CheckedBackColor = Color.Black;
            m_FullscreenButton.FlatAppearance.MouseDownBackColor =
                Color.FromArgb(40, 40, 40);
            m_FullscreenButton.FlatAppearance.MouseOverBackColor =
                Color.FromArgb(64, 64, 64);
            m_FullscreenButton.FlatStyle = FlatStyle.Flat;
            m_FullscreenButton.ForeColor = Color.White;
            m_FullscreenButton.Location = new Point(31, 0);
            m_FullscreenButton.Name = "m_FullscreenButton";
            m_FullscreenButton.NormalImage = Resources.Maximize;
            m_FullscreenButton.Size = new Size(31, 24);
            m_FullscreenButton.TabIndex = 3;
            m_FullscreenButton.TabStop = false;
            tipTrackbar.SetToolTip(m_FullscreenButton, "Maximize window");
            m_FullscreenButton.UseMnemonic = false;
            m_FullscreenButton.UseVisualStyleBackColor = false;
            m_FullscreenButton.Click += new EventHandler(ResizeButton);
            m_FullscreenButton.MouseDown += new MouseEventHandler(AnyButton_MouseDown);
            m_FullscreenButton.MouseUp += new MouseEventHandler(AnyButton_MouseUp);
            //
            // m_MinimizeButton
            //
            m_MinimizeButton.DisabledImage = null;
            m_MinimizeButton.Dock = DockStyle.Left;
            m_MinimizeButton.FlatAppearance.BorderColor = Color.Black;
            m_MinimizeButton.FlatAppearance.BorderSize = 0;
            m_MinimizeButton.FlatAppearance.CheckedBackColor = Color.Black;
            m_MinimizeButton.FlatAppearance.MouseDownBackColor =
                Color.FromArgb(40, 40, 40);
            m_MinimizeButton.FlatAppearance.MouseOverBackColor =
                Color.FromArgb(64, 64, 64);
            m_MinimizeButton.FlatStyle = FlatStyle.Flat;
            m_MinimizeButton.ForeColor = Color.White;
            m_MinimizeButton.Location = new Point(0, 0);
            m_MinimizeButton.Name = "m_MinimizeButton";
            m_MinimizeButton.NormalImage = Resources.Minimize;
            m_MinimizeButton.Size = new Size(31, 24);
            m_MinimizeButton.TabIndex = 0;
            m_MinimizeButton.TabStop = false;
            tipTrackbar.SetToolTip(m_MinimizeButton, "Minimize to titlebar");
            m_MinimizeButton.UseMnemonic = false;
            m_MinimizeButton.UseVisualStyleBackColor = false;
            m_MinimizeButton.Click += new EventHandler(Minimize);
            m_MinimizeButton.MouseDown += new MouseEventHandler(AnyButton_MouseDown);
            m_MinimizeButton.MouseUp += new MouseEventHandler(AnyButton_MouseUp);
            //
            // m_GuiTimer
            //
            m_GuiTimer.Interval = 1000;
            m_GuiTimer.Tick += new EventHandler(GuiTimer_Tick);
            //
            // panel6
            //
            panel6.BackColor = Color.Black;
            panel6.Controls.Add(m_CloseButton);
            panel6.Controls.Add(m_EjectButton);
            panel6.Controls.Add(m_FullscreenButton);
            panel6.Controls.Add(m_MinimizeButton);
            panel6.Location = new Point(253, 0);
            panel6.Name = "panel6";
            panel6.Size = new Size(138, 24);
            panel6.TabIndex = 48;
            panel6.Visible = false;
            //
            // m_TimerInit
            //
            m_TimerInit.Interval = 1000;
            m_TimerInit.Tick += new EventHandler(TimerInit_Tick);
            //
            // m_TimerStatus
            //
            m_TimerStatus.Interval = 1000;
            m_TimerStatus.Tick += new EventHandler(TimerStatus_Tick);
            //
            // MainForm
            //
            AllowDrop = true;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(392, 291);
            Controls.Add(panel6);
            Controls.Add(menu);
            Controls.Add(panel1);
            Controls.Add(panel8);
            Controls.Add(statusStrip);
            Icon = ((Icon) (resources.GetObject("$this.Icon")));
            KeyPreview = true;
            MainMenuStrip = menu;
            MinimumSize = new Size(320, 119);
            Name = "MainForm";
            SizeGripStyle = SizeGripStyle.Hide;
            StartPosition = FormStartPosition.Manual;
            Text = "MediaPlayer.NET";
            Activated += new EventHandler(MainForm_Activated);
            FormClosing += new FormClosingEventHandler(MainForm_FormClosing);
            Load += new EventHandler(MainForm_Load);
            Shown += new EventHandler(MainForm_Shown);
            ResizeEnd += new EventHandler(MainForm_ResizeEnd);
            DragDrop += new DragEventHandler(MainForm_DragDrop);
            DragEnter += new DragEventHandler(MainForm_DragEnter);
            KeyDown += new KeyEventHandler(MainForm_KeyDown);
            Resize += new EventHandler(MainForm_Resize);
            statusStrip.ResumeLayout(false);
            statusStrip.PerformLayout();
            menu.ResumeLayout(false);
            menu.PerformLayout();
            m_ContextMenu.ResumeLayout(false);
            panel1.ResumeLayout(false);
            panel2.ResumeLayout(false);
            panel2.PerformLayout();
            panel7.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize) (m_Trackbar)).EndInit();
            panel5.ResumeLayout(false);
            panel3.ResumeLayout(false);
            panel4.ResumeLayout(false);
            panel8.ResumeLayout(false);
            panel6.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
