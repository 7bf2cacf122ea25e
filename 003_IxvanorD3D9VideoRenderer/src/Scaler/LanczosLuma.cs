/*
 * Prepares shader inputs for Lanczos scaling of the luma plane. ApplyScalingPassShaderSettings
 * describes the given texture to the shader, while ApplyFinalPassShaderSettings uses ScaledTexY
 * from the settings, and TexY as well when anti-ringing is on. In both, TapCount decides how many
 * weight textures are bound and which Taps value goes to SetNorm. The final pass uses the
 * Luma-prefixed weight setters instead of the generic ones.
 */
using Ixvanor.RenderScript;
using Ixvanor.RenderScript.Scaler;
using Ixvanor.RenderScript.Shaders;
using SharpDX.Direct3D9;

namespace Ixvanor.D3D9VideoRenderer.Scaler
{
    public class LanczosLuma : Lanczos
    {
        /// <summary>
        /// Stores nothing itself; both arguments are handed to Lanczos.
        /// </summary>
        public LanczosLuma(ScalerTaps tapCount, bool antiRingingEnabled)
            : base(tapCount, antiRingingEnabled)
        {
        }

        public override void ApplyScalingPassShaderSettings(IShaderEx shader, IShaderSettings settings, Texture texture)
        {
            // The cast requires the concrete ShaderSettings type, which supplies Offset and is
            // what the weight-texture setters take.
            var s = (ShaderSettings)settings;
            SetTexelSize(shader, GetTexelSize(texture));
            SetTexture(shader, texture);
            SetOffset(shader, s.Offset);
            // Example: ScalerTaps.Twelve binds weight textures 1 to 3 and calls SetNorm with
            // Taps.Twelve, while Eight stops at texture 2 just like Six.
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
                // An unlisted TapCount throws ArgumentOutOfRangeException without a parameter name
                // or message.
                default:
                    throw new System.ArgumentOutOfRangeException();
            }
        }

        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            var s = (ShaderSettings)settings;
            // TexY and its texel size reach the shader only in the anti-ringing case.
            if (AntiRingingEnabled) {
                SetLumaTexelSize(shader, GetTexelSize(s.TexY));
                SetLumaTexture(shader, s, false);
            }
            // The scaled luma texture and its texel size are set every time, whatever
            // AntiRingingEnabled is.
            SetScaledLumaTexelSize(shader, GetTexelSize(s.ScaledTexY));
            SetScaledLumaTexture(shader, s);
            SetOffset(shader, s.Offset);
            // Luma-specific weight setters are used here, with the same count per tap value as the
            // scaling pass.
            switch (TapCount)
            {
                case ScalerTaps.Four:
                    SetLumaWeightTexture1(shader, s);
                    SetNorm(shader, settings, Taps.Four);
                    break;
                case ScalerTaps.Six:
                    SetLumaWeightTexture1(shader, s);
                    SetLumaWeightTexture2(shader, s);
                    SetNorm(shader, settings, Taps.Six);
                    break;
                case ScalerTaps.Eight:
                    SetLumaWeightTexture1(shader, s);
                    SetLumaWeightTexture2(shader, s);
                    SetNorm(shader, settings, Taps.Eight);
                    break;
                case ScalerTaps.Twelve:
                    SetLumaWeightTexture1(shader, s);
                    SetLumaWeightTexture2(shader, s);
                    SetLumaWeightTexture3(shader, s);
                    SetNorm(shader, settings, Taps.Twelve);
                    break;
                case ScalerTaps.Sixteen:
                    SetLumaWeightTexture1(shader, s);
                    SetLumaWeightTexture2(shader, s);
                    SetLumaWeightTexture3(shader, s);
                    SetLumaWeightTexture4(shader, s);
                    SetNorm(shader, settings, Taps.Sixteen);
                    break;
                // Reached only for a TapCount outside the five listed, by which point texel sizes,
                // textures and offset have been set.
                default:
                    throw new System.ArgumentOutOfRangeException();
            }
        }
    }
}
