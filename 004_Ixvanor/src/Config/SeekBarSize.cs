/*
 * Five seek bar sizes in rising order, so their implicit values 0 to 4 grow with the size; each
 * carries a Description label.
 */
using System.ComponentModel;

namespace Ixvanor.Config
{
    public enum SeekBarSize
    {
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
