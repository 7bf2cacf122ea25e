/*
 * Final-pass settings for the hardware point scaler on luma and chroma. Each binds its plane's
 * unscaled textures with the flag false and sets the offset, with no texel size, kernel or scaling
 * pass. ScalerType reports ImageScaler.Point.
 */
namespace Ixvanor.D3D9VideoRenderer.Scaler
{
    public abstract class HwPoint : Scaler
    {
        public override ImageScaler ScalerType
        {
            get { return ImageScaler.Point; }
        }
    }

    public class HwPointChroma : HwPoint
    {
        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            var yuvSettings = (ShaderSettings) settings;
            SetChromaTextures(shader, yuvSettings, false);

            SetOffset(shader, yuvSettings.Offset);
        }
    }

    public class HwPointLuma : HwPoint
    {
        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            var yuvSettings = (ShaderSettings) settings;
            SetLumaTexture(shader, yuvSettings, false);

            SetOffset(shader, yuvSettings.Offset);
        }
    }
}
