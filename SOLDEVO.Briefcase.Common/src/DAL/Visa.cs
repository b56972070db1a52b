/*
 * Visa on a Document by a Contact, with an optional sign date and visa text. As with the other
 * DeloEntity types, equality, hashing and == / != depend only on the inherited LID and the runtime
 * type, never on the document, contact or text.
 */
namespace SOLDEVO.Briefcase.Common.DAL
{
    using System;

    public class Visa : DeloEntity
    {
        public virtual Document Document
        {
            get;
            set;
        }

        public virtual Contact Contact
        {
            get;
            set;
        }

        /// <summary>
        /// Nullable, so a missing sign date is null instead of DateTime.MinValue.
        /// </summary>
        public virtual DateTime? SignDate
        {
            get;
            set;
        }

        public virtual string VisaInfo
        {
            get;
            set;
        }

        protected bool Equals(Visa other)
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
            return Equals((Visa) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // A null LID hashes to 0, so visas without a LID are equal to one another.
                return (LID != null ? LID.GetHashCode() : 0);
            }
        }

        public static bool operator ==(Visa left, Visa right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(Visa left, Visa right)
        {
            return !Equals(left, right);
        }
    }
}
