/*
 * Sets up ordered dithering by writing a single shader constant, the dither scale, and needs no
 * per-frame seed, so SetSeed does nothing. It holds no state, so every instance equals any other
 * instance of exactly the same type.
 */
using System.Drawing;
using System.Runtime.CompilerServices;

namespace Ixvanor.D3D9VideoRenderer.Ditherer
{
    public class DitherOrdered : IDitherer
    {
        #region IDitherer Members

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Set(IShader shader, int ditherTargetBits)
        {
            // This is the largest value an unsigned integer with the target bit count can hold,
            // e.g. 8 bits gives (1 << 8) - 1 = 255.
            float scale = (1 << ditherTargetBits) - 1;

            shader.SetConstant(ShaderConst.DithScale, scale, true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetSeed(IShader shader, Size resolution)
        {
        }

        public DitherType DitherType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return DitherType.Ordered; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected bool Equals(DitherOrdered other)
        {
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            if (obj.GetType() != GetType())
                return false;
            return Equals((DitherOrdered)obj);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int GetHashCode()
        {
            // A constant hash matches Equals, which treats all instances as equal.
            return 0;
        }

        #endregion
    }
}
