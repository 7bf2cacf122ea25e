/*
 * Bilinear scaler classes for luma and chroma that only configure the final pass. Each binds its
 * plane's unscaled texture with its texel size (from TexY, or from TexU for chroma) and the flag
 * true, then sets the offset. They override no kernel and no scaling-pass settings.
 */
namespace Ixvanor.D3D9VideoRenderer.Scaler
{
    public abstract class Bilinear : Scaler
    {
        public override ImageScaler ScalerType
        {
            get { return ImageScaler.Bilinear; }
        }
    }

    public class BilinearChroma : Bilinear
    {
        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            var yuvSettings = (ShaderSettings) settings;
            SetChromaTexelSize(shader, GetTexelSize(yuvSettings.TexU));
            SetChromaTextures(shader, yuvSettings, true);

            SetOffset(shader, yuvSettings.Offset);
        }
    }

    public class BilinearLuma : Bilinear
    {
        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            var yuvSettings = (ShaderSettings) settings;
            SetLumaTexelSize(shader, GetTexelSize(yuvSettings.TexY));
            SetLumaTexture(shader, yuvSettings, true);

            SetOffset(shader, yuvSettings.Offset);
        }
    }
}
