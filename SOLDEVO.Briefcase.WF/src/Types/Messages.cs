/*
 * Maps seven optional timestamps and two repeated element lists to XML through XmlSerializer. Each
 * timestamp is held as a nullable DateTime forced to local kind and hidden from the serializer. It
 * is exposed instead as a public string attribute in round-trip "O" format, paired with an
 * always-true Specified flag so the attribute is always written. Reading an attribute parses it
 * back through the same date property.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using SOLDEVO.Briefcase.WF.Helpers;

namespace SOLDEVO.Briefcase.WF.Types
{
    public class Messages
    {
        #region Private

        /// <summary>
        /// Backing fields for the seven timestamp properties; only the property setters write them,
        /// so every stored value is either null or of local kind.
        /// </summary>
        private DateTime? _depList;
        private DateTime? _sttextList;
        private DateTime? _visaType;
        private DateTime? _resCat;
        private DateTime? _statRep;
        private DateTime? _usrs;
        private DateTime? _fldrs;

        #endregion

        #region Public

        [XmlIgnore]
        public DateTime? DEPARTMENT_LIST
        {
            get { return _depList; }
            // SpecifyKind relabels without converting: a UTC 10:00 value is stored as local 10:00,
            // not shifted by the offset.
            set { _depList = value.HasValue ? DateTime.SpecifyKind(value.Value, DateTimeKind.Local) : value; }
        }

        /// <summary>
        /// XmlSerializer reads and writes only public members, so this string stands in for the
        /// ignored DateTime? and carries the attribute name.
        /// </summary>
        [XmlAttribute("DEPARTMENT_LIST")]
        public string _xmlSurrogateDEPARTMENT_LIST
        {
            get
            {
                // A null date is written as the epoch string rather than omitted, so reading the
                // document back yields a non-null 1970-01-01 value instead of null.
                return DEPARTMENT_LIST.HasValue ? DEPARTMENT_LIST.Value.ToString("O") : "1970-01-01T00:00:00.0000000";
            }
            // DateTime.Parse turns a string with an offset into this machine's local time:
            // 12:00+03:00 read at UTC+05:00 becomes 14:00 local. A string without an offset keeps
            // its clock time, and the setter marks it local. An unparseable value throws.
            set { DEPARTMENT_LIST = DateTime.Parse(value); }
        }

        /// <summary>
        /// Follows XmlSerializer's {member}Specified convention for the surrogate string.
        /// </summary>
        [XmlIgnore]
        public bool _xmlSurrogateDEPARTMENT_LISTSpecified
        {
            // Always true, so the serializer emits the attribute even when the date is null.
            get { return true; }
            set
            {
                // Only false clears the date; true leaves whatever the surrogate setter parsed.
                if (!value)
                    DEPARTMENT_LIST = null;
            }
        }

        /// <summary>
        /// The remaining six timestamps repeat the same property, surrogate and Specified trio
        /// under their own attribute names.
        /// </summary>
        [XmlIgnore]
        public DateTime? STTEXT_LIST
        {
            get { return _sttextList; }
            set { _sttextList = value.HasValue ? DateTime.SpecifyKind(value.Value, DateTimeKind.Local) : value; }
        }

        [XmlAttribute("STTEXT_LIST")]
        public string _xmlSurrogateSTTEXT_LIST
        {
            get { return STTEXT_LIST.HasValue ? STTEXT_LIST.Value.ToString("O") : "1970-01-01T00:00:00.0000000"; }
            set { STTEXT_LIST = DateTime.Parse(value); }
        }

        [XmlIgnore]
        public bool _xmlSurrogateSTTEXT_LISTSpecified
        {
            get { return true; }
            set
            {
                if (!value)
                    STTEXT_LIST = null;
            }
        }

        [XmlIgnore]
        public DateTime? VISA_TYPE
        {
            get { return _visaType; }
            set { _visaType = value.HasValue ? DateTime.SpecifyKind(value.Value, DateTimeKind.Local) : value; }
        }

        [XmlAttribute("VISA_TYPE")]
        public string _xmlSurrogateVISA_TYPE
        {
            get { return VISA_TYPE.HasValue ? VISA_TYPE.Value.ToString("O") : "1970-01-01T00:00:00.0000000"; }
            set { VISA_TYPE = DateTime.Parse(value); }
        }

        [XmlIgnore]
        public bool _xmlSurrogateVISA_TYPESpecified
        {
            get { return true; }
            set
            {
                if (!value)
                    VISA_TYPE = null;
            }
        }

        [XmlIgnore]
        public DateTime? RESOLUTION_CATEGORY
        {
            get { return _resCat; }
            set { _resCat = value.HasValue ? DateTime.SpecifyKind(value.Value, DateTimeKind.Local) : value; }
        }

        [XmlAttribute("RESOLUTION_CATEGORY")]
        public string _xmlSurrogateRESOLUTION_CATEGORY
        {
            get
            {
                return RESOLUTION_CATEGORY.HasValue ? RESOLUTION_CATEGORY.Value.ToString("O") : "1970-01-01T00:00:00.0000000";
            }
            set { RESOLUTION_CATEGORY = DateTime.Parse(value); }
        }

        [XmlIgnore]
        public bool _xmlSurrogateRESOLUTION_CATEGORYSpecified
        {
            get { return true; }
            set
            {
                if (!value)
                    RESOLUTION_CATEGORY = null;
            }
        }

        [XmlIgnore]
        public DateTime? STATUS_REPLY
        {
            get { return _statRep; }
            set { _statRep = value.HasValue ? DateTime.SpecifyKind(value.Value, DateTimeKind.Local) : value; }
        }

        [XmlAttribute("STATUS_REPLY")]
        public string _xmlSurrogateSTATUS_REPLY
        {
            get { return STATUS_REPLY.HasValue ? STATUS_REPLY.Value.ToString("O") : "1970-01-01T00:00:00.0000000"; }
            set { STATUS_REPLY = DateTime.Parse(value); }
        }

        [XmlIgnore]
        public bool _xmlSurrogateSTATUS_REPLYSpecified
        {
            get { return true; }
            set
            {
                if (!value)
                    STATUS_REPLY = null;
            }
        }

        [XmlIgnore]
        public DateTime? USERS
        {
            get { return _usrs; }
            set { _usrs = value.HasValue ? DateTime.SpecifyKind(value.Value, DateTimeKind.Local) : value; }
        }

        [XmlAttribute("USERS")]
        public string _xmlSurrogateUSERS
        {
            get { return USERS.HasValue ? USERS.Value.ToString("O") : "1970-01-01T00:00:00.0000000"; }
            set { USERS = DateTime.Parse(value); }
        }

        [XmlIgnore]
        public bool _xmlSurrogateUSERSSpecified
        {
            get { return true; }
            set
            {
                if (!value)
                    USERS = null;
            }
        }

        [XmlIgnore]
        public DateTime? FOLDERS
        {
            get { return _fldrs; }
            set { _fldrs = value.HasValue ? DateTime.SpecifyKind(value.Value, DateTimeKind.Local) : value; }
        }

        [XmlAttribute("FOLDERS")]
        public string _xmlSurrogateFOLDERS
        {
            get { return FOLDERS.HasValue ? FOLDERS.Value.ToString("O") : "1970-01-01T00:00:00.0000000"; }
            set { FOLDERS = DateTime.Parse(value); }
        }

        [XmlIgnore]
        public bool _xmlSurrogateFOLDERSSpecified
        {
            get { return true; }
            set
            {
                if (!value)
                    FOLDERS = null;
            }
        }

        /// <summary>
        /// XmlElement on a list writes each item as a sibling HttpInfo element with no wrapping
        /// element around them.
        /// </summary>
        [XmlElement("HttpInfo")] public List<HttpInfo> HttpInfo { get; set; }

        /// <summary>
        /// Each string in Data becomes its own Event element, so the property name itself never
        /// appears in the XML.
        /// </summary>
        [XmlElement("Event")]
        public List<string> Data { get; set; }

        #endregion
    }
}
