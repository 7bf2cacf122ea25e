/*
 * Three startup window states, each labelled through a Description attribute, so FullScreen shows
 * as "Full Screen".
 */
using System.ComponentModel;

namespace Ixvanor.Config
{
    public enum PlayerStartupMode
    {
        [Description("Normal")]
        Normal,
        [Description("Maximized")]
        Maximized,
        [Description("Full Screen")]
        FullScreen
    }
}
