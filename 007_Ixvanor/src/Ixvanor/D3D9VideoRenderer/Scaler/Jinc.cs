/*
 * Jinc scalers build a windowed kernel. GetKernel turns TapCount into a window factor via
 * JincWindowFactor, then multiplies two values of j1(πx)/x: one at the sample distance and one at
 * that distance scaled by the factor. KernelTaps and GetKernel accept only the five ScalerTaps
 * values and throw ArgumentOutOfRangeException otherwise. The chroma and luma subclasses pass
 * TapCount to the shared scaling-pass helper and AntiRingingEnabled to their own final-pass
 * helper. Equality needs a matching runtime type, TapCount and AntiRingingEnabled.
 */
using System;
using Ixvanor.D3D9VideoRenderer.Utilities;
using Direct3D9 = SharpDX.Direct3D9;

namespace Ixvanor.D3D9VideoRenderer.Scaler
{
    public abstract class Jinc : Scaler
    {
        protected Jinc(ScalerTaps tapCount, bool antiRingingEnabled)
        {
            TapCount = tapCount;
            AntiRingingEnabled = antiRingingEnabled;
        }

        public override ImageScaler ScalerType
        {
            get { return ImageScaler.Jinc; }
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

        public ScalerTaps TapCount { get; set; }
        public bool AntiRingingEnabled{ get; set; }

        public override float GetKernel(float x)
        {
            double windowingFactor;
            // Each case passes the full tap count, which JincWindowFactor halves, so Eight selects
            // the fourth table entry.
            switch (TapCount)
            {
                case ScalerTaps.Four:
                    windowingFactor = JincWindowFactor(4);
                    break;
                case ScalerTaps.Six:
                    windowingFactor = JincWindowFactor(6);
                    break;
                case ScalerTaps.Eight:
                    windowingFactor = JincWindowFactor(8);
                    break;
                case ScalerTaps.Twelve:
                    windowingFactor = JincWindowFactor(12);
                    break;
                case ScalerTaps.Sixteen:
                    windowingFactor = JincWindowFactor(16);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            return (float) CalculateJincKernelWeight(x, windowingFactor);
        }

        /// <summary>
        /// This is reached only from Equals(object), after its null and exact-type checks, so other
        /// is non-null and of the same concrete type.
        /// </summary>
        protected bool Equals(Jinc other)
        {
            if (TapCount == other.TapCount)
                return AntiRingingEnabled.Equals(other.AntiRingingEnabled);

            return false;
        }

        public override int GetHashCode()
        {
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

            return Equals((Jinc) obj);
        }

        private static double CalculateJincKernelWeight(double a, double b)
        {
            double absX = Math.Abs(a);
            // Only |x| is used, so the kernel is symmetric. When b is below 1, the second factor
            // is the first one stretched by 1/b and falls off more slowly.
            return FirstOrderBesselFunctionKernel(absX)*FirstOrderBesselFunctionKernel(absX*b);
        }

        private static double FirstOrderBesselFunctionKernel(double x)
        {
            // At the centre this returns π/2 instead of dividing by a zero or tiny x, so
            // GetKernel(0) is (π/2)² ≈ 2.467 for every tap count.
            if (x < 1e-8)
                return Math.PI/2.0;

            return (SpecialFunction.j1(Math.PI*x)/x);
        }

        // ScalerTaps actually should be half kernel size
        public static float JincWindowFactor(int ScalerTaps)
        {
            // This uses integer division, so 4 gives 2 and an odd 5 also gives 2. Inputs below 2
            // give index -1 and inputs above 33 give index 16, and both throw
            // IndexOutOfRangeException.
            ScalerTaps = ScalerTaps/2;
            float[] data = new float[]
                               {
                                   1.2196699f, 2.2331307f, 3.2383156f, 4.2410626f,
                                   5.2427645f, 6.2439218f, 7.24476f, 8.245395f,
                                   9.245893f, 10.2462933f, 11.246623f, 12.246899f,
                                   13.247132f, 14.247334f, 15.247509f, 16.247662f
                               };
            var baseData = data[ScalerTaps - 1];

            // The factor is the first entry divided by the selected one. For example, 4 taps give
            // 1.2196699 / 2.2331307 ≈ 0.546 and 16 taps give 1.2196699 / 8.245395 ≈ 0.148, while 2
            // or 3 taps give exactly 1.
            return data[0]/baseData;
        }
    }

    public class JincChroma : Jinc
    {
        public JincChroma(ScalerTaps tapCount, bool antiRingingEnabled)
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

    public class JincLuma : Jinc
    {
        public JincLuma(ScalerTaps tapCount, bool antiRingingEnabled)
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
