/*
 * Enumerations that describe a font request: character set, pitch and family, precision, quality
 * and weight. The byte-backed enums each keep their values within a single byte.
 */
using System;

namespace Ixvanor.D3D9VideoRenderer.FrameComposer
{
    public enum FontCharacterSet : byte
    {
        Ansi = 0,
        Arabic = 178,
        Baltic = 186,
        ChineseBig5 = 136,
        Default = 1,
        EastEurope = 238,
        Gb2312 = 134,
        Greek = 161,
        Hangul = 129,
        Hebrew = 177,
        Johab = 130,
        Mac = 77,
        Oem = 0xff,
        Russian = 204,
        ShiftJis = 128,
        Symbol = 2,
        Thai = 222,
        Turkish = 162,
        Vietnamese = 163
    }

    /// <summary>
    /// Pitch values use the low bits (1, 2, 8) and family values are multiples of 16 (0x10 to
    /// 0x50), so one pitch and one family can be OR-ed into a single byte. Default and DontCare are
    /// both zero.
    /// </summary>
    [Flags]
    public enum FontPitchAndFamily : byte
    {
        Decorative = 80,
        Default = 0,
        DontCare = 0,
        Fixed = 1,
        Modern = 0x30,
        Mono = 8,
        Roman = 0x10,
        Script = 0x40,
        Swiss = 0x20,
        Variable = 2
    }

    public enum FontPrecision : byte
    {
        Character = 2,
        Default = 0,
        Device = 5,
        Outline = 8,
        PostScriptOnly = 10,
        Raster = 6,
        ScreenOutline = 9,
        String = 1,
        Stroke = 3,
        TrueType = 4,
        TrueTypeOnly = 7
    }

    public enum FontQuality : byte
    {
        Antialiased = 4,
        ClearType = 5,
        ClearTypeNatural = 6,
        Default = 0,
        Draft = 1,
        NonAntialiased = 3,
        Proof = 2
    }

    /// <summary>
    /// Several names share a value: Black and Heavy are both 900, and Regular, SemiBold, UltraBold
    /// and UltraLight repeat Normal, DemiBold, ExtraBold and ExtraLight. Converting a weight back
    /// to text can therefore give either name.
    /// </summary>
    public enum FontWeight
    {
        Black = 900,
        Bold = 700,
        DemiBold = 600,
        DoNotCare = 0,
        ExtraBold = 800,
        ExtraLight = 200,
        Heavy = 900,
        Light = 300,
        Medium = 500,
        Normal = 400,
        Regular = Normal,
        SemiBold = DemiBold,
        Thin = 100,
        UltraBold = ExtraBold,
        UltraLight = ExtraLight
    }
}
