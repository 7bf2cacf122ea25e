/*
 * Wraps a Direct3D 9 font created on the composer's device. It forwards drawing, measuring and
 * glyph preloading to that font and releases it on Dispose or finalization. Colors arrive as
 * Color4 and are converted to packed BGRA on each draw call.
 */
using System;
using SharpDX;
using SharpDX.Direct3D9;

namespace Ixvanor.D3D9VideoRenderer.FrameComposer.Dx9
{
    public class Font : IFont
    {
        private SharpDX.Direct3D9.Font m_DxFont;

        public Font(FrameComposer frameComposer, FontDescription fontDescription)
        {
            FrameComposer = frameComposer;

            Description = fontDescription;
            m_DxFont = new SharpDX.Direct3D9.Font(FrameComposer.Device, fontDescription);
        }

        public FrameComposer FrameComposer { get; private set; }

        public FontDescription Description { get; private set; }

        public SharpDX.Direct3D9.Font DxFont { get { return m_DxFont; } }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~Font()
        {
            Dispose(false);
        }

        protected void Dispose(bool disposing)
        {
            Utilities.SafeDispose.Dispose(ref m_DxFont);
        }

        public int DrawText(string text, int x, int y, Color4 color) 
        {
            // Passing null for the sprite lets the font draw on its own instead of inside a
            // caller's sprite batch.
            return m_DxFont.DrawText(null, text, x, y, new ColorBGRA(color));
        }

        public int DrawText(string text, Rectangle rect, FontDrawFlags drawFlags, Color4 color)
        {
            return m_DxFont.DrawText(null, text, rect, drawFlags, new ColorBGRA(color));
        }

        public Rectangle MeasureText(string text, Rectangle rect, FontDrawFlags drawFlags)
        {
            // Trailing whitespace is swapped for the same number of hyphens so that it still adds
            // width to the measured rectangle. For example, "ab  " becomes "ab--" (two hyphens for
            // two trailing spaces), while "ab" is measured unchanged.
            var trimmed = text.TrimEnd();
            if (trimmed != text)
                text = trimmed + new string('-', text.Length - trimmed.Length);

            return m_DxFont.MeasureText(null, text, rect, drawFlags);
        }

        public void PreloadCharacters(int first, int last)
        {
            m_DxFont.PreloadCharacters(first, last);
        }

        public void PreloadGlyphs(int first, int last)
        {
            m_DxFont.PreloadGlyphs(first, last);
        }

        public void PreloadText(string stringRef)
        {
            m_DxFont.PreloadText(stringRef);
        }
    }
}
