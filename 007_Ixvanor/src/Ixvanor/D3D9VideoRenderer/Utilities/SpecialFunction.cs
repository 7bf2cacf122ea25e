using System;
using System.Runtime.CompilerServices;

namespace Ixvanor.D3D9VideoRenderer.Utilities
{
    public static class SpecialFunction
    {
        /// <summary>
        /// Bessel function of the first kind, order 1, from Bessel's integral
        /// J1(x) = 1/(2 pi) * integral over one period of cos(t - x sin t) dt. The integrand is
        /// smooth and periodic, so the trapezoidal sum over N equal steps converges to double
        /// precision once N exceeds |x| by a margin; N grows with |x| for that reason.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static double j1(double x)
        {
            var steps = 64 + 2*(int) Math.Ceiling(Math.Abs(x));
            double sum = 0;
            for (var k = 0; k < steps; k++)
            {
                var t = 2.0*Math.PI*k/steps;
                sum += Math.Cos(t - x*Math.Sin(t));
            }
            return sum/steps;
        }
    }
}
