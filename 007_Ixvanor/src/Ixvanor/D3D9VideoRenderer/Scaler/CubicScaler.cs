/*
 * Gives cubic scalers the Mitchell–Netravali kernel, a piecewise cubic in |x| shaped by B and C.
 */
using System;
using System.Runtime.CompilerServices;

namespace Ixvanor.D3D9VideoRenderer.Scaler
{
    public abstract class CubicScaler : Scaler
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected static float MitchellNetravali(float x, float b, float c)
        {
            var x2 = Math.Abs(x);

            // Outer piece for |x| ≥ 1, inner piece otherwise. Example: x=0, b=0, c=0.5 gives 6/6 =
            // 1.
            if (x2 >= 1.0f)
            {
                return ((-b - 6*c)*x2*x2*x2 + (6*b + 30*c)*x2*x2 + (-12*b - 48*c)*x2 + (8*b + 24*c))/6;
            }
            return ((12 - 9*b - 6*c)*x2*x2*x2 + (-18 + 12*b + 6*c)*x2*x2 + (6 - 2*b))/6;
        }
    }
}
