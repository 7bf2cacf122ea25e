/*
 * Configures the Lanczos image scaler and the chroma plane of the custom scaler. The abstract
 * Lanczos base maps ScalerTaps to a tap count, uses half of it as the kernel radius and evaluates
 * a sine-product kernel in double. CustomChroma, built on Custom, binds the shader parameters for
 * a chroma scaling pass and the final pass. The tap count selects how many weight textures are
 * bound and which norm is set, and anti-ringing adds the unscaled chroma planes to the final pass.
 */
using System;

namespace Ixvanor.D3D9VideoRenderer.Scaler
{
    public abstract class Lanczos : Scaler
    {
        /// <summary>
        /// Stores the settings without checking them; an unsupported ScalerTaps value throws
        /// ArgumentOutOfRangeException only when KernelTaps or GetKernel runs.
        /// </summary>
        protected Lanczos(ScalerTaps tapCount, bool antiRingingEnabled)
        {
            TapCount = tapCount;
            AntiRingingEnabled = antiRingingEnabled;
        }

        public override ImageScaler ScalerType
        {
            get { return ImageScaler.Lanczos; }
        }

        public override int KernelTaps
        {
            get
            {
                switch (TapCount)
                {
                    case ScalerTaps.Four:
                        return 4;
                    case ScalerTaps.Six:
                        return 6;
                    case ScalerTaps.Eight:
                        return 8;
                    case ScalerTaps.Twelve:
                        return 12;
                    case ScalerTaps.Sixteen:
                        return 16;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// The radius is half the tap count: 4 taps give 2.0 and 12 give 6.0.
        /// </summary>
        public override float GetKernel(float x)
        {
            var radius = KernelTaps/2f;
            return (float) LanczosKernel(x, radius);
        }

        public ScalerTaps TapCount { get; set; }
        public bool AntiRingingEnabled { get; set; }

        /// <summary>
        /// Compares tap count and anti-ringing; with the exact-type check in Equals(object), equal
        /// settings on different subclasses still compare unequal.
        /// </summary>
        protected bool Equals(Lanczos other)
        {
            return TapCount == other.TapCount && AntiRingingEnabled.Equals(other.AntiRingingEnabled);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = (int) TapCount;
                hashCode = (hashCode*397) ^ AntiRingingEnabled.GetHashCode();
                return hashCode;
            }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((Lanczos) obj);
        }

        /// <summary>
        /// Computes sin(pi·x)·sin(pi·x/radius)/(pi·x)², symmetric in x because of the absolute
        /// value. Nothing here cuts the kernel off past the radius. At x = 0.5 with radius 2, pix =
        /// pi/2, giving 1 · sin(pi/4) / 2.467 ≈ 0.287; at x = 1, sin(pi) makes the result about 0.
        /// </summary>
        private static double LanczosKernel(double x, double radius)
        {
            const double twoPi = Math.PI*2.0;
            // twoPi/2.0 is pi. Clamping |x| to at least 0.00001 avoids 0/0 at the centre, where
            // the result comes out very close to 1/radius rather than 1, for example about 0.5 for
            // 4 taps.
            var pix = twoPi/2.0*Math.Max(Math.Abs(x), 0.00001);
            return Math.Sin(pix)*Math.Sin(pix/radius)/(pix*pix);
        }
    }

    /// <summary>
    /// Chroma-plane configuration for Custom; its kernel weights come from the ICustomLinearScaler
    /// held by the base.
    /// </summary>
    public class CustomChroma : Custom
    {
        public CustomChroma(ICustomLinearScaler scaler, ScalerTaps tapCount, bool antiRingingEnabled)
            : base(scaler, tapCount, antiRingingEnabled)
        {
        }

        /// <summary>
        /// Casts settings to ShaderSettings, throwing InvalidCastException for any other
        /// IShaderSettings. It then binds the given texture with its texel size and the flag true,
        /// and sets the offset.
        /// </summary>
        public override void ApplyScalingPassShaderSettings(IShaderEx shader, IShaderSettings settings,
            SharpDX.Direct3D9.Texture texture)
        {
            var yuvSettings = (ShaderSettings) settings;
            SetTexelSize(shader, GetTexelSize(texture));
            SetTexture(shader, texture, true);

            SetOffset(shader, yuvSettings.Offset);

            // Same tap grouping as the Jinc classes: 4 taps use one weight texture, 6 and 8 use
            // two, 12 uses three and 16 uses four, each followed by the matching norm.
            switch (TapCount)
            {
                case ScalerTaps.Four:
                    SetWeightTexture1(shader, yuvSettings);
                    SetNorm(shader, settings, Taps.Four);
                    break;
                case ScalerTaps.Six:
                    SetWeightTexture1(shader, yuvSettings);
                    SetWeightTexture2(shader, yuvSettings);
                    SetNorm(shader, settings, Taps.Six);
                    break;
                case ScalerTaps.Eight:
                    SetWeightTexture1(shader, yuvSettings);
                    SetWeightTexture2(shader, yuvSettings);
                    SetNorm(shader, settings, Taps.Eight);
                    break;
                case ScalerTaps.Twelve:
                    SetWeightTexture1(shader, yuvSettings);
                    SetWeightTexture2(shader, yuvSettings);
                    SetWeightTexture3(shader, yuvSettings);
                    SetNorm(shader, settings, Taps.Twelve);
                    break;
                case ScalerTaps.Sixteen:
                    SetWeightTexture1(shader, yuvSettings);
                    SetWeightTexture2(shader, yuvSettings);
                    SetWeightTexture3(shader, yuvSettings);
                    SetWeightTexture4(shader, yuvSettings);
                    SetNorm(shader, settings, Taps.Sixteen);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            var yuvSettings = (ShaderSettings) settings;
            // Unscaled chroma planes are bound with the flag false only when anti-ringing is on.
            // The scaled planes from ScaledTexU are always bound with true, before the offset,
            // weights and norm.
            if (AntiRingingEnabled)
            {
                SetChromaTexelSize(shader, GetTexelSize(yuvSettings.TexU));
                SetChromaTextures(shader, yuvSettings, false);
            }
            SetScaledChromaTexelSize(shader, GetTexelSize(yuvSettings.ScaledTexU));
            SetScaledChromaTextures(shader, yuvSettings, true);

            SetOffset(shader, yuvSettings.Offset);

            switch (TapCount)
            {
                case ScalerTaps.Four:
                    SetChromaWeightTexture1(shader, yuvSettings);
                    SetNorm(shader, settings, Taps.Four);
                    break;
                case ScalerTaps.Six:
                    SetChromaWeightTexture1(shader, yuvSettings);
                    SetChromaWeightTexture2(shader, yuvSettings);
                    SetNorm(shader, settings, Taps.Six);
                    break;
                case ScalerTaps.Eight:
                    SetChromaWeightTexture1(shader, yuvSettings);
                    SetChromaWeightTexture2(shader, yuvSettings);
                    SetNorm(shader, settings, Taps.Eight);
                    break;
                case ScalerTaps.Twelve:
                    SetChromaWeightTexture1(shader, yuvSettings);
                    SetChromaWeightTexture2(shader, yuvSettings);
                    SetChromaWeightTexture3(shader, yuvSettings);
                    SetNorm(shader, settings, Taps.Twelve);
                    break;
                case ScalerTaps.Sixteen:
                    SetChromaWeightTexture1(shader, yuvSettings);
                    SetChromaWeightTexture2(shader, yuvSettings);
                    SetChromaWeightTexture3(shader, yuvSettings);
                    SetChromaWeightTexture4(shader, yuvSettings);
                    SetNorm(shader, settings, Taps.Sixteen);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
