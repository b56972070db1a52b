/*
 * Named DeloEntity whose equality, hash code and == / != operators depend on LID alone. Two Access
 * objects with the same LID are therefore equal whatever their Name or UID, as long as their
 * runtime types match.
 */
namespace SOLDEVO.Briefcase.Common.DAL
{
    public class Access : DeloEntity
    {
        public virtual string Name
        {
            get;
            set;
        }

        protected bool Equals(Access other)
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
            return Equals((Access) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // A null LID hashes to 0. Instances of the same type without a LID all compare
                // equal to one another.
                return (LID != null ? LID.GetHashCode() : 0);
            }
        }

        public static bool operator ==(Access left, Access right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(Access left, Access right)
        {
            return !Equals(left, right);
        }
    }
}
