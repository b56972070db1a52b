/*
 * A parcel work item whose identity rests only on its ParcelIdentifier. Priority and State play no
 * part in equality or hashing, so two tasks for the same key and addressee compare equal whatever
 * their state.
 */
using System.Workflow.Runtime;
using SOLDEVO.Briefcase.Common;
using Briraria.Delo.Common;
using Briraria.Delo96.WF.Services;


namespace SOLDEVO.Briefcase.WF
{
    public class ParcelTask
    {
        /// <summary>
        /// Replacing this while the task sits in a hashed collection changes its hash code, so
        /// lookups would miss it.
        /// </summary>
        public virtual ParcelIdentifier ParcelIdentifier { get; set; }
        public virtual bool Priority { get; set; }
        public virtual ParcelState State { get; set; }

        protected bool Equals(ParcelTask other) {
            // Static object.Equals compares the identifiers by value, so two tasks with null
            // identifiers are equal.
            return Equals(ParcelIdentifier, other.ParcelIdentifier);
        }

        public override bool Equals(object obj) {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((ParcelTask) obj);
        }

        public override int GetHashCode() {
            // Matches the equality rule: 0 for a null identifier, otherwise the identifier's
            // Key/Adressee hash.
            return ParcelIdentifier != null ? ParcelIdentifier.GetHashCode() : 0;
        }

        public static bool operator ==(ParcelTask left, ParcelTask right){
            return Equals(left, right);
        }

        public static bool operator !=(ParcelTask left, ParcelTask right){
            return !Equals(left, right);
        }
    }
}
