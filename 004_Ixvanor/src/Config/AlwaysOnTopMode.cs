/*
 * Two always-on-top choices, each with a Description attribute as its display label.
 */
using System.ComponentModel;

namespace Ixvanor.Config
{
    public enum AlwaysOnTopMode
    {
        [Description("Always")]
        Always,
        [Description("Only when playing")]
        OnlyWhenPlaying
    }
}
