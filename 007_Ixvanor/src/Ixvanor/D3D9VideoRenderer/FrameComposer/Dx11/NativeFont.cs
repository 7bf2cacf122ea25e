/*
 * Wraps a native font object from Dx11Font.dll that measures and draws text on a Direct3D 11
 * device. The constructor creates the native object from the device pointer and the font
 * description. MeasureText and both DrawText overloads then pass its handle, converted rectangles
 * and a packed RGBA colour to the native exports. Dispose or the finalizer destroys the object
 * once. The handle is the only state, and every call needs it to be non-zero, which holds from a
 * successful constructor until disposal.
 */
using System;
using System.Runtime.InteropServices;
using Ixvanor.Utilities;
using SharpDX.Direct3D11;

namespace Ixvanor.D3D9VideoRenderer.FrameComposer.Dx11
{
    public class NativeFont : IDisposable
    {
        /// <summary>
        /// Native font handle; zero means not yet created or already destroyed.
        /// </summary>
        private IntPtr m_Font;

        public NativeFont(Device device, string fontFamily, float fontSize, FontWeight fontWeight, FontStyle fontStyle,
            FontStretch fontStretch)
        {
            // Keeps the handle zero until the native call returns, so if construction fails the
            // finalizer's Dispose(false) finds zero and skips DestroyDx11Font.
            m_Font = IntPtr.Zero;
            m_Font = CreateDx11Font(device.NativePointer, fontFamily, fontSize, (uint) fontWeight, (uint) fontStyle,
                (uint) fontStretch);

            // A zero return means the native side could not create the font, so the constructor
            // throws instead of leaving an unusable object.
            if (m_Font == IntPtr.Zero)
                throw new SharpDX.SharpDXException(SharpDX.Result.Fail);
        }

        ~NativeFont()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (m_Font == IntPtr.Zero)
                return;

            DestroyDx11Font(m_Font);
            // Zeroing the handle after destruction makes a repeated Dispose, or the finalizer
            // running after Dispose, do nothing.
            m_Font = IntPtr.Zero;
        }

        public SharpDX.Rectangle MeasureText(string text, SharpDX.Rectangle rect)
        {
            WinApi.RECT nativeRect = new WinApi.RECT();
            // Only the width and height of the measured rectangle are kept, and its position is
            // replaced by rect's top-left. For a measured 120x18 and rect at (10,20), the result
            // is Left 10, Top 20, Right 130, Bottom 38. The size of rect is ignored.
            MeasureText(m_Font, text, ref nativeRect);
            int width = nativeRect.Width;
            int height = nativeRect.Height;
            nativeRect.Left = rect.Left;
            nativeRect.Top = rect.Top;
            nativeRect.Right = nativeRect.Left + width;
            nativeRect.Bottom = nativeRect.Top + height;
            return Convert(nativeRect);
        }

        public void DrawText(DeviceContext context, string text, float x, float y, SharpDX.Color4 color)
        {
            DrawTextPoint(m_Font, context.NativePointer, text, x, y, ConvertClampUInt32(color));
        }

        public void DrawText(DeviceContext context, string text, SharpDX.Rectangle layoutRect,
            SharpDX.Rectangle clipRect, SharpDX.Color4 color)
        {
            WinApi.RECT nativeLayoutRect = Convert(layoutRect);
            WinApi.RECT nativeClipRect = Convert(clipRect);
            DrawTextRect(m_Font, context.NativePointer, text, ref nativeLayoutRect, ref nativeClipRect,
                ConvertClampUInt32(color));
        }

        private static UInt32 ConvertClampUInt32(SharpDX.Color4 color)
        {
            // ToRgba packs the four channels into one int, and the cast keeps the same bits as an
            // unsigned value for the native colour parameter.
            return (UInt32) color.ToRgba();
        }

        private static WinApi.RECT Convert(SharpDX.Rectangle rect)
        {
            return new WinApi.RECT
            {
                Left = rect.Left,
                Right = rect.Right,
                Top = rect.Top,
                Bottom = rect.Bottom
            };
        }

        private static SharpDX.Rectangle Convert(WinApi.RECT rect)
        {
            return new SharpDX.Rectangle
            {
                Left = rect.Left,
                Right = rect.Right,
                Top = rect.Top,
                Bottom = rect.Bottom
            };
        }

        /// <summary>
        /// Values are cast to uint and passed straight to CreateDx11Font. Aliases share numbers,
        /// such as Black and Heavy at 900, and DoNotCare is 0.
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
            Regular = 400,
            SemiBold = 600,
            Thin = 100,
            UltraBold = 800,
            UltraLight = 200
        }

        public enum FontStyle
        {
            Normal,
            Oblique,
            Italic
        }

        /// <summary>
        /// Normal and Medium are both 5, so native code cannot tell them apart.
        /// </summary>
        public enum FontStretch
        {
            Undefined = 0,
            UltraCondensed = 1,
            ExtraCondensed = 2,
            Condensed = 3,
            SemiCondensed = 4,
            Normal = 5,
            Medium = 5,
            SemiExpanded = 6,
            Expanded = 7,
            ExtraExpanded = 8,
            UltraExpanded = 9
        }

        /// <summary>
        /// Every export receives its strings as null-terminated UTF-16 pointers.
        /// </summary>
        [DllImport("Dx11Font.dll")]
        private static extern IntPtr CreateDx11Font(IntPtr pD3Ddev,
            [MarshalAs(UnmanagedType.LPWStr)] string fontname, float fontSize, uint fontweight, uint fontstyle,
            uint fontstretch);

        [DllImport("Dx11Font.dll")]
        private static extern void MeasureText(IntPtr pObj,
            [MarshalAs(UnmanagedType.LPWStr)] string text, ref WinApi.RECT outRect);

        [DllImport("Dx11Font.dll")]
        private static extern void DrawTextPoint(IntPtr pObj, IntPtr deviceContext,
            [MarshalAs(UnmanagedType.LPWStr)] string text, float X, float Y, UInt32 color);

        [DllImport("Dx11Font.dll")]
        private static extern void DrawTextRect(IntPtr pObj, IntPtr deviceContext,
            [MarshalAs(UnmanagedType.LPWStr)] string text, ref  WinApi.RECT layoutRect, ref WinApi.RECT clipRect,
            UInt32 color);

        [DllImport("Dx11Font.dll")]
        private static extern void DestroyDx11Font(IntPtr pObj);
    }
}
