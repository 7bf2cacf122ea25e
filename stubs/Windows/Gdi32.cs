// Stand-in for the gdi32 memory device contexts and BitBlt, for Mono off Windows: a memory DC is a
// System.Drawing bitmap with a Graphics on it, whose handle is the toolkit's own device context
// (its native graphics object: what Graphics.GetHdc gives and Graphics.FromHdc takes), so code that draws with
// Graphics.FromHdc(memoryDc) draws into the bitmap, and BitBlt copies the bitmap to another DC.
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Stubs.Windows
{
    public static class Gdi32
    {
        private static readonly ConcurrentDictionary<IntPtr, MemoryDc> s_Dcs = new ConcurrentDictionary<IntPtr, MemoryDc>();
        private static readonly ConcurrentDictionary<IntPtr, Size> s_Bitmaps = new ConcurrentDictionary<IntPtr, Size>();
        private static long s_NextBitmap;
        private static readonly FieldInfo NativeObject = typeof (Graphics).GetField("nativeObject", BindingFlags.Instance | BindingFlags.NonPublic);

        private class MemoryDc
        {
            public Bitmap Bitmap;
            public Graphics Graphics;
            public IntPtr Selected;
        }

        /// <summary>
        /// The DC draws on a bitmap as large as the screen, so any bitmap selected into it (each
        /// is made for a window on the screen) fits; the selected bitmap only names the size.
        /// </summary>
        public static IntPtr CreateCompatibleDC(IntPtr hdc)
        {
            var size = SystemInformation.VirtualScreen.Size;
            var dc = new MemoryDc { Bitmap = new Bitmap(size.Width, size.Height) };
            dc.Graphics = Graphics.FromImage(dc.Bitmap);
            // The toolkit's device context for a Graphics is its native object (what GetHdc returns);
            // it is read directly so the Graphics is not left locked in the GetHdc state.
            var handle = (IntPtr) NativeObject.GetValue(dc.Graphics);
            s_Dcs[handle] = dc;
            return handle;
        }

        /// <summary>
        /// As in GDI, a zero size gives a 1 x 1 bitmap.
        /// </summary>
        public static IntPtr CreateCompatibleBitmap(IntPtr hdc, int width, int height)
        {
            var handle = new IntPtr(Interlocked.Increment(ref s_NextBitmap));
            s_Bitmaps[handle] = new Size(Math.Max(1, width), Math.Max(1, height));
            return handle;
        }

        public static IntPtr SelectObject(IntPtr hdc, IntPtr gdiObject)
        {
            MemoryDc dc;
            if (!s_Dcs.TryGetValue(hdc, out dc))
                return IntPtr.Zero;
            var previous = dc.Selected;
            dc.Selected = gdiObject;
            return previous;
        }

        public static bool DeleteObject(IntPtr gdiObject)
        {
            Size size;
            return s_Bitmaps.TryRemove(gdiObject, out size);
        }

        public static bool DeleteDC(IntPtr hdc)
        {
            MemoryDc dc;
            if (!s_Dcs.TryRemove(hdc, out dc))
                return false;
            dc.Graphics.Dispose();
            dc.Bitmap.Dispose();
            return true;
        }

        public static bool BitBlt(IntPtr hdcDest, int xDest, int yDest, int width, int height, IntPtr hdcSrc, int xSrc, int ySrc)
        {
            MemoryDc source;
            if (!s_Dcs.TryGetValue(hdcSrc, out source))
                return false;
            using (var target = Graphics.FromHdc(hdcDest))
            {
                target.DrawImage(source.Bitmap, new Rectangle(xDest, yDest, width, height),
                    new Rectangle(xSrc, ySrc, width, height), GraphicsUnit.Pixel);
            }
            return true;
        }
    }
}
