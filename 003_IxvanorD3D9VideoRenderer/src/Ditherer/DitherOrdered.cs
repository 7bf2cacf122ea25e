/*
 * Implements ordered dithering by handing the shader only the largest value at the target bit
 * depth. No per-frame seed is needed, so SetSeed does nothing, and every instance compares equal
 * to any other of the same type.
 */
using System.Drawing;

namespace Ixvanor.D3D9VideoRenderer.Ditherer
{
    public class DitherOrdered : IDitherer
    {
        public DitherType DitherType
        {
            get { return DitherType.Ordered; }
        }

        public void Set(IShader shader, int ditherTargetBits)
        {
            // Largest code at the target depth, stored as a float for the shader; for example, 8
            // bits gives (1 << 8) - 1 = 255, and 10 bits gives 1023.
            float scaleCoeff = (1 << ditherTargetBits) - 1;
            shader.SetConstant("DitherMaxVal", scaleCoeff);
        }

        public void SetSeed(IShader shader, Size resolution)
        {
        }

        /// <summary>
        /// The class has no state, so any two instances of the same runtime type are equal, and
        /// GetHashCode returns a constant to match.
        /// </summary>
        protected bool Equals(DitherOrdered other)
        {
            return true;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((DitherOrdered) obj);
        }

        public override int GetHashCode()
        {
            return 0;
        }
    }
}
