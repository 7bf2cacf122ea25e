/*
 * Defines the spline kernel shared by the luma and chroma spline scalers as piecewise cubic
 * polynomials in the absolute distance, for 4, 6 and 8 taps. TapCount selects both KernelTaps and
 * which polynomial GetKernel evaluates, and any other tap value makes both throw. Equality and
 * hashing combine TapCount with AntiRingingEnabled and require the exact same runtime type.
 */
using System;
using Ixvanor.RenderScript;
using Ixvanor.RenderScript.Scaler;
using Ixvanor.RenderScript.Shaders;
using SharpDX.Direct3D9;

namespace Ixvanor.D3D9VideoRenderer.Scaler
{
    public abstract class Spline : Scaler
    {
        /// <summary>
        /// The constructor accepts any ScalerTaps. Twelve or Sixteen are stored but then rejected
        /// by KernelTaps and GetKernel.
        /// </summary>
        protected Spline(ScalerTaps tapCount, bool antiRingingEnabled)
        {
            TapCount = tapCount;
            AntiRingingEnabled = antiRingingEnabled;
        }

        public override ImageScaler ScalerType
        {
            get { return ImageScaler.Spline; }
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
                    default:
                        throw new System.ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// The float argument widens to double for evaluation, and the result narrows back to
        /// float.
        /// </summary>
        public override float GetKernel(float x)
        {
            switch (TapCount)
            {
                case ScalerTaps.Four:
                    return (float) Spline4(x);
                case ScalerTaps.Six:
                    return (float) Spline6(x);
                case ScalerTaps.Eight:
                    return (float) Spline8(x);
                default:
                    throw new System.ArgumentOutOfRangeException();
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
            unchecked
            {
                // unchecked lets the multiplication by 397 wrap instead of throwing in a checked
                // context. The bool hash is 1 or 0, so it flips only the lowest bit.
                return ((int) TapCount*397) ^ AntiRingingEnabled.GetHashCode();
            }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((Spline) obj);
        }

        /// <summary>
        /// Two cubic pieces in ax = |x|. At ax = 0.5 the first piece gives ((0.5 - 1.8)*0.5 -
        /// 0.2)*0.5 + 1 = 0.575, and at ax = 1 the second gives 0. The second piece covers every ax
        /// &gt;= 1 and is about 0 at ax = 2.
        /// </summary>
        private static double Spline4(double x)
        {
            var ax = Math.Abs(x);
            if (ax < 1)
            {
                return ((1.0000000000000000*ax - 1.8000000000000000)*ax - 0.2000000000000000)*ax + 1.0000000000000000;
            }
            else
            {
                return ((-0.3333333333333333*(ax - 1) + 0.8000000000000000)*(ax - 1) - 0.4666666666666667)*(ax - 1);
            }
        }
        /// <summary>
        /// Three pieces on [0,1), [1,2) and from 2 upward. Each outer piece is a cubic in (ax - k)
        /// with no constant term, so it is 0 at its own start. At ax = 3 the last piece gives
        /// 0.0909 - 0.2153 + 0.1244, which is about 0.
        /// </summary>
        private static double Spline6(double x)
        {
            var ax = Math.Abs(x);
            if (ax < 1)
            {
                return
                    ((1.1818181818181819*ax - 2.1674641148325358)*ax - 0.014354066985645933)*ax + 1.0000000000000000;
            }

            if (ax < 2)
            {
                return ((-0.5454545454545454*(ax - 1) + 1.291866028708134)*(ax - 1) - 0.7464114832535885)*
                       (ax - 1);
            }
            return (((0.09090909090909091*(ax - 2) - 0.215311004784689)*(ax - 2)) +
                    (0.12440191387559808))*(ax - 2);
        }
        /// <summary>
        /// Four pieces split at ax = 1, 2 and 3. As in Spline6, the value is 1 at 0 and 0 at each
        /// whole-number distance. The last piece handles every ax &gt;= 3; at ax = 4 it gives
        /// -0.0244 + 0.0577 - 0.0333, which is about 0.
        /// </summary>
        private static double Spline8(double x)
        {
            var ax = Math.Abs(x);
            if (ax < 1)
            {
                return
                    ((1.1951219512195121*ax - 2.1940913775334936)*ax - 0.0010305736860185502)*ax + 1.0000000000000000;
            }

            if (ax < 2)
            {
                return ((-0.5853658536585366*(ax - 1) + 1.3850910340089317)*(ax - 1) - 0.7997251803503951)*
                       (ax - 1);
            }

            if (ax < 3)
            {
                return
                    (((0.14634146341463414*(ax - 2) - 0.34627275850223294)*
                      (ax - 2)) + (0.19993129508759877))*(ax - 2);
            }
            return ((-0.024390243902439025*(ax - 3) + 0.057712126417038816)*(ax - 3) -
                    (0.03332188251459979))*(ax - 3);
        }
    }
}
