/*
 * Checks the player's secondary windows: open location, video information, the console pane and
 * keyboard shortcuts. Most tests start the real main form with Ui.Run and reach a modal dialog
 * through WithDialog. WithDialog queues the body before clicking the menu, so the dialog's own
 * message loop runs it. The video information test instead builds the dialog on a FakePlayer proxy
 * whose properties answer from a table. Rows flattens any dialog's two-column list into "name:
 * value" strings for comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using System.Windows.Forms;
using DirectShowLib;
using Ixvanor.GUI.VideoInfo;
using MediaPlayerDotNet;
using Xunit;

namespace Ixvanor.Tests
{
    public class WindowsTests
    {
        [Fact]
        public void OpenLocationRefusesAnEmptyEntryAndTakesAGivenOne()
        {
            // The given location is opened, which here ends in the player's error box.
            Ui.Run(form => Assert.Single(PlaybackTests.AnswerDialogs(() => WithDialog<OpenLocationForm>(form, "menuFileOpenLocation", dialog =>
            {
                var ok = (Button) dialog.AcceptButton;
                dialog.MediaLocation = "   ";
                ok.PerformClick();
                // Whitespace alone is refused: the result stays None and the dialog stays open.
                Assert.Equal(DialogResult.None, dialog.DialogResult);
                Assert.True(dialog.Visible);

                dialog.MediaLocation = " /media/clip.mkv ";
                ok.PerformClick();
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
                // The accepted location comes back with its surrounding spaces trimmed.
                Assert.Equal("/media/clip.mkv", dialog.MediaLocation);
            }))));
        }

        [Fact]
        public void VideoInformationSaysSoWithNothingOpen()
        {
            // With no media loaded, the list holds this single row and nothing else.
            Ui.Run(form => WithDialog<VideoInfoForm>(form, "menuViewVideoInfo", dialog =>
                Assert.Equal(new[] {"Media: No media is open."}, Rows(dialog))));
        }

        [Fact]
        public void VideoInformationShowsTheMediaTypeVideoInfoAndTracks()
        {
            // The keys are IPlayerControl property names. Any property absent here gets its type's
            // default, so the audio track is null, which the dialog shows as none.
            var values = new Dictionary<string, object>
            {
                {"PlayerState", PlayerState.Paused},
                {"MediaFilePath", "/media/clip.mkv"},
                {"MediaDuration", 90000000L},
                {
                    "VideoMediaType", new AMMediaType
                    {
                        majorType = new Guid("73646976-0000-0010-8000-00AA00389B71"),
                        subType = new Guid("3231564E-0000-0010-8000-00AA00389B71"),
                        formatType = new Guid("f72a76A0-eb0a-11d0-ace4-0000c0cc16ba")
                    }
                },
                {
                    "VideoInfo", new VideoInfo
                    {
                        BmiHeader = new BitmapInfoHeader {Width = 1920, Height = 1080},
                        AvgTimePerFrame = 1000000.0/25,
                        // Chroma subsampling 2 (bits 8-11), primaries 2 (bits 22-26).
                        DxvaExtendedFormat = new Dxva.ExtendedFormat(0x00800200)
                    }
                },
                {"ActiveVideoTrack", new Track(MediaTrackType.Video, "H.264 1080p")}
            };
            // The proxy is cast to the interface, so every property the dialog reads goes through
            // FakePlayer.Invoke; no main form is involved.
            using (var dialog = new VideoInfoForm((IPlayerControl) new FakePlayer(values).GetTransparentProxy()))
            {
                // The expected rows treat times as microseconds: 90,000,000 shows as 00:01:30, and
                // 1,000,000/25 = 40,000 per frame shows as 25.000 fps.
                var rows = Rows(dialog);
                Assert.Contains("File: /media/clip.mkv", rows);
                Assert.Contains("Duration: 00:01:30", rows);
                Assert.Contains("Major type: vids {73646976-0000-0010-8000-00aa00389b71}", rows);
                Assert.Contains("Subtype: NV12 {3231564e-0000-0010-8000-00aa00389b71}", rows);
                Assert.Contains("Format type: {f72a76a0-eb0a-11d0-ace4-0000c0cc16ba}", rows);
                Assert.Contains("Frame size: 1920 x 1080", rows);
                Assert.Contains("Frame rate: 25.000 fps", rows);
                Assert.Contains("Chroma subsampling: VerticallyCosited", rows);
                Assert.Contains("Primaries: Bt709", rows);
                Assert.Contains("Video track: H.264 1080p", rows);
                Assert.Contains("Audio track: none", rows);
            }
        }

        [Fact]
        public void ConsolePaneShowsATracedLineKeepsItWhenClosedAndGoesWithTheMainWindow()
        {
            Ui.Run(form =>
            {
                Ui.Click(form, "menuViewConsole");
                var pane = Ui.Field<ConsolePane>(form, "m_ConsolePane");
                var output = Ui.Field<TextBox>(pane, "m_Output");
                // A line that fails to format is dropped; the lines after it still come.
                Logging.Trace.WriteLine("a line with more placeholders than values {0} {1}", 1);
                Logging.Trace.WriteLine("console pane test line");
                // The line does not appear at once, so this pumps the message loop for up to 15
                // seconds until the text shows up.
                var until = DateTime.UtcNow.AddSeconds(15);
                while (!output.Text.Contains("console pane test line") && DateTime.UtcNow < until)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                // The pane puts text ending in "ms] " before each traced line.
                Assert.Contains("ms] console pane test line", output.Text);

                pane.Close();
                // Closing only hides the pane. The menu item then brings back the same instance
                // with its text intact.
                Assert.False(pane.IsDisposed);
                Ui.Click(form, "menuViewConsole");
                Assert.Same(pane, Ui.Field<ConsolePane>(form, "m_ConsolePane"));
                Assert.Contains("console pane test line", output.Text);
            });
            // The pane goes with the main window, and its listener with it.
            Assert.DoesNotContain(System.Diagnostics.Trace.Listeners.Cast<System.Diagnostics.TraceListener>(), l => l.GetType().DeclaringType == typeof(ConsolePane));
        }

        [Fact]
        public void KeyboardShortcutsAreTheKeysTheMenusDisplay()
        {
            Ui.Run(form =>
            {
                // The dialog takes each row's keys from the item's display string when it opens,
                // so this changed text must appear in the Mute row.
                Ui.Field<ToolStripMenuItem>(form, "menuPlaybackMute").ShortcutKeyDisplayString = "Ctrl+M";
                WithDialog<KeyboardShortcutsForm>(form, "menuHelpShortcuts", dialog =>
                {
                    var rows = Rows(dialog);
                    Assert.Equal(17, rows.Length);
                    Assert.Contains("File > Open Location...: Ctrl+Shift+O", rows);
                    Assert.Contains("Play > Navigate > Next Track: L", rows);
                    Assert.Contains("Tools > Mute: Ctrl+M", rows);
                });
            });
        }

        /// <summary>
        /// Clicks the menu item and runs the body on the modal window it opens, then closes it.
        /// </summary>
        private static void WithDialog<T>(MainForm form, string menuItem, Action<T> body) where T : Form
        {
            Exception failure = null;
            var ran = false;
            // The body is queued before the click. The click opens a modal dialog whose nested
            // message loop runs this delegate while the dialog is up, so the dialog is found in
            // OpenForms.
            form.BeginInvoke((MethodInvoker) delegate
            {
                ran = true;
                // SingleOrDefault gives null when no such window is open, which the assert below
                // turns into a failure, and throws if there are two.
                var dialog = Application.OpenForms.OfType<T>().SingleOrDefault();
                try
                {
                    Assert.NotNull(dialog);
                    body(dialog);
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                finally
                {
                    // The body may already have closed the dialog, as an accepted OK does.
                    if (dialog != null && dialog.Visible)
                        dialog.Close();
                }
            });
            Ui.Click(form, menuItem);
            // If the item opened no modal window, the click returns before the queued delegate has
            // had its turn, so ran is still false.
            Assert.True(ran, menuItem + " opened no modal window");
            if (failure != null)
                throw new Exception(typeof(T).Name + " failed", failure);
        }

        private static string[] Rows(Form dialog)
        {
            // Each row is column 0 and column 1 of an m_List item joined by ": "; an item with no
            // second column would throw here.
            return Ui.Field<ListView>(dialog, "m_List").Items.Cast<ListViewItem>()
                .Select(item => item.SubItems[0].Text + ": " + item.SubItems[1].Text).ToArray();
        }

        /// <summary>
        /// Exists only so the test can create a MediaTrack through its base constructor.
        /// </summary>
        private class Track : MediaTrack
        {
            public Track(MediaTrackType type, string description) : base(type, description)
            {
            }
        }

        /// <summary>
        /// An IPlayerControl whose properties answer from a table (a value type's default when absent).
        /// </summary>
        private class FakePlayer : RealProxy
        {
            private readonly Dictionary<string, object> m_Values;

            public FakePlayer(Dictionary<string, object> values) : base(typeof(IPlayerControl))
            {
                m_Values = values;
            }

            /// <summary>
            /// Getter calls arrive with names like get_MediaFilePath, and dropping "get_" turns
            /// them into the table's keys. A missing entry yields a new default for value types and
            /// stays null otherwise; void methods return null.
            /// </summary>
            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage) msg;
                var returnType = ((MethodInfo) call.MethodBase).ReturnType;
                object value;
                if (!m_Values.TryGetValue(call.MethodName.Replace("get_", ""), out value) && returnType.IsValueType && returnType != typeof(void))
                    value = Activator.CreateInstance(returnType);
                // The ReturnMessage carries the value back with no out arguments and the call's
                // own context.
                return new ReturnMessage(value, null, 0, call.LogicalCallContext, call);
            }
        }
    }
}
