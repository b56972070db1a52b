/*
 * Record tied to a DeloFile, with a type string, certificate text, an optional date and an
 * optional EDSKind. It does not derive from DeloEntity; instead it declares its own string LID,
 * and Equals, GetHashCode, == and != use that LID and the runtime type alone.
 */
using System;

namespace SOLDEVO.Briefcase.Common.DAL
{
    public class EDS : IPersistent
    {
        public virtual DeloFile DeloFile { get; set; }
        public virtual string Type { get; set; }
        public virtual string LID { get; set; }
        public virtual string Certificate { get; set; }
        public virtual DateTime? Date { get; set; }
        /// <summary>
        /// A nullable enum, so null means no kind has been set.
        /// </summary>
        public virtual EDSKind? KindID { get; set; }
        public virtual DateTime Changed { get; set; }
        protected bool Equals(EDS other)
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
            return Equals((EDS) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // A null LID hashes to 0, which matches Equals treating two null LIDs as equal.
                return (LID != null ? LID.GetHashCode() : 0);
            }
        }

        public static bool operator ==(EDS left, EDS right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(EDS left, EDS right)
        {
            return !Equals(left, right);
        }
    }
}
