/*
 * Runs the main window end to end on a real file. Play opens the file through the Open Location
 * dialog and hands the playing window to each test body, which acts through menu clicks, keys and
 * control handlers and checks the player's properties, events and controls. Waiting is done by
 * polling with WaitFor and Pump, which keep calling Application.DoEvents so the window's messages
 * and timers run on the test's thread between checks. Static PlayerControl events are hooked
 * before playing and always unhooked in finally, so no handler outlives its test. Private handlers
 * are reached by reflection: Status runs the status timer's tick at once, and Mouse raises the
 * seek bar's mouse handlers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Ixvanor.Config;
using Ixvanor.VideoPlayer;
using Ixvanor.VideoPlayer.UserControls;
using MediaPlayerDotNet;
using Xunit;

namespace Ixvanor.Tests
{
    /// <summary>
    /// A Matroska file (3 s, 160x120 at 10 fps, audio "eng" and "fre", chapters "Opening" at 0 s
    /// and "Ending" at 1.5 s) played from the main window, as a user does it: each job through its
    /// menu item, key or control, down to the DirectShow stand-ins. Each test keeps its settings
    /// file (volume, window size, recent files) in a folder of its own.
    /// </summary>
    public class PlayingTests : OwnSettingsFolder
    {
        /// <summary>
        /// Microseconds per second; player positions and durations are in µs, so 3006000 is 3.006
        /// s.
        /// </summary>
        private const long Second = 1000000;
        /// <summary>
        /// Resolved next to the test assembly, so the path does not depend on the working
        /// directory.
        /// </summary>
        internal static readonly string Movie = Path.Combine(Path.GetDirectoryName(typeof (PlayingTests).Assembly.Location), "Media", "two-tracks.mkv");

        [Fact]
        public void OpenedFilePlaysAndTheSeekBarAndStatusBarFollow()
        {
            // Records, in order, the static MediaLoaded and PlayerStateChanged events raised
            // during the open.
            var seen = new List<string>();
            EventHandler onLoaded = (s, e) => seen.Add("loaded");
            EventHandler<PlayerStateEventArgs> onState = (s, e) => seen.Add(e.NewState.ToString());
            PlayerControl.MediaLoaded += onLoaded;
            PlayerControl.PlayerStateChanged += onState;
            try
            {
                Play((form, player) =>
                {
                    // The window passes through Stopped before the media is loaded and reaches
                    // Playing only after.
                    Assert.Equal(new[] {"Stopped", "loaded", "Playing"}, seen);
                    Assert.Equal(Movie, player.MediaFilePath);
                    Assert.Equal(3006000, player.MediaDuration);
                    // Polls until half a second has played, pumping messages meanwhile.
                    WaitFor(() => player.MediaPosition > Second/2);
                    var trackbar = Ui.Field<VideoTrackBar>(form, "m_Trackbar");
                    WaitFor(() => trackbar.CurrentTime > TimeSpan.Zero);
                    // The seek bar counts in TimeSpan ticks of 100 ns: 3006000 µs × 10 = 30060000
                    // ticks, the same duration.
                    Assert.Equal(TimeSpan.FromTicks(30060000), trackbar.EndTime);
                    // Runs the status timer's handler now, so the labels read below are current
                    // without waiting for the timer.
                    Status(form);
                    Assert.Equal("Playing", Ui.Field<ToolStripItem>(form, "labelMode").Text);
                    // Only the start is fixed: the source is 160x120, and the size it is scaled to
                    // depends on the window.
                    Assert.StartsWith("160x120 to ", Ui.Field<ToolStripItem>(form, "labelResolution").Text);
                });
            }
            finally
            {
                PlayerControl.MediaLoaded -= onLoaded;
                PlayerControl.PlayerStateChanged -= onState;
            }
        }

        [Fact]
        public void SpacePausesAndPPlays()
        {
            Play((form, player) =>
            {
                // Lets 0.2 s play first, so the paused position is past the start.
                WaitFor(() => player.MediaPosition > Second/5);
                PlaybackTests.Key(form, Keys.Space);
                Assert.Equal(PlayerState.Paused, player.PlayerState);
                var paused = player.MediaPosition;
                Pump(300);
                // Over 300 ms of pumping, a paused player may move at most 1/20 s (50000 µs)
                // either way.
                Assert.InRange(player.MediaPosition, paused - Second/20, paused + Second/20);
                PlaybackTests.Key(form, Keys.P);
                Assert.Equal(PlayerState.Playing, player.PlayerState);
                // Playing again must carry the position at least 0.2 s past where it paused.
                WaitFor(() => player.MediaPosition > paused + Second/5);
            });
        }

        [Fact]
        public void DraggingTheSeekBarSeeks()
        {
            Play((form, player) =>
            {
                var trackbar = Ui.Field<VideoTrackBar>(form, "m_Trackbar");
                // Presses at the middle, drags to three quarters and releases there, all at the
                // bar's vertical middle through its protected handlers.
                Mouse(trackbar, "OnMouseDown", trackbar.Width/2);
                Mouse(trackbar, "OnMouseMove", trackbar.Width*3/4);
                Mouse(trackbar, "OnMouseUp", trackbar.Width*3/4);
                // Ticks divided by 10 give µs; three quarters of 3.006 s is about 2.25 s, hence
                // the range from 2 s to the end.
                var seekPoint = trackbar.CurrentTime.Ticks/10;
                Assert.InRange(seekPoint, 2*Second, 3006000);
                // The player's position must already be at or past the seek point right after the
                // release.
                Assert.InRange(player.MediaPosition, seekPoint, 3006000);
                // The frames restart there too: frames from there on are decoded at once.
                var decoded = new List<long>();
                EventHandler<FrameEventArgs> onFrame = (s, e) => decoded.Add(e.SampleTime);
                PlayerControl.FrameDecoded += onFrame;
                try
                {
                    // At 10 fps a frame lands every 100000 µs, so allowing 1/10 s before the seek
                    // point accepts the frame at or just before it; that frame must arrive within
                    // 1 s.
                    WaitFor(() => decoded.Any(time => time >= seekPoint - Second/10), 1000);
                }
                finally
                {
                    PlayerControl.FrameDecoded -= onFrame;
                }
            });
        }

        [Fact]
        public void SpeedIsDoubledShownAndReset()
        {
            Play((form, player) =>
            {
                // Ctrl with the plus key doubles the rate from 1.0.
                PlaybackTests.Key(form, Keys.Control | Keys.Oemplus);
                Assert.Equal(2.0, player.PlaybackRate);
                // Over a second of playback and messages pass before the status is read.
                Pump(1100);
                Status(form);
                Assert.EndsWith("at 2x", Ui.Field<ToolStripItem>(form, "labelOsdSummary").Text);
                var start = player.MediaPosition;
                var clock = Stopwatch.StartNew();
                // At 2x, half a second of media takes about 250 ms; the 450 ms bound leaves slack
                // but still fails at normal speed, which needs 500 ms.
                WaitFor(() => player.MediaPosition > start + Second/2);
                Assert.True(clock.ElapsedMilliseconds < 450, clock.ElapsedMilliseconds.ToString());
                // The reset item restores normal speed.
                Ui.Click(form, "menuPlaybackSpeedReset");
                Assert.Equal(1.0, player.PlaybackRate);
            });
        }

        [Fact]
        public void ChaptersAreListedAndNextChapterGoesThere()
        {
            Play((form, player) =>
            {
                // Chapter positions are in µs: Ending at 1.5 s is 1500000.
                Assert.Equal(new[] {"Opening 0", "Ending 1500000"}, player.Chapters.Select(c => c.Name + " " + c.Position));
                var menu = Ui.Field<ToolStripMenuItem>(form, "menuPlayChapters");
                Assert.Equal(new[] {"Opening", "Ending"}, menu.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));
                // Playback is still near the start, so the next chapter is Ending and the position
                // lands between 1.5 s and the end.
                Ui.Click(form, "menuPlaybackNext");
                Assert.InRange(player.MediaPosition, 1500000, 3006000);
            });
        }

        [Fact]
        public void TheOtherAudioTrackIsChosenFromTheAudioMenu()
        {
            Play((form, player) =>
            {
                var menu = Ui.Field<ToolStripMenuItem>(form, "menuPlayAudio");
                // One item per audio track, in the file's order: eng, then fre.
                var items = menu.DropDownItems.Cast<ToolStripMenuItem>().ToArray();
                Assert.Equal(2, items.Length);
                Assert.Contains("eng", items[0].Text);
                Assert.True(items[0].Checked);
                // Clicking the second item switches the active track and moves the check mark,
                // leaving one item checked.
                items[1].PerformClick();
                Assert.Contains("fre", player.ActiveAudioTrack.Description);
                Assert.True(items[1].Checked);
                Assert.False(items[0].Checked);
            });
        }

        [Fact]
        public void VolumeAndMuteReachTheAudioRenderer()
        {
            Play((form, player) =>
            {
                // The video's audio interface, read back directly to see what the window sent it.
                var audio = Ui.Field<VideoPlayer.VideoPlayer>(form, "m_Player").Video.Audio;
                player.Volume = 10;
                // Player volume 10 of 100 arrives as -2000, which is 20·log10(10/100) = -20 dB
                // expressed in hundredths of a decibel.
                audio.get_Volume(out var volume);
                Assert.Equal(-2000, volume);
                PlaybackTests.Key(form, Keys.M);
                audio.get_Volume(out volume);
                // Mute (M) sets -10000, that is -100 dB on the same scale.
                Assert.Equal(-10000, volume);
            });
        }

        [Fact]
        public void PlaybackCompletesAtTheEnd()
        {
            // Counts PlaybackCompleted events over the whole run, through the static event.
            var completed = 0;
            EventHandler onCompleted = (s, e) => completed++;
            PlayerControl.PlaybackCompleted += onCompleted;
            try
            {
                Play((form, player) =>
                {
                    // The file lasts 3 s, so up to 8 s is allowed for playback to reach its end.
                    WaitFor(() => completed > 0, 8000);
                    Assert.Equal(PlayerState.Stopped, player.PlayerState);
                    // Completion leaves the position at the full duration, 3006000 µs, rather than
                    // rewinding it.
                    Assert.Equal(3006000, player.MediaPosition);
                });
                // Checked after Play returned, so the event fired exactly once over the whole run.
                Assert.Equal(1, completed);
            }
            finally
            {
                PlayerControl.PlaybackCompleted -= onCompleted;
            }
        }

        /// <summary>
        /// While a file plays, Open Location's box scrolls as a path longer than the box is typed,
        /// and that file opens. (Under Mono a message loop on the STA thread took the X events the
        /// scrolling box waits for, and the window froze.)
        /// </summary>
        [Fact]
        public void WhilePlayingOpenLocationTakesAPathLongerThanItsBox()
        {
            var media = Path.GetDirectoryName(Movie);
            // Climbs out of Media and back in four times: the same file under a path longer than
            // the box is wide.
            var longPath = Path.Combine(media, "..", "Media", "..", "Media", "..", "Media", "..", "Media", "two-tracks.mkv");
            // Run on a pool thread so that a frozen window makes run.Wait give up after 60 s
            // instead of hanging the test.
            var run = System.Threading.Tasks.Task.Run(() => Play((form, player) =>
            {
                OpenLocation(form, location =>
                {
                    var box = Ui.Field<TextBox>(location, "m_Location");
                    // The box scrolls only once the dialog is on the screen.
                    Pump(500);
                    foreach (var c in longPath)
                    {
                        // One character at a time with DoEvents after each, so the box scrolls
                        // while the path is typed.
                        box.AppendText(c.ToString());
                        Application.DoEvents();
                    }
                });
                // The path is kept as typed, with its .. parts, not resolved.
                Assert.Equal(longPath, player.MediaFilePath);
                Assert.Equal(PlayerState.Playing, player.PlayerState);
            }));
            Assert.True(run.Wait(60000), "The window stopped answering");
        }

        /// <summary>
        /// A file that is not Matroska and a missing file each end in the error box; the window
        /// goes on and plays the next file.
        /// </summary>
        [Fact]
        public void UnreadableAndMissingFilesEndInTheErrorBox()
        {
            // 1024 zero bytes under a temporary name, which the Matroska source cannot read.
            var garbage = Path.GetTempFileName();
            File.WriteAllBytes(garbage, new byte[1024]);
            try
            {
                Ui.Run(form =>
                {
                    var player = (IPlayerControl) form;
                    // AnswerDialogs collects the text of each dialog shown during the action;
                    // exactly one, the error box, is expected.
                    var error = Assert.Single(PlaybackTests.AnswerDialogs(() => player.OpenMedia(garbage)));
                    Assert.Contains("Load source failed", error);
                    // The same for a path that does not exist, whose error names
                    // FileNotFoundException.
                    error = Assert.Single(PlaybackTests.AnswerDialogs(() => player.OpenMedia(garbage + ".missing")));
                    Assert.Contains("FileNotFoundException", error);
                    // After a failed open the window is Closed, yet it still takes the next file.
                    Assert.Equal(PlayerState.Closed, player.PlayerState);
                    player.OpenMedia(Movie);
                    Assert.Equal(PlayerState.Playing, player.PlayerState);
                });
            }
            finally
            {
                // Removes the temporary file even when an assertion failed.
                File.Delete(garbage);
            }
        }

        /// <summary>
        /// Opens the movie the way Open Location does and hands the playing window to the body.
        /// </summary>
        private static void Play(Action<MainForm, IPlayerControl> body)
        {
            Ui.Run(form =>
            {
                // Fills the dialog with the movie's path; OpenLocation presses its accept button.
                OpenLocation(form, location => location.MediaLocation = Movie);
                var player = (IPlayerControl) form;
                // The open has finished by the time the click returns, so the window is already
                // playing.
                Assert.Equal(PlayerState.Playing, player.PlayerState);
                body(form, player);
            });
        }

        private static void OpenLocation(MainForm form, Action<OpenLocationForm> enter)
        {
            // Queued ahead of the click so it runs from the message loop once the dialog is open.
            // Single() requires exactly one Open Location dialog; the delegate fills it through
            // enter and presses its accept button.
            form.BeginInvoke((MethodInvoker) delegate
            {
                var location = Application.OpenForms.OfType<OpenLocationForm>().Single();
                enter(location);
                location.AcceptButton.PerformClick();
            });
            // No dialog other than Open Location may appear, so an error box during the open fails
            // here.
            Assert.Empty(PlaybackTests.AnswerDialogs(() => Ui.Click(form, "menuFileOpenLocation")));
        }

        /// <summary>
        /// Checks the condition first, so one already true returns at once; otherwise it pumps 10
        /// ms between checks and fails once timeoutMs (3 s by default) has passed.
        /// </summary>
        private static void WaitFor(Func<bool> condition, int timeoutMs = 3000)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.ElapsedMilliseconds < timeoutMs, "Timed out waiting");
                Pump(10);
            }
        }

        /// <summary>
        /// Runs the message loop at least once, even for ms of 0, then every 5 ms until ms have
        /// passed, so the window keeps answering while the test waits.
        /// </summary>
        private static void Pump(int ms)
        {
            var clock = Stopwatch.StartNew();
            do
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(5);
            } while (clock.ElapsedMilliseconds < ms);
        }

        private static void Status(MainForm form)
        {
            // Called with a null sender and empty args, as the timer would call it; the handler is
            // private, so it is reached by reflection.
            typeof (MainForm).GetMethod("TimerStatus_Tick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] {null, EventArgs.Empty});
        }

        private static void Mouse(Control control, string method, int x)
        {
            // Calls Control's protected mouse handler by name with a left-button single press at x
            // and half the control's height.
            typeof (Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(control, new object[] {new MouseEventArgs(MouseButtons.Left, 1, x, control.Height/2, 0)});
        }
    }
}
