/*
 * Combinable font style bits: Bold | Italic is 3, and Regular is zero.
 */
using System;

namespace Ixvanor
{
    [Flags]
    public enum TextFontStyle
    {
        Regular = 0x00,
        Bold = 0x01,
        Italic = 0x02
    }
}
