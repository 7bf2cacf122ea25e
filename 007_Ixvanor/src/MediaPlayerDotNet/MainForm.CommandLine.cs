using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Ixvanor;
using Ixvanor.Utilities;

namespace MediaPlayerDotNet
{
    public partial class MainForm
    {
        /// <summary>
        /// The running instance listens here; a later launch connects and sends its media file, or
        /// nothing to bring the running window to the front. One pipe per user.
        /// </summary>
        private static readonly string OtherInstancePipeName = "MediaPlayerDotNet.SingleInstance." + Environment.UserName;

        // How long a later launch waits for the running instance to take its file.
        private const int OtherInstanceTimeoutMs = 5000;

        private string m_CommandLineFileName;
        private NamedPipeServerStream m_OtherInstancePipe;

        /// <summary>
        /// Keeps the options for the window; false means the options asked the program to exit.
        /// </summary>
        public bool DoCommandLineOptions(CommandLineOptions options)
        {
            // Registering or unregistering media file extensions is all such a launch does.
            if (options.RegisterMediaFileExtensions.Any() || options.UnregisterMediaFileExtensions.Any())
            {
                var playerControl = (IPlayerControl) this;
                if (options.RegisterMediaFileExtensions.Any())
                {
                    playerControl.RegisterMediaFileExtensions(options.RegisterMediaFileExtensions);
                }
                if (options.UnregisterMediaFileExtensions.Any())
                {
                    playerControl.UnregisterMediaFileExtensions(options.UnregisterMediaFileExtensions);
                }
                return false;
            }
            m_CommandLineFileName = options.FileName;
            return true;
        }

        /// <summary>
        /// Called once the window is up: opens the file named on the command line, if any.
        /// </summary>
        private void OpenCommandLineFile()
        {
            if (m_CommandLineFileName != null)
            {
                OpenCommandLineFile(m_CommandLineFileName);
            }
        }

        private void OpenCommandLineFile(string filename)
        {
            // An extension that sets Handled opens the file itself.
            if (PlayerControl.OnCommandLineFileOpen(new CommandLineFileOpenEventArgs(filename)))
                return;

            OpenMedia(filename);
        }

        public bool OpenMediaInOtherInstance()
        {
            if (m_CommandLineFileName == null)
                return false;

            // The running instance has its own current directory.
            SendToOtherInstance(File.Exists(m_CommandLineFileName) ? Path.GetFullPath(m_CommandLineFileName) : m_CommandLineFileName);
            return true;
        }

        public void ActivateOtherInstance()
        {
            SendToOtherInstance(string.Empty);
        }

        private static void SendToOtherInstance(string filename)
        {
            using (var pipe = new NamedPipeClientStream(".", OtherInstancePipeName, PipeDirection.Out))
            {
                pipe.Connect(OtherInstanceTimeoutMs);
                var bytes = Encoding.UTF8.GetBytes(filename);
                pipe.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Called from Load: until the window closes, later launches hand their file to it.
        /// </summary>
        private void ListenForOtherInstances()
        {
            FormClosed += (sender, e) => SafeDispose.Dispose(ref m_OtherInstancePipe);
            WaitForOtherInstance();
        }

        private void WaitForOtherInstance()
        {
            m_OtherInstancePipe = new NamedPipeServerStream(OtherInstancePipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            m_OtherInstancePipe.BeginWaitForConnection(OtherInstanceConnected, m_OtherInstancePipe);
        }

        private void OtherInstanceConnected(IAsyncResult result)
        {
            var pipe = (NamedPipeServerStream) result.AsyncState;
            string filename;
            try
            {
                pipe.EndWaitForConnection(result);
                using (var reader = new StreamReader(pipe, Encoding.UTF8))
                {
                    filename = reader.ReadToEnd();
                }
            }
            catch (ObjectDisposedException)
            {
                // The window closed, which ends the listening.
                return;
            }
            BeginInvoke((MethodInvoker) (() => OtherInstanceSent(filename)));
        }

        private void OtherInstanceSent(string filename)
        {
            WaitForOtherInstance();
            if (filename.Length > 0)
            {
                OpenCommandLineFile(filename);
                return;
            }
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }
            Activate();
        }
    }
}
