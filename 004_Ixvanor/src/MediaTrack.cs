/*
 * A track description compared by value on Type and Description. The protected constructor means
 * only subclasses create tracks. Equals(object) requires the exact same runtime type, and the
 * protected virtual Equals lets a subclass compare extra fields. The hash multiplies the
 * description's hash by 397 and XORs in the type's integer value.
 */
namespace Ixvanor
{
    public class MediaTrack
    {
        protected MediaTrack(MediaTrackType type, string description)
        {
            Type = type;
            Description = description;
        }

        public MediaTrackType Type { get; private set; }
        public string Description { get; private set; }

        protected virtual bool Equals(MediaTrack other)
        {
            return string.Equals(Description, other.Description) && Type == other.Type;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((MediaTrack) obj);
        }

        public override int GetHashCode()
        {
            return ((Description != null ? Description.GetHashCode() : 0)*397) ^ (int) Type;
        }
    }
}
