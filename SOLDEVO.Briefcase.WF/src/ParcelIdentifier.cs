/*
 * Gives a parcel value identity: two instances are equal when both Key and Adressee match by
 * ordinal string comparison, and the hash code and operators follow that same rule.
 */
using System;
using SOLDEVO.Briefcase.Common;

namespace SOLDEVO.Briefcase.WF
{
    public class ParcelIdentifier
    {
        public virtual string Key { get; set; }
        public virtual string Adressee { get; set; }

        protected bool Equals(ParcelIdentifier other) {
            return string.Equals(Key, other.Key) && string.Equals(Adressee, other.Adressee);
        }

        public override bool Equals(object obj) {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Exact type match is required, so a subclass instance never equals a base instance
            // even with identical fields.
            if (obj.GetType() != GetType()) return false;
            return Equals((ParcelIdentifier) obj);
        }

        public override int GetHashCode() {
            unchecked {
                // Null fields hash as 0; scaling Key by 397 before the XOR makes swapped values
                // usually hash differently, and unchecked lets the product wrap instead of
                // throwing.
                return ((Key != null ? Key.GetHashCode() : 0) * 397) ^ (Adressee != null ? Adressee.GetHashCode() : 0);
            }
        }

        public static bool operator ==(ParcelIdentifier left, ParcelIdentifier right){
            // Resolves to static object.Equals, which handles null on either side before calling
            // the override; two nulls compare equal.
            return Equals(left, right);
        }

        public static bool operator !=(ParcelIdentifier left, ParcelIdentifier right){
            return !Equals(left, right);
        }
    }
}
