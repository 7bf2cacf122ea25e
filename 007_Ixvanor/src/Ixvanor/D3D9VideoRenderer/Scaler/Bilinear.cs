/*
 * Bilinear scalers report ImageScaler.Bilinear and override only the final pass. The chroma and
 * luma variants route that pass through the single-pass helpers with the flag set to true.
 * KernelTaps, GetKernel and the scaling pass are left to Scaler.
 */
namespace Ixvanor.D3D9VideoRenderer.Scaler
{
    public abstract class Bilinear : Scaler
    {
        protected Bilinear()
        {
        }

        public override ImageScaler ScalerType
        {
            get { return ImageScaler.Bilinear; }
        }
    }

    public class BilinearChroma : Bilinear
    {
        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            ApplyCommonSinglePassChromaShaderSettings(shader, settings, true);
        }
    }

    public class BilinearLuma : Bilinear
    {
        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            ApplyCommonSinglePassLumaShaderSettings(shader, settings, true);
        }
    }
}
