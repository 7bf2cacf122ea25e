/*
 * Wraps a Direct3D9 font built on the composer's device and passes drawing, measuring and glyph
 * preloading through to it, converting colors and draw flags on the way. The composer and
 * description are set once in the constructor. The native font is held until Dispose or the
 * finalizer releases it through SafeDispose.
 */
using System;
using Ixvanor.Utilities;
using SharpDX;
using SharpDX.Direct3D9;

namespace Ixvanor.D3D9VideoRenderer.FrameComposer.Dx9
{
    public class Font : IFont
    {
        private SharpDX.Direct3D9.Font m_Font;
        private FrameComposer m_FrameComposer;
        private SharpDX.Direct3D9.FontDescription m_Description;

        public Font(FrameComposer frameComposer, SharpDX.Direct3D9.FontDescription fontDescription)
        {
            FrameComposer = frameComposer;
            Description = fontDescription;
            // The composer's device is cast to a Direct3D9 device, so a device object of any other
            // type throws InvalidCastException here.
            m_Font = new SharpDX.Direct3D9.Font((SharpDX.Direct3D9.Device) FrameComposer.Device, fontDescription);
        }

        public FrameComposer FrameComposer
        {
            get { return m_FrameComposer; }
            private set { m_FrameComposer = value; }
        }

        public SharpDX.Direct3D9.FontDescription Description
        {
            get { return m_Description; }
            private set { m_Description = value; }
        }

        public SharpDX.Direct3D9.Font DxFont
        {
            get { return m_Font; }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~Font()
        {
            Dispose(disposing: false);
        }

        protected void Dispose(bool disposing)
        {
            SafeDispose.Dispose(ref m_Font);
        }

        public int DrawText(string text, int x, int y, Color4 color)
        {
            // Color4 is read as a four-float vector and packed into BGRA bytes; the font's integer
            // result is returned unchanged.
            return m_Font.DrawText(null, text, x, y, new ColorBGRA((Vector4) color));
        }

        public int DrawText(string text, Rectangle rect, FontDrawFlags drawFlags, Color4 color)
        {
            // The draw flags are converted to the Direct3D9 enum by their underlying value.
            return m_Font.DrawText(null, text, rect, (SharpDX.Direct3D9.FontDrawFlags) drawFlags, new ColorBGRA((Vector4) color));
        }

        public Rectangle MeasureText(string text, Rectangle rect, FontDrawFlags drawFlags)
        {
            // Buggy kerning hack (missing characters near end of text due to wrong size measurement)
            string newText = text.TrimEnd();
            // Each trailing whitespace character becomes one dash, so the length stays the same:
            // "ab  " is measured as "ab--" and the trailing width is counted. Text with no
            // trailing whitespace is measured as given.
            if (newText != text)
            {
                text = newText + new string('-', text.Length - newText.Length);
            }

            return m_Font.MeasureText(null, text, rect, (SharpDX.Direct3D9.FontDrawFlags) drawFlags);
        }

        public void PreloadCharacters(int first, int last)
        {
            m_Font.PreloadCharacters(first, last);
        }

        public void PreloadGlyphs(int first, int last)
        {
            m_Font.PreloadGlyphs(first, last);
        }

        public void PreloadText(string stringRef)
        {
            m_Font.PreloadText(stringRef);
        }
    }
}
