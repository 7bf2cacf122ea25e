/*
 * Applies Spline's tap count to chroma shader parameters. The scaling pass describes a supplied
 * texture, and the final pass describes the scaled chroma and, with anti-ringing on, the unscaled
 * chroma from the settings. Only 4, 6 and 8 taps are handled, matching Spline's kernel, and they
 * need one, two and two weight textures.
 */
using Ixvanor.RenderScript;
using Ixvanor.RenderScript.Scaler;
using Ixvanor.RenderScript.Shaders;
using SharpDX.Direct3D9;

namespace Ixvanor.D3D9VideoRenderer.Scaler
{
    public class SplineChroma : Spline
    {
        public SplineChroma(ScalerTaps tapCount, bool antiRingingEnabled) 
            : base(tapCount, antiRingingEnabled)
        {
        }

        public override void ApplyScalingPassShaderSettings(IShaderEx shader, IShaderSettings settings, Texture texture)
        {
            // Throws InvalidCastException for any IShaderSettings that is not ShaderSettings.
            var s = (ShaderSettings) settings;
            SetTexelSize(shader, GetTexelSize(texture));
            SetTexture(shader, texture);
            SetOffset(shader, s.Offset);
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
                // Twelve and Sixteen, which LanczosChroma accepts, end here with an exception.
                default:
                    throw new System.ArgumentOutOfRangeException();
            }
        }

        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            var s = (ShaderSettings) settings;
            // Unscaled chroma is set up only when anti-ringing is on, with its texel size taken
            // from TexU.
            if (AntiRingingEnabled)
            {
                SetChromaTexelSize(shader, GetTexelSize(s.TexU));
                SetChromaTextures(shader, s, false);
            }
            // Always set: the scaled chroma textures, with texel size taken from ScaledTexU.
            SetScaledChromaTexelSize(shader, GetTexelSize(s.ScaledTexU));
            SetScaledChromaTextures(shader, s);
            SetOffset(shader, s.Offset);
            // Six and Eight both use chroma weight textures 1 and 2 and differ only in the Taps
            // value given to SetNorm.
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
                default:
                    throw new System.ArgumentOutOfRangeException();
            }
        }
    }
}
