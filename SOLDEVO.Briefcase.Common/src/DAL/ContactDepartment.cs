/*
 * Contact department with a name and an index. Its representing string extends the base UID_LID
 * form with both values, which feeds Contact's content-derived LID. Equality and hashing still
 * rest on this entity's own LID alone.
 */
namespace SOLDEVO.Briefcase.Common.DAL
{
    public class ContactDepartment : DeloEntity
    {

        public virtual string Name
        {
            get;
            set;
        }

        public virtual string Index
        {
            get;
            set;
        }

        public override string GetRepresentingString()
        {
            // Example: UID "u", LID "3", Name "Sales", Index "12" gives "u_3_Sales_12". A null
            // Name gives "u_3__12".
            return base.GetRepresentingString() + "_" + Name + "_" + Index;
        }

        protected bool Equals(ContactDepartment other)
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
            // Reached only after the exact runtime type check, so a department never equals
            // another DeloEntity subtype that has the same LID.
            return Equals((ContactDepartment) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return (LID != null ? LID.GetHashCode() : 0);
            }
        }

        public static bool operator ==(ContactDepartment left, ContactDepartment right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(ContactDepartment left, ContactDepartment right)
        {
            return !Equals(left, right);
        }
    }
}
