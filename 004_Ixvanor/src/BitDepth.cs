/*
 * Output bit depths, numbered 0 to 2, each carrying a Description label.
 */
namespace Ixvanor
{
    using System.ComponentModel;

    public enum BitDepth
    {
        [Description("8-bit")]
        EightBits = 0,
        [Description("10-bit")]
        TenBits,
        [Description("16-bit")]
        SixteenBits
    }
}
