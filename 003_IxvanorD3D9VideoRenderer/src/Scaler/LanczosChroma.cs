/*
 * Feeds shader parameters for Lanczos scaling of the chroma planes. The scaling-pass method works
 * on a caller-supplied texture, and the final-pass method works on the chroma textures held in the
 * settings. Both follow the same sequence: cast settings to ShaderSettings, set texel size,
 * textures and offset, then bind one to four weight textures chosen by TapCount and call SetNorm
 * with the matching Taps value. Tap counts of 4, 6, 8, 12 and 16 are handled, and anything else
 * throws.
 */
using Ixvanor.RenderScript;
using Ixvanor.RenderScript.Scaler;
using Ixvanor.RenderScript.Shaders;
using SharpDX.Direct3D9;

namespace Ixvanor.D3D9VideoRenderer.Scaler
{
    public class LanczosChroma : Lanczos
    {
        /// <summary>
        /// Tap count and anti-ringing flag go straight to Lanczos and are read back here as
        /// TapCount and AntiRingingEnabled.
        /// </summary>
        public LanczosChroma(ScalerTaps tapCount, bool antiRingingEnabled) 
            : base(tapCount, antiRingingEnabled)
        {
        }

        public override void ApplyScalingPassShaderSettings(IShaderEx shader, IShaderSettings settings, Texture texture)
        {
            var s = (ShaderSettings) settings;
            // Texel size is derived from the texture argument, so it matches whatever plane the
            // caller passes in for this pass.
            SetTexelSize(shader, GetTexelSize(texture));
            SetTexture(shader, texture);
            SetOffset(shader, s.Offset);
            // The number of weight textures grows with the kernel width: 4 taps use one, 6 and 8
            // use two, 12 uses three and 16 uses four.
            switch (TapCount)
            {
                case ScalerTaps.Four:
                    SetWeightTexture1(shader, s);
                    SetNorm(shader, settings, Taps.Four);
                    break;
                case ScalerTaps.Six:
                    SetWeightTexture1(shader, s);
                    SetWeightTexture2(shader, s);
                    SetNorm(shader, settings, Taps.Six);
                    break;
                case ScalerTaps.Eight:
                    SetWeightTexture1(shader, s);
                    SetWeightTexture2(shader, s);
                    SetNorm(shader, settings, Taps.Eight);
                    break;
                case ScalerTaps.Twelve:
                    SetWeightTexture1(shader, s);
                    SetWeightTexture2(shader, s);
                    SetWeightTexture3(shader, s);
                    SetNorm(shader, settings, Taps.Twelve);
                    break;
                case ScalerTaps.Sixteen:
                    SetWeightTexture1(shader, s);
                    SetWeightTexture2(shader, s);
                    SetWeightTexture3(shader, s);
                    SetWeightTexture4(shader, s);
                    SetNorm(shader, settings, Taps.Sixteen);
                    break;
                default:
                    throw new System.ArgumentOutOfRangeException();
            }
        }

        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            var s = (ShaderSettings) settings;
            // With anti-ringing off, no unscaled chroma texture or texel size is set for the final
            // pass.
            if (AntiRingingEnabled)
            {
                // TexU alone supplies the unscaled texel size, and TexV is not consulted here.
                SetChromaTexelSize(shader, GetTexelSize(s.TexU));
                SetChromaTextures(shader, s, false);
            }
            // Likewise, the scaled chroma texel size is taken from ScaledTexU only.
            SetScaledChromaTexelSize(shader, GetTexelSize(s.ScaledTexU));
            SetScaledChromaTextures(shader, s);
            SetOffset(shader, s.Offset);
            // Chroma weight textures follow the same per-tap-count layout as the scaling pass. An
            // unknown TapCount throws after textures and offset are already set.
            switch (TapCount)
            {
                case ScalerTaps.Four:
                    SetChromaWeightTexture1(shader, s);
                    SetNorm(shader, settings, Taps.Four);
                    break;
                case ScalerTaps.Six:
                    SetChromaWeightTexture1(shader, s);
                    SetChromaWeightTexture2(shader, s);
                    SetNorm(shader, settings, Taps.Six);
                    break;
                case ScalerTaps.Eight:
                    SetChromaWeightTexture1(shader, s);
                    SetChromaWeightTexture2(shader, s);
                    SetNorm(shader, settings, Taps.Eight);
                    break;
                case ScalerTaps.Twelve:
                    SetChromaWeightTexture1(shader, s);
                    SetChromaWeightTexture2(shader, s);
                    SetChromaWeightTexture3(shader, s);
                    SetNorm(shader, settings, Taps.Twelve);
                    break;
                case ScalerTaps.Sixteen:
                    SetChromaWeightTexture1(shader, s);
                    SetChromaWeightTexture2(shader, s);
                    SetChromaWeightTexture3(shader, s);
                    SetChromaWeightTexture4(shader, s);
                    SetNorm(shader, settings, Taps.Sixteen);
                    break;
                default:
                    throw new System.ArgumentOutOfRangeException();
            }
        }
    }
}
