/*
 * Starts the media player as a single-instance Windows Forms application, with a named mutex
 * deciding the role. The first instance hooks exception handlers, applies command-line options and
 * runs the main form. A later instance applies its options, then hands its media to the running
 * instance or brings it forward, and kills itself. Both paths share the argument parsing and the
 * help and error reporting.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using CommandLine;
using CommandLine.Text;
using Ixvanor.Utilities;

namespace MediaPlayerDotNet
{
    internal static partial class MainEntryPoint
    {
        /// <summary>
        /// Created during type initialization with a request for initial ownership, which only the
        /// process that first creates the name receives.
        /// </summary>
        private static readonly Mutex mutex = new Mutex(true, "SingleInstanceMutexName");

        [MethodImpl(MethodImplOptions.NoInlining)]
        [STAThread]
        private static void Main(string[] a)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (!Debugger.IsAttached)
            {
                // Must run before any form is created, so it comes before MainForm; with a
                // debugger attached, exceptions stay unhandled and the debugger breaks on them.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            }

            using (var mainForm = new MainForm())
            {
                // A zero timeout makes this a test that returns at once: true in the process
                // holding the mutex, false when another instance holds it.
                if (MainEntryPoint.mutex.WaitOne(TimeSpan.Zero, true))
                {
                    try
                    {
                        if (!Debugger.IsAttached)
                        {
                            Application.ThreadException += new ThreadExceptionEventHandler(mainForm.HandleException);
                            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(mainForm.HandleException);
                            ControlHelpers.UnhandledException += new EventHandler<UnhandledExceptionEventArgs>(mainForm.HandleException);
                        }
                        if (!DoCommandLineOptions(a, mainForm))
                        {
                            // False from option handling, such as after help or a parse error,
                            // ends the program without showing the form.
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        Ixvanor.VideoPlayer.UserControls.ExceptionBox.Show((IWin32Window)null, ex, false);
                        return;
                    }
                    Application.Run((Form)mainForm);
                    return;
                }
                try
                {
                    if (!DoCommandLineOptions(a, mainForm))
                    {
                        return;
                    }
                    // Prefer handing media to the running instance; if that does not happen, just
                    // bring that instance forward.
                    if (!mainForm.OpenMediaInOtherInstance())
                        mainForm.ActivateOtherInstance();
                }
                catch (Exception ex)
                {
                    Ixvanor.VideoPlayer.UserControls.ExceptionBox.Show((IWin32Window)null, ex, false);
                }
            }
            // Only a second instance reaches this point, because the first instance leaves through
            // the returns above.
            Process.GetCurrentProcess().Kill();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool DoCommandLineOptions(string[] args, MainForm mainForm)
        {
            var helpWriter = new StringWriter();
            var parser = new Parser(settings =>
            {
                settings.CaseSensitive = false;
                settings.HelpWriter = helpWriter;
                settings.IgnoreUnknownArguments = false;
            });
            var result = parser.ParseArguments<CommandLineOptions>(args);
            if (!result.Errors.Any())
            {
                return mainForm.DoCommandLineOptions(result.Value);
            }

            var errors = result.Errors.ToList();
            // A lone help request shows the help text and returns false, so the player does not
            // start.
            if (errors.Count == 1 && errors[0] is HelpRequestedError)
            {
                MessageBox.Show((IWin32Window)null, CommandLineOptions.GetHelpText(), Application.ProductName,
                    MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return false;
            }

            string errorText = HelpText.RenderParsingErrorsText(result, FormatParsingError, 0);
            MessageBox.Show((IWin32Window)null, string.Format("{0}\n\n{1}", errorText, CommandLineOptions.GetHelpText()),
                Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            return false;
        }
    }
}
