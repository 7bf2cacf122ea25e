/*
 * Runs the program's command-line handling from tests. The private static
 * MainEntryPoint.DoCommandLineOptions is reached by reflection and given a MainForm, whose message
 * loop then runs on its own STA thread. A file named on the command line is expected to reach the
 * static PlayerControl.CommandLineFileOpen event once the window is shown, either directly or
 * forwarded by a second form through OpenMediaInOtherInstance. Help and unknown options are
 * expected to show a message box and return false, and the box's text is read by reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MediaPlayerDotNet;
using Xunit;

namespace Ixvanor.Tests
{
    public class CommandLineTests
    {
        // Main's own parsing, help and error boxes (MediaPlayerDotNet.Main.cs).
        private static bool DoCommandLineOptions(MainForm form, params string[] args)
        {
            var method = typeof(MainForm).Assembly.GetType("MediaPlayerDotNet.MainEntryPoint")
                .GetMethod("DoCommandLineOptions", BindingFlags.NonPublic | BindingFlags.Static);
            return (bool) method.Invoke(null, new object[] { args, form });
        }

        /// <summary>
        /// Main's first-instance path: the options, then the window's message loop. An extension takes
        /// the command-line file (Handled), which closes the window; the file is returned.
        /// </summary>
        private static string RunFirstInstance(string[] args, Action whenShown)
        {
            string opened = null;
            var kept = false;
            // Windows Forms needs an STA thread with its own message loop. The test thread only
            // waits on Join, and opened and kept are read only after that.
            var thread = new Thread(() =>
            {
                using (var form = new MainForm())
                {
                    EventHandler<CommandLineFileOpenEventArgs> take = (sender, e) =>
                    {
                        opened = e.Filename;
                        e.Handled = true;
                        form.BeginInvoke((MethodInvoker) form.Close);
                    };
                    // The event is static, so the handler is removed once the loop ends; otherwise
                    // it would stay attached for later tests and their forms.
                    PlayerControl.CommandLineFileOpen += take;
                    // If no file arrives within 10 seconds the form is closed anyway, so a failing
                    // test ends with opened null instead of hanging. The timer starts in Shown, so
                    // the wait counts from the window being up.
                    var guard = new System.Windows.Forms.Timer { Interval = 10000 };
                    guard.Tick += (sender, e) => form.Close();
                    form.Shown += (sender, e) =>
                    {
                        guard.Start();
                        whenShown();
                    };
                    kept = DoCommandLineOptions(form, args);
                    Application.Run(form);
                    guard.Dispose();
                    PlayerControl.CommandLineFileOpen -= take;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            Assert.True(kept);
            return opened;
        }

        [Fact]
        public void FileArgumentIsOpenedOnceTheWindowIsUp()
        {
            Assert.Equal("movie.mkv", RunFirstInstance(new[] { "movie.mkv" }, () => { }));
        }

        [Fact]
        public void SecondInstanceForwardsItsFileToTheListeningOne()
        {
            var file = "forwarded-" + Guid.NewGuid() + ".mkv";
            // A real, uniquely named file in the current directory, removed again in finally.
            File.WriteAllText(file, "");
            try
            {
                var forwarded = false;
                // As Main does when the mutex is taken, from another thread standing in for a second process.
                var second = new Thread(() =>
                {
                    using (var form = new MainForm())
                    {
                        forwarded = DoCommandLineOptions(form, file) && form.OpenMediaInOtherInstance();
                    }
                });
                second.SetApartmentState(ApartmentState.STA);
                // The second form starts from the first window's Shown handler, so it forwards
                // only once the listening form is up. opened is whatever the first instance's
                // event received.
                var opened = RunFirstInstance(new string[0], () => second.Start());
                second.Join();
                Assert.True(forwarded);
                // The running instance gets the full path: it has its own current directory.
                Assert.Equal(Path.GetFullPath(file), opened);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Theory]
        [InlineData("--help", "")]
        [InlineData("--bogus", "Option 'bogus' is unknown.\n\n")]
        public void HelpAndErrorsShowTheirBoxAndStop(string argument, string errorText)
        {
            Ui.Run(form =>
            {
                string text = null;
                // Mono's message box is a form with its text in msgbox_text; it is read, then closed.
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                // The message box is modal and blocks DoCommandLineOptions, but its own message
                // loop keeps this timer ticking, so the box is found and closed from inside that
                // wait. The timer stops first so the text is read only once.
                timer.Tick += (sender, e) =>
                {
                    var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                    if (box == null)
                        return;
                    timer.Stop();
                    text = (string) box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                    box.Close();
                };
                timer.Start();
                Assert.False(DoCommandLineOptions(form, argument));
                timer.Dispose();
                // For --bogus the box holds "Option 'bogus' is unknown.", a blank line, then the
                // full help text; for --help it holds the help text alone.
                Assert.Equal(errorText + CommandLineOptions.GetHelpText(), text);
                Assert.Contains("--register-media-file-extensions", text);
                Assert.Contains("--unregister-media-file-extensions", text);
                Assert.Contains("file (pos. 0)", text);
            });
        }
    }
}
