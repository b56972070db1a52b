/*
 * Link from one Document to a target given by a DocumentID or a URL string, with a description, an
 * Ignore flag and a LinkType. It declares its own string LID, and Equals, GetHashCode, == and !=
 * depend only on that LID and the runtime type.
 */
namespace SOLDEVO.Briefcase.Common.DAL
{
    using System;

    public class Link : IPersistent
    {
        public virtual string LID
        {
            get;
            set;
        }

        public virtual Document Document
        {
            get;
            set;
        }

        /// <summary>
        /// Stored separately from the Document reference; assigning one does not update the other.
        /// </summary>
        public virtual string DocumentID
        {
            get;
            set;
        }


        public virtual string Description
        {
            get;
            set;
        }

        public virtual string URLString
        {
            get;
            set;
        }

        public virtual bool Ignore
        {
            get;
            set;
        }

        public virtual LinkType LinkType
        {
            get;
            set;
        }

        public virtual DateTime Changed
        {
            get;
            set;
        }

        protected bool Equals(Link other)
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
            return Equals((Link) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // A null LID hashes to 0, so links without a LID compare equal to one another.
                return (LID != null ? LID.GetHashCode() : 0);
            }
        }

        public static bool operator ==(Link left, Link right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(Link left, Link right)
        {
            return !Equals(left, right);
        }
    }
}
