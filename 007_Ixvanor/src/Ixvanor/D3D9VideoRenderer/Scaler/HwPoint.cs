/*
 * Point scalers report ImageScaler.NearestNeighbour and override only the final pass, calling the
 * chroma or luma single-pass helper with false. That flag is the only difference from the
 * HwBilinear overrides, which pass true.
 */
namespace Ixvanor.D3D9VideoRenderer.Scaler
{
    public abstract class HwPoint : Scaler
    {
        protected HwPoint()
        {
        }

        public override ImageScaler ScalerType
        {
            get { return ImageScaler.NearestNeighbour; }
        }
    }

    public class HwPointChroma : HwPoint
    {
        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            ApplyCommonSinglePassChromaShaderSettings(shader, settings, false);
        }
    }

    public class HwPointLuma : HwPoint
    {
        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            ApplyCommonSinglePassLumaShaderSettings(shader, settings, false);
        }
    }
}
