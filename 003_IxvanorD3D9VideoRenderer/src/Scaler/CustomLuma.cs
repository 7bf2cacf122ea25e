/*
 * Supplies shader parameters for the luma plane of a custom-kernel scaler, once for the scaling
 * pass and once for the final pass. Both methods cast the settings to ShaderSettings, set texel
 * size, source texture and offset, then pick how many weight textures to bind from TapCount and
 * finish with SetNorm for the matching Taps value. The scaling pass reads from the texture it is
 * given. The final pass reads the scaled luma from the settings, and with anti-ringing on it also
 * reads the unscaled luma.
 */
using System;
using Ixvanor.RenderScript;
using Ixvanor.RenderScript.Scaler;
using Ixvanor.RenderScript.Shaders;
using SharpDX.Direct3D9;

namespace Ixvanor.D3D9VideoRenderer.Scaler
{
    public class CustomLuma : Custom
    {
        /// <summary>
        /// The custom kernel object, tap count and anti-ringing flag are passed unchanged to
        /// Custom, and this class adds no state of its own.
        /// </summary>
        public CustomLuma(ICustomLinearScaler scaler, ScalerTaps tapCount, bool antiRingingEnabled) 
            : base(scaler, tapCount, antiRingingEnabled)
        {
        }

        public override void ApplyScalingPassShaderSettings(IShaderEx shader, IShaderSettings settings, Texture texture)
        {
            // A direct cast, so settings of any other IShaderSettings type throw
            // InvalidCastException before any shader value is set.
            var s = (ShaderSettings)settings;
            SetTexelSize(shader, GetTexelSize(texture));
            SetTexture(shader, texture);
            SetOffset(shader, s.Offset);
            // One weight texture per started group of four taps: Four needs 1, Six and Eight need
            // 2, Twelve needs 3 and Sixteen needs 4. SetNorm receives the original settings and
            // the Taps value matching TapCount.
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
                // Any TapCount outside the five listed values throws, after texel size, texture
                // and offset have already been set.
                default:
                    throw new System.ArgumentOutOfRangeException();
            }
        }

        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            var s = (ShaderSettings) settings;
            // Only with anti-ringing does the shader also get the unscaled luma texture TexY and
            // its texel size.
            if (AntiRingingEnabled)
            {
                SetLumaTexelSize(shader, GetTexelSize(s.TexY));
                SetLumaTexture(shader, s, false);
            }
            // Texel size here comes from ScaledTexY in the settings, whether or not TexY's size
            // was set above.
            SetScaledLumaTexelSize(shader, GetTexelSize(s.ScaledTexY));
            SetScaledLumaTexture(shader, s);
            SetOffset(shader, s.Offset);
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
                default:
                    throw new System.ArgumentOutOfRangeException();
            }
        }
    }
}
