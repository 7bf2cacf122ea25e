/*
 * Video fit modes, ordered from full letter boxing with no clipping, through 75, 50 and 25 percent
 * letter boxing that clip the video, to none, then stretch to fill. Each Description attribute
 * holds the label text.
 */
namespace Ixvanor
{
    using System.ComponentModel;

    public enum FillMode
    {
        [Description("Apply letter boxing (no clipping)")]
        ApplyLetterBoxing = 0,
        [Description("75% letter boxing (clip video)")]
        Zoomed75PcLetterBoxing,
        [Description("50% letter boxing (clip video)")]
        Zoomed50PcLetterBoxing,
        [Description("25% letter boxing (clip video)")]
        Zoomed25PcLetterBoxing,
        [Description("No letter boxing (clip video)")]
        ZoomedNoLetterBoxing,
        [Description("Fill (stretch video to fit)")]
        Fill
    }
}
