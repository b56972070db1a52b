/*
 * Describes a file that can be linked to a Document, an Approval, a Task and an Executor. It also
 * holds integer EntityIsn and SubEntityIsn values, an EntityType string, a description and an
 * extension. As with the other DeloEntity types here, Equals, GetHashCode, == and != look only at
 * LID and the runtime type.
 */
namespace SOLDEVO.Briefcase.Common.DAL
{
    public class DeloFile : DeloEntity
    {
        public virtual Document Document
        {
            get;
            set;
        }

        public virtual Approval Approval
        {
            get;
            set;
        }

        public virtual Task Task
        {
            get;
            set;
        }

        public virtual Executor Executor
        {
            get;
            set;
        }

        /// <summary>
        /// These plain ints default to 0 when unset, whereas the reference links above default to
        /// null.
        /// </summary>
        public virtual int EntityIsn
        {
            get;
            set;
        }

        public virtual int SubEntityIsn
        {
            get;
            set;
        }

        public virtual string EntityType
        {
            get;
            set;
        }

        public virtual string Description
        {
            get;
            set;
        }

        public virtual string Extension
        {
            get;
            set;
        }
        
        protected bool Equals(DeloFile other)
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
            return Equals((DeloFile) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // A null LID hashes to 0, which is consistent with Equals treating two null LIDs
                // as equal.
                return (LID != null ? LID.GetHashCode() : 0);
            }
        }

        public static bool operator ==(DeloFile left, DeloFile right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(DeloFile left, DeloFile right)
        {
            return !Equals(left, right);
        }
    }
}
