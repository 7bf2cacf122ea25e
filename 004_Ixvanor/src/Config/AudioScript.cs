/*
 * Holds a Guid, empty by default, and a public SettingsChanged flag.
 */
using System;

namespace Ixvanor.Config
{
    public class AudioScript
    {
        public AudioScript()
        {
            Guid = Guid.Empty;
        }

        public bool SettingsChanged;

        public Guid Guid { get; set; }
    }
}
