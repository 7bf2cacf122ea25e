/*
 * Final-pass settings for the hardware bilinear scaler on luma and chroma. Each binds its plane's
 * unscaled textures with the flag true and sets the offset. Unlike Bilinear, no texel size is set,
 * and the HwPoint classes differ only by passing false.
 */
namespace Ixvanor.D3D9VideoRenderer.Scaler
{
    public abstract class HwBilinear : Scaler
    {
        public override ImageScaler ScalerType
        {
            get { return ImageScaler.Point; }
        }
    }

    public class HwBilinearChroma : HwBilinear
    {
        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            var yuvSettings = (ShaderSettings) settings;
            SetChromaTextures(shader, yuvSettings, true);

            SetOffset(shader, yuvSettings.Offset);
        }
    }

    public class HwBilinearLuma : HwBilinear
    {
        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            var yuvSettings = (ShaderSettings) settings;
            SetLumaTexture(shader, yuvSettings, true);

            SetOffset(shader, yuvSettings.Offset);
        }
    }
}
