/*
 * Abstract base for dithering strategies that set shader state for a target bit depth and a seed
 * for a frame size. Subclasses supply DitherType, Set and SetSeed.
 */
using System.Drawing;
using System.Runtime.CompilerServices;

namespace Ixvanor.D3D9VideoRenderer.Ditherer
{
    public abstract class Ditherer : IDitherer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool Equals(object obj)
        {
            if (object.ReferenceEquals(null, obj))
            {
                return false;
            }
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            // Here equality depends only on the runtime type, so two instances of one subclass
            // compare equal.
            return obj.GetType() == base.GetType();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected bool Equals(Ditherer other)
        {
            return (this.DitherType == other.DitherType);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int GetHashCode()
        {
            return this.DitherType.GetHashCode();
        }

        public abstract DitherType DitherType { get; }

        public abstract void Set(IShader shader, int ditherTargetBits);
        public abstract void SetSeed(IShader shader, Size resolution);
    }
}
