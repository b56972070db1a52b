/*
 * XML-serializable model of a named dictionary whose Item elements carry attributes. Modified is
 * written and read through a string surrogate attribute, and Group is returned with a leading
 * "ММР" prefix removed. The serializer reads the getters, so written XML holds the processed
 * values.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SOLDEVO.Briefcase.WF.DeloExport
{
    [Serializable]
    public class Dictionary
    {
        [XmlElement("Item")]
        public List<DicItem> Item { get; set; }

        [XmlAttribute]
        public string Name { get; set; }
    }

    [Serializable]
    public class DicItem
    {
        [XmlIgnore]
        private string _group;

        [XmlAttribute("Modified")]
        public string _xmlSurrogateModified
        {
            // Written with the round-trip "O" format. A value read back is parsed by
            // DateTime.Parse, and the Modified setter then marks it Local.
            get { return Modified.ToString("O"); }
            set { Modified = DateTime.Parse(value); }
        }

        public Contact Contact { get; set; }

        [XmlAttribute]
        public string Id { get; set; }

        [XmlAttribute]
        public string Value { get; set; }

        [XmlAttribute]
        public bool Responsible { get; set; }

        [XmlAttribute]
        public bool Sign { get; set; }

        [XmlAttribute]
        public int Type { get; set; }

        [XmlAttribute]
        public string Group
        {
            get
            {
                // Null or empty is returned unchanged, so StartsWith is never called on null.
                if (String.IsNullOrEmpty(_group))
                    return _group;

                if (_group.StartsWith("ММР"))
                {
                    // For example, a stored "ММР Sales" returns "Sales", while "ММР" alone or
                    // followed only by spaces returns null rather than an empty string.
                    var realGroup = _group.Substring("ММР".Length).Trim();
                    return String.IsNullOrEmpty(realGroup) ? null : realGroup;
                }

                return _group;
            }

            set { _group = value; }
        }

        [XmlIgnore]
        public DateTime Modified
        {
            get { return _modified; }
            // SpecifyKind relabels the kind without shifting the clock value.
            set { _modified = DateTime.SpecifyKind(value, DateTimeKind.Local); }
        }

        private DateTime _modified;
    }
}
