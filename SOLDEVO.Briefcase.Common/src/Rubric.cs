/*
 * IPersistent rubric-group node, nested through Parent. Its equality follows the same string-Id
 * rules as DocumentGroup: an ordinal match, exactly equal runtime types, and null Ids equal to
 * each other.
 */
using System;
using System.ComponentModel;

namespace SOLDEVO.Briefcase.Common
{
    [Serializable]
    public class Rubric : IPersistent
    {
        public virtual string Id { get; set; }
        [DisplayName(@"Группа рубрик")]
        public virtual string Name { get; set; }
        public virtual DateTime Changed { get; set; }
        public virtual Rubric Parent { get; set; }
        public virtual bool IsNode { get; set; }
        public virtual string Due { get; set; }

        protected bool Equals(Rubric other)
        {
            return string.Equals(Id, other.Id);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Because of this exact type check, an instance of a derived type never equals a
            // Rubric with the same Id.
            if (obj.GetType() != GetType()) return false;
            return Equals((Rubric) obj);
        }

        public override int GetHashCode()
        {
            // A null Id gives hash 0, which is consistent with Equals.
            return Id == null ? 0 : Id.GetHashCode();
        }

        public static bool operator ==(Rubric left, Rubric right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(Rubric left, Rubric right)
        {
            return !Equals(left, right);
        }
    }
}
