/*
 * Base class for entities such as Document, Approval and Organization. It carries UID, LID and a
 * change time, defines equality and hashing on LID alone, and supplies a UID_LID representing
 * string that subclasses extend with their own fields.
 */
namespace SOLDEVO.Briefcase.Common.DAL
{
    using System;

    public class DeloEntity : IPersistent, ICompositeComponent
    {
        /// <summary>
        /// идентификатор хранилища
        /// </summary>
        public virtual string UID { get; set; }

        /// <summary>
        /// идентификатор документа
        /// </summary>
        public virtual string LID { get; set; }

        public virtual DateTime Changed { get; set; }

        protected bool Equals(DeloEntity other)
        {
            return string.Equals(LID, other.LID);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // The exact runtime type check means instances of different subclasses never compare
            // equal, even when their LIDs match.
            if (obj.GetType() != this.GetType())
                return false;
            return Equals((DeloEntity) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return (LID != null ? LID.GetHashCode() : 0);
            }
        }

        public static bool operator ==(DeloEntity left, DeloEntity right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(DeloEntity left, DeloEntity right)
        {
            return !Equals(left, right);
        }

        public virtual string GetRepresentingString()
        {
            // Example: UID "u1" and LID "42" give "u1_42". Null values concatenate as empty
            // strings, so a null UID gives "_42".
            return UID + "_" + LID;
        }

    }
}
