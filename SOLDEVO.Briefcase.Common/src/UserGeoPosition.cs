/*
 * One recorded coordinate pair for a user, tied to a request by RequestId and to an address by
 * Email. It is compared and hashed only by its Guid Id.
 */
using System;

namespace SOLDEVO.Briefcase.Common
{
    [Serializable]
    public class UserGeoPosition : IPersistent
    {
        public virtual Guid Id { get; set; }
        public virtual Guid RequestId { get; set; }
        public virtual string Email { get; set; }
        public virtual double Latitude { get; set; }
        public virtual double Longitude { get; set; }
        /// <summary>
        /// TStamp is kept apart from Changed. AuditEventListener overwrites Changed on every insert
        /// and update but leaves TStamp as it was set.
        /// </summary>
        public virtual DateTime TStamp { get; set; }
        public virtual DateTime Changed { get; set; }

        protected bool Equals(UserGeoPosition other)
        {
            // Coordinates, request and email are ignored here, so two records with the same Id are
            // equal whatever else they hold.
            return Id.Equals(other.Id);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((UserGeoPosition) obj);
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public static bool operator ==(UserGeoPosition left, UserGeoPosition right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(UserGeoPosition left, UserGeoPosition right)
        {
            return !Equals(left, right);
        }
    }
}
