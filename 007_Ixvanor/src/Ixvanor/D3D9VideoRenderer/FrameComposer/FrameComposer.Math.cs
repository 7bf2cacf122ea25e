/*
 * Plain mutable holder of font creation parameters (size, weight, mip levels, italic, character
 * set, precision, quality, pitch and family, face name) with no logic of its own.
 */
namespace Ixvanor.D3D9VideoRenderer.FrameComposer
{
    public class FontDescription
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
}
