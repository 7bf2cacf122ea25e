/*
 * Opens the main window through Ui.Run and drives it through reflection: protected On* handlers
 * for keys, drops and mouse, and MainForm's private methods and fields. PlayerControl's static
 * events are recorded into lists that are compared once the window has closed. Because the events
 * are static, each handler is added before Ui.Run and removed in finally so that later tests never
 * hear it. Where no real file is loaded, a test sets m_VideoSize and calls SetPlayerState to give
 * the window the state a load would. AnswerDialogs runs an action while a timer accepts file
 * dialogs and dismisses error boxes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Ixvanor.Config;
using Ixvanor.VideoPlayer.UserControls;
using MediaPlayerDotNet;
using Xunit;

namespace Ixvanor.Tests
{
    /// <summary>
    /// The program has one player window per process: PlayerControl takes its instance once. The
    /// tests make window after window, so when each one closes (PlayerControl.FormClosed) the
    /// instance it set is cleared for the next.
    /// </summary>
    internal static class OnePlayerControlPerWindow
    {
        /// <summary>
        /// ModuleInitializer runs once when the test assembly loads, before any test, so every
        /// window's close clears the field.
        /// </summary>
        [ModuleInitializer]
        internal static void ClearWhenTheWindowCloses()
        {
            var instance = typeof (PlayerControl).GetField("s_PlayerControl", BindingFlags.NonPublic | BindingFlags.Static);
            // The handler is never removed, and it sets the private static field back to null so
            // the next window's PlayerControl can take its instance.
            PlayerControl.FormClosed += (sender, e) => instance.SetValue(null, null);
        }
    }

    /// <summary>
    /// The main window driving the player (MainForm.Player.cs, MainForm.PlayerControl.cs). Where a
    /// test needs no real file, a loaded file is stood in for by the state and video size a load
    /// sets (PlayingTests plays one).
    /// </summary>
    public class PlaybackTests
    {
        [Theory]
        [InlineData("dialog")]
        [InlineData("drop")]
        [InlineData("recent")]
        public void OpeningByDialogDropOrRecentFilePlaysTheFile(string way)
        {
            // A folder of its own: Mono's file dialog makes thumbnails of the folder's files, and
            // accepting it while it does so never returns.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "playback-test-" + Guid.NewGuid())).FullName;
            // The copy is named movie.mkv and sits alone in the new folder.
            var file = Path.Combine(folder, "movie.mkv");
            File.Copy(PlayingTests.Movie, file);
            var loading = new List<string>();
            var loaded = 0;
            // Loading records each file name in order and loaded counts loads, so the asserts
            // demand exactly one load of exactly this file.
            EventHandler<MediaLoadingEventArgs> onLoading = (sender, e) => loading.Add(e.Filename);
            EventHandler onLoaded = (sender, e) => loaded++;
            PlayerControl.MediaLoading += onLoading;
            PlayerControl.MediaLoaded += onLoaded;
            try
            {
                Ui.Run(form =>
                {
                    // AnswerDialogs returns the texts of the error boxes it dismissed, so an empty
                    // list means that none appeared.
                    Assert.Empty(AnswerDialogs(() => Open(form, way, file)));
                    Assert.Equal(new[] {file}, loading);
                    Assert.Equal(1, loaded);
                    Assert.Equal(PlayerState.Playing, ((IPlayerControl) form).PlayerState);
                    Assert.Equal(file, ((IPlayerControl) form).MediaFilePath);
                });
            }
            finally
            {
                PlayerControl.MediaLoading -= onLoading;
                PlayerControl.MediaLoaded -= onLoaded;
                // A recursive delete also removes the copied movie.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void MenusTwinsButtonsAndKeysFollowThePlayerState()
        {
            var states = new List<string>();
            EventHandler<PlayerStateEventArgs> onState = (sender, e) => states.Add(e.OldState + ">" + e.NewState);
            PlayerControl.PlayerStateChanged += onState;
            try
            {
                Ui.Run(form =>
                {
                    // Each menu item is followed by its context menu twin; enabled() gives one
                    // digit per name, in this order, then a space and the four controls.
                    var pairs = new[]
                    {
                        "menuPlaybackPlay", "m_ContextMenu_Play_Play", "menuPlaybackPause", "m_ContextMenu_Play_Pause",
                        "menuPlayback100", "m_ContextMenu_Playback_100", "menuPlaybackFullscreen", "m_ContextMenu_Playback_Fullscreen",
                        "menuPlaybackReset", "m_ContextMenu_Navigate_Reset", "menuPlaybackSpeedIncrease", "m_ContextMenu_Speed_Increase",
                        "menuPlaybackNext", "m_ContextMenu_Navigate_Next", "menuPlayAudio", "m_ContextMenu_Audio"
                    };
                    Func<string> enabled = () =>
                        string.Join("", pairs.Select(name => Ui.Field<ToolStripItem>(form, name).Enabled ? "1" : "0")) + " " +
                        string.Join("", new[] {"m_PlayPauseButton", "m_DecreaseSpeedButton", "m_NextButton", "m_Trackbar"}
                            .Select(name => Ui.Field<Control>(form, name).Enabled ? "1" : "0"));
                    // The play/pause button's tooltip names the action the button will take next.
                    Func<string> toggle = () => Ui.Field<ToolTip>(form, "tipTrackbar").GetToolTip(Ui.Field<Control>(form, "m_PlayPauseButton"));

                    // Before any state is set, every item and control is disabled.
                    Assert.Equal("0000000000000000 0000", enabled());
                    // What a load of a video without chapters or tracks sets.
                    SetField(form, "m_VideoSize", new Size(200, 120));
                    // Stopped gives "1100111111110000 1101": play and its twin on, pause off, then
                    // 100%, full screen, reset and speed increase on with their twins, while next
                    // and audio stay off. For the buttons, play/pause, decrease speed and the
                    // trackbar are on and next is off.
                    Call(form, "SetPlayerState", PlayerState.Stopped);
                    Assert.Equal("1100111111110000 1101", enabled());
                    Assert.Equal("Play", toggle());
                    Call(form, "SetPlayerState", PlayerState.Playing);
                    // Playing swaps only the play and pause pairs.
                    Assert.Equal("0011111111110000 1101", enabled());
                    Assert.Equal("Pause", toggle());

                    // P plays, which is disabled while playing; Space pauses, through the player.
                    Key(form, Keys.P);
                    Assert.Equal(PlayerState.Playing, ((IPlayerControl) form).PlayerState);
                    Key(form, Keys.Space);
                    Assert.Equal(PlayerState.Paused, ((IPlayerControl) form).PlayerState);
                });
                // The states are recorded in order; the last change, Paused>Closed, happens when
                // the window closes at the end of Ui.Run.
                Assert.Equal(new[] {"Closed>Stopped", "Stopped>Playing", "Playing>Paused", "Paused>Closed"}, states);
            }
            finally
            {
                PlayerControl.PlayerStateChanged -= onState;
            }
        }

        [Fact]
        public void ZoomSizesTheVideoPanelFromMenuContextMenuAndKeys()
        {
            Ui.Run(form =>
            {
                var panel = Ui.Field<VideoPanel>(form, "m_VideoPanel");
                // A 640x360 video in the paused state stands in for a loaded file, so the zoom
                // commands are enabled.
                SetField(form, "m_VideoSize", new Size(640, 360));
                Call(form, "SetPlayerState", PlayerState.Paused);

                // The designer's MinimumSize (320x119) bounds the window, so the video is large.
                Ui.Click(form, "menuPlayback200");
                // 200% of 640x360 gives 1280x720, then 50% gives 320x180, and Ctrl+H gives
                // 480x270, three quarters of the video size.
                Assert.Equal(new Size(1280, 720), panel.ClientSize);
                Ui.Click(form, "m_ContextMenu_Playback_50");
                Assert.Equal(new Size(320, 180), panel.ClientSize);
                Key(form, Keys.Control | Keys.H);
                Assert.Equal(new Size(480, 270), panel.ClientSize);
                ((IPlayerControl) form).ResetWindowSize();
                // ResetWindowSize returns the panel to the video's own 640x360.
                Assert.Equal(new Size(640, 360), panel.ClientSize);
            });
        }

        [Fact]
        public void FullScreenCoversTheScreenAndDoubleClickGoesBack()
        {
            var seen = new List<string>();
            EventHandler entering = (s, e) => seen.Add("entering"), entered = (s, e) => seen.Add("entered"),
                exiting = (s, e) => seen.Add("exiting"), exited = (s, e) => seen.Add("exited");
            PlayerControl.EnteringFullScreenMode += entering;
            PlayerControl.EnteredFullScreenMode += entered;
            PlayerControl.ExitingFullScreenMode += exiting;
            PlayerControl.ExitedFullScreenMode += exited;
            try
            {
                Ui.Run(form =>
                {
                    var player = (IPlayerControl) form;
                    var menu = Ui.Field<Control>(form, "menu");
                    // Bounds and border style are saved so the return from full screen can be
                    // compared against them.
                    var bounds = form.Bounds;
                    var border = form.FormBorderStyle;

                    player.GoFullScreen();
                    Assert.True(player.InFullScreenMode);
                    Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
                    Assert.Equal(Screen.FromControl(form).Bounds, form.Bounds);
                    Assert.False(menu.Visible);
                    Assert.True(Ui.Field<ToolStripMenuItem>(form, "m_ContextMenu_Playback_Fullscreen").Checked);

                    var panel = Ui.Field<VideoPanel>(form, "m_VideoPanel");
                    // The double-click goes straight to the panel's protected OnMouseDoubleClick
                    // with a click count of 2.
                    typeof (Control).GetMethod("OnMouseDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(panel, new object[] {new MouseEventArgs(MouseButtons.Left, 2, 10, 10, 0)});
                    Assert.False(player.InFullScreenMode);
                    Assert.Equal(border, form.FormBorderStyle);
                    Assert.Equal(bounds, form.Bounds);
                    Assert.True(menu.Visible);
                    // No file is loaded here, so once the window is back the full screen menu item
                    // is disabled, as in the closed state of the menu test.
                    Assert.False(Ui.Field<ToolStripMenuItem>(form, "menuPlaybackFullscreen").Enabled);
                });
                // Each of the four events is raised once, in this order.
                Assert.Equal(new[] {"entering", "entered", "exiting", "exited"}, seen);
            }
            finally
            {
                PlayerControl.EnteringFullScreenMode -= entering;
                PlayerControl.EnteredFullScreenMode -= entered;
                PlayerControl.ExitingFullScreenMode -= exiting;
                PlayerControl.ExitedFullScreenMode -= exited;
            }
        }

        [Fact]
        public void MuteFromMenuContextMenuKeyAndPlayerControl()
        {
            var volumeChanged = 0;
            EventHandler onVolume = (sender, e) => volumeChanged++;
            PlayerControl.VolumeChanged += onVolume;
            try
            {
                Ui.Run(form =>
                {
                    var player = (IPlayerControl) form;
                    // Joins the player's Mute with the checks on the menu item and its twin, so
                    // "TrueTrueTrue" means all three agree.
                    Func<string> muted = () => string.Format("{0}{1}{2}", player.Mute,
                        Ui.Field<ToolStripMenuItem>(form, "menuPlaybackMute").Checked,
                        Ui.Field<ToolStripMenuItem>(form, "m_ContextMenu_Playback_Mute").Checked);

                    Assert.Equal("FalseFalseFalse", muted());
                    Ui.Click(form, "menuPlaybackMute");
                    Assert.Equal("TrueTrueTrue", muted());
                    // Muting is also written to the configuration's general settings.
                    Assert.True(Ui.Field<Configuration>(form, "m_Config").GeneralSettings.Mute);
                    Ui.Click(form, "m_ContextMenu_Playback_Mute");
                    Assert.Equal("FalseFalseFalse", muted());
                    Key(form, Keys.M);
                    Assert.Equal("TrueTrueTrue", muted());
                    player.Mute = false;
                    Assert.Equal("FalseFalseFalse", muted());
                });
                // Menu, context menu, the M key and the property setter each raise VolumeChanged
                // once.
                Assert.Equal(4, volumeChanged);
            }
            finally
            {
                PlayerControl.VolumeChanged -= onVolume;
            }
        }

        /// <summary>
        /// An extension listening on PlayerControl: the window's start and close, keys, drops and
        /// clicks reach it first, and what it handles goes no further.
        /// </summary>
        [Fact]
        public void AnExtensionHearsTheWindowsEventsAndCanTakeThem()
        {
            var seen = new List<string>();
            EventHandler onLoaded = (s, e) => seen.Add("loaded:" + (s is MainForm));
            EventHandler onClosed = (s, e) => seen.Add("closed");
            EventHandler<PlayerControlEventArgs<KeyEventArgs>> onKey = (s, e) =>
            {
                seen.Add("key:" + e.InputArgs.KeyCode);
                // Setting Handled stops the window acting on M, so Mute stays false below.
                e.Handled = true;
            };
            EventHandler<PlayerControlEventArgs<DragEventArgs>> onDrop = (s, e) =>
            {
                seen.Add("drop");
                // The drop is marked handled, so the window never tries to open the nonexistent
                // file.
                e.Handled = true;
            };
            // The click is not marked handled; it is only recorded.
            EventHandler<PlayerControlEventArgs<MouseEventArgs>> onClick = (s, e) => seen.Add("click");
            PlayerControl.PlayerLoaded += onLoaded;
            PlayerControl.FormClosed += onClosed;
            PlayerControl.KeyDown += onKey;
            PlayerControl.DragDrop += onDrop;
            PlayerControl.MouseClick += onClick;
            try
            {
                Ui.Run(form =>
                {
                    Assert.Same(form, PlayerControl.Form);
                    Key(form, Keys.M);
                    Assert.False(PlayerControl.Mute);
                    Drop(form, "taken-by-the-extension.mkv");

                    var panel = Ui.Field<VideoPanel>(form, "m_VideoPanel");
                    var click = new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0);
                    // A mouse down followed by a mouse up on the panel is what raises the
                    // extension's MouseClick.
                    typeof (Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(panel, new object[] {click});
                    typeof (Control).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(panel, new object[] {click});
                });
                // "loaded:True" shows that the sender is the MainForm; "closed" comes from the
                // window closing at the end of Ui.Run.
                Assert.Equal(new[] {"loaded:True", "key:M", "drop", "click", "closed"}, seen);
            }
            finally
            {
                PlayerControl.PlayerLoaded -= onLoaded;
                PlayerControl.FormClosed -= onClosed;
                PlayerControl.KeyDown -= onKey;
                PlayerControl.DragDrop -= onDrop;
                PlayerControl.MouseClick -= onClick;
            }
        }

        /// <summary>
        /// The command line's --register/--unregister-media-file-extensions, as Main runs them
        /// before the window: the current user's file type for the extension opens the program.
        /// </summary>
        [Fact]
        public void MediaFileExtensionsAreRegisteredAndUnregisteredForTheCurrentUser()
        {
            const string ext = ".ixvanortest";
            // Reads the default value of a key under HKCU Software\Classes, or null when the key
            // is missing.
            Func<string, string> value = key =>
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + key))
                    return k == null ? null : (string) k.GetValue(string.Empty);
            };
            // MainEntryPoint.DoCommandLineOptions is private and static, and it takes the
            // arguments and the window; both calls here expect it to return false.
            var parse = typeof (MainForm).Assembly.GetType("MediaPlayerDotNet.MainEntryPoint")
                .GetMethod("DoCommandLineOptions", BindingFlags.NonPublic | BindingFlags.Static);
            using (var form = new MainForm())
            try
            {
                // The extension is registered without its leading dot and unregistered with it, so
                // both spellings are exercised.
                Assert.False((bool) parse.Invoke(null, new object[] {new[] {"--register-media-file-extensions", ext.Substring(1)}, form}));
                var fileType = value(ext);
                Assert.EndsWith(ext, fileType);
                // The open command is the quoted executable path followed by the quoted "%1".
                Assert.Equal(string.Format("\"{0}\" \"%1\"", Application.ExecutablePath), value(fileType + @"\shell\open\command"));

                Assert.False((bool) parse.Invoke(null, new object[] {new[] {"--unregister-media-file-extensions", ext}, form}));
                Assert.Null(value(ext));
                Assert.Null(value(fileType + @"\shell\open\command"));
            }
            finally
            {
                // Passing false means no exception is thrown when the key is already gone, so
                // cleanup also works after a passing run.
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + ext, false);
            }
        }

        private static void Open(MainForm form, string way, string file)
        {
            switch (way)
            {
                case "dialog":
                    // The dialog starts on the last file chosen; the test accepts it.
                    Ui.Field<Configuration>(form, "m_Config").GeneralSettings.LastSelectedMediaFileName = file;
                    Ui.Click(form, "menuFileFileOpen");
                    break;
                case "drop":
                    Drop(form, file);
                    break;
                case "recent":
                    Call(form, "AddToRecentFiles", file);
                    // AddToRecentFiles adds an item whose text is the full path, and Single fails
                    // unless exactly one item matches.
                    Ui.Field<ToolStripMenuItem>(form, "menuFileRecentFiles").DropDownItems.Cast<ToolStripItem>()
                        .Single(item => item.Text == file).PerformClick();
                    break;
            }
        }

        private static void Drop(MainForm form, string file)
        {
            // OnDragDrop is called directly on the form with a FileDrop data object holding one
            // path.
            typeof (Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[]
            {
                new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] {file}), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy)
            });
        }

        /// <summary>
        /// Runs the action while a timer answers the modal windows it opens: an open file dialog
        /// is accepted, an error box is read and ignored. Returns the error boxes' texts.
        /// </summary>
        internal static List<string> AnswerDialogs(Action action)
        {
            var errors = new List<string>();
            // A Windows Forms timer ticks on the UI thread, so it fires while the modal loops that
            // the action opens are pumping messages.
            using (var timer = new Timer {Interval = 50})
            {
                timer.Tick += (sender, e) =>
                {
                    // ToArray takes a snapshot, because clicking a button closes forms and changes
                    // OpenForms during the loop.
                    foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => !(f is MainForm) && f.Visible).ToArray())
                    {
                        // Takes the dialog's controls and their direct children, which is where
                        // the buttons and labels are searched for.
                        var controls = dialog.Controls.Cast<Control>().SelectMany(c => new[] {c}.Concat(c.Controls.Cast<Control>())).ToArray();
                        // A form with an Ignore button is treated as an error box; its label texts
                        // are joined with newlines.
                        var ignore = controls.OfType<Button>().FirstOrDefault(b => b.Text == "Ignore");
                        if (ignore != null)
                        {
                            errors.Add(string.Join("\n", controls.OfType<Label>().Select(l => l.Text)));
                            ignore.PerformClick();
                        }
                        else if (dialog.GetType().FullName.StartsWith("System.Windows.Forms.CommonDialog"))
                        {
                            // Clicked after this tick, so that later ticks answer what the click opens.
                            var accept = dialog.AcceptButton;
                            dialog.BeginInvoke((MethodInvoker) accept.PerformClick);
                        }
                    }
                };
                timer.Start();
                // The action runs synchronously on this thread; disposing the timer at the end of
                // the using stops further ticks.
                action();
            }
            return errors;
        }

        internal static void Key(MainForm form, Keys keys)
        {
            // Calls the form's protected OnKeyDown directly, as if the key had been pressed on the
            // window.
            typeof (Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] {new KeyEventArgs(keys)});
        }

        private static void Call(MainForm form, string method, params object[] args)
        {
            // Invokes a private instance method of MainForm by name with the given arguments.
            typeof (MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
        }

        private static void SetField(MainForm form, string field, object value)
        {
            typeof (MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, value);
        }
    }
}
