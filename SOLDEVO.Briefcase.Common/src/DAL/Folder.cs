/*
 * Folder settings that can be serialized to XML. Name, Color, Order, Initial, Style and Comment
 * are written as XML attributes. The key, owner, rubric, type, change time and FormattedComment
 * are excluded from XML. Equality and hashing use the integer LID only, so folders with the same
 * LID compare equal whatever their attributes.
 */
using System.Xml.Serialization;

namespace SOLDEVO.Briefcase.Common.DAL
{
    using System;
    
    public class Folder : IPersistent
    {

        [XmlAttribute]
        public virtual string Name { get; set; }

        [XmlAttribute]
        public virtual string Color { get; set; }

        [XmlAttribute]
        public virtual string Order { get; set; }

        /// <summary>
        /// XmlSerializer writes this bool attribute as "true" or "false".
        /// </summary>
        [XmlAttribute]
        public virtual bool Initial { get; set; }

        [XmlAttribute]
        public virtual string Style { get; set; }            

        [XmlAttribute]
        public virtual string Comment { get; set; }

        /// <summary>
        /// An integer key, unlike the string LID of DeloEntity types. Because it is XmlIgnore, it
        /// never appears in serialized output.
        /// </summary>
        [XmlIgnore]
        public virtual int LID { get; set; }

        [XmlIgnore]
        public virtual bool FormattedComment { get; set; }

        [XmlIgnore]
        public virtual int UserId { get; set; }

        [XmlIgnore]
        public virtual string RubricId { get; set; }

        [XmlIgnore]
        public virtual FolderType FolderType { get; set; }

        [XmlIgnore]
        public virtual DateTime Changed { get; set; }

        protected bool Equals(Folder other)
        {
            return LID == other.LID;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            if (obj.GetType() != this.GetType())
                return false;
            return Equals((Folder) obj);
        }

        public override int GetHashCode()
        {
            // The key itself is the hash: LID 17 hashes to 17. Folders whose LID was never
            // assigned all share 0 and compare equal.
            return LID;
        }

        public static bool operator ==(Folder left, Folder right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(Folder left, Folder right)
        {
            return !Equals(left, right);
        }

    }
}
