/*
 * Frame buffer pixel layouts, each with a Description naming its bit depth and chroma sampling
 * (4:2:0, 4:2:2, 4:4:4 or RGB). Values are implicit and run from Nv12 = 0 in declaration order, so
 * a member's number depends on its position.
 */
namespace Ixvanor
{
    using System.ComponentModel;

    public enum FrameBufferInputFormat
    {
        [Description("NV12 8-bit 4:2:0")]
        Nv12 = 0,
        [Description("YV12 8-bit 4:2:0")]
        Yv12,
        [Description("P010 10-bit 4:2:0")]
        P010,
        [Description("P016 16-bit 4:2:0")]
        P016,
        [Description("YUY2 8-bit 4:2:2")]
        Yuy2,
        [Description("UYVY 8-bit 4:2:2")]
        Uyvy,
        [Description("P210 10-bit 4:2:2")]
        P210,
        [Description("P216 16-bit 4:2:2")]
        P216,
        [Description("YV24 8-bit 4:4:4")]
        Yv24,
        [Description("AYUV 8-bit 4:4:4")]
        Ayuv,
        [Description("Y410 10-bit 4:4:4")]
        Y410,
        [Description("Y416 16-bit 4:4:4")]
        Y416,
        [Description("RGB24 8-bit")]
        Rgb24,
        [Description("RGB32 8-bit")]
        Rgb32,
        [Description("RGB48 16-bit")]
        Rgb48,
        /// <summary>
        /// P410, V210, V410 and Argb32 come after Rgb48 instead of sitting with their sampling
        /// groups. Inserting a new member anywhere before the end would shift the numbers of every
        /// member after it.
        /// </summary>
        [Description("P410 10-bit 4:4:4")]
        P410,
        [Description("V210 10-bit 4:2:2")]
        V210,
        [Description("V410 10-bit 4:4:4")]
        V410,
        [Description("ARGB32 8-bit")]
        Argb32
    }
}
