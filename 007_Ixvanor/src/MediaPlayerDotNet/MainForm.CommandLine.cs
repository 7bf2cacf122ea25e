namespace MediaPlayerDotNet
{
    public partial class MainForm
    {
        private string m_CommandLineFileName;

        /// <summary>
        /// Keeps the options for the window; false means the options asked the program to exit.
        /// </summary>
        public bool DoCommandLineOptions(CommandLineOptions options)
        {
            m_CommandLineFileName = options.FileName;
            return true;
        }

        public bool OpenMediaInOtherInstance()
        {
            return false;
        }

        public void ActivateOtherInstance()
        {
        }
    }
}
