/*
 * Named region referenced by Address.Region. Equality, hashing and == / != depend only on LID and
 * the runtime type, so two regions with the same LID are equal whatever their names.
 */
namespace SOLDEVO.Briefcase.Common.DAL
{
    public class Region : DeloEntity
    {
        public virtual string Name
        {
            get;
            set;
        }

        protected bool Equals(Region other)
        {
            return string.Equals(LID, other.LID);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            if (obj.GetType() != this.GetType())
                return false;
            return Equals((Region) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // A null LID hashes to 0, which matches Equals treating null LIDs as equal.
                return (LID != null ? LID.GetHashCode() : 0);
            }
        }

        public static bool operator ==(Region left, Region right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(Region left, Region right)
        {
            return !Equals(left, right);
        }
    }
}
