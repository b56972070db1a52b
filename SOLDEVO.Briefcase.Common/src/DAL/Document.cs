/*
 * Central document entity. It holds registration data, type, status, version, group, access, text
 * fields and control settings, along with lists of rubrics, authors, writers, addressees, extra
 * fields and folders. It inherits UID, LID and Changed from DeloEntity and bases equality only on
 * LID. Two Document objects with the same LID therefore compare equal and collapse into one entry
 * in hash sets, even if their other fields differ.
 */
namespace SOLDEVO.Briefcase.Common.DAL
{
    using System;
    using System.Collections.Generic;
    
    public class Document : DeloEntity
    {
        /// <summary>
        /// All six lists start empty rather than null, so items can be added or iterated without
        /// null checks. Scalar and single-reference properties keep their defaults.
        /// </summary>
        public Document()
        {
            Rubric = new List<BCRubric>();
            Author = new List<DocumentAuthor>();
            Writer = new List<Contact>();
            Addressee = new List<Contact>();
            AdditionalField = new List<AdditionalField>();
            Folder = new List<Folder>();
        }

        /// <summary>
        /// A separate string from the inherited UID and LID. It plays no part in equality or
        /// hashing.
        /// </summary>
        public virtual string DocumentID
        {
            get;
            set;
        }

        public virtual DateTime Timestamp
        {
            get;
            set;
        }

        public virtual DocumentType Type
        {
            get;
            set;
        }

        /// <summary>
        /// Status, Version and Collective are nullable, so null means "not set" rather than the
        /// enum's zero value, 0 or false.
        /// </summary>
        public virtual Status? Status
        {
            get;
            set;
        }

        public virtual int? Version
        {
            get;
            set;
        }

        public virtual RegistrationInfo RegistrationInfo
        {
            get;
            set;
        }

        public virtual BCGroup BCGroup
        {
            get;
            set;
        }

        public virtual Access Access
        {
            get;
            set;
        } 

        public virtual string Consists
        {
            get;
            set;
        }

        public virtual string Annotation
        {
            get;
            set;
        }

        public virtual string Note
        {
            get;
            set;
        }

        public virtual bool? Collective
        {
            get;
            set;
        }

        public virtual KIND_DOC docKind
        {
            get;
            set;
        }

        public virtual Control Control
        {
            get;
            set;
        }

        public virtual IList<BCRubric> Rubric
        {
            get;
            set;
        }

        public virtual IList<DocumentAuthor> Author
        {
            get;
            set;
        }

        public virtual IList<Contact> Writer
        {
            get;
            set;
        }

        public virtual IList<Contact> Addressee
        {
            get;
            set;
        }

        public virtual IList<AdditionalField> AdditionalField
        {
            get;
            set;
        }

        public virtual IList<Folder> Folder
        {
            get;
            set;
        }

        protected bool Equals(Document other)
        {
            return string.Equals(LID, other.LID);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            // Documents are compared by LID only when both objects have exactly the same runtime
            // type.
            if (obj.GetType() != this.GetType())
                return false;
            return Equals((Document) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // A null LID hashes to 0, so documents without a LID share one hash value and are
                // equal to one another.
                return (LID != null ? LID.GetHashCode() : 0);
            }
        }

        public static bool operator ==(Document left, Document right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(Document left, Document right)
        {
            return !Equals(left, right);
        }

    }
}
