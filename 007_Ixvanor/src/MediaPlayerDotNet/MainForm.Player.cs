/*
 * Drives playback for the main window: one player object, made at the first open and reused, loads
 * one media file at a time. This part keeps the menus, buttons, seek bar and status bar in step
 * with it. Every state change goes through SetPlayerState, which re-runs UpdateControls and tells
 * extensions through PlayerControl, so the enabled controls always follow m_PlayerState. Opening
 * always closes first, then loads, reads chapters and tracks into the menus and starts the sync
 * timer; closing clears all of that. Two timers poll the player, and keys are routed by matching
 * their text to the menu items' shortcut strings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DirectShowLib;
using Ixvanor;
using Ixvanor.DirectShow;
using Ixvanor.Utilities;
using Ixvanor.VideoPlayer;
using MediaPlayerDotNet.Properties;

namespace MediaPlayerDotNet
{
    public partial class MainForm
    {
        // The playback speed steps by halving or doubling, within these bounds.
        private const double MIN_PLAYBACK_RATE = 0.125;
        /// <summary>
        /// Both bounds are powers of two, so halving and doubling from 1.0 land on 0.125, 0.25 … 8,
        /// and the clamp holds a further step at the bound.
        /// </summary>
        private const double MAX_PLAYBACK_RATE = 8.0;

        // Previous goes to the chapter before the current one when the current one started less
        // than this long ago (microseconds).
        private const long PREVIOUS_CHAPTER_MARGIN_USEC = 1000000;

        // IBasicAudio volume: hundredths of a decibel, from silence to full volume.
        private const int BASIC_AUDIO_SILENCE = -10000;

        // Made at the first open (it cannot run without its renderer); a failure is kept, and
        // every job that needs the player ends in it.
        private Ixvanor.VideoPlayer.VideoPlayer m_Player;
        /// <summary>
        /// Once set, the Player getter never tries again for the life of the form.
        /// </summary>
        private Exception m_PlayerError;

        /// <summary>
        /// Closed until MediaOpened; only SetPlayerState changes it.
        /// </summary>
        private PlayerState m_PlayerState = PlayerState.Closed;
        private string m_MediaFilePath;
        // The loaded video's size as it is shown (aspect ratio applied); empty without video.
        private Size m_VideoSize = Size.Empty;
        /// <summary>
        /// Empty arrays rather than null, so the Count checks in UpdateControls work before
        /// anything is opened.
        /// </summary>
        private IList<Chapter> m_Chapters = new Chapter[0];
        private IList<MediaTrack> m_AudioTracks = new MediaTrack[0];
        private IList<MediaTrack> m_VideoTracks = new MediaTrack[0];
        private IList<MediaTrack> m_SubtitleTracks = new MediaTrack[0];
        /// <summary>
        /// The rate the player reported back from SetRate, reset to 1.0 on every open. Speed Reset
        /// returns to m_PlaybackBaseRate.
        /// </summary>
        private double m_PlaybackRate = 1.0;
        private double m_PlaybackBaseRate = 1.0;
        /// <summary>
        /// True from a left press on the seek bar until release; TimerSync_Tick leaves the bar
        /// alone meanwhile so it doesn't fight the drag.
        /// </summary>
        private bool m_TrackbarDragging;
        /// <summary>
        /// Set by a press on the video panel and cleared on release, so a release without a press
        /// there is not taken as a click.
        /// </summary>
        private bool m_VideoPanelMouseDown;

        // The Play menu's dynamic submenus, each mirrored in the context menu.
        private readonly PlayerMenuItem m_ChaptersMenu = new PlayerMenuItem();
        private readonly PlayerMenuItem m_AudioMenu = new PlayerMenuItem();
        private readonly PlayerMenuItem m_VideoMenu = new PlayerMenuItem();
        private readonly PlayerMenuItem m_SubtitlesMenu = new PlayerMenuItem();

        // The OSD text shows in the status bar until this time.
        private string m_OsdText;
        private DateTime m_OsdTextUntil;

        // What full screen changes, kept to go back to the window.
        private bool m_FullScreen;
        private FormBorderStyle m_WindowedBorderStyle;
        private FormWindowState m_WindowedState;
        private Rectangle m_WindowedBounds;
        private bool m_WindowedMenuVisible;
        private bool m_WindowedStatusBarVisible;

        /// <summary>
        /// Called from Load, before the extensions: this form becomes the PlayerControl, the track
        /// menus get their two items each, and the controls take the closed state.
        /// </summary>
        private void SetUpPlayerControl()
        {
            PlayerControl.SetPlayerControl(this);

            m_ChaptersMenu.SetMenuItems(menuPlayChapters, m_ContextMenu_Chapters);
            m_AudioMenu.SetMenuItems(menuPlayAudio, m_ContextMenu_Audio);
            m_VideoMenu.SetMenuItems(menuPlayVideo, m_ContextMenu_Video);
            m_SubtitlesMenu.SetMenuItems(menuPlaySubtitles, m_ContextMenu_Subtitles);

            m_VideoPanel.MouseMove += (sender, e) => PlayerControl.OnMouseMove(ref e);
            m_VideoPanel.MouseWheel += (sender, e) => PlayerControl.OnMouseWheel(ref e);

            // The mute check mark starts from the saved setting; the volume itself is applied to
            // each media in MediaOpened.
            SetChecked(menuPlaybackMute, m_ContextMenu_Playback_Mute, m_Config.GeneralSettings.Mute);
            UpdateControls();
        }

        /// <summary>
        /// Called from Shown, once the window and its extensions are up.
        /// </summary>
        private void RaisePlayerLoaded()
        {
            PlayerControl.OnPlayerLoaded();
        }

        /// <summary>
        /// Called from FormClosing, before the settings are saved and the extensions destroyed.
        /// </summary>
        private void ClosePlayer()
        {
            // The media is closed while the player still exists, and only then is the player
            // disposed.
            CloseMedia();
            SafeDispose.Dispose(ref m_Player);
            PlayerControl.OnFormClosed();
        }

        /// <summary>
        /// The player, made on the video panel the first time a job needs it. Here, where its
        /// renderer cannot be made, every such job ends in that failure.
        /// </summary>
        private Ixvanor.VideoPlayer.VideoPlayer Player
        {
            get
            {
                // Both fields null means no attempt yet. Either result ends the attempts, so the
                // constructor runs at most once.
                if (m_Player == null && m_PlayerError == null)
                {
                    var settings = m_Config.VideoRendererSettings;
                    try
                    {
                        // Each of the three callbacks wraps the sample time it is given in a
                        // FrameEventArgs for PlayerControl (decoded, rendered, presented).
                        m_Player = new Ixvanor.VideoPlayer.VideoPlayer(m_VideoPanel, this, settings.FrameComposerType,
                            settings.AdapterId, settings.UseFlipEx, settings.NoWindowedVSync, settings.DebugDx11,
                            sampleTime => PlayerControl.OnFrameDecoded(new FrameEventArgs(sampleTime)),
                            sampleTime => PlayerControl.OnFrameRendered(new FrameEventArgs(sampleTime)),
                            sampleTime => PlayerControl.OnFramePresented(new FrameEventArgs(sampleTime)));
                    }
                    catch (Exception ex)
                    {
                        m_PlayerError = ex;
                    }
                    // Events and settings are hooked only on success, right after creation, so the
                    // first Load already runs with the configured renderer.
                    if (m_Player != null)
                    {
                        m_Player.PlaybackCompleted += Player_PlaybackCompleted;
                        m_Player.Renderer.PaintOverlay += (sender, e) => PlayerControl.OnPaintText();
                        ApplyPlayerSettings();
                    }
                }
                // Thrown on the first failure and on every later access; OpenMedia catches it and
                // shows the error.
                if (m_Player == null)
                    throw new InvalidOperationException("The video player could not be created.", m_PlayerError);

                return m_Player;
            }
        }

        /// <summary>
        /// The open media's graph; null when nothing is open.
        /// </summary>
        private DirectShowVideo Video
        {
            // Unlike Player, this never creates the player or throws; it reads null before the
            // first open.
            get { return m_Player == null ? null : m_Player.Video; }
        }

        /// <summary>
        /// Hands the settings the player and its renderer take to them.
        /// </summary>
        private void ApplyPlayerSettings()
        {
            var settings = m_Config.VideoRendererSettings;
            m_Player.DecoderQueueLength = settings.DecoderQueueSize;
            m_Player.EnableFrameRateConversion = settings.FluidMotionSettings.Active;
            m_Player.EnableFrcOnlyWhenDisplayRateAboveDouble = settings.FluidMotionSettings.OnlyWhenRateLessThanHalfDisplay;
            m_Player.DisableFrcWhenDisplayRateMultiple = settings.FluidMotionSettings.ExceptMultiples;
            m_Player.ShowStats = m_Config.GeneralSettings.ShowPlayerStats;

            var renderer = m_Player.Renderer;
            renderer.RenderScript = m_ActiveRenderScript;
            renderer.FillMode = settings.LetterBoxing;
            renderer.RenderQueueSize = settings.RenderQueueSize;
            renderer.OutputBitDepth = settings.OutputBitDepth;
            renderer.OutputLimitedRange = settings.OutputLimitedRange;
            renderer.RenderQuality = settings.RenderQuality;
            // A scaler or ditherer the options chose (null keeps the renderer's own).
            var customScalers = new List<ICustomLinearScaler>();
            if (settings.LumaUpscaler.Scaler != null)
                renderer.LumaUpscaler = settings.LumaUpscaler.Scaler.CreateLumaScaler(customScalers);
            if (settings.LumaDownscaler.Scaler != null)
                renderer.LumaDownscaler = settings.LumaDownscaler.Scaler.CreateLumaScaler(customScalers);
            if (settings.ChromaUpscaler.Scaler != null)
                renderer.ChromaUpscaler = settings.ChromaUpscaler.Scaler.CreateChromaScaler(customScalers);
            if (settings.ChromaDownscaler.Scaler != null)
                renderer.ChromaDownscaler = settings.ChromaDownscaler.Scaler.CreateChromaScaler(customScalers);
            if (settings.Ditherer.Ditherer != null)
                renderer.Ditherer = settings.Ditherer.Ditherer.CreateDitherer();
            // The colorimetric is set here only with media open; otherwise CreateLoadParams hands
            // it to the next load.
            if (Video != null)
                m_Player.YuvColorimetric = settings.OutputLevels;

            m_Player.RefreshSettings();
        }

        /// <summary>
        /// The one open path: the File menu's dialog, Open Location, a recent file, a drop and the
        /// command line all come here. An extension may change the file (MediaLoading). Errors go
        /// to the error box and leave the window as it was, with nothing open.
        /// </summary>
        public void OpenMedia(string filename, bool play = true, bool showOsd = true, bool allowResize = true, bool addToRecentFiles = true)
        {
            try
            {
                // Extensions may rewrite the name in MediaLoading; everything below, the
                // recent-files list included, uses the rewritten name.
                var loading = new MediaLoadingEventArgs(filename);
                PlayerControl.OnMediaLoading(loading);
                filename = loading.Filename;

                // The previous media closes even when the new load then fails, so an error always
                // leaves nothing open.
                CloseMedia();
                Player.Load(filename, CreateLoadParams());
                MediaOpened(filename);

                if (addToRecentFiles)
                    AddToRecentFiles(filename);
                PlayerControl.OnMediaLoaded();

                var settings = m_Config.GeneralSettings;
                // Skipped in full screen, because SetVideoPanelSize would leave full screen to
                // resize.
                if (allowResize && !m_FullScreen && settings.ResizeWindowToFitVideo)
                    FitPercentage(100);
                // The fit comes before going full screen, so the window saved to return to is the
                // fitted one.
                if (settings.LaunchMediaInFullScreen)
                    GoFullScreen();
                if (play)
                    PlayMedia(showOsd);
                else if (showOsd)
                    ShowOsdText(Path.GetFileName(filename));
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// Built from the config on each open, so option changes apply from the next file.
        /// </summary>
        private VideoPlayer.LoadParams CreateLoadParams()
        {
            var video = m_Config.VideoRendererSettings;
            var directShow = m_Config.DirectShowSettings;
            // Subtitles: None when loading is off, otherwise XySubFilter or VsFilter as chosen.
            // With no audio renderer CLSID set, null is passed. The extra filters keep their
            // configured order.
            return new VideoPlayer.LoadParams
            {
                // 0:0 takes the stream's own aspect ratio.
                AspectRatioX = video.UseCustomAspectRatio ? video.AspectRatioX : 0,
                AspectRatioY = video.UseCustomAspectRatio ? video.AspectRatioY : 0,
                YuvColorimetric = video.OutputLevels,
                ChromaOffset420 = video.ChromaOffset420,
                ChromaOffset422 = video.ChromaOffset422,
                SubtitlesLoader = !directShow.LoadSubtitles
                    ? DirectShowVideo.SubtitlesLoader.None
                    : directShow.UseXySubFilter ? DirectShowVideo.SubtitlesLoader.XySubFilter : DirectShowVideo.SubtitlesLoader.VsFilter,
                AudioRenderer = directShow.AudioRenderer == null ? null : new Filter(directShow.AudioRenderer.Value, directShow.AudioRendererDevicePath),
                ExtraAudioFilters = directShow.ExtraAudioFilters.Select(clsId => new Filter(clsId)).ToArray(),
                ExtraVideoFilters = directShow.ExtraVideoFilters.Select(clsId => new Filter(clsId)).ToArray()
            };
        }

        /// <summary>
        /// Reads what the loaded media has (video size, chapters, tracks) into the seek bar and
        /// the menus; the media is open and stopped.
        /// </summary>
        private void MediaOpened(string filename)
        {
            // Runs right after a successful Load, so Video is non-null here.
            var video = Video;
            m_MediaFilePath = filename;
            // An empty size marks media without video; UpdateControls and FitPercentage key off
            // IsEmpty.
            m_VideoSize = video.HasVideo ? GetDisplaySize(video.VideoInfo) : Size.Empty;
            m_Chapters = video.GetChapters();
            m_PlaybackRate = 1.0;

            m_Trackbar.StartTime = TimeSpan.Zero;
            m_Trackbar.EndTime = FromUsec(m_Player.Duration);
            m_Trackbar.CurrentTime = TimeSpan.Zero;
            // Chapter positions are microseconds; FromUsec turns each into a TimeSpan marker.
            m_Trackbar.Markers = m_Chapters.Select(chapter => FromUsec(chapter.Position)).ToArray();

            m_ChaptersMenu.ClearChildren();
            foreach (var chapter in m_Chapters)
            {
                // The lambda captures the position value rather than the chapter.
                var position = chapter.Position;
                m_ChaptersMenu.AddChild(new Verb(chapter.Name, () => SeekMedia(position)));
            }
            m_AudioTracks = FillTrackMenu(m_AudioMenu, video.GetAudioTracks(), track => SelectAudioTrack(track, true));
            m_VideoTracks = FillTrackMenu(m_VideoMenu, video.GetVideoTracks(), track => SelectVideoTrack(track, true));
            m_SubtitleTracks = FillTrackMenu(m_SubtitlesMenu, video.GetSubtitleTracks(), track => SelectSubtitleTrack(track, true));

            // Each open gets a new audio renderer, so the saved volume and mute are applied again.
            ApplyVolume();
            SetPlayerState(PlayerState.Stopped);
            // Stopped in CloseMedia and started only here, so the sync timer ticks only while
            // media is open.
            m_TimerSync.Start();
        }

        /// <summary>
        /// The frame size with the picture aspect ratio applied to its width.
        /// </summary>
        private Size GetDisplaySize(VideoInfo info)
        {
            var settings = m_Config.VideoRendererSettings;
            // A bitmap header's height may be negative (top-down rows), so its magnitude is used.
            var height = Math.Abs(info.BmiHeader.Height);
            int aspectX = info.PictAspectRatioX, aspectY = info.PictAspectRatioY;
            if (settings.UseCustomAspectRatio)
            {
                aspectX = settings.AspectRatioX;
                aspectY = settings.AspectRatioY;
            }
            // The width follows from height and ratio: 1080 high at 16:9 gives 1080*16/9 = 1920
            // (integer division). A ratio with a zero part keeps the coded width, and the custom
            // ratio, when enabled, overrides the stream's.
            var width = aspectX > 0 && aspectY > 0 ? height*aspectX/aspectY : info.BmiHeader.Width;
            return new Size(width, height);
        }

        private IList<MediaTrack> FillTrackMenu(PlayerMenuItem menu, IList<MediaTrack> tracks, Action<MediaTrack> select)
        {
            menu.ClearChildren();
            foreach (var track in tracks)
            {
                var selected = track;
                menu.AddChild(new Verb(track.Description, PlayerMenuItemType.Radio, () => select(selected)));
            }
            // The verbs are added in track order, so Children[i] matches tracks[i] in
            // CheckActiveTrack.
            CheckActiveTrack(menu, tracks);
            return tracks;
        }

        private void CheckActiveTrack(PlayerMenuItem menu, IList<MediaTrack> tracks)
        {
            // Relies on Children and tracks having the same order. Each check is set by Equals
            // against the graph's active track, so with none active all are cleared.
            var active = Video.GetActiveTrack(tracks);
            for (var i = 0; i < tracks.Count; i++)
            {
                menu.Children[i].Checked = tracks[i].Equals(active);
            }
        }

        private void CloseMedia()
        {
            // The timer stops first, so no tick reads a player that is closing.
            m_TimerSync.Stop();
            // Before the first open m_Player is still null, and closing does not create it.
            if (m_Player != null)
                m_Player.Close();

            m_MediaFilePath = null;
            m_VideoSize = Size.Empty;
            m_Chapters = new Chapter[0];
            m_AudioTracks = m_VideoTracks = m_SubtitleTracks = new MediaTrack[0];
            m_ChaptersMenu.ClearChildren();
            m_AudioMenu.ClearChildren();
            m_VideoMenu.ClearChildren();
            m_SubtitlesMenu.ClearChildren();
            // Null markers and a zero range leave the seek bar empty.
            m_Trackbar.Markers = null;
            m_Trackbar.StartTime = m_Trackbar.EndTime = TimeSpan.Zero;
            SetPlayerState(PlayerState.Closed);
        }

        private void PlayMedia(bool showOsd)
        {
            // Every transport method shares this guard, which also keeps Player from being created
            // by a click with nothing open.
            if (m_PlayerState == PlayerState.Closed)
                return;

            Player.Play();
            SetPlayerState(PlayerState.Playing);
            if (showOsd)
                ShowOsdText("Play");
        }

        private void PauseMedia(bool showOsd)
        {
            if (m_PlayerState == PlayerState.Closed)
                return;

            Player.Pause();
            SetPlayerState(PlayerState.Paused);
            if (showOsd)
                ShowOsdText("Pause");
        }

        private void StopMedia()
        {
            if (m_PlayerState == PlayerState.Closed)
                return;

            Player.Stop();
            SetPlayerState(PlayerState.Stopped);
        }

        private void StepMedia()
        {
            // Frame stepping only while paused or stopped; the state stays as it is.
            if (m_PlayerState == PlayerState.Closed || m_PlayerState == PlayerState.Playing)
                return;

            Player.Step();
        }

        private void SeekMedia(long usec)
        {
            if (m_PlayerState == PlayerState.Closed)
                return;

            // Always absolute: usec counts from the start of the media.
            Player.Seek(usec, DirectShowVideo.SeekFlag.Absolute);
        }

        private void SetPlaybackRate(double rate, bool showOsd)
        {
            if (m_PlayerState == PlayerState.Closed)
                return;

            // Clamped before asking the player: at 8x, Increase asks for 16 and gets 8. The rate
            // SetRate returns becomes the base for the next halving or doubling.
            rate = Math.Max(MIN_PLAYBACK_RATE, Math.Min(MAX_PLAYBACK_RATE, rate));
            m_PlaybackRate = Player.SetRate(rate);
            if (showOsd)
                ShowOsdText(string.Format("Speed {0}x", m_PlaybackRate));
            PlayerControl.OnPlaybackRateChanged();
        }

        private void SelectAudioTrack(MediaTrack track, bool showOsd)
        {
            if (m_PlayerState == PlayerState.Closed)
                return;

            Player.Video.SelectAudioTrack(track);
            // The list is read again after the switch, and the radio checks follow what the graph
            // reports as active, not the item that was clicked.
            CheckActiveTrack(m_AudioMenu, m_AudioTracks = Video.GetAudioTracks());
            if (showOsd)
                ShowOsdText(track.Description);
            PlayerControl.OnAudioTrackChanged();
        }

        private void SelectVideoTrack(MediaTrack track, bool showOsd)
        {
            if (m_PlayerState == PlayerState.Closed)
                return;

            Player.Video.SelectVideoTrack(track);
            CheckActiveTrack(m_VideoMenu, m_VideoTracks = Video.GetVideoTracks());
            if (showOsd)
                ShowOsdText(track.Description);
            PlayerControl.OnVideoTrackChanged();
        }

        private void SelectSubtitleTrack(MediaTrack track, bool showOsd)
        {
            if (m_PlayerState == PlayerState.Closed)
                return;

            Player.Video.SelectSubtitleTrack(track);
            CheckActiveTrack(m_SubtitlesMenu, m_SubtitleTracks = Video.GetSubtitleTracks());
            if (showOsd)
                ShowOsdText(track.Description);
            PlayerControl.OnSubtitleTrackChanged();
        }

        /// <summary>
        /// Next goes to the first chapter after the position; Previous to the last one before it
        /// (the one before the current chapter in its first second), or to the start.
        /// </summary>
        private void SeekChapter(bool next)
        {
            // Positions are microseconds, and the chapters are taken to be in ascending order.
            // With chapters at 0, 60 s and 120 s at 60.5 s, Next finds 120 s and Previous looks
            // before 59.5 s and finds 0. At 62 s, Previous finds 60 s. With no match, Next does
            // nothing and Previous seeks to 0.
            var position = Player.Position;
            var chapter = next
                ? m_Chapters.FirstOrDefault(c => c.Position > position)
                : m_Chapters.LastOrDefault(c => c.Position < position - PREVIOUS_CHAPTER_MARGIN_USEC);
            if (chapter != null)
                SeekMedia(chapter.Position);
            else if (!next)
                SeekMedia(0);
        }

        private void SetPlayerState(PlayerState state)
        {
            var oldState = m_PlayerState;
            // A repeated state is ignored, so extensions hear only real changes, each with the
            // state it replaced.
            if (oldState == state)
                return;

            m_PlayerState = state;
            UpdateControls();
            PlayerControl.OnPlayerStateChanged(state, oldState);
        }

        /// <summary>
        /// Enables what the state allows; a menu item, its context-menu twin, its button and its
        /// key (which clicks the menu item) always agree.
        /// </summary>
        private void UpdateControls()
        {
            var open = m_PlayerState != PlayerState.Closed;
            var playing = m_PlayerState == PlayerState.Playing;
            // Driven by m_VideoSize, so media without video disable zoom.
            var hasVideo = open && !m_VideoSize.IsEmpty;
            var hasChapters = open && m_Chapters.Count > 0;

            SetEnabled(open && !playing, menuPlaybackPlay, m_ContextMenu_Play_Play);
            SetEnabled(playing, menuPlaybackPause, m_ContextMenu_Play_Pause);
            SetEnabled(hasVideo, menuPlayback50, m_ContextMenu_Playback_50, menuPlayback75, m_ContextMenu_Playback_75,
                menuPlayback100, m_ContextMenu_Playback_100, menuPlayback200, m_ContextMenu_Playback_200);
            // Full screen stays enabled while in it, so it can always be left, even with no video.
            SetEnabled(hasVideo || m_FullScreen, menuPlaybackFullscreen, m_ContextMenu_Playback_Fullscreen);
            SetEnabled(open, menuPlayNavigate, m_ContextMenu_Navigate, menuPlaybackReset, m_ContextMenu_Navigate_Reset,
                menuPlaybackSpeedSubmenu, m_ContextMenu_Speed, menuPlaybackSpeedDecrease, m_ContextMenu_Speed_Decrease,
                menuPlaybackSpeedIncrease, m_ContextMenu_Speed_Increase, menuPlaybackSpeedReset, m_ContextMenu_Speed_Reset);
            SetEnabled(hasChapters, menuPlaybackNext, m_ContextMenu_Navigate_Next, menuPlaybackPrevious, m_ContextMenu_Navigate_Previous);
            m_ChaptersMenu.Enabled = hasChapters;
            m_AudioMenu.Enabled = open && m_AudioTracks.Count > 0;
            m_VideoMenu.Enabled = open && m_VideoTracks.Count > 0;
            m_SubtitlesMenu.Enabled = open && m_SubtitleTracks.Count > 0;

            m_PlayPauseButton.Enabled = open;
            m_DecreaseSpeedButton.Enabled = open;
            m_IncreaseSpeedButton.Enabled = open;
            m_NextButton.Enabled = hasChapters;
            m_PrevButton.Enabled = hasChapters;
            m_Trackbar.Enabled = open;
            m_EjectButton.Visible = open;

            // The play/pause button shows what a click does.
            m_PlayPauseButton.NormalImage = playing ? Resources.PauseButtonNormal : Resources.PlayButtonNormal;
            m_PlayPauseButton.DisabledImage = playing ? Resources.PauseButtonDisabled : Resources.PlayButtonDisabled;
            m_PlayPauseButton.Invalidate();
            tipTrackbar.SetToolTip(m_PlayPauseButton, playing ? "Pause" : "Play");
        }

        private static void SetEnabled(bool enabled, params ToolStripItem[] items)
        {
            foreach (var item in items)
            {
                item.Enabled = enabled;
            }
        }

        private void Player_PlaybackCompleted(object sender, DirectShowVideoEventArgs e)
        {
            // Stop reports UserAbort; the end of the media (or an abort by the graph) comes from
            // the graph's event thread.
            if (e.EventCode == EventCode.UserAbort)
                return;

            // The end of playback is reported off the UI thread, so the state change is posted to
            // it with BeginInvoke.
            BeginInvoke((MethodInvoker) (() =>
            {
                SetPlayerState(PlayerState.Stopped);
                PlayerControl.OnPlaybackCompleted();
            }));
        }

        /// <summary>
        /// TimerStatus_Tick keeps showing the text through GetOsdSummary until the deadline, then
        /// goes back to the summary.
        /// </summary>
        private void ShowOsdText(string text, int durationMs = 1000)
        {
            m_OsdText = text;
            m_OsdTextUntil = DateTime.UtcNow.AddMilliseconds(durationMs);
            labelOsdSummary.Text = text;
        }

        /// <summary>
        /// Clears the text at once instead of waiting for its deadline.
        /// </summary>
        private void HideOsdText()
        {
            m_OsdText = null;
            labelOsdSummary.Text = GetOsdSummary();
        }

        /// <summary>
        /// The OSD text while it lasts; otherwise position, duration and a speed other than normal.
        /// </summary>
        private string GetOsdSummary()
        {
            if (m_OsdText != null && DateTime.UtcNow < m_OsdTextUntil)
                return m_OsdText;

            if (Video == null)
                return string.Empty;

            // Position and duration are microseconds; TimeSpan custom formats need the colons
            // escaped. For example, 5400000000 µs shows as 01:30:00.
            var summary = string.Format("{0:hh\\:mm\\:ss} / {1:hh\\:mm\\:ss}", FromUsec(m_Player.Position), FromUsec(m_Player.Duration));
            if (m_PlaybackRate != 1.0)
                summary += string.Format(" at {0}x", m_PlaybackRate);
            return summary;
        }

        private static TimeSpan FromUsec(long usec)
        {
            // One tick is 100 ns, so a microsecond is 10 ticks: 1500000 µs becomes 15000000 ticks,
            // or 1.5 s.
            return TimeSpan.FromTicks(usec*10);
        }

        private static long ToUsec(TimeSpan time)
        {
            // Integer division drops any sub-microsecond ticks.
            return time.Ticks/10;
        }

        /// <summary>
        /// Applies the volume and mute settings to the open media's audio renderer.
        /// </summary>
        private void ApplyVolume()
        {
            var video = Video;
            if (video == null || video.Audio == null)
                return;

            var settings = m_Config.GeneralSettings;
            var audio = video.Audio;
            // Percent becomes hundredths of a decibel as 2000*log10(v/100): 100 gives 0, 50 gives
            // about -602 and 10 gives -2000. Mute or a volume of 0 or below gives silence, and Max
            // floors the result there.
            var volume = settings.Mute || settings.Volume <= 0
                ? BASIC_AUDIO_SILENCE
                : Math.Max(BASIC_AUDIO_SILENCE, (int) (2000*Math.Log10(settings.Volume/100.0)));
            video.ComInvoke(() => audio.put_Volume(volume));
        }

        private void SetMute(bool mute)
        {
            m_Config.GeneralSettings.Mute = mute;
            SetChecked(menuPlaybackMute, m_ContextMenu_Playback_Mute, mute);
            ApplyVolume();
            PlayerControl.OnVolumeChanged();
        }

        private void SetVolume(int volume)
        {
            // Clamped to 0..100, so 130 stores 100; extensions are told even when the value did
            // not change.
            m_Config.GeneralSettings.Volume = Math.Max(0, Math.Min(100, volume));
            ApplyVolume();
            PlayerControl.OnVolumeChanged();
        }

        /// <summary>
        /// Sizes the window so that the video panel shows the video at percent of its size.
        /// </summary>
        private void FitPercentage(int percent)
        {
            if (m_VideoSize.IsEmpty)
                return;

            // A 1920x1080 video at 50 percent asks for 960x540.
            SetVideoPanelSize(new Size(m_VideoSize.Width*percent/100, m_VideoSize.Height*percent/100));
        }

        /// <summary>
        /// Keeps the video panel's width and gives it the video's aspect ratio.
        /// </summary>
        private void FitAspectRatio()
        {
            if (m_VideoSize.IsEmpty)
                return;

            var width = m_VideoPanel.ClientSize.Width;
            // A 1280-wide panel with 1920x1080 video gets height 1280*1080/1920 = 720.
            SetVideoPanelSize(new Size(width, width*m_VideoSize.Height/m_VideoSize.Width));
        }

        private void SetVideoPanelSize(Size size)
        {
            // Full screen is left and the window restored first, so the new size applies to the
            // normal window.
            GoWindowed();
            WindowState = FormWindowState.Normal;
            var panel = m_VideoPanel.ClientSize;
            // The whole client area changes by the panel's shortfall, so the other bars keep their
            // sizes. To take a 800x450 panel to 960x540, the client area grows by 160x90.
            ClientSize = new Size(ClientSize.Width + size.Width - panel.Width, ClientSize.Height + size.Height - panel.Height);
        }

        /// <summary>
        /// The window covers its screen without border, menu or status bar; the renderer takes
        /// the screen for itself when the settings ask for exclusive mode.
        /// </summary>
        private void GoFullScreen()
        {
            if (m_FullScreen)
                return;

            PlayerControl.OnEnteringFullScreenMode();
            m_WindowedBorderStyle = FormBorderStyle;
            m_WindowedState = WindowState;
            // When minimized or maximized, Bounds is not the normal window, so RestoreBounds is
            // kept instead.
            m_WindowedBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            m_WindowedMenuVisible = menu.Visible;
            m_WindowedStatusBarVisible = statusStrip.Visible;
            m_FullScreen = true;

            menu.Visible = false;
            statusStrip.Visible = false;
            FormBorderStyle = FormBorderStyle.None;
            // Set to Normal so that the screen bounds set next belong to the window itself.
            WindowState = FormWindowState.Normal;
            Bounds = Screen.FromControl(this).Bounds;
            // Exclusive mode is asked for only when the player exists and the setting wants it.
            if (m_Player != null && m_Config.VideoRendererSettings.UseFullScreenExclusiveMode)
                m_Player.EnableFullScreen = true;

            SetChecked(menuPlaybackFullscreen, m_ContextMenu_Playback_Fullscreen, true);
            UpdateControls();
            PlayerControl.OnEnteredFullScreenMode();
        }

        private void GoWindowed()
        {
            if (!m_FullScreen)
                return;

            PlayerControl.OnExitingFullScreenMode();
            // Exclusive mode is dropped before the window's look is restored.
            if (m_Player != null)
                m_Player.EnableFullScreen = false;
            m_FullScreen = false;

            FormBorderStyle = m_WindowedBorderStyle;
            // Bounds go back before WindowState, so a maximized window still has its normal bounds
            // to restore to.
            Bounds = m_WindowedBounds;
            WindowState = m_WindowedState;
            menu.Visible = m_WindowedMenuVisible;
            statusStrip.Visible = m_WindowedStatusBarVisible;

            SetChecked(menuPlaybackFullscreen, m_ContextMenu_Playback_Fullscreen, false);
            UpdateControls();
            PlayerControl.OnExitedFullScreenMode();
        }

        /// <summary>
        /// The key as the menus display it ("Ctrl+Shift+O", "Space", "Ctrl++").
        /// </summary>
        private static string GetShortcutDisplayString(KeyEventArgs e)
        {
            string key;
            var shift = e.Shift;
            // Ctrl+Shift with Oemplus gives "Ctrl++", and number-row and keypad digits both give
            // plain digits. Any other key uses its Keys name, such as "Space". Minus keeps Shift,
            // as in "Shift+-".
            switch (e.KeyCode)
            {
                case Keys.Oemplus:
                case Keys.Add:
                    // "+" is a shifted key on many keyboards.
                    key = "+";
                    shift = false;
                    break;
                case Keys.OemMinus:
                case Keys.Subtract:
                    key = "-";
                    break;
                default:
                    if (e.KeyCode >= Keys.D0 && e.KeyCode <= Keys.D9)
                        key = ((char) ('0' + (e.KeyCode - Keys.D0))).ToString();
                    else if (e.KeyCode >= Keys.NumPad0 && e.KeyCode <= Keys.NumPad9)
                        key = ((char) ('0' + (e.KeyCode - Keys.NumPad0))).ToString();
                    else
                        key = e.KeyCode.ToString();
                    break;
            }
            // The modifiers always come in the order Ctrl, Shift, Alt, so a menu's display string
            // must use that order to match.
            return (e.Control ? "Ctrl+" : string.Empty) + (shift ? "Shift+" : string.Empty) + (e.Alt ? "Alt+" : string.Empty) + key;
        }

        /// <summary>
        /// The menu-bar item (at any depth) that displays this shortcut.
        /// </summary>
        private static ToolStripMenuItem FindShortcutItem(ToolStripItemCollection items, string shortcut)
        {
            // Depth-first, parent before children, with an exact string compare; the first match
            // wins, so a duplicate shortcut later on is never reached.
            foreach (var item in items.OfType<ToolStripMenuItem>())
            {
                if (item.ShortcutKeyDisplayString == shortcut)
                    return item;

                var child = FindShortcutItem(item.DropDownItems, shortcut);
                if (child != null)
                    return child;
            }
            return null;
        }

        private void OpenFileWrapper(object sender, EventArgs e)
        {
            var settings = m_Config.GeneralSettings;
            using (var dialog = new OpenFileDialog())
            {
                // The dialog reopens at the last chosen file and its folder.
                if (!string.IsNullOrEmpty(settings.LastSelectedMediaFileName))
                {
                    dialog.InitialDirectory = Path.GetDirectoryName(settings.LastSelectedMediaFileName);
                    dialog.FileName = settings.LastSelectedMediaFileName;
                }
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;

                // Saved before opening, so a file that fails to load is still remembered.
                settings.LastSelectedMediaFileName = dialog.FileName;
                OpenMedia(dialog.FileName);
            }
        }

        private void CloseFile(object sender, EventArgs e)
        {
            CloseMedia();
        }

        private void menuPlaybackPlay_Click(object sender, EventArgs e)
        {
            PlayMedia(true);
        }

        private void menuPlaybackPause_Click(object sender, EventArgs e)
        {
            PauseMedia(true);
        }

        private void PauseToggle(object sender, EventArgs e)
        {
            if (m_PlayerState == PlayerState.Playing)
                PauseMedia(true);
            else
                PlayMedia(true);
        }

        private void menuPlaybackNext_Click(object sender, EventArgs e)
        {
            SeekChapter(true);
        }

        private void menuPlaybackPrevious_Click(object sender, EventArgs e)
        {
            SeekChapter(false);
        }

        private void m_NextButton_Click(object sender, EventArgs e)
        {
            // The Previous button shares this handler.
            SeekChapter(sender != m_PrevButton);
        }

        private void menuPlaybackReset_Click(object sender, EventArgs e)
        {
            SeekMedia(0);
        }

        private void menuPlaybackSpeedDecrease_Click(object sender, EventArgs e)
        {
            SetPlaybackRate(m_PlaybackRate/2, true);
        }

        private void menuPlaybackSpeedIncrease_Click(object sender, EventArgs e)
        {
            SetPlaybackRate(m_PlaybackRate*2, true);
        }

        private void menuPlaybackSpeedReset_Click(object sender, EventArgs e)
        {
            SetPlaybackRate(m_PlaybackBaseRate, true);
        }

        private void m_DecreaseSpeedButton_Click(object sender, EventArgs e)
        {
            menuPlaybackSpeedDecrease_Click(sender, e);
        }

        private void m_IncreaseSpeedButton_Click(object sender, EventArgs e)
        {
            menuPlaybackSpeedIncrease_Click(sender, e);
        }

        private void Mute(object sender, EventArgs e)
        {
            SetMute(!m_Config.GeneralSettings.Mute);
        }

        private void menuPlaybackZoom_Click(object sender, EventArgs e)
        {
            // The item's Tag holds the percentage.
            FitPercentage(int.Parse((string) ((ToolStripItem) sender).Tag));
        }

        private void Fullscreen(object sender, EventArgs e)
        {
            if (m_FullScreen)
                GoWindowed();
            else
                GoFullScreen();
        }

        private void m_Trackbar_ValueChanged(object sender, EventArgs e)
        {
            // Only the user's moves of the thumb raise it.
            SeekMedia(ToUsec(m_Trackbar.CurrentTime));
        }

        private void m_Trackbar_MouseDown(object sender, MouseEventArgs e)
        {
            // Only a left press counts as a drag; any other button clears the flag.
            m_TrackbarDragging = e.Button == MouseButtons.Left;
        }

        private void m_Trackbar_MouseUp(object sender, MouseEventArgs e)
        {
            m_TrackbarDragging = false;
        }

        private void m_VideoPanel_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (PlayerControl.OnMouseDoubleClick(ref e))
                return;

            // An extension that handles the double-click stops the toggle, and the menu item's
            // Enabled state decides the rest.
            if (e.Button == MouseButtons.Left && menuPlaybackFullscreen.Enabled)
                Fullscreen(sender, e);
        }

        private void m_VideoPanel_MouseDown(object sender, MouseEventArgs e)
        {
            m_VideoPanelMouseDown = true;
        }

        private void m_VideoPanel_MouseUp(object sender, MouseEventArgs e)
        {
            // A press and release on the video is a click.
            if (!m_VideoPanelMouseDown)
                return;

            m_VideoPanelMouseDown = false;
            PlayerControl.OnMouseClick(ref e);
        }

        private void TimerSync_Tick(object sender, EventArgs e)
        {
            // The seek bar follows the position, except while the user drags it.
            if (Video == null || m_TrackbarDragging)
                return;

            // The duration is read again each tick, so the bar's end follows whatever the player
            // reports.
            m_Trackbar.EndTime = FromUsec(m_Player.Duration);
            m_Trackbar.CurrentTime = FromUsec(m_Player.Position);
        }

        private void TimerStatus_Tick(object sender, EventArgs e)
        {
            labelMode.Text = m_PlayerState.ToString();
            // Without media the configured output levels show; with media, what the player uses.
            labelType.Text = (Video == null ? m_Config.VideoRendererSettings.OutputLevels : m_Player.YuvColorimetric).ToString();
            var target = Video == null ? Size.Empty : m_Player.Renderer.TargetRectangle.Size;
            // Prints, for example, "1920x1080 to 1280x720"; with nothing open, "0x0 to 0x0".
            labelResolution.Text = string.Format("{0}x{1} to {2}x{3}", m_VideoSize.Width, m_VideoSize.Height, target.Width, target.Height);
            labelOsdSummary.Text = GetOsdSummary();
        }

        private void MainForm_DragEnter(object sender, DragEventArgs e)
        {
            if (PlayerControl.OnDragEnter(ref e))
                return;

            // Only file drops are accepted, as copies.
            e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        private void MainForm_DragDrop(object sender, DragEventArgs e)
        {
            if (PlayerControl.OnDragDrop(ref e))
                return;

            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            // When several files are dropped, only the first opens.
            if (files != null && files.Length > 0)
                OpenMedia(files[0]);
        }

        /// <summary>
        /// KeyPreview brings every key here: extensions see it first, then it clicks the menu item
        /// that displays it as its shortcut (a disabled item does nothing).
        /// </summary>
        private void MainForm_KeyDown(object sender, KeyEventArgs e)
        {
            // A copy goes by ref so an extension may replace it; the match below uses the
            // replacement, while Handled is set on the original.
            var args = e;
            if (PlayerControl.OnKeyDown(ref args))
            {
                e.Handled = true;
                return;
            }

            var item = FindShortcutItem(menu.Items, GetShortcutDisplayString(args));
            if (item == null)
                return;

            e.Handled = true;
            // SuppressKeyPress keeps the key from also reaching the focused control as a
            // character.
            e.SuppressKeyPress = true;
            item.PerformClick();
        }
    }
}
