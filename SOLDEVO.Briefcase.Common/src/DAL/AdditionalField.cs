/*
 * Holds one extra attribute listed by Document.AdditionalField: its name, the group it belongs to,
 * its AdditionalFieldType and a value always stored as a string.
 */
using System.Xml.Serialization;

namespace SOLDEVO.Briefcase.Common.DAL
{
    public class AdditionalField
    {
        public virtual string Name
        {
            get;
            set;
        }

        public virtual string Group
        {
            get;
            set;
        }

        public virtual AdditionalFieldType Type
        {
            get;
            set;
        }

        public virtual string Value
        {
            get;
            set;
        }
    }
}
