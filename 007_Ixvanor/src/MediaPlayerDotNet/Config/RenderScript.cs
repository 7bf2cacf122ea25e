/*
 * Identifies a render script by Guid, reset to Guid.Empty after InitializeSettings, plus a public
 * SettingsChanged flag that nothing here sets, so it starts false.
 */
using System;

namespace MediaPlayerDotNet.Config
{
    public partial class RenderScript
    {
        public bool SettingsChanged;

        private Guid guid;

        public Guid Guid
        {
            get { return this.guid; }
            set { this.guid = value; }
        }

        public RenderScript()
        {
            CheckRuntime();
            InitializeSettings(this);
            Guid = Guid.Empty;
        }

        internal static void CheckRuntime()
        {
            g.bc.don();
        }
    }
}
