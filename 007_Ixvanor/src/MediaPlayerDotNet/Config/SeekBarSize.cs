/*
 * Five seek bar sizes, each carrying a readable Description label.
 */
using System.ComponentModel;

namespace MediaPlayerDotNet.Config
{
    public enum SeekBarSize
    {
        /// <summary>
        /// Smallest is declared first, so the underlying values 0 to 4 rise with size.
        /// </summary>
        [Description("Smallest")]
        Smallest,

        [Description("Small")]
        Small,

        [Description("Medium")]
        Medium,

        [Description("Large")]
        Large,

        [Description("Largest")]
        Largest
    }
}
