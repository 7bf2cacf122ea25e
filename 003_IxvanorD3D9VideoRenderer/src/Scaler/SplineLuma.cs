/*
 * Fills luma shader parameters for the spline scaler in two passes. One pass is driven by the
 * texture passed in, and the other by ScaledTexY and, with anti-ringing on, TexY from the
 * settings. A single switch on TapCount per pass decides the weight textures and the SetNorm tap
 * value, covering only Four, Six and Eight.
 */
using Ixvanor.RenderScript;
using Ixvanor.RenderScript.Scaler;
using Ixvanor.RenderScript.Shaders;
using SharpDX.Direct3D9;

namespace Ixvanor.D3D9VideoRenderer.Scaler
{
    public class SplineLuma : Spline
    {
        public SplineLuma(ScalerTaps tapCount, bool antiRingingEnabled) 
            : base(tapCount, antiRingingEnabled)
        {
        }

        public override void ApplyScalingPassShaderSettings(IShaderEx shader, IShaderSettings settings, Texture texture)
        {
            var s = (ShaderSettings) settings;
            // Texel size comes from the texture argument rather than from the settings.
            SetTexelSize(shader, GetTexelSize(texture));
            SetTexture(shader, texture);
            SetOffset(shader, s.Offset);
            // Four taps bind weight texture 1, while Six and Eight bind 1 and 2 and are told apart
            // only by the Taps value passed to SetNorm.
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
                default:
                    throw new System.ArgumentOutOfRangeException();
            }
        }

        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            var s = (ShaderSettings) settings;
            // Without anti-ringing, the shader gets neither TexY nor its texel size.
            if (AntiRingingEnabled)
            {
                SetLumaTexelSize(shader, GetTexelSize(s.TexY));
                SetLumaTexture(shader, s, false);
            }
            SetScaledLumaTexelSize(shader, GetTexelSize(s.ScaledTexY));
            SetScaledLumaTexture(shader, s);
            SetOffset(shader, s.Offset);
            // Same tap layout as the scaling pass but with the luma weight setters. Unsupported
            // counts throw after the textures and offset are set.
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
                default:
                    throw new System.ArgumentOutOfRangeException();
            }
        }
    }
}
