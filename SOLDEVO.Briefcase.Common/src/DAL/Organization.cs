/*
 * Organization with short and full names and INN and OKPO values. Its representing string appends
 * all four values to the base UID_LID form, and Contact hashes that string into its LID. Equality,
 * hashing and == / != depend only on this entity's LID and its runtime type.
 */
namespace SOLDEVO.Briefcase.Common.DAL
{
    public class Organization : DeloEntity
    {

        public virtual string ShortName
        {
            get;
            set;
        }

        public virtual string FullName
        {
            get;
            set;
        }

        public virtual string INN
        {
            get;
            set;
        }

        public virtual string OKPO
        {
            get;
            set;
        }

        public override string GetRepresentingString()
        {
            // Example: UID "u", LID "9", ShortName "S", FullName "F", INN null, OKPO "7" give
            // "u_9_S_F__7". The null INN leaves an empty slot.
            return base.GetRepresentingString() + "_" + ShortName + "_" + FullName + "_" + INN + "_" + OKPO;
        }

        protected bool Equals(Organization other)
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
            return Equals((Organization) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return (LID != null ? LID.GetHashCode() : 0);
            }
        }

        public static bool operator ==(Organization left, Organization right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(Organization left, Organization right)
        {
            return !Equals(left, right);
        }
    }
}
