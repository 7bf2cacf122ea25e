/*
 * Draws text for the Direct3D 11 frame composer through a NativeFont built from a FontDescription
 * on the composer's device. Drawing goes through the device's immediate context. When the
 * composer's back buffer is linear-coloured, each colour is first raised to a gamma power. Only
 * FontDrawFlags.None is accepted, and the preload methods do nothing.
 */
using System;
using System.Runtime.CompilerServices;
using Ixvanor.Utilities;
using Ixvanor.Utilities.WinApi;
using SharpDX;

namespace Ixvanor.D3D9VideoRenderer.FrameComposer.Dx11
{
    public class Font : IFont, IDisposable
    {
        private const float Gamma = 2.2333333f;

        private NativeFont m_Font;
        private FrameComposer m_FrameComposer;
        private FontDescription m_FontDescription;

        public FrameComposer FrameComposer
        {
            [MethodImpl(MethodImplOptions.NoInlining)]get { return m_FrameComposer; }
            [MethodImpl(MethodImplOptions.NoInlining)]private set { m_FrameComposer = value; }
        }

        public FontDescription Description
        {
            [MethodImpl(MethodImplOptions.NoInlining)]get { return m_FontDescription; }
            [MethodImpl(MethodImplOptions.NoInlining)]private set { m_FontDescription = value; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Font(FrameComposer frameComposer, FontDescription fontDescription)
        {
            FrameComposer = frameComposer;
            Description = fontDescription;
            // Weight is cast directly to the native enum, Italic chooses the style, and stretch is
            // always Normal.
            m_Font = new NativeFont(FrameComposer.Device, Description.FaceName, Description.Height, (NativeFont.FontWeight)Description.Weight, Description.Italic ? NativeFont.FontStyle.Italic : NativeFont.FontStyle.Normal, NativeFont.FontStretch.Normal);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        ~Font()
        {
            Dispose(false);
        }

        /// <summary>
        /// The explicit Dispose and the finalizer both release the native font the same way,
        /// whatever the disposing flag says.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void Dispose(bool disposing)
        {
            SafeDispose.Dispose(ref m_Font);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int DrawText(string text, int x, int y, Color4 color)
        {
            m_Font.DrawText(FrameComposer.Device.ImmediateContext, text, x, y, GetActualColor(color));
            // Returns 0 whatever was drawn.
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int DrawText(string text, Rectangle rect, FontDrawFlags drawFlags, Color4 color)
        {
            if (drawFlags != FontDrawFlags.None)
            {
                throw new NotSupportedException();
            }
            // The same rect is passed as both rectangle arguments of the native call.
            m_Font.DrawText(FrameComposer.Device.ImmediateContext, text, rect, rect, GetActualColor(color));
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Rectangle MeasureText(string text, Rectangle rect, FontDrawFlags drawFlags)
        {
            if (drawFlags != FontDrawFlags.None)
            {
                throw new NotSupportedException();
            }
            // An empty char array makes TrimEnd strip trailing white space.
            var trimmedText = text.TrimEnd(new char[0]);
            // Trailing white space is replaced with the same number of underscores so it still
            // counts toward the width, e.g. "ab  " is measured as "ab__".
            if (trimmedText != text)
            {
                text = trimmedText + new string('_', text.Length - trimmedText.Length);
            }
            var result = m_Font.MeasureText(text, rect);
            // The measured width is increased by one before it is returned.
            result.Width++;
            return result;
        }

        /// <summary>
        /// This is a no-op, as are PreloadGlyphs and PreloadText.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PreloadCharacters(int first, int last)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PreloadGlyphs(int first, int last)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PreloadText(string stringRef)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private Color4 GetActualColor(Color4 color)
        {
            if (!FrameComposer.IsBackBufferLinearColored)
            {
                return color;
            }
            // Alpha is left unchanged; e.g. a red value of 0.5 becomes 0.5^2.2333333, about 0.21.
            color.Red = (float)Math.Pow(color.Red, Gamma);
            color.Green = (float)Math.Pow(color.Green, Gamma);
            color.Blue = (float)Math.Pow(color.Blue, Gamma);
            return color;
        }
    }
}
