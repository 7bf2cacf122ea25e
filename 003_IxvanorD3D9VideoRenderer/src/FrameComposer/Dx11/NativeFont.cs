/*
 * Wraps a native Direct3D 11 text library that is reached through P/Invoke. The constructor
 * creates a native font from the device's native pointer and the font description, and throws a
 * SharpDXException when the returned handle is zero. MeasureText takes only the size of the text
 * from the native side and places it at the caller's rectangle. The DrawText overloads pass the
 * context's native pointer and a packed color to the native draw calls. Dispose and the finalizer
 * share one release path; the handle is zeroed after release, so any later release call returns
 * early.
 */
using System;
using SharpDX.Direct3D11;
using Ixvanor.Utilities;
using System.Runtime.InteropServices;

namespace Ixvanor.D3D9VideoRenderer.FrameComposer.Dx11
{
    public class NativeFont : IDisposable
    {
        /// <summary>
        /// The constructor treats a zero return as a failure to create the font; the three enum
        /// values arrive as their raw numbers.
        /// </summary>
        [DllImport("Dx11Font.dll", EntryPoint = "CreateDx11Font")]
        private static extern IntPtr CreateDx11Font(
                [In] IntPtr deviceNativePointer,
                [In, MarshalAs(UnmanagedType.LPWStr)] String fontFamily,
                [In] float fontSize,
                [In] uint weight,
                [In] uint style,
                [In] uint stretch);

        /// <summary>
        /// Fills layoutRect on the native side; the managed caller reads only its width and height.
        /// </summary>
        [DllImport("Dx11Font.dll", EntryPoint = "MeasureText")]
        private static extern void MeasureText(
                [In] IntPtr fontHandle,
                [In, MarshalAs(UnmanagedType.LPWStr)] String text,
                ref WinApi.RECT layoutRect);

        /// <summary>
        /// Draws text anchored at the point x, y, with the color packed into a uint by GetColor.
        /// </summary>
        [DllImport("Dx11Font.dll", EntryPoint = "DrawTextPoint")]
        private static extern void DrawTextPoint(
                [In] IntPtr fontHandle,
                [In] IntPtr context,
                [In, MarshalAs(UnmanagedType.LPWStr)] String text,
                [In] float x,
                [In] float y,
                [In] uint color);

        /// <summary>
        /// Both rectangles are passed by reference as WinApi.RECT values, built from SharpDX
        /// rectangles by GetWinApiRect.
        /// </summary>
        [DllImport("Dx11Font.dll", EntryPoint= "DrawTextRect")]
        private static extern void DrawTextRect(
            [In] IntPtr fontHandle,
            [In] IntPtr context,
            [In, MarshalAs(UnmanagedType.LPWStr)] String text,
            [In] ref WinApi.RECT layoutRect,
            [In] ref WinApi.RECT clipRect,
            [In] uint color);

        [DllImport("Dx11Font.dll", EntryPoint = "DestroyDx11Font")]
        private static extern void DestroyDx11Font(
                [In] IntPtr fontHandle);

        /// <summary>
        /// Zero means the font was never created or has already been destroyed.
        /// </summary>
        private IntPtr m_Handle = IntPtr.Zero;

        public NativeFont(
            Device device, String fontFamily, float fontSize,
            FontWeight fontWeight, FontStyle fontStyle, FontStretch fontStretch)
        {
            // Each enum is cast to uint unchanged; for example, FontWeight.Bold sends 700 and
            // FontStretch.Medium sends 5.
            m_Handle = CreateDx11Font(
                device.NativePointer, fontFamily, fontSize,
                (uint)fontWeight, (uint)fontStyle, (uint)fontStretch);

            if (m_Handle == IntPtr.Zero)
            {
                throw new SharpDX.SharpDXException(SharpDX.Result.Fail);
            }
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
            // This guard lets Dispose run more than once, for example an explicit call followed by
            // the finalizer, with only the first call destroying the handle.
            if (m_Handle == IntPtr.Zero)
            {
                return;
            }

            DestroyDx11Font(m_Handle);
            // Zeroing the handle marks it as released for the guard above.
            m_Handle = IntPtr.Zero;
        }

        /// <summary>
        /// The size of the caller's rectangle is ignored and only its top-left corner is used.
        /// Example: if the native side reports Left 10, Right 110, Top 0, Bottom 20 and rect starts
        /// at (5, 7), the result is Left 5, Top 7, Right 105, Bottom 27.
        /// </summary>
        public SharpDX.Rectangle MeasureText(String text, SharpDX.Rectangle rect)
        {
            // Starts from an all-zero RECT because the native call both reads and fills it by
            // reference.
            WinApi.RECT rawRect = default(WinApi.RECT);
            MeasureText(m_Handle, text, ref rawRect);

            int width = rawRect.Width;
            int height = rawRect.Height;

            rawRect.Left = rect.Left;
            rawRect.Top = rect.Top;
            rawRect.Right = rawRect.Left + width;
            rawRect.Bottom = rawRect.Top + height;

            return GetDxRect(rawRect);
        }

        public void DrawText(DeviceContext context, String text, float x, float y, SharpDX.Color4 color)
        {
            DrawTextPoint(m_Handle, context.NativePointer, text, x, y, GetColor(color));
        }

        /// <summary>
        /// The text is laid out in layoutRect and clipped to clipRect.
        /// </summary>
        public void DrawText(DeviceContext context, String text, SharpDX.Rectangle layoutRect, SharpDX.Rectangle clipRect, SharpDX.Color4 color)
        {
            var rawLayoutRect = GetWinApiRect(layoutRect);
            var rawClipRect = GetWinApiRect(clipRect);

            DrawTextRect(
                m_Handle, context.NativePointer, text, 
                ref rawLayoutRect, ref rawClipRect, GetColor(color));
        }

        private static uint GetColor(SharpDX.Color4 color)
        {
            // ToRgba packs the four channels into an int; the cast to uint keeps the same bits.
            return (uint)color.ToRgba();
        }

        private static WinApi.RECT GetWinApiRect(SharpDX.Rectangle rect)
        {
            return new WinApi.RECT
            {
                Left = rect.Left,
                Right = rect.Right,
                Top = rect.Top,
                Bottom = rect.Bottom
            };
        }

        private static SharpDX.Rectangle GetDxRect(WinApi.RECT rect)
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
        /// Several names share a value (Black and Heavy are 900, Normal and Regular are 400, and so
        /// on), and the value goes to the native side unchanged.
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

        /// <summary>
        /// Implicit values: Normal 0, Oblique 1, Italic 2.
        /// </summary>
        public enum FontStyle
        {
            Normal,
            Oblique,
            Italic
        }

        public enum FontStretch
        {
            Undefined = 0,
            UltraCondensed = 1,
            ExtraCondensed = 2,
            Condensed = 3,
            SemiCondensed = 4,
            Normal = 5,
            /// <summary>
            /// Medium is an alias of Normal, so both send 5.
            /// </summary>
            Medium = Normal,
            SemiExpanded = 6,
            Expanded = 7,
            ExtraExpanded = 8,
            UltraExpanded = 9
        }
    }
}
