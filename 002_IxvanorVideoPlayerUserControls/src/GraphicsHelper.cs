/*
 * Copies a CompatibleBitmap's whole contents onto a Graphics at its origin with a GDI BitBlt
 * source copy, then releases the borrowed HDC.
 */
using System.Drawing;
using Ixvanor.Utilities;

namespace Ixvanor.VideoPlayer.UserControls
{
    public static class GraphicsHelper
    {
        public static void DrawImageUnscaled(this Graphics g, CompatibleBitmap bitmap)
        {
            var desktopDc = g.GetHdc();
            WinApi.BitBlt(desktopDc, 0, 0, bitmap.Width, bitmap.Height, bitmap.Handle, 0, 0,
                          WinApi.TernaryRasterOperations.SRCCOPY);
            g.ReleaseHdc(desktopDc);
        }
    }
}
