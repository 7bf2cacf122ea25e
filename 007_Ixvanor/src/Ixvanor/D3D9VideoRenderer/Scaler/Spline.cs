/*
 * Defines spline scalers with four, six or eight taps, each built as a piecewise cubic in |x|.
 * KernelTaps and GetKernel both switch on TapCount to choose the tap count and the matching
 * kernel. The chroma and luma subclasses pass TapCount and AntiRingingEnabled to the shared
 * scaling-pass and final-pass helpers. Equality requires the same runtime type, tap count and
 * anti-ringing flag.
 */
using System;
using SharpDX.Direct3D9;
using Texture = SharpDX.Direct3D9.Texture;

namespace Ixvanor.D3D9VideoRenderer.Scaler
{
    public abstract class Spline : Scaler
    {
        protected Spline(ScalerTaps tapCount, bool antiRingingEnabled)
        {
            TapCount = tapCount;
            AntiRingingEnabled = antiRingingEnabled;
        }

        public override ImageScaler ScalerType
        {
            get { return ImageScaler.Spline; }
        }

        /// <summary>
        /// Any ScalerTaps value other than Four, Six or Eight throws here, and GetKernel throws for
        /// the same values.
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
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Evaluates in double and narrows to float only at the end.
        /// </summary>
        public override float GetKernel(float x)
        {
            switch (TapCount)
            {
                case ScalerTaps.Four:
                    return (float)Kernel4Tap(x);
                case ScalerTaps.Six:
                    return (float)Kernel6Tap(x);
                case ScalerTaps.Eight:
                    return (float)Kernel8Tap(x);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public ScalerTaps TapCount { get; set; }

        public bool AntiRingingEnabled { get; set; }

        protected bool Equals(Spline other)
        {
            return TapCount == other.TapCount && AntiRingingEnabled.Equals(other.AntiRingingEnabled);
        }

        public override int GetHashCode()
        {
            // The multiply by 397 may overflow. Unchecked lets it wrap rather than throw in a
            // checked build.
            unchecked
            {
                return ((int)TapCount*397) ^ AntiRingingEnabled.GetHashCode();
            }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Exact type check keeps SplineLuma and SplineChroma with identical settings unequal.
            if (obj.GetType() != GetType()) return false;
            return Equals((Spline) obj);
        }

        private static double Kernel4Tap(double a)
        {
            double absCoord = Math.Abs(a); // |x|
            // Each piece is written in Horner form on the offset from the start of its unit
            // interval. The value is 1 at 0 and 0 at |x| = 1 and |x| = 2. For example, x = 0.5
            // gives 0.575 and x = 1.5 gives -0.075. Taps at ±0.5 and ±1.5 then sum to 2·0.575 −
            // 2·0.075 = 1.
            if (absCoord < 1)
                return ((absCoord - 1.8) * absCoord - 0.2) * absCoord + 1.0;
            else
                return (((-1.0/3.0) * (absCoord - 1.0) + 0.8) * (absCoord - 1.0) - (7.0/15.0)) * (absCoord - 1.0);
        }

        private static double Kernel6Tap(double a)
        {
            double absCoord = Math.Abs(a); // |x|
            // The first piece reaches 0 at |x| = 1: 247/209 − 456/209 + 209/209 = 0. The last
            // piece, on the offset |x| − 2, returns to 0 at |x| = 3, since 1/11 − 45/209 + 26/209
            // = 0.
            if (absCoord < 1)
                return (((13.0/11.0) * absCoord - (453.0/209.0)) * absCoord - (3.0/209.0)) * absCoord + 1.0;
            else if (absCoord < 2)
                return (((-6.0/11.0) * (absCoord - 1.0) + (270.0/209.0)) * (absCoord - 1.0) - (156.0/209.0)) * (absCoord - 1.0);
            else
                return (((1.0/11.0) * (absCoord - 2.0) - (45.0/209.0)) * (absCoord - 2.0) + (26.0/209.0)) * (absCoord - 2.0);
        }

        private static double Kernel8Tap(double a)
        {
            double absCoord = Math.Abs(a); // |x|
            // Denominators 2911 = 41·71. The outer piece reaches 0 at |x| = 4, since −71/2911 +
            // 168/2911 − 97/2911 = 0. The last branch also covers every |x| ≥ 3.
            if (absCoord < 1)
                return (((49.0/41.0) * absCoord - (6387.0/2911.0)) * absCoord - (3.0/2911.0)) * absCoord + 1.0;
            else if (absCoord < 2)
                return (((-24.0/41.0) * (absCoord - 1.0) + (4032.0/2911.0)) * (absCoord - 1.0) - (2328.0/2911.0)) * (absCoord - 1.0);
            else if (absCoord < 3)
                return (((6.0/41.0) * (absCoord - 2.0) - (1008.0/2911.0)) * (absCoord - 2.0) + (582.0/2911.0)) * (absCoord - 2.0);
            else
                return (((-1.0/41.0) * (absCoord - 3.0) + (168.0/2911.0)) * (absCoord - 3.0) - (97.0/2911.0)) * (absCoord - 3.0);
        }
    }

    public class SplineChroma : Spline
    {
        public SplineChroma(ScalerTaps tapCount, bool antiRingingEnabled)
            : base(tapCount, antiRingingEnabled)
        {
        }

        public override void ApplyScalingPassShaderSettings(IShaderEx shader, IShaderSettings settings, Texture texture)
        {
            ApplyCommonScalingPassShaderSettings(shader, settings, texture, TapCount);
        }

        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            // Unlike the Softcubic classes, forwards the configured anti-ringing flag and tap
            // count to the shared chroma final-pass setup.
            ApplyCommonFinalPassChromaShaderSettings(shader, settings, AntiRingingEnabled, TapCount);
        }
    }

    public class SplineLuma : Spline
    {
        public SplineLuma(ScalerTaps tapCount, bool antiRingingEnabled)
            : base(tapCount, antiRingingEnabled)
        {
        }

        public override void ApplyScalingPassShaderSettings(IShaderEx shader, IShaderSettings settings, Texture texture)
        {
            ApplyCommonScalingPassShaderSettings(shader, settings, texture, TapCount);
        }

        public override void ApplyFinalPassShaderSettings(IShaderEx shader, IShaderSettings settings)
        {
            ApplyCommonFinalPassLumaShaderSettings(shader, settings, AntiRingingEnabled, TapCount);
        }
    }
}
