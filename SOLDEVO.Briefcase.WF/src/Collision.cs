/*
 * Collision records compare by identity only: two instances are equal when they have the same
 * runtime type and the same Id, whatever their other fields hold. The == and != operators go
 * through the static object.Equals, which settles null and same-reference cases before calling the
 * override.
 */
using System;
using SOLDEVO.Briefcase.Common;

namespace SOLDEVO.Briefcase.WF
{
    public class Collision : IPersistent
    {
        public virtual string Id { get; set; }

        public virtual string Adressee { get; set; }

        public virtual string Title { get; set; }

        public virtual string Text { get; set; }

        public virtual ParcelState State { get; set; }

        public virtual DateTime Changed { get; set; }

        protected bool Equals(Collision other)
        {
            return string.Equals(Id, other.Id);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // An exact runtime type match is required, so a subclass instance never equals a base
            // instance even with the same Id.
            if (obj.GetType() != GetType()) return false;

            return Equals((Collision)obj);
        }

        public override int GetHashCode()
        {
            // A null Id hashes to 0, and two instances that both have a null Id compare equal,
            // because string.Equals(null, null) is true.
            return (Id != null ? Id.GetHashCode() : 0);
        }

        public static bool operator ==(Collision left, Collision right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(Collision left, Collision right)
        {
            return !Equals(left, right);
        }
    }
}
