/*
 * IPersistent group holding lists of users and news items. It is compared and hashed only by its
 * Guid Id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace SOLDEVO.Briefcase.Common
{
    [Serializable]
    public class UserGroup : IPersistent
    {
        public virtual Guid Id { get; set; }
        [DisplayName(@"Имя")]
        public virtual string Name { get; set; }
        public virtual DateTime Changed { get; set; }
        public virtual IList<User> Users { get; set; }
        /// <summary>
        /// XmlIgnore leaves News out of XmlSerializer output, while Users is still written.
        /// </summary>
        [XmlIgnore] 
        public virtual IList<News> News { get; set; }

        protected bool Equals(UserGroup other)
        {
            // Neither list takes part, so a group with the same Id equals this one whatever its
            // lists contain.
            return Id.Equals(other.Id);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((UserGroup) obj);
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public static bool operator ==(UserGroup left, UserGroup right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(UserGroup left, UserGroup right)
        {
            return !Equals(left, right);
        }
    }
}
