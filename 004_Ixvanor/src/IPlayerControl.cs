/*
 * Contract a player host exposes to its extensions and scripts. It offers read-only views of the
 * window, playback state, tracks, chapters, statistics, loaded scripts, extensions and filters. It
 * also offers commands to open, play, pause, seek, step, stop and close media, switch tracks,
 * change the window mode, show on-screen text and open options. Each track list pairs with an
 * Active property and a Select command. Media opens either in one step from a path, or in two
 * steps: LoadMedia produces an IMedia, which the other OpenMedia overload accepts. Settings are
 * reached through PlayerSettings, with RefreshSettings and CommitSettings alongside;
 * CommitSettings returns a bool.
 */
#region Using Directives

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

#endregion

namespace Ixvanor
{
    public interface IPlayerControl
    {
        Form Form { get; }
        Control VideoPanel { get; }
        Icon ApplicationIcon { get; }
        PlayerState PlayerState { get; }
        bool InFullScreenMode { get; }
        /// <summary>
        /// Position and duration are longs, and SeekMedia also takes its target as a long named
        /// usec.
        /// </summary>
        long MediaPosition { get; }
        long MediaDuration { get; }
        IPlayerStats PlayerStats { get; }
        Rectangle VideoTargetRectangle { get; }
        IList<MediaTrack> SubtitleTracks { get; }
        IList<MediaTrack> AudioTracks { get; }
        IList<MediaTrack> VideoTracks { get; }
        IList<Chapter> Chapters { get; }
        MediaTrack ActiveSubtitleTrack { get; }
        MediaTrack ActiveAudioTrack { get; }
        MediaTrack ActiveVideoTrack { get; }
        int Volume { get; set; }
        bool Mute { get; set; }
        /// <summary>
        /// The rate can be set here or through SetPlaybackRate, which adds a showOsd flag.
        /// </summary>
        double PlaybackRate { get; set; }
        double PlaybackBaseRate { get; set; }
        string MediaFilePath { get; }
        VideoInfo VideoInfo { get; }
        AMMediaType VideoMediaType { get; }
        string ConfigFilePath { get; }
        int FullScreenSeekBarHeight { get; }
        IRenderScript ActiveRenderScript { get; }
        Guid ActiveRenderScriptGuid { get; }
        IAudioScript ActiveAudioScript { get; }
        Guid ActiveAudioScriptGuid { get; }
        IList<Assembly> ExtensionAssemblies { get; }
        IList<IRenderScriptUi> RenderScripts { get; }
        IList<IAudioScriptUi> AudioScripts { get; }
        IList<IPlayerExtension> PlayerExtensions { get; }
        Configuration PlayerSettings { get; }
        IList<Filter> Filters { get; }

        IMedia LoadMedia(string filename);
        /// <summary>
        /// These defaults apply only when the caller holds the IPlayerControl type. A call through
        /// the implementing class uses that class's own defaults, so the two sets can differ.
        /// </summary>
        void OpenMedia(IMedia media, bool play = true, bool showOsd = true, bool allowResize = true, bool addToRecentFiles = true);
        void OpenMedia(string filename, bool play = true, bool showOsd = true, bool allowResize = true, bool addToRecentFiles = true);
        void PlayMedia(bool showOsd = true);
        void PauseMedia(bool showOsd = true);
        void SeekMedia(long usec);
        void StepMedia();
        void StopMedia();
        void CloseMedia();
        void SetPlaybackRate(double rate, bool showOsd = true);
        void SelectSubtitleTrack(MediaTrack track, bool showOsd = true);
        void SelectAudioTrack(MediaTrack track, bool showOsd = true);
        void SelectVideoTrack(MediaTrack track, bool showOsd = true);
        void RegisterMediaFileExtensions(IEnumerable<string> extensions);
        void UnregisterMediaFileExtensions(IEnumerable<string> extensions);
        void ClearScreen();
        void ShowStats(bool show);
        void ResetStats();
        void GoFullScreen();
        void GoWindowed();
        void HandleException(Exception exception);
        /// <summary>
        /// durationMs defaults to 1000 when the call goes through this interface.
        /// </summary>
        void ShowOsdText(string text, int durationMs = 1000);
        void HideOsdText();
        IText CreateText(string font, int size, TextFontStyle style);
        void ShowOptionsDialog();
        void FitAspectRatio();
        void FitPercentage(int percent);
        void ResetWindowSize();
        void RefreshSettings();
        bool CommitSettings();
        void ComInvoke(Action action);
        void ComInvokeAsync(Action action);
    }
}
