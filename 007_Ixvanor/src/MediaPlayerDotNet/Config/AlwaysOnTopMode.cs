/*
 * The two always-on-top choices, each carrying a readable Description label.
 */
using System.ComponentModel;

namespace MediaPlayerDotNet.Config
{
    public enum AlwaysOnTopMode
    {
        [Description("Always")]
        Always,

        [Description("Only when playing")]
        OnlyWhenPlaying
    }
}
