/*
 * Abstract base for ditherers that leaves DitherType, Set and SetSeed to subclasses.
 * Equals(object) counts two instances as equal whenever their runtime types match, and the hash is
 * taken from DitherType, so equal instances share a hash.
 */
using System.Drawing;

namespace Ixvanor.D3D9VideoRenderer.Ditherer
{
    public abstract class Ditherer : IDitherer
    {
        public abstract DitherType DitherType { get; }

        public abstract void Set(IShader shader, int ditherTargetBits);
        public abstract void SetSeed(IShader shader, Size resolution);

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            return obj.GetType() == GetType();
        }

        protected bool Equals(Ditherer other)
        {
            return DitherType == other.DitherType;
        }

        public override int GetHashCode()
        {
            return DitherType.GetHashCode();
        }
    }
}
