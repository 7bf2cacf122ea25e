/*
 * An immutable chapter marker that pairs a name with a long position and compares by value. Equals
 * requires the exact same runtime type. The hash multiplies the name's hash by 397 and XORs in the
 * position's hash, with a null name counting as 0, so equal chapters always hash alike.
 */
namespace Ixvanor
{
    public class Chapter
    {
        public string Name { get; private set; }
        public long Position { get; private set; }

        public Chapter(string name, long position)
        {
            Position = position;
            Name = name;
        }

        protected bool Equals(Chapter other)
        {
            return string.Equals(Name, other.Name) && Position == other.Position;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((Chapter) obj);
        }

        public override int GetHashCode()
        {
            return ((Name != null ? Name.GetHashCode() : 0)*397) ^ Position.GetHashCode();
        }
    }
}
