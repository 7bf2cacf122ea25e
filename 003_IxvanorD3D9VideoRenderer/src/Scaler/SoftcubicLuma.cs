/*
 * Provides the luma counterpart of the soft cubic parameter setup. Both passes set texel size,
 * texture, offset, Taps.Four normalization and one weight texture, with no tap-count switch and no
 * anti-ringing input.
 */
using Ixvanor.RenderScript;
using Ixvanor.RenderScript.Scaler;
using Ixvanor.RenderScript.Shaders;
using SharpDX.Direct3D9;

namespace Ixvanor.D3D9VideoRenderer.Scaler
{
    public class SoftcubicLuma : Softcubic
    {
        public SoftcubicLuma(float softness)
            : base(softness)
        {
        }

        public override void ApplyScalingPassShaderSettings(IShaderEx shader, IShaderSettings settings, Texture texture)
        {
            var s = (ShaderSettings)settings;
            SetTexelSize(shader, GetTexelSize(texture));
            SetTexture(shader, texture);
            SetOffset(shader, s.Offset);
            SetNorm(shader, settings, Taps.Four);
            SetWeightTexture1(shader, s);
        }

        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            var s = (ShaderSettings)settings;
            // Only the scaled luma from the settings is described to the final pass, and TexY is
            // not used.
            SetScaledLumaTexelSize(shader, GetTexelSize(s.ScaledTexY));
            SetScaledLumaTexture(shader, s);
            SetOffset(shader, s.Offset);
            SetNorm(shader, settings, Taps.Four);
            SetLumaWeightTexture1(shader, s);
        }
    }
}
