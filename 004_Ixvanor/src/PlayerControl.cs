/*
 * Gives the rest of the program one static entry point to a single IPlayerControl instance.
 * SetPlayerControl installs that instance once, and every property and API method then forwards to
 * it unchanged. The static events run the other way: the host calls the matching On* method, and
 * that raises the event with the installed instance as sender. The input events (key, mouse, drag)
 * wrap their arguments so that handlers can replace them and report whether they handled the
 * input. SetPlayerControl must run before any property or API member is used, because those
 * members dereference the stored instance without a null check.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using DirectShowLib;
using Ixvanor.AudioScript;
using Ixvanor.Config;
using Ixvanor.DirectShow;
using Ixvanor.RenderScript;

namespace Ixvanor
{
    /// <summary>
    /// All state here is static and shared by the whole process: the installed instance plus the
    /// invocation list of each event. Subscribers to an event are therefore program-wide, not per
    /// form or per media file.
    /// </summary>
    public static class PlayerControl
    {
        /// <summary>
        /// Accepts the instance only while none is stored; once a non-null instance is in place,
        /// any further call throws InvalidOperationException. Passing null stores nothing usable,
        /// so a later call can still install a real instance.
        /// </summary>
        public static void SetPlayerControl(IPlayerControl playerControl)
        {
            if (s_PlayerControl != null)
            {
                throw new InvalidOperationException();
            }
            s_PlayerControl = playerControl;
        }

        /// <summary>
        /// Target of every forwarding member below. Until SetPlayerControl has stored a non-null
        /// value, each property getter and API call throws NullReferenceException, and events
        /// raised in that window get a null sender.
        /// </summary>
        private static IPlayerControl s_PlayerControl;

        #region Events

        /// <summary>
        /// Raised by OnPlayerStateChanged, whose arguments are in the order new state, old state;
        /// the event args are built as old state, new state.
        /// </summary>
        public static event EventHandler<PlayerStateEventArgs> PlayerStateChanged;
        public static event EventHandler<MediaLoadingEventArgs> MediaLoading;
        public static event EventHandler MediaLoaded;
        public static event EventHandler PlayerLoaded;
        public static event EventHandler PlaybackCompleted;
        public static event EventHandler FormClosed;
        public static event EventHandler EnteringFullScreenMode;
        public static event EventHandler EnteredFullScreenMode;
        public static event EventHandler ExitingFullScreenMode;
        public static event EventHandler ExitedFullScreenMode;
        public static event EventHandler PaintOverlay;
        /// <summary>
        /// Unlike the plain notifications, each input event's handlers get a PlayerControlEventArgs
        /// wrapper, not the raw WinForms args. They can set Handled and supply OutputArgs, and the
        /// matching On* method copies both back to its caller.
        /// </summary>
        public static event EventHandler<PlayerControlEventArgs<KeyEventArgs>> KeyDown;
        public static event EventHandler<PlayerControlEventArgs<MouseEventArgs>> MouseWheel;
        public static event EventHandler<PlayerControlEventArgs<MouseEventArgs>> MouseMove;
        public static event EventHandler<PlayerControlEventArgs<MouseEventArgs>> MouseClick;
        public static event EventHandler<PlayerControlEventArgs<MouseEventArgs>> MouseDoubleClick;
        public static event EventHandler<PlayerControlEventArgs<DragEventArgs>> DragDrop;
        public static event EventHandler<PlayerControlEventArgs<DragEventArgs>> DragEnter;
        public static event EventHandler<CommandLineFileOpenEventArgs> CommandLineFileOpen;
        public static event EventHandler<FrameEventArgs> FrameDecoded;
        public static event EventHandler<FrameEventArgs> FrameRendered;
        public static event EventHandler<FrameEventArgs> FramePresented;
        public static event EventHandler VolumeChanged;
        public static event EventHandler SettingsChanged;
        public static event EventHandler SettingsCommitting;
        public static event EventHandler SettingsCommitted;
        public static event EventHandler PlaybackRateChanged;
        public static event EventHandler SubtitleTrackChanged;
        public static event EventHandler AudioTrackChanged;
        public static event EventHandler VideoTrackChanged;

        /// <summary>
        /// Copies the delegate into a local first, so the null check and the call see the same
        /// invocation list even if handlers are removed in between. With no subscribers the method
        /// returns false and leaves args untouched. Otherwise all subscribers share one wrapper,
        /// and afterwards args is replaced by playerArgs.OutputArgs. For example, a handler that
        /// consumes a key and sets Handled makes this return true, and the caller gets whatever
        /// args the wrapper now exposes.
        /// </summary>
        public static bool OnKeyDown(ref KeyEventArgs args)
        {
            var keyDown = KeyDown;
            if (keyDown != null)
            {
                var playerArgs = new PlayerControlEventArgs<KeyEventArgs>(args);
                keyDown(s_PlayerControl, playerArgs);
                args = playerArgs.OutputArgs;
                return playerArgs.Handled;
            }

            return false;
        }

        /// <summary>
        /// Same wrap, dispatch and copy-back sequence as OnKeyDown, for mouse wheel input. The ref
        /// parameter is how a handler's replacement args reach the caller.
        /// </summary>
        public static bool OnMouseWheel(ref MouseEventArgs args)
        {
            var mouseWheel = MouseWheel;
            if (mouseWheel != null)
            {
                var playerArgs = new PlayerControlEventArgs<MouseEventArgs>(args);
                mouseWheel(s_PlayerControl, playerArgs);
                args = playerArgs.OutputArgs;
                return playerArgs.Handled;
            }

            return false;
        }

        /// <summary>
        /// Mouse moves go through the same wrapper. The return value is the shared wrapper's
        /// Handled after every subscriber has run, or false when nobody subscribed.
        /// </summary>
        public static bool OnMouseMove(ref MouseEventArgs args)
        {
            var mouseMove = MouseMove;
            if (mouseMove != null)
            {
                var playerArgs = new PlayerControlEventArgs<MouseEventArgs>(args);
                mouseMove(s_PlayerControl, playerArgs);
                args = playerArgs.OutputArgs;
                return playerArgs.Handled;
            }

            return false;
        }

        /// <summary>
        /// Same pattern for single clicks. Handlers for clicks and double clicks are separate
        /// lists, so subscribing to one does not receive the other.
        /// </summary>
        public static bool OnMouseClick(ref MouseEventArgs args)
        {
            var click = MouseClick;
            if (click != null)
            {
                var playerArgs = new PlayerControlEventArgs<MouseEventArgs>(args);
                click(s_PlayerControl, playerArgs);
                args = playerArgs.OutputArgs;
                return playerArgs.Handled;
            }

            return false;
        }

        /// <summary>
        /// Double-click dispatch. The caller's args are overwritten only when at least one handler
        /// is attached.
        /// </summary>
        public static bool OnMouseDoubleClick(ref MouseEventArgs args)
        {
            var doubleClick = MouseDoubleClick;
            if (doubleClick != null)
            {
                var playerArgs = new PlayerControlEventArgs<MouseEventArgs>(args);
                doubleClick(s_PlayerControl, playerArgs);
                args = playerArgs.OutputArgs;
                return playerArgs.Handled;
            }

            return false;
        }

        /// <summary>
        /// Drag-and-drop dispatch using the same wrapper. A true result tells the caller a handler
        /// took the drop; false covers both "no subscribers" and "not handled".
        /// </summary>
        public static bool OnDragDrop(ref DragEventArgs args)
        {
            var dragDrop = DragDrop;
            if (dragDrop != null)
            {
                var playerArgs = new PlayerControlEventArgs<DragEventArgs>(args);
                dragDrop(s_PlayerControl, playerArgs);
                args = playerArgs.OutputArgs;
                return playerArgs.Handled;
            }

            return false;
        }

        /// <summary>
        /// DragEnter follows the same path. The copied-back args are the only way handler changes
        /// reach the caller.
        /// </summary>
        public static bool OnDragEnter(ref DragEventArgs args)
        {
            var dragEnter = DragEnter;
            if (dragEnter != null)
            {
                var playerArgs = new PlayerControlEventArgs<DragEventArgs>(args);
                dragEnter(s_PlayerControl, playerArgs);
                args = playerArgs.OutputArgs;
                return playerArgs.Handled;
            }

            return false;
        }

        /// <summary>
        /// Plain notification: raises the event with EventArgs.Empty and the installed instance as
        /// sender, and does nothing when no handler is attached. The notification methods below
        /// that pass EventArgs.Empty follow the same shape.
        /// </summary>
        public static void OnPlaybackCompleted()
        {
            var playbackCompleted = PlaybackCompleted;
            if (playbackCompleted != null)
            {
                playbackCompleted(s_PlayerControl, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Gives subscribers no return channel, so nothing they do here can affect the caller.
        /// </summary>
        public static void OnFormClosed()
        {
            var formClosed = FormClosed;
            if (formClosed != null)
            {
                formClosed(s_PlayerControl, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Note the swap: the caller passes (new, old), while PlayerStateEventArgs is built as
        /// (old, new). Keep that order if either signature changes. For example,
        /// OnPlayerStateChanged(Playing, Paused) creates PlayerStateEventArgs(Paused, Playing).
        /// </summary>
        public static void OnPlayerStateChanged(PlayerState playerState, PlayerState oldState)
        {
            var stateChanged = PlayerStateChanged;
            if (stateChanged != null)
            {
                stateChanged(s_PlayerControl, new PlayerStateEventArgs(oldState, playerState));
            }
        }

        /// <summary>
        /// Carries no volume value; subscribers read Volume themselves.
        /// </summary>
        public static void OnVolumeChanged()
        {
            var volumeChanged = VolumeChanged;
            if (volumeChanged != null)
            {
                volumeChanged(s_PlayerControl, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Raised through its own method, separate from the commit pair below; the host decides
        /// when each one fires.
        /// </summary>
        public static void OnSettingsChanged()
        {
            var changed = SettingsChanged;
            if (changed != null)
            {
                changed(s_PlayerControl, EventArgs.Empty);
            }
        }

        /// <summary>
        /// SettingsCommitting and SettingsCommitted are separate methods. Nothing here ties them
        /// together or to CommitSettings, so their order depends entirely on the host's calls.
        /// </summary>
        public static void OnSettingsCommitting()
        {
            var committing = SettingsCommitting;
            if (committing != null)
            {
                committing(s_PlayerControl, EventArgs.Empty);
            }
        }

        public static void OnSettingsCommitted()
        {
            var committed = SettingsCommitted;
            if (committed != null)
            {
                committed(s_PlayerControl, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Subscribers learn the new rate by reading PlaybackRate or PlaybackBaseRate.
        /// </summary>
        public static void OnPlaybackRateChanged()
        {
            var rateChanged = PlaybackRateChanged;
            if (rateChanged != null)
            {
                rateChanged(s_PlayerControl, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The three track-change events carry no track; handlers read the matching Active*Track
        /// property.
        /// </summary>
        public static void OnAudioTrackChanged()
        {
            var audioTrackChanged = AudioTrackChanged;
            if (audioTrackChanged != null)
            {
                audioTrackChanged(s_PlayerControl, EventArgs.Empty);
            }
        }

        public static void OnVideoTrackChanged()
        {
            var videoTrackChanged = VideoTrackChanged;
            if (videoTrackChanged != null)
            {
                videoTrackChanged(s_PlayerControl, EventArgs.Empty);
            }
        }

        public static void OnSubtitleTrackChanged()
        {
            var subtitleTrackChanged = SubtitleTrackChanged;
            if (subtitleTrackChanged != null)
            {
                subtitleTrackChanged(s_PlayerControl, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The frame events pass the caller's own FrameEventArgs object to every subscriber without
        /// copying or wrapping it. No result is read back, unlike the input events.
        /// </summary>
        public static void OnFrameDecoded(FrameEventArgs e)
        {
            var frameDecoded = FrameDecoded;
            if (frameDecoded != null)
            {
                frameDecoded(s_PlayerControl, e);
            }
        }

        /// <summary>
        /// Same direct pass-through as OnFrameDecoded, for the rendered stage.
        /// </summary>
        public static void OnFrameRendered(FrameEventArgs e)
        {
            var frameRendered = FrameRendered;
            if (frameRendered != null)
            {
                frameRendered(s_PlayerControl, e);
            }
        }

        /// <summary>
        /// Same direct pass-through, for the presented stage.
        /// </summary>
        public static void OnFramePresented(FrameEventArgs e)
        {
            var framePresented = FramePresented;
            if (framePresented != null)
            {
                framePresented(s_PlayerControl, e);
            }
        }

        /// <summary>
        /// Despite the method's name, this raises the PaintOverlay event.
        /// </summary>
        public static void OnPaintText()
        {
            var paintText = PaintOverlay;
            if (paintText != null)
            {
                paintText(s_PlayerControl, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The full-screen transitions use four separate methods. Each raises only its own event,
        /// so the host must call Entering/Entered and Exiting/Exited in whatever order it intends
        /// subscribers to see.
        /// </summary>
        public static void OnExitedFullScreenMode()
        {
            var exitedFullScreenMode = ExitedFullScreenMode;
            if (exitedFullScreenMode != null)
            {
                exitedFullScreenMode(s_PlayerControl, EventArgs.Empty);
            }
        }

        public static void OnExitingFullScreenMode()
        {
            var exitingFullScreenMode = ExitingFullScreenMode;
            if (exitingFullScreenMode != null)
            {
                exitingFullScreenMode(s_PlayerControl, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Returns e.Handled whether or not anyone subscribed. With no handlers, the result is
        /// whatever e already held when passed in. A null e throws at the Handled read even with no
        /// subscribers.
        /// </summary>
        public static bool OnCommandLineFileOpen(CommandLineFileOpenEventArgs e)
        {
            var commandLineFileOpen = CommandLineFileOpen;
            if (commandLineFileOpen != null)
            {
                commandLineFileOpen(s_PlayerControl, e);
            }

            return e.Handled;
        }

        /// <summary>
        /// Plain notification, like the others that carry no data.
        /// </summary>
        public static void OnEnteredFullScreenMode()
        {
            var enteredFullScreenMode = EnteredFullScreenMode;
            if (enteredFullScreenMode != null)
            {
                enteredFullScreenMode(s_PlayerControl, EventArgs.Empty);
            }
        }

        public static void OnEnteringFullScreenMode()
        {
            var enteringFullScreenMode = EnteringFullScreenMode;
            if (enteringFullScreenMode != null)
            {
                enteringFullScreenMode(s_PlayerControl, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Hands the caller's MediaLoadingEventArgs straight to subscribers. The caller keeps the
        /// same object and can inspect anything handlers set on it after this returns.
        /// </summary>
        public static void OnMediaLoading(MediaLoadingEventArgs e)
        {
            var mediaLoading = MediaLoading;
            if (mediaLoading != null)
            {
                mediaLoading(s_PlayerControl, e);
            }
        }

        /// <summary>
        /// Carries no media reference; handlers read MediaFilePath or the track lists.
        /// </summary>
        public static void OnMediaLoaded()
        {
            var mediaLoaded = MediaLoaded;
            if (mediaLoaded != null)
            {
                mediaLoaded(s_PlayerControl, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Plain notification. Because it passes the installed instance as sender, raising it
        /// before SetPlayerControl gives handlers a null sender.
        /// </summary>
        public static void OnPlayerLoaded()
        {
            var playerLoaded = PlayerLoaded;
            if (playerLoaded != null)
            {
                playerLoaded(s_PlayerControl, EventArgs.Empty);
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Like every property below, a bare forward to the installed instance, with no caching or
        /// validation in this class.
        /// </summary>
        public static Form Form
        {
            get { return s_PlayerControl.Form; }
        }

        public static Control VideoPanel
        {
            get { return s_PlayerControl.VideoPanel; }
        }

        public static Icon ApplicationIcon
        {
            get { return s_PlayerControl.ApplicationIcon; }
        }

        public static PlayerState PlayerState
        {
            get { return s_PlayerControl.PlayerState; }
        }

        public static bool InFullScreenMode
        {
            get { return s_PlayerControl.InFullScreenMode; }
        }

        /// <summary>
        /// The value is the instance's long as-is; no unit conversion happens here.
        /// </summary>
        public static long MediaPosition
        {
            get { return s_PlayerControl.MediaPosition; }
        }

        public static long MediaDuration
        {
            get { return s_PlayerControl.MediaDuration; }
        }

        public static IPlayerStats PlayerStats
        {
            get { return s_PlayerControl.PlayerStats; }
        }

        public static Rectangle VideoTargetRectangle
        {
            get { return s_PlayerControl.VideoTargetRectangle; }
        }

        /// <summary>
        /// Returns the instance's list object itself, so any change a caller makes affects whatever
        /// the instance exposes.
        /// </summary>
        public static IList<MediaTrack> SubtitleTracks
        {
            get { return s_PlayerControl.SubtitleTracks; }
        }

        public static IList<MediaTrack> AudioTracks
        {
            get { return s_PlayerControl.AudioTracks; }
        }

        public static IList<MediaTrack> VideoTracks
        {
            get { return s_PlayerControl.VideoTracks; }
        }

        public static IList<Chapter> Chapters
        {
            get { return s_PlayerControl.Chapters; }
        }

        public static MediaTrack ActiveSubtitleTrack
        {
            get { return s_PlayerControl.ActiveSubtitleTrack; }
        }

        public static MediaTrack ActiveAudioTrack
        {
            get { return s_PlayerControl.ActiveAudioTrack; }
        }

        public static MediaTrack ActiveVideoTrack
        {
            get { return s_PlayerControl.ActiveVideoTrack; }
        }

        /// <summary>
        /// The setter forwards without range checks; limits, if any, come from the installed
        /// instance.
        /// </summary>
        public static int Volume
        {
            get { return s_PlayerControl.Volume; }
            set { s_PlayerControl.Volume = value; }
        }

        public static bool Mute
        {
            get { return s_PlayerControl.Mute; }
            set { s_PlayerControl.Mute = value; }
        }

        /// <summary>
        /// PlaybackRate and PlaybackBaseRate are separate settable values on the instance, and this
        /// class does not relate them.
        /// </summary>
        public static double PlaybackRate
        {
            get { return s_PlayerControl.PlaybackRate; }
            set { s_PlayerControl.PlaybackRate = value; }
        }

        public static double PlaybackBaseRate
        {
            get { return s_PlayerControl.PlaybackBaseRate; }
            set { s_PlayerControl.PlaybackBaseRate = value; }
        }

        public static string MediaFilePath
        {
            get { return s_PlayerControl.MediaFilePath; }
        }

        public static VideoInfo VideoInfo
        {
            get { return s_PlayerControl.VideoInfo; }
        }

        public static AMMediaType VideoMediaType
        {
            get { return s_PlayerControl.VideoMediaType; }
        }

        /// <summary>
        /// Reads the instance's ConfigFilePath member; the property names differ but the value is
        /// passed through unchanged.
        /// </summary>
        public static string ConfigRootPath
        {
            get { return s_PlayerControl.ConfigFilePath; }
        }

        public static int FullScreenSeekBarHeight
        {
            get { return s_PlayerControl.FullScreenSeekBarHeight; }
        }

        public static IRenderScript ActiveRenderScript
        {
            get { return s_PlayerControl.ActiveRenderScript; }
        }

        public static Guid ActiveRenderScriptGuid
        {
            get { return s_PlayerControl.ActiveRenderScriptGuid; }
        }

        public static IAudioScript ActiveAudioScript
        {
            get { return s_PlayerControl.ActiveAudioScript; }
        }

        public static Guid ActiveAudioScriptGuid
        {
            get { return s_PlayerControl.ActiveAudioScriptGuid; }
        }

        public static IList<Assembly> ExtensionAssemblies
        {
            get { return s_PlayerControl.ExtensionAssemblies; }
        }

        public static IList<IRenderScriptUi> RenderScripts
        {
            get { return s_PlayerControl.RenderScripts; }
        }

        public static IList<IAudioScriptUi> AudioScripts
        {
            get { return s_PlayerControl.AudioScripts; }
        }

        public static IList<IPlayerExtension> PlayerExtensions
        {
            get { return s_PlayerControl.PlayerExtensions; }
        }

        /// <summary>
        /// Returns the instance's Configuration object without copying it.
        /// </summary>
        public static Configuration PlayerSettings
        {
            get { return s_PlayerControl.PlayerSettings; }
        }

        public static IList<Filter> Filters
        {
            get { return s_PlayerControl.Filters; }
        }

        #endregion

        #region PlayerControl API

        /// <summary>
        /// Returns whatever IMedia the instance produces. Passing it to the OpenMedia(IMedia, ...)
        /// overload is how this result gets opened.
        /// </summary>
        public static IMedia LoadMedia(string filename)
        {
            return s_PlayerControl.LoadMedia(filename);
        }

        /// <summary>
        /// Always passes resetZoom as true, so callers of this facade cannot keep the current zoom
        /// when opening. Only this IMedia overload lets the caller turn off allowResize.
        /// </summary>
        public static void OpenMedia(IMedia media, bool play = true, bool showOsd = true, bool allowResize = true)
        {
            const bool resetZoom = true;
            s_PlayerControl.OpenMedia(media, play, showOsd, allowResize, resetZoom);
        }

        /// <summary>
        /// The filename overload fixes both allowResize and resetZoom to true. A caller that needs
        /// allowResize false must use LoadMedia and then the IMedia overload.
        /// </summary>
        public static void OpenMedia(string filename, bool play = true, bool showOsd = true)
        {
            const bool allowResize = true;
            const bool resetZoom = true;
            s_PlayerControl.OpenMedia(filename, play, showOsd, allowResize, resetZoom);
        }

        public static void PlayMedia(bool showOsd = true)
        {
            s_PlayerControl.PlayMedia(showOsd);
        }

        public static void PauseMedia(bool showOsd = true)
        {
            s_PlayerControl.PauseMedia(showOsd);
        }

        /// <summary>
        /// Passes usec to the instance unchanged, with no clamping against MediaDuration.
        /// </summary>
        public static void SeekMedia(long usec)
        {
            s_PlayerControl.SeekMedia(usec);
        }

        public static void StepMedia()
        {
            s_PlayerControl.StepMedia();
        }

        public static void StopMedia()
        {
            s_PlayerControl.StopMedia();
        }

        public static void CloseMedia()
        {
            s_PlayerControl.CloseMedia();
        }

        /// <summary>
        /// Unlike the PlaybackRate setter, this takes a showOsd flag, which defaults to true.
        /// </summary>
        public static void SetPlaybackRate(double rate, bool showOsd = true)
        {
            s_PlayerControl.SetPlaybackRate(rate, showOsd);
        }

        /// <summary>
        /// The three track selectors forward the given MediaTrack without checking that it belongs
        /// to the matching track list.
        /// </summary>
        public static void SelectSubtitleTrack(MediaTrack track, bool showOsd = true)
        {
            s_PlayerControl.SelectSubtitleTrack(track, showOsd);
        }

        public static void SelectAudioTrack(MediaTrack track, bool showOsd = true)
        {
            s_PlayerControl.SelectAudioTrack(track, showOsd);
        }

        public static void SelectVideoTrack(MediaTrack track, bool showOsd = true)
        {
            s_PlayerControl.SelectVideoTrack(track, showOsd);
        }

        /// <summary>
        /// Register and unregister forward the caller's enumerable to the instance. This class does
        /// not enumerate it or remove duplicates.
        /// </summary>
        public static void RegisterMediaFileExtensions(IEnumerable<string> extensions)
        {
            s_PlayerControl.RegisterMediaFileExtensions(extensions);
        }

        public static void UnregisterMediaFileExtensions(IEnumerable<string> extensions)
        {
            s_PlayerControl.UnregisterMediaFileExtensions(extensions);
        }

        public static void ClearScreen()
        {
            s_PlayerControl.ClearScreen();
        }

        public static void ShowStats(bool show)
        {
            s_PlayerControl.ShowStats(show);
        }

        public static void ResetStats()
        {
            s_PlayerControl.ResetStats();
        }

        public static void GoFullScreen()
        {
            s_PlayerControl.GoFullScreen();
        }

        public static void GoWindowed()
        {
            s_PlayerControl.GoWindowed();
        }

        /// <summary>
        /// Hands the exception to the instance; nothing here catches or rethrows it.
        /// </summary>
        public static void HandleException(Exception exception)
        {
            s_PlayerControl.HandleException(exception);
        }

        /// <summary>
        /// Defaults to a 1000 ms display when no duration is given.
        /// </summary>
        public static void ShowOsdText(string text, int durationMs = 1000)
        {
            s_PlayerControl.ShowOsdText(text, durationMs);
        }

        public static void HideOsdText()
        {
            s_PlayerControl.HideOsdText();
        }

        /// <summary>
        /// Returns the instance's IText as-is.
        /// </summary>
        public static IText CreateText(string font, int size, TextFontStyle style)
        {
            return s_PlayerControl.CreateText(font, size, style);
        }

        public static void ShowOptionsDialog()
        {
            s_PlayerControl.ShowOptionsDialog();
        }

        public static void FitAspectRatio()
        {
            s_PlayerControl.FitAspectRatio();
        }

        public static void FitPercentage(int percent)
        {
            s_PlayerControl.FitPercentage(percent);
        }

        public static void ResetWindowSize()
        {
            s_PlayerControl.ResetWindowSize();
        }

        /// <summary>
        /// RefreshSettings returns nothing. CommitSettings reports the instance's bool result,
        /// which is the only feedback a caller gets about the commit.
        /// </summary>
        public static void RefreshSettings()
        {
            s_PlayerControl.RefreshSettings();
        }

        public static bool CommitSettings()
        {
            return s_PlayerControl.CommitSettings();
        }

        /// <summary>
        /// ComInvoke and ComInvokeAsync differ only in which instance method receives the delegate.
        /// This class never runs the action itself.
        /// </summary>
        public static void ComInvoke(Action action)
        {
            s_PlayerControl.ComInvoke(action);
        }

        public static void ComInvokeAsync(Action action)
        {
            s_PlayerControl.ComInvokeAsync(action);
        }

        #endregion
    }
}
