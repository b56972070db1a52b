/*
 * IPersistent department entry that forms a tree through Parent, with Changed stamped by
 * AuditEventListener. Equality and hashing use Id alone. Two instances loaded separately with the
 * same Id are therefore equal and share a hash.
 */
using System;

namespace SOLDEVO.Briefcase.Common
{
    [Serializable]
    public class Department: IPersistent
    {
        /// <summary>
        /// Идентификатор
        /// </summary>
        public virtual int Id { get; set; }
        /// <summary>
        /// Имя
        /// </summary>
        public virtual string Name { get; set; }
        /// <summary>
        /// Фамилия
        /// </summary>
        public virtual string Surname { get; set; }
        /// <summary>
        /// Должность
        /// </summary>
        public virtual string Post { get; set; }
        public virtual DateTime Changed { get; set; }
        /// <summary>
        /// Родитель
        /// </summary>
        public virtual Department Parent { get; set; }
        public virtual bool IsNode { get; set; }
        public virtual string Due { get; set; }
        public virtual string Organization { get; set; }

        protected bool Equals(Department other)
        {
            return Id == other.Id;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The runtime types must match exactly, so an instance of a derived type never equals
            // a Department with the same Id.
            if (obj.GetType() != GetType()) return false;
            return Equals((Department)obj);
        }

        public override int GetHashCode()
        {
            return Id;
        }

        public static bool operator ==(Department left, Department right)
        {
            // Static object.Equals is true for two nulls and false when only one is null.
            // Otherwise it calls the override above.
            return Equals(left, right);
        }

        public static bool operator !=(Department left, Department right)
        {
            return !Equals(left, right);
        }
    }
}
