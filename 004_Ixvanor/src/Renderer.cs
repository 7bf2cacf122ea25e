/*
 * Renderer option enums. Most members carry Description attributes as display labels;
 * InterlaceFlags is a packed bit field rather than a list of choices.
 */
using System;
using System.ComponentModel;

namespace Ixvanor
{
    public enum YuvColorimetric
    {
        [Description("PC Range BT.601")]
        FullRangePc601,
        [Description("PC Range BT.709")]
        FullRangePc709,
        [Description("PC Range BT.2020")]
        FullRangePc2020,
        [Description("TV Range BT.601")]
        ItuBt601,
        [Description("TV Range BT.709")]
        ItuBt709,
        [Description("TV Range BT.2020")]
        ItuBt2020,
        /// <summary>
        /// Auto comes last, so its value is 6, after the six fixed colorimetry choices.
        /// </summary>
        [Description("Automatic")]
        Auto,
    };

    /// <summary>
    /// Ordered from fastest to best quality, values 0 to 3.
    /// </summary>
    public enum RenderQuality
    {
        [Description("Max Render Performance")]
        MaxPerformance,
        [Description("Render Performance")]
        Performance,
        [Description("Image Quality")]
        Quality,
        [Description("Max Image Quality")]
        MaxQuality,
    }

    /// <summary>
    /// The underlying integer is not the tap count: Two is 0 and Sixteen is 5.
    /// </summary>
    public enum ScalerTaps
    {
        [Description("2 Taps")]
        Two,
        [Description("4 Taps")]
        Four,
        [Description("6 Taps")]
        Six,
        [Description("8 Taps")]
        Eight,
        [Description("12 Taps")]
        Twelve,
        [Description("16 Taps")]
        Sixteen,
    }

    public enum ImageScaler
    {
        [Description("Nearest Neighbour")]
        NearestNeighbour,
        [Description("Bilinear")]
        Bilinear,
        [Description("Bicubic")]
        Bicubic,
        [Description("Softcubic")]
        Softcubic,
        [Description("Lanczos")]
        Lanczos,
        [Description("Spline")]
        Spline,
        [Description("Jinc")]
        Jinc,
        [Description("Custom")]
        Custom,
    }

    /// <summary>
    /// Bits 0 to 3 are single flags, bits 4 and 5 hold a field pattern, and bits 6 and 7 hold a
    /// display mode; each field is read by masking.
    /// </summary>
    [Flags]
    public enum InterlaceFlags
    {
        None = 0x00,
        IsInterlaced = 0x01,
        OneFieldPerSample = 0x02,
        Field1First = 0x04,
        Unused = 0x08,
        /// <summary>
        /// Compare patterns after &amp; FieldPatternMask; for example 0x25 &amp; 0x30 is 0x20,
        /// FieldPatBothRegular, while the low bits of 0x25 also set IsInterlaced and Field1First.
        /// </summary>
        FieldPatternMask = 0x30,
        /// <summary>
        /// Zero-valued members such as this one and DisplayModeBobOnly are not detectable with
        /// HasFlag or a plain &amp; test; compare the masked field instead.
        /// </summary>
        FieldPatField1Only = 0x00,
        FieldPatField2Only = 0x10,
        FieldPatBothRegular = 0x20,
        FieldPatBothIrregular = 0x30,
        DisplayModeMask = 0xC0,
        DisplayModeBobOnly = 0x00,
        DisplayModeWeaveOnly = 0x40,
        DisplayModeBobOrWeave = 0x80
    }
}
