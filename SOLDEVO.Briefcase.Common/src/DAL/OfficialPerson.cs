/*
 * Official person with FIO, post and index fields. Its representing string extends the base
 * UID_LID form with those three values and feeds Contact's content-derived LID. Its own equality
 * still depends only on LID and the runtime type.
 */
namespace SOLDEVO.Briefcase.Common.DAL
{
    public class OfficialPerson : DeloEntity
    {
        public virtual string FIO
        {
            get;
            set;
        }

        public virtual string Post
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
            // Example: UID "u", LID "5", FIO "Name", Post "Head", Index "01" give
            // "u_5_Name_Head_01". Each null field leaves an empty slot between underscores.
            return base.GetRepresentingString() + "_" + FIO + "_" + Post + "_" + Index;
        }

        protected bool Equals(OfficialPerson other)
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
            return Equals((OfficialPerson) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return (LID != null ? LID.GetHashCode() : 0);
            }
        }

        public static bool operator ==(OfficialPerson left, OfficialPerson right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(OfficialPerson left, OfficialPerson right)
        {
            return !Equals(left, right);
        }
    }
}
