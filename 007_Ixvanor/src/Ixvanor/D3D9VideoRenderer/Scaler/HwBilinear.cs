/*
 * Hardware bilinear scalers report ImageScaler.NearestNeighbour, the same value as HwPoint, and
 * override only the final pass. The chroma and luma variants call the single-pass helpers with
 * true, which is what sets them apart from HwPoint's false.
 */
namespace Ixvanor.D3D9VideoRenderer.Scaler
{
    public abstract class HwBilinear : Scaler
    {
        protected HwBilinear()
        {
        }

        public override ImageScaler ScalerType
        {
            get { return ImageScaler.NearestNeighbour; }
        }
    }

    public class HwBilinearChroma : HwBilinear
    {
        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            ApplyCommonSinglePassChromaShaderSettings(shader, settings, true);
        }
    }

    public class HwBilinearLuma : HwBilinear
    {
        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            ApplyCommonSinglePassLumaShaderSettings(shader, settings, true);
        }
    }
}
