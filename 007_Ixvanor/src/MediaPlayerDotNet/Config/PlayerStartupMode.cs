/*
 * The window states the player can start in, each labelled through a Description attribute.
 */
using System.ComponentModel;

namespace MediaPlayerDotNet.Config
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
