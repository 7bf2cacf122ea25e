/*
 * Lanczos scalers map TapCount to a count of 4 to 16 taps and evaluate sin(πx)·sin(πx/b)/(πx)²,
 * with b equal to half that count. KernelTaps throws ArgumentOutOfRangeException for any other
 * TapCount, and GetKernel fails with it. The chroma and luma subclasses share the TapCount-driven
 * scaling pass and differ only in which final-pass helper receives AntiRingingEnabled. Equality
 * requires the same runtime type, TapCount and AntiRingingEnabled.
 */
using System;
using Direct3D9 = SharpDX.Direct3D9;

namespace Ixvanor.D3D9VideoRenderer.Scaler
{
    public abstract class Lanczos : Scaler
    {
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

        public override float GetKernel(float x)
        {
            // For example, Eight gives 8 taps and b = 4.0.
            return (float) CalculateLanczosKernelWeight(x, KernelTaps/2.0f);
        }

        public ScalerTaps TapCount { get; set; }
        public bool AntiRingingEnabled {get; set;}

        /// <summary>
        /// This is called only from Equals(object), after its null and exact-type checks, so other
        /// is never null here.
        /// </summary>
        protected bool Equals(Lanczos other)
        {
            if (TapCount == other.TapCount)
                return AntiRingingEnabled.Equals(other.AntiRingingEnabled);

            return false;
        }

        public override int GetHashCode()
        {
            // Both properties are settable, so changing them after the object is stored in a
            // hash-based collection breaks lookups.
            return ((int) TapCount*397) ^ AntiRingingEnabled.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;

            if (ReferenceEquals(this, obj))
                return true;

            if (obj.GetType() != GetType())
                return false;

            return Equals((Lanczos) obj);
        }

        private static double CalculateLanczosKernelWeight(double a, double b)
        {
            // Hack for preventing denormals                                  
            double absX = Math.Max(Math.Abs(a), 1e-5);
            // The clamp also keeps the denominator nonzero at x = 0. There the result is about 1/b
            // rather than 1, for example 0.5 for Four.
            absX *= Math.PI;
            // A worked value for b = 2: x = 0.5 gives sin(π/2)·sin(π/4)/(π/2)² ≈ 0.7071/2.4674 ≈
            // 0.287. Any nonzero integer x gives 0, up to rounding.
            return Math.Sin(absX)*Math.Sin(absX/b)/(absX*absX);
        }
    }

    public class LanczosChroma : Lanczos
    {
        public LanczosChroma(ScalerTaps tapCount, bool antiRingingEnabled)
            : base(tapCount, antiRingingEnabled)
        {
        }

        public override void ApplyScalingPassShaderSettings(IShaderEx shader, IShaderSettings settings, Direct3D9.Texture texture)
        {
            ApplyCommonScalingPassShaderSettings(shader, settings, texture, TapCount);
        }

        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            ApplyCommonFinalPassChromaShaderSettings(shader, settings, AntiRingingEnabled, TapCount);
        }
    }

    public class LanczosLuma : Lanczos
    {
        public LanczosLuma(ScalerTaps tapCount, bool antiRingingEnabled)
            : base(tapCount, antiRingingEnabled)
        {
        }

        public override void ApplyScalingPassShaderSettings(IShaderEx shader, IShaderSettings settings, Direct3D9.Texture texture)
        {
            ApplyCommonScalingPassShaderSettings(shader, settings, texture, TapCount);
        }

        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            ApplyCommonFinalPassLumaShaderSettings(shader, settings, AntiRingingEnabled, TapCount);
        }
    }
}
