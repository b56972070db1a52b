/*
 * Records one approval on a Document: the Contact, the ApprovalKind, optional sign and term dates,
 * a Key flag and two text fields. Identity comes only from the inherited LID, so Equals,
 * GetHashCode, == and != ignore every other property.
 */
using System;

namespace SOLDEVO.Briefcase.Common.DAL
{
    public class Approval : DeloEntity
    {
        public virtual Document Document { get; set; }
        public virtual ApprovalKind Kind { get; set; }
        public virtual Contact Contact { get; set; }
        /// <summary>
        /// Both dates are nullable, so either may be absent instead of defaulting to
        /// DateTime.MinValue.
        /// </summary>
        public virtual DateTime? SignDate { get; set; }
        public virtual DateTime? TermDate { get; set; }
        public virtual bool Key { get; set; }
        public virtual string MainInfo { get; set; }
        public virtual string AddInfo { get; set; }

        protected bool Equals(Approval other)
        {
            return string.Equals(LID, other.LID);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // An exact type match is required before LIDs are compared. Two approvals of the same
            // type that both have a null LID compare equal.
            if (obj.GetType() != this.GetType())
                return false;
            return Equals((Approval) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return (LID != null ? LID.GetHashCode() : 0);
            }
        }

        public static bool operator ==(Approval left, Approval right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(Approval left, Approval right)
        {
            return !Equals(left, right);
        }
    }
}
