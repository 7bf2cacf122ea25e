using SharpDX;
using SharpDX.Direct3D9;

namespace Ixvanor.D3D9VideoRenderer
{
    public class ShaderSettings : IShaderSettings
    {
        /// <summary>
        /// Source planes. The Scaled* textures hold each plane's output from the prescaling pass.
        /// </summary>
        public Texture TexY { get; set; }
        public Texture TexU { get; set; }
        public Texture TexV { get; set; }
        public Texture ScaledTexY { get; set; }
        public Texture ScaledTexU { get; set; }
        public Texture ScaledTexV { get; set; }
        /// <summary>
        /// The script renderer scales one texture at a time: its source and the target of the
        /// horizontal pass.
        /// </summary>
        public Texture Tex { get; set; }
        public Texture ScaledTex { get; set; }
        public Texture[] TexWeights { get; set; }
        public Vector2 Offset { get; set; }
        public bool UnormTexture { get; set; }
        /// <summary>
        /// Holds a double even where it describes a count.
        /// </summary>
        public double HalfCount { get; set; }
        public bool Downscaling { get; set; }
        public bool SinglePass { get; set; }
        public bool FirstPassNorm { get; set; }
    }
}
