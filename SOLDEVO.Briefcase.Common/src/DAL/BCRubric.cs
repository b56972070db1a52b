/*
 * Named DeloEntity for a rubric, listed by Document.Rubric. Equality, hashing and == / != depend
 * only on LID and runtime type, never on Name or UID.
 */
namespace SOLDEVO.Briefcase.Common.DAL
{
    public class BCRubric : DeloEntity
    {
        public virtual string Name
        {
            get;
            set;
        }

        protected bool Equals(BCRubric other)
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
            return Equals((BCRubric) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // A null LID hashes to 0, so instances without a LID collide in hash tables and
                // are equal to each other.
                return (LID != null ? LID.GetHashCode() : 0);
            }
        }

        public static bool operator ==(BCRubric left, BCRubric right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(BCRubric left, BCRubric right)
        {
            return !Equals(left, right);
        }
    }
}
