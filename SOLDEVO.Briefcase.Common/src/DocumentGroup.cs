/*
 * IPersistent node for outgoing-document groups, linked upward through Parent. Its equality and
 * hash rest only on the string Id.
 */
using System;
using System.ComponentModel;

namespace SOLDEVO.Briefcase.Common
{
    [Serializable]
    public class DocumentGroup : IPersistent
    {
        public virtual string Id { get; set; }
        [DisplayName(@"Группа исходящих документов")]
        public virtual string Name { get; set; }
        public virtual int Type { get; set; }
        public virtual DateTime Changed { get; set; }
        public virtual DocumentGroup Parent { get; set; }
        public virtual bool IsNode { get; set; }
        public virtual string Due { get; set; }

        protected bool Equals(DocumentGroup other)
        {
            // The comparison is ordinal and treats two null Ids as equal, so two groups that both
            // lack an Id compare equal.
            return string.Equals(Id, other.Id);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((DocumentGroup) obj);
        }

        public override int GetHashCode()
        {
            // A null Id hashes to 0, which stays consistent with Equals treating null Ids as
            // equal.
            return Id == null ? 0 : Id.GetHashCode();
        }

        public static bool operator ==(DocumentGroup left, DocumentGroup right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(DocumentGroup left, DocumentGroup right)
        {
            return !Equals(left, right);
        }
    }
}
