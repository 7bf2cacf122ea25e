/*
 * Plain mutable record of the current video. It holds source and target rectangles, bit and error
 * rates, average time per frame, DirectShow interlace and copy-protect flags, the picture aspect
 * ratio as separate X and Y, the DXVA extended format and a bitmap header.
 */
namespace Ixvanor
{
    using System.Drawing;
    using static Ixvanor.Dxva;
    using DirectShowLib;

    public class VideoInfo
    {
        public Rectangle SrcRect;
        public Rectangle TargetRect;
        public int BitRate;
        public int BitErrorRate;
        public double AvgTimePerFrame;
        public AMInterlace InterlaceFlags;
        public AMCopyProtect CopyProtectFlags;
        public int PictAspectRatioX;
        public int PictAspectRatioY;
        public ExtendedFormat DxvaExtendedFormat;
        public BitmapInfoHeader BmiHeader;
    }
}
