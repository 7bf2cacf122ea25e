/*
 * Configures the Jinc image scaler. The abstract Jinc base builds a kernel from the product of two
 * Jinc1 terms, the second stretched by a window factor that depends on the tap count. JincLuma and
 * JincChroma pass the matching shader parameters for their plane. The tap count drives KernelTaps,
 * the window factor in GetKernel, how many weight textures are bound and which Taps norm is set.
 * Each plane class has a scaling pass over a given texture and a final pass over the scaled
 * planes, with the unscaled planes added when anti-ringing is on.
 */
using System;
using Ixvanor.D3D9VideoRenderer.Utilities;

namespace Ixvanor.D3D9VideoRenderer.Scaler
{
    public abstract class Jinc : Scaler
    {
        /// <summary>
        /// Stores the settings without checking them; an unlisted ScalerTaps value only fails
        /// later, when KernelTaps, GetKernel or an Apply method switches on it.
        /// </summary>
        protected Jinc(ScalerTaps tapCount, bool antiRingingEnabled)
        {
            TapCount = tapCount;
            AntiRingingEnabled = antiRingingEnabled;
        }

        public override ImageScaler ScalerType
        {
            get { return ImageScaler.Jinc; }
        }

        /// <summary>
        /// Fixed at 0.5 whatever the tap count, unlike Bicubic, where it follows Sharpness.
        /// </summary>
        public override float BlurStrength
        {
            get { return 0.5f; }
        }

        /// <summary>
        /// Maps the five supported ScalerTaps values to 4, 6, 8, 12 or 16; anything else throws
        /// ArgumentOutOfRangeException.
        /// </summary>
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

        public ScalerTaps TapCount { get; set; }
        public bool AntiRingingEnabled { get; set; }

        /// <summary>
        /// Recomputes the window factor from TapCount on every call, repeating the KernelTaps
        /// mapping, then evaluates the windowed kernel in double and narrows it to float. An
        /// unlisted TapCount throws before any evaluation.
        /// </summary>
        public override float GetKernel(float x)
        {
            double jincWindowFactor;
            switch (TapCount)
            {
                case ScalerTaps.Four:
                    jincWindowFactor = JincWindowFactor(4);
                    break;
                case ScalerTaps.Six:
                    jincWindowFactor = JincWindowFactor(6);
                    break;
                case ScalerTaps.Eight:
                    jincWindowFactor = JincWindowFactor(8);
                    break;
                case ScalerTaps.Twelve:
                    jincWindowFactor = JincWindowFactor(12);
                    break;
                case ScalerTaps.Sixteen:
                    jincWindowFactor = JincWindowFactor(16);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            return (float) WindowedJinc(x, jincWindowFactor);
        }

        /// <summary>
        /// Compares tap count and anti-ringing only; Equals(object) adds the exact-type check, so a
        /// JincLuma and a JincChroma with the same settings are unequal.
        /// </summary>
        protected bool Equals(Jinc other)
        {
            return TapCount == other.TapCount && AntiRingingEnabled.Equals(other.AntiRingingEnabled);
        }

        /// <summary>
        /// Multiplies the tap-count enum value by 397 and XORs in the flag's hash; unchecked lets
        /// an overflow wrap instead of throwing.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                return ((int) TapCount*397) ^ AntiRingingEnabled.GetHashCode();
            }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((Jinc) obj);
        }

        /// <summary>
        /// Folds x to |x|, so the kernel is symmetric and Jinc1 never sees a negative argument. It
        /// then multiplies the main term by the same function at |x| times the window factor; a
        /// smaller factor, as with more taps, stretches that second term wider. The result isn't
        /// scaled to 1 at x = 0: both factors are PI/2 there, giving about 2.47.
        /// </summary>
        private static double WindowedJinc(double x, double windowFactor)
        {
            var absx = Math.Abs(x);
            return Jinc1(absx)*Jinc1(absx*windowFactor);
        }

        private static double Jinc1(double f)
        {
            // Near zero it returns PI/2 directly instead of dividing by a vanishing f, since f = 0
            // would give NaN or infinity in double arithmetic.
            if (f < 0.00000001)
                return Math.PI/2;
            return SpecialFunction.j1(Math.PI*f)/f;
        }

        /// <summary>
        /// Returns the first table entry divided by the entry for half the tap count, so the factor
        /// is 1 for two taps and shrinks as taps grow. For example, 4 taps read index 1, giving
        /// 1.2196699 / 2.2331307 ≈ 0.546, and 16 taps read index 7, giving about 0.148.
        /// </summary>
        public static float JincWindowFactor(int ScalerTaps)
        {
            // Integer division: an odd count rounds down, so 5 behaves like 4. Counts below 2
            // index -1 and counts above 33 run past the 16 entries; both throw
            // IndexOutOfRangeException.
            ScalerTaps /= 2;
            var windowCorrectionFactor = new[]
            {
                1.2196699f, 2.2331307f, 3.2383156f, 4.2410626f, 5.2427645f,
                6.2439218f, 7.244760f, 8.245395f, 9.245893f, 10.246293f,
                11.246623f, 12.246899f, 13.247132f, 14.247334f, 15.247509f,
                16.247662f
            }[ScalerTaps - 1];
            return 1.2196699f/windowCorrectionFactor;
        }
    }

    public class JincChroma : Jinc
    {
        public JincChroma(ScalerTaps tapCount, bool antiRingingEnabled) : base(tapCount, antiRingingEnabled)
        {
        }

        /// <summary>
        /// Casts settings to ShaderSettings, where any other IShaderSettings type throws
        /// InvalidCastException. It then binds the given texture with its texel size and the flag
        /// true and sets the offset, and the tap count picks the weight textures and norm.
        /// </summary>
        public override void ApplyScalingPassShaderSettings(IShaderEx shader, IShaderSettings settings,
            SharpDX.Direct3D9.Texture texture)
        {
            var yuvSettings = (ShaderSettings) settings;
            SetTexelSize(shader, GetTexelSize(texture));
            SetTexture(shader, texture, true);

            SetOffset(shader, yuvSettings.Offset);

            // Binds one weight texture per started group of four taps: 4 taps bind one, 6 and 8
            // bind two, 12 binds three and 16 binds four. SetNorm gets the Taps value matching
            // TapCount in each branch.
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

        /// <summary>
        /// Anti-ringing adds the unscaled chroma planes, sized from TexU and bound with the flag
        /// false. The scaled chroma planes, sized from ScaledTexU, are bound with true in every
        /// case. The weight-texture switch mirrors the scaling pass but uses the chroma-specific
        /// setters.
        /// </summary>
        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            var yuvSettings = (ShaderSettings) settings;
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

    /// <summary>
    /// Same structure as JincChroma, but the final pass's texture, texel-size and weight setters
    /// target the luma plane.
    /// </summary>
    public class JincLuma : Jinc
    {
        public JincLuma(ScalerTaps tapCount, bool antiRingingEnabled) : base(tapCount, antiRingingEnabled)
        {
        }

        /// <summary>
        /// Identical to JincChroma's scaling pass: it uses the generic setters, so the texture the
        /// caller passes decides which plane is scaled.
        /// </summary>
        public override void ApplyScalingPassShaderSettings(IShaderEx shader, IShaderSettings settings,
            SharpDX.Direct3D9.Texture texture)
        {
            var yuvSettings = (ShaderSettings) settings;
            SetTexelSize(shader, GetTexelSize(texture));
            SetTexture(shader, texture, true);

            SetOffset(shader, yuvSettings.Offset);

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
            // With anti-ringing on, TexY is bound unscaled with the flag false beside ScaledTexY,
            // which is always bound with true.
            if (AntiRingingEnabled)
            {
                SetLumaTexelSize(shader, GetTexelSize(yuvSettings.TexY));
                SetLumaTexture(shader, yuvSettings, false);
            }
            SetScaledLumaTexelSize(shader, GetTexelSize(yuvSettings.ScaledTexY));
            SetScaledLumaTexture(shader, yuvSettings, true);

            SetOffset(shader, yuvSettings.Offset);

            // Same tap-to-texture grouping as the scaling pass, through the luma weight setters.
            switch (TapCount)
            {
                case ScalerTaps.Four:
                    SetLumaWeightTexture1(shader, yuvSettings);
                    SetNorm(shader, settings, Taps.Four);
                    break;
                case ScalerTaps.Six:
                    SetLumaWeightTexture1(shader, yuvSettings);
                    SetLumaWeightTexture2(shader, yuvSettings);
                    SetNorm(shader, settings, Taps.Six);
                    break;
                case ScalerTaps.Eight:
                    SetLumaWeightTexture1(shader, yuvSettings);
                    SetLumaWeightTexture2(shader, yuvSettings);
                    SetNorm(shader, settings, Taps.Eight);
                    break;
                case ScalerTaps.Twelve:
                    SetLumaWeightTexture1(shader, yuvSettings);
                    SetLumaWeightTexture2(shader, yuvSettings);
                    SetLumaWeightTexture3(shader, yuvSettings);
                    SetNorm(shader, settings, Taps.Twelve);
                    break;
                case ScalerTaps.Sixteen:
                    SetLumaWeightTexture1(shader, yuvSettings);
                    SetLumaWeightTexture2(shader, yuvSettings);
                    SetLumaWeightTexture3(shader, yuvSettings);
                    SetLumaWeightTexture4(shader, yuvSettings);
                    SetNorm(shader, settings, Taps.Sixteen);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
