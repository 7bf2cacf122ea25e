/*
 * Lets extensions drive the player through IPlayerControl. Read-only properties answer from the
 * form's fields, from the player (m_Player), from the open media (Video) and from the settings
 * (m_Config). The methods pass the calls on to the form's own playback, track, window and OSD
 * methods. Any answer that needs open media checks Video for null first and falls back to 0, null,
 * Rectangle.Empty or an empty list. The file also writes per-user file associations under
 * Software\Classes, hands out OverlayText labels drawn on the video panel, and routes actions onto
 * the media's COM thread through ComInvoke and ComInvokeAsync.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DirectShowLib;
using Ixvanor;
using Ixvanor.AudioScript;
using Ixvanor.Config;
using Ixvanor.DirectShow;
using Ixvanor.RenderScript;
using Microsoft.Win32;

namespace MediaPlayerDotNet
{
    /// <summary>
    /// The player as extensions see it (PlayerControl): answers come from the form, the player and
    /// the settings. OpenMedia(string) and HandleException(Exception) are the form's own public
    /// methods; the rest is explicit, as some names are the designer's handlers (Mute).
    /// </summary>
    public partial class MainForm : IPlayerControl
    {
        Form IPlayerControl.Form
        {
            get { return this; }
        }

        Control IPlayerControl.VideoPanel
        {
            get { return m_VideoPanel; }
        }

        Icon IPlayerControl.ApplicationIcon
        {
            get { return Icon; }
        }

        PlayerState IPlayerControl.PlayerState
        {
            get { return m_PlayerState; }
        }

        bool IPlayerControl.InFullScreenMode
        {
            get { return m_FullScreen; }
        }

        long IPlayerControl.MediaPosition
        {
            // With nothing open this returns 0 without touching m_Player; Position is read only
            // while Video is non-null.
            get { return Video == null ? 0 : m_Player.Position; }
        }

        long IPlayerControl.MediaDuration
        {
            get { return Video == null ? 0 : m_Player.Duration; }
        }

        IPlayerStats IPlayerControl.PlayerStats
        {
            // This checks m_Player rather than Video, so stats come back whenever a player exists,
            // with or without open media.
            get { return m_Player == null ? null : m_Player.PlayerStats; }
        }

        Rectangle IPlayerControl.VideoTargetRectangle
        {
            get { return Video == null ? Rectangle.Empty : m_Player.Renderer.TargetRectangle; }
        }

        IList<MediaTrack> IPlayerControl.SubtitleTracks
        {
            // The track and chapter lists are the form's own instances, so callers see the same
            // objects the form updates.
            get { return m_SubtitleTracks; }
        }

        IList<MediaTrack> IPlayerControl.AudioTracks
        {
            get { return m_AudioTracks; }
        }

        IList<MediaTrack> IPlayerControl.VideoTracks
        {
            get { return m_VideoTracks; }
        }

        IList<Chapter> IPlayerControl.Chapters
        {
            get { return m_Chapters; }
        }

        MediaTrack IPlayerControl.ActiveSubtitleTrack
        {
            // The open media picks the active entry from its own subtitle track list, which is
            // separate from m_SubtitleTracks.
            get { return Video == null ? null : Video.GetActiveTrack(Video.GetSubtitleTracks()); }
        }

        MediaTrack IPlayerControl.ActiveAudioTrack
        {
            get { return Video == null ? null : Video.GetActiveTrack(Video.GetAudioTracks()); }
        }

        MediaTrack IPlayerControl.ActiveVideoTrack
        {
            get { return Video == null ? null : Video.GetActiveTrack(Video.GetVideoTracks()); }
        }

        int IPlayerControl.Volume
        {
            // Reads come from the settings, while writes go through SetVolume rather than storing
            // straight into the settings.
            get { return m_Config.GeneralSettings.Volume; }
            set { SetVolume(value); }
        }

        bool IPlayerControl.Mute
        {
            get { return m_Config.GeneralSettings.Mute; }
            set { SetMute(value); }
        }

        double IPlayerControl.PlaybackRate
        {
            get { return m_PlaybackRate; }
            // A rate set through the property always shows the OSD; the SetPlaybackRate method
            // below lets the caller choose.
            set { SetPlaybackRate(value, true); }
        }

        /// <summary>
        /// The rate Playback Speed > Reset goes back to.
        /// </summary>
        double IPlayerControl.PlaybackBaseRate
        {
            get { return m_PlaybackBaseRate; }
            // This is a plain store: the current rate stays as it is until a reset uses this
            // value.
            set { m_PlaybackBaseRate = value; }
        }

        string IPlayerControl.MediaFilePath
        {
            get { return m_MediaFilePath; }
        }

        VideoInfo IPlayerControl.VideoInfo
        {
            // Returns null for media without a video stream, such as audio-only files, as well as
            // when nothing is open.
            get { return Video == null || !Video.HasVideo ? null : Video.VideoInfo; }
        }

        AMMediaType IPlayerControl.VideoMediaType
        {
            get { return Video == null || !Video.HasVideo ? null : Video.VideoMediaType; }
        }

        string IPlayerControl.ConfigFilePath
        {
            get { return AppPath.GetUserAppConfigFilePath(); }
        }

        int IPlayerControl.FullScreenSeekBarHeight
        {
            get { return panel8.Height; }
        }

        IRenderScript IPlayerControl.ActiveRenderScript
        {
            get { return m_ActiveRenderScript; }
        }

        Guid IPlayerControl.ActiveRenderScriptGuid
        {
            // Returns Guid.Empty whenever no script is active, even if the settings still name
            // one; otherwise the Guid comes from the settings, not from the script object.
            get { return m_ActiveRenderScript == null ? Guid.Empty : m_Config.VideoRendererSettings.RenderScript.Guid; }
        }

        IAudioScript IPlayerControl.ActiveAudioScript
        {
            get { return m_ActiveAudioScript; }
        }

        Guid IPlayerControl.ActiveAudioScriptGuid
        {
            get { return m_ActiveAudioScript == null ? Guid.Empty : m_Config.GeneralSettings.AudioScript.Guid; }
        }

        IList<Assembly> IPlayerControl.ExtensionAssemblies
        {
            get { return m_ExtensionAssemblies; }
        }

        IList<IRenderScriptUi> IPlayerControl.RenderScripts
        {
            get { return m_RenderScripts; }
        }

        IList<IAudioScriptUi> IPlayerControl.AudioScripts
        {
            get { return m_AudioScripts; }
        }

        IList<IPlayerExtension> IPlayerControl.PlayerExtensions
        {
            get { return m_PlayerExtensions; }
        }

        Configuration IPlayerControl.PlayerSettings
        {
            get { return m_Config; }
        }

        IList<Filter> IPlayerControl.Filters
        {
            // Builds a new list on each call: the connected video filters first, then the sync
            // filters. Changing the returned list has no effect on the player.
            get { return Video == null ? new List<Filter>() : Video.ConnectedVideoFilters.Concat(Video.ConnectedSyncFilters).ToList(); }
        }

        /// <summary>
        /// A handle to the file; OpenMedia loads it.
        /// </summary>
        IMedia IPlayerControl.LoadMedia(string filename)
        {
            // Only wraps the name; nothing is read from disk and nothing is opened here.
            return new MediaFile(filename);
        }

        void IPlayerControl.OpenMedia(IMedia media, bool play, bool showOsd, bool allowResize, bool addToRecentFiles)
        {
            // Only media.Filename is used, and the handle is left for the caller to dispose.
            OpenMedia(media.Filename, play, showOsd, allowResize, addToRecentFiles);
        }

        void IPlayerControl.PlayMedia(bool showOsd)
        {
            PlayMedia(showOsd);
        }

        void IPlayerControl.PauseMedia(bool showOsd)
        {
            PauseMedia(showOsd);
        }

        void IPlayerControl.SeekMedia(long usec)
        {
            SeekMedia(usec);
        }

        void IPlayerControl.StepMedia()
        {
            StepMedia();
        }

        void IPlayerControl.StopMedia()
        {
            StopMedia();
        }

        void IPlayerControl.CloseMedia()
        {
            CloseMedia();
        }

        void IPlayerControl.SetPlaybackRate(double rate, bool showOsd)
        {
            SetPlaybackRate(rate, showOsd);
        }

        void IPlayerControl.SelectSubtitleTrack(MediaTrack track, bool showOsd)
        {
            SelectSubtitleTrack(track, showOsd);
        }

        void IPlayerControl.SelectAudioTrack(MediaTrack track, bool showOsd)
        {
            SelectAudioTrack(track, showOsd);
        }

        void IPlayerControl.SelectVideoTrack(MediaTrack track, bool showOsd)
        {
            SelectVideoTrack(track, showOsd);
        }

        /// <summary>
        /// Each extension (with or without its dot) opens in this program, for the current user:
        /// Software\Classes\.ext names the file type, whose open command runs the program.
        /// </summary>
        void IPlayerControl.RegisterMediaFileExtensions(IEnumerable<string> extensions)
        {
            // CreateSubKey opens the key if it exists and creates it otherwise, and every write
            // lands under the current user's hive.
            using (var classes = Registry.CurrentUser.CreateSubKey(@"Software\Classes"))
            {
                foreach (var extension in extensions)
                {
                    // TrimStart removes every leading dot, so "mkv", ".mkv" and "..mkv" all give
                    // ".mkv".
                    var ext = "." + extension.TrimStart('.');
                    // The file type is Application.ProductName followed by the extension, so each
                    // extension gets its own file type with its own open command.
                    var fileType = Application.ProductName + ext;
                    using (var key = classes.CreateSubKey(ext))
                    {
                        // The unnamed default value links the extension to the file type,
                        // replacing whatever type it named before.
                        key.SetValue(string.Empty, fileType);
                    }
                    using (var command = classes.CreateSubKey(fileType + @"\shell\open\command"))
                    {
                        // Both the executable path and %1 are quoted, so paths with spaces reach
                        // the program as one argument; the shell puts the opened file in place of
                        // %1.
                        command.SetValue(string.Empty, string.Format("\"{0}\" \"%1\"", Application.ExecutablePath));
                    }
                }
            }
        }

        /// <summary>
        /// Removes this program's file type for each extension, and the extension's link to it.
        /// </summary>
        void IPlayerControl.UnregisterMediaFileExtensions(IEnumerable<string> extensions)
        {
            using (var classes = Registry.CurrentUser.CreateSubKey(@"Software\Classes"))
            {
                foreach (var extension in extensions)
                {
                    var ext = "." + extension.TrimStart('.');
                    var fileType = Application.ProductName + ext;
                    // With false, a file type that was never registered raises no exception.
                    classes.DeleteSubKeyTree(fileType, false);
                    // The key is opened writable; it is null when the extension has no key.
                    using (var key = classes.OpenSubKey(ext, true))
                    {
                        // The default value is cleared only while it still names this program's
                        // file type, so another program's claim on the extension is kept. The
                        // extension's key itself stays.
                        if (key != null && fileType.Equals(key.GetValue(string.Empty)))
                            key.DeleteValue(string.Empty);
                    }
                }
            }
        }

        void IPlayerControl.ClearScreen()
        {
            if (m_Player != null)
                m_Player.Clear();
            // The invalidate runs even without a player, so the panel repaints either way.
            m_VideoPanel.Invalidate();
        }

        void IPlayerControl.ShowStats(bool show)
        {
            if (m_Player != null)
                m_Player.ShowStats = show;
        }

        void IPlayerControl.ResetStats()
        {
            if (m_Player != null)
                m_Player.ResetStats();
        }

        void IPlayerControl.GoFullScreen()
        {
            GoFullScreen();
        }

        void IPlayerControl.GoWindowed()
        {
            GoWindowed();
        }

        /// <summary>
        /// The OSD text shows in the status bar.
        /// </summary>
        void IPlayerControl.ShowOsdText(string text, int durationMs)
        {
            ShowOsdText(text, durationMs);
        }

        void IPlayerControl.HideOsdText()
        {
            HideOsdText();
        }

        IText IPlayerControl.CreateText(string font, int size, TextFontStyle style)
        {
            return new OverlayText(m_VideoPanel, font, size, style);
        }

        void IPlayerControl.ShowOptionsDialog()
        {
            // Reuses the menu's click handler, with the form as sender.
            ShowConfig(this, EventArgs.Empty);
        }

        void IPlayerControl.FitAspectRatio()
        {
            FitAspectRatio();
        }

        void IPlayerControl.FitPercentage(int percent)
        {
            FitPercentage(percent);
        }

        void IPlayerControl.ResetWindowSize()
        {
            // A reset is the same as fitting the window to 100 percent.
            FitPercentage(100);
        }

        void IPlayerControl.RefreshSettings()
        {
            // Without a player there is nothing to apply the settings to.
            if (m_Player != null)
                ApplyPlayerSettings();
        }

        /// <summary>
        /// Saves the settings as Quick Save does; true once they are written.
        /// </summary>
        bool IPlayerControl.CommitSettings()
        {
            // QuickSave raises SettingsCommitting and SettingsCommitted around the write. If
            // saving throws, the exception propagates, so false is never returned.
            QuickSave(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// On the open media's COM thread; with nothing open, on the caller's thread (or, later,
        /// on the window's).
        /// </summary>
        void IPlayerControl.ComInvoke(Action action)
        {
            // With nothing open, the action runs before this method returns.
            if (Video != null)
                Video.ComInvoke(action);
            else
                action();
        }

        void IPlayerControl.ComInvokeAsync(Action action)
        {
            // With nothing open, BeginInvoke queues the action on the window's message loop and
            // returns at once.
            if (Video != null)
                Video.ComInvokeAsync(action);
            else
                BeginInvoke(action);
        }

        /// <summary>
        /// Holds only the file name; there is nothing to release, so Dispose is empty.
        /// </summary>
        private sealed class MediaFile : IMedia
        {
            public MediaFile(string filename)
            {
                Filename = filename;
            }

            public string Filename { get; private set; }

            public void Dispose()
            {
            }
        }

        /// <summary>
        /// Text over the video: a label on the video panel, hidden again after its duration.
        /// </summary>
        private sealed class OverlayText : IText
        {
            /// <summary>
            /// Kept so that Dispose can take the label off the panel it was added to.
            /// </summary>
            private readonly Control m_Panel;
            private readonly Label m_Label;
            /// <summary>
            /// A Windows Forms timer, so Tick and the Hide it calls run on the UI thread.
            /// </summary>
            private readonly Timer m_HideTimer = new Timer();

            public OverlayText(Control panel, string font, int size, TextFontStyle style)
            {
                // FontStyle.Regular is zero, so the two halves combine freely: Bold|Italic gives
                // both styles, and neither flag gives Regular.
                var fontStyle = ((style & TextFontStyle.Bold) != 0 ? FontStyle.Bold : FontStyle.Regular) |
                                ((style & TextFontStyle.Italic) != 0 ? FontStyle.Italic : FontStyle.Regular);
                m_Panel = panel;
                // The label stays hidden until Show is called, and AutoSize fits it to each text.
                m_Label = new Label {AutoSize = true, Visible = false, Font = new Font(font, size, fontStyle)};
                m_Panel.Controls.Add(m_Label);
                // Hide stops the timer, so each Show with a duration hides the text only once.
                m_HideTimer.Tick += (sender, e) => Hide();
            }

            public int MeasureWidth(string text)
            {
                // Measures the text in the label's font; the label's padding is not counted.
                return TextRenderer.MeasureText(text, m_Label.Font).Width;
            }

            public void Show(string text, Point location, Color foreColor, Color backColor, Padding backgndPadding, int durationMs = -1)
            {
                // Stopping first keeps an earlier Show's timer from hiding this new text too soon.
                m_HideTimer.Stop();
                m_Label.Text = text;
                m_Label.Location = location;
                m_Label.ForeColor = foreColor;
                m_Label.BackColor = backColor;
                m_Label.Padding = backgndPadding;
                m_Label.Visible = true;
                // Raises the label above the panel's other children so the text is drawn over
                // them.
                m_Label.BringToFront();
                // -1 keeps the text until Hide.
                if (durationMs < 0)
                    return;

                // Timer.Interval rejects zero, so a duration of 0 becomes 1 ms and the text hides
                // almost at once.
                m_HideTimer.Interval = Math.Max(1, durationMs);
                m_HideTimer.Start();
            }

            public void Show(string text, Point location, Color foreColor, Color backColor, int durationMs = -1)
            {
                Show(text, location, foreColor, backColor, Padding.Empty, durationMs);
            }

            public void Show(string text, Point location, Color color, int durationMs = -1)
            {
                // Transparent background with no padding.
                Show(text, location, color, Color.Transparent, durationMs);
            }

            public void Hide()
            {
                m_HideTimer.Stop();
                m_Label.Visible = false;
            }

            public void Dispose()
            {
                // The timer is disposed first so no Tick arrives during teardown. The font was
                // created in the constructor, so it is disposed here together with the label.
                m_HideTimer.Dispose();
                m_Panel.Controls.Remove(m_Label);
                m_Label.Font.Dispose();
                m_Label.Dispose();
            }
        }
    }
}
