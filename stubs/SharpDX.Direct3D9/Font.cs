// Stand-in for SharpDX.Direct3D9 (not served): the D3DX font. Text is measured with GDI+ in the
// described face and height; drawing shows nothing.
using System;
using System.Drawing;
using SharpDX.Mathematics.Interop;

namespace SharpDX.Direct3D9
{
    public struct FontDescription
    {
        public int Height;
        public int Width;
        public FontWeight Weight;
        public int MipLevels;
        public bool Italic;
        public FontCharacterSet CharacterSet;
        public FontPrecision OutputPrecision;
        public FontQuality Quality;
        public FontPitchAndFamily PitchAndFamily;
        public string FaceName;
    }

    public class Sprite : Resource
    {
        public Sprite(Device device) : base(device)
        {
        }

        protected override void Dispose(bool disposing)
        {
        }
    }

    public class Font : Resource
    {
        private System.Drawing.Font m_GdiFont;

        public Font(Device device, FontDescription description) : base(device)
        {
            Description = description;
            var style = (description.Weight >= FontWeight.Bold ? FontStyle.Bold : FontStyle.Regular) |
                        (description.Italic ? FontStyle.Italic : FontStyle.Regular);
            // Only face, height, weight and italic reach the GDI+ font. A negative Height means
            // the same as a positive one here, whereas D3DX reads a negative height as character
            // height and a positive one as cell height.
            m_GdiFont = new System.Drawing.Font(description.FaceName ?? FontFamily.GenericSansSerif.Name,
                Math.Max(1, Math.Abs(description.Height)), style, GraphicsUnit.Pixel);
        }

        public FontDescription Description { get; private set; }

        /// <summary>
        /// Returns the height of the drawn text, as D3DX does.
        /// </summary>
        public int DrawText(Sprite sprite, string text, int x, int y, RawColorBGRA color)
        {
            var size = Measure(text);
            return size.Height;
        }

        public int DrawText(Sprite sprite, string text, RawRectangle rect, FontDrawFlags drawFlags, RawColorBGRA color)
        {
            return MeasureText(sprite, text, rect, drawFlags).Bottom - rect.Top;
        }

        /// <summary>
        /// The rectangle starts at rect's top-left corner and has the size of the text.
        /// </summary>
        public RawRectangle MeasureText(Sprite sprite, string text, RawRectangle rect, FontDrawFlags drawFlags)
        {
            // drawFlags are ignored: the text is neither wrapped nor clipped to rect.
            var size = Measure(text);
            return new RawRectangle(rect.Left, rect.Top, rect.Left + size.Width, rect.Top + size.Height);
        }

        public void PreloadCharacters(int first, int last)
        {
        }

        public void PreloadGlyphs(int first, int last)
        {
        }

        public void PreloadText(string text)
        {
        }

        private System.Drawing.Size Measure(string text)
        {
            using (var bitmap = new Bitmap(1, 1))
            using (var graphics = Graphics.FromImage(bitmap))
            {
                var size = graphics.MeasureString(text ?? string.Empty, m_GdiFont, PointF.Empty, StringFormat.GenericTypographic);
                return new System.Drawing.Size((int) Math.Ceiling(size.Width), (int) Math.Ceiling(size.Height));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (m_GdiFont == null)
                return;
            m_GdiFont.Dispose();
            m_GdiFont = null;
        }
    }
}
