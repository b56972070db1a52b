/*
 * Describes one client release by version number, download URL, change notes and change time.
 * Equality is defined by VersionNumber alone, so two instances with the same number are equal for
 * Equals, ==, != and hash-based collections.
 */
using System;

namespace SOLDEVO.Briefcase.Common
{
    public class ClientVersion:IPersistent
    {
        public virtual string VersionNumber { get; set; }
        public virtual string Url { get; set; }
        public virtual DateTime Changed { get; set; }

        public virtual string Changes { get; set; }

        protected bool Equals(ClientVersion other)
        {
            return string.Equals(VersionNumber, other.VersionNumber);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // Runtime types must match exactly, so an instance of a derived type never equals a
            // plain ClientVersion with the same number.
            if (obj.GetType() != this.GetType())
                return false;
            return Equals((ClientVersion) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // A null VersionNumber hashes to 0, which is consistent with Equals treating two
                // null numbers as equal.
                return (VersionNumber != null ? VersionNumber.GetHashCode() : 0);
            }
        }

        public static bool operator ==(ClientVersion left, ClientVersion right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(ClientVersion left, ClientVersion right)
        {
            return !Equals(left, right);
        }
    }
}
