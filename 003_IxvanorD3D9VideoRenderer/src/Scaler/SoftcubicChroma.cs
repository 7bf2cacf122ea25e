/*
 * Sets shader parameters for soft cubic scaling of chroma. With a fixed width of four taps it
 * always binds a single weight texture and Taps.Four, and it has no anti-ringing branch.
 */
using Ixvanor.RenderScript;
using Ixvanor.RenderScript.Scaler;
using Ixvanor.RenderScript.Shaders;
using SharpDX.Direct3D9;

namespace Ixvanor.D3D9VideoRenderer.Scaler
{
    public class SoftcubicChroma : Softcubic
    {
        public SoftcubicChroma(float softness)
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
            // The final pass reads only the scaled chroma textures, with texel size from
            // ScaledTexU, and the unscaled TexU is never set.
            SetScaledChromaTexelSize(shader, GetTexelSize(s.ScaledTexU));
            SetScaledChromaTextures(shader, s);
            SetOffset(shader, s.Offset);
            SetNorm(shader, settings, Taps.Four);
            SetChromaWeightTexture1(shader, s);
        }
    }
}
