/*
 * Named DeloEntity for a group, referenced by Document.BCGroup. Equality, hashing and == / !=
 * depend only on LID, so renaming a group does not change which instances are considered the same.
 */
namespace SOLDEVO.Briefcase.Common.DAL
{
    public class BCGroup : DeloEntity
    {
        public virtual string Name
        {
            get;
            set;
        }

        protected bool Equals(BCGroup other)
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
            return Equals((BCGroup) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // A missing LID gives hash 0, which matches Equals treating null LIDs as equal.
                return (LID != null ? LID.GetHashCode() : 0);
            }
        }

        public static bool operator ==(BCGroup left, BCGroup right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(BCGroup left, BCGroup right)
        {
            return !Equals(left, right);
        }
    }
}
