/*
 * Private person with FIO, optional Sex, INN and an optional Passport. The representing string
 * extends the base UID_LID form with these values and feeds Contact's content-derived LID.
 * Equality and hashing use only LID and the runtime type.
 */
namespace SOLDEVO.Briefcase.Common.DAL
{
    public class PrivatePerson : DeloEntity
    {
        public virtual string FIO
        {
            get;
            set;
        }

        public virtual Sex? Sex
        {
            get;
            set;
        }

        public virtual string INN
        {
            get;
            set;
        }

        public virtual Passport Passport
        {
            get;
            set;
        }

        public override string GetRepresentingString()
        {
            // Sex is written by its enum name and Passport by its own string, and either becomes
            // empty when null. With UID "u", LID "2", FIO "N", no Sex, INN "7" and no Passport,
            // the result is "u_2_N__7_".
            return base.GetRepresentingString() + "_" + FIO + "_" + (Sex == null ? "" : Sex.Value.ToString()) + "_" +
                   INN + "_" + (Passport == null ? "" : Passport.GetRepresentingString());
        }

        protected bool Equals(PrivatePerson other)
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
            return Equals((PrivatePerson) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return (LID != null ? LID.GetHashCode() : 0);
            }
        }

        public static bool operator ==(PrivatePerson left, PrivatePerson right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(PrivatePerson left, PrivatePerson right)
        {
            return !Equals(left, right);
        }
    }
}
