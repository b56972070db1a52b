/*
 * IPersistent lookup entry with an int Id and a Name. Equality, hashing and both operators rest
 * only on Id, and AuditEventListener sets Changed on save.
 */
using System;

namespace SOLDEVO.Briefcase.Common
{
    [Serializable]
    public class LinkType : IPersistent
    {
        public virtual int Id { get; set; }
        public virtual string Name { get; set; }
        public virtual DateTime Changed { get; set; }

        protected bool Equals(LinkType other)
        {
            return Id == other.Id;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((LinkType)obj);
        }

        public override int GetHashCode()
        {
            // The Id itself is the hash, so equal Ids always give equal hashes.
            return Id;
        }

        public static bool operator ==(LinkType left, LinkType right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(LinkType left, LinkType right)
        {
            return !Equals(left, right);
        }
    }

}
