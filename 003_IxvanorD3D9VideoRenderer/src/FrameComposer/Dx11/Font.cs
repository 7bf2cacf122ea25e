/*
 * Draws and measures text for a frame composer through a NativeFont built from a FontDescription
 * on the composer's Direct3D 11 device. Every colour passes through CorrectGamma, which raises the
 * RGB channels to a power only when the composer's back buffer is linear, so text keeps its
 * intended brightness there. Only left/top layout flags are accepted; any other flags throw
 * NotSupportedException. The preload calls do nothing.
 */
using System;
using Ixvanor.Utilities;
using SharpDX;

namespace Ixvanor.D3D9VideoRenderer.FrameComposer.Dx11
{
    public class Font : IFont
    {
        /// <summary>
        /// Exponent used to turn colour values into linear space for a linear back buffer.
        /// </summary>
        private const float GAMMA = 2.2333333f;

        public Font(FrameComposer frameComposer, FontDescription fontDescription)
        {
            FrameComposer = frameComposer;
            Description = fontDescription;

            // The description's weight value is cast straight into the native weight enum, and the
            // stretch is always normal.
            m_NativeFont = new NativeFont(FrameComposer.Device, Description.FaceName, Description.Height,
                (NativeFont.FontWeight) Description.Weight,
                Description.Italic ? NativeFont.FontStyle.Italic : NativeFont.FontStyle.Normal,
                NativeFont.FontStretch.Normal);
        }

        public FrameComposer FrameComposer { get; private set; }

        public FontDescription Description { get; private set; }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        ~Font()
        {
            Dispose(false);
        }

        /// <summary>
        /// Both the explicit Dispose and the finaliser release the native font; SafeDispose takes
        /// the field by ref.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            SafeDispose.Dispose(ref m_NativeFont);
        }

        public int DrawText(string text, int x, int y, Color4 color)
        {
            // Drawing goes straight to the device's immediate context, and the method always
            // returns 0.
            m_NativeFont.DrawText(FrameComposer.Device.ImmediateContext, text, x, y, CorrectGamma(color));
            return 0;
        }

        public int DrawText(string text, Rectangle rect, FontDrawFlags drawFlags, Color4 color)
        {
            // Only the plain flags (Left and Top, both zero) are handled. The rectangle is passed as
            // both the layout and the clip.
            if (drawFlags != FontDrawFlags.Left)
                throw new NotSupportedException();

            m_NativeFont.DrawText(FrameComposer.Device.ImmediateContext, text, rect, rect, CorrectGamma(color));
            return 0;
        }

        public Rectangle MeasureText(string text, Rectangle rect, FontDrawFlags drawFlags)
        {
            if (drawFlags != FontDrawFlags.Left)
                throw new NotSupportedException();

            // Trailing whitespace is swapped for the same number of underscores so that it counts
            // toward the width; for example, "ab  " is measured as "ab__".
            var textWithNoTrailingWhiteSpace = text.TrimEnd();
            if (textWithNoTrailingWhiteSpace != text)
                text = textWithNoTrailingWhiteSpace + new string('_', text.Length - textWithNoTrailingWhiteSpace.Length);

            var bounds = m_NativeFont.MeasureText(text, rect);
            // One pixel is added to the measured width.
            bounds.Width += 1;

            return bounds;
        }

        /// <summary>
        /// These three methods do nothing; glyphs are left to the native font.
        /// </summary>
        public void PreloadCharacters(int first, int last)
        {
        }

        public void PreloadGlyphs(int first, int last)
        {
        }

        public void PreloadText(string stringRef)
        {
        }

        private NativeFont m_NativeFont;

        /// <summary>
        /// Alpha is left unchanged. For example, a red channel of 0.5 becomes 0.5^2.2333, which is
        /// about 0.213, but only on a linear back buffer; otherwise the colour is returned as
        /// given.
        /// </summary>
        private Color4 CorrectGamma(Color4 color)
        {
            if (!FrameComposer.IsBackBufferLinearColored)
                return color;

            color.Red = (float) Math.Pow(color.Red, GAMMA);
            color.Green = (float) Math.Pow(color.Green, GAMMA);
            color.Blue = (float) Math.Pow(color.Blue, GAMMA);

            return color;
        }
    }
}
