/*
 * Describes the export header and resource list written at the top of the export XML. ExportHeader
 * carries a version, an optional time zone, an export time and seven named nullable timestamps.
 * Each timestamp is relabelled as local time in its setter and written through a string attribute
 * in round-trip format. Unlike optional values elsewhere, these timestamp attributes are always
 * written, and a fixed literal string is emitted when the value is null. ResourceInfo entries can
 * be flagged Ignore so that ExportInfo.UpdateData drops them after the export hook runs.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SOLDEVO.Briefcase.WF.DeloExport
{
    [Serializable]
    public class ExportHeader
    {
        /// <summary>
        /// ResourceList is created here so ResourceListSpecified and ExportInfo.UpdateData can read
        /// its Resource list without null checks.
        /// </summary>
        public ExportHeader()
        {
            ResourceList = new ResourceList();
        }
        [XmlAttribute]
        public string Version { get; set; }
       /// <summary>
       /// A null value means no TimeZone attribute is written. The Specified flag below hides the
       /// int surrogate, whose getter would otherwise read TimeZone.Value.
       /// </summary>
       [XmlIgnore]
        public int? TimeZone { get; set; }
       [XmlAttribute("TimeZone")]
        public int _xmlSurrogateTimeZone
        {
            get { return TimeZone.Value; }
            set { TimeZone = value; }
        }
       [XmlIgnore]
        public bool _xmlSurrogateTimeZoneSpecified
        {
            get { return TimeZone != null; }
            set { if (!value) TimeZone = null; }
        }
       /// <summary>
       /// The setter relabels the value as Local without converting it; the string surrogate below
       /// carries it in the XML.
       /// </summary>
       [XmlIgnore]
        public DateTime Time
        {
            get
            {
                return _time;
            }
            set
            {
                _time = DateTime.SpecifyKind(value, DateTimeKind.Local);
            }
        }
       /// <summary>
       /// Written in the round-trip O format, which includes the local UTC offset for a Local
       /// value. Parsing goes back through the Time setter, so the result is again Local.
       /// </summary>
       [XmlAttribute("Time")]
        public string _xmlSurrogateTime
        {
            get { return Time.ToString("O"); }
            set { Time = DateTime.Parse(value); }
        }
        /// <summary>
        /// Each of the seven nullable timestamps from here on follows one pattern: the setter keeps
        /// null as null and otherwise relabels the value as Local without shifting it.
        /// </summary>
        [XmlIgnore]
        public DateTime? DEPARTMENT_LIST
        {
            get { return _depList; }
            set { _depList = value == null ? value:DateTime.SpecifyKind(value.Value, DateTimeKind.Local); }

        }
        /// <summary>
        /// A null value is written as the fixed literal string rather than omitted. That literal
        /// has no offset, so reading it back gives an Unspecified value that the setter marks
        /// Local. After a round trip, the property is therefore set rather than null.
        /// </summary>
        [XmlAttribute("DEPARTMENT_LIST")]
        public string _xmlSurrogateDEPARTMENT_LIST
        {
            get
            {
                if (DEPARTMENT_LIST != null) return DEPARTMENT_LIST.Value.ToString("O");
                else return "1970-01-01T00:00:00.0000000";
            }
            set
            {
                DEPARTMENT_LIST = DateTime.Parse(value);
            }
        }
        /// <summary>
        /// Always true, so the serializer always writes the DEPARTMENT_LIST attribute. Setting it
        /// to false clears the value to null.
        /// </summary>
        [XmlIgnore]
        public bool _xmlSurrogateDEPARTMENT_LISTSpecified
        {
            get { return true; }
            set { if (!value) DEPARTMENT_LIST = null; }
        }
        [XmlIgnore]
        public DateTime? STTEXT_LIST
        {
            get { return _sttextList; }
            set { _sttextList = value == null ? value : DateTime.SpecifyKind(value.Value, DateTimeKind.Local); }
        }
        /// <summary>
        /// Same always-written pattern as DEPARTMENT_LIST, including the fixed string for null.
        /// </summary>
        [XmlAttribute("STTEXT_LIST")]
        public string _xmlSurrogateSTTEXT_LIST
        {
            get
            {
                if (STTEXT_LIST != null) return STTEXT_LIST.Value.ToString("O");
                else return "1970-01-01T00:00:00.0000000";
            }
            set
            {
                STTEXT_LIST = DateTime.Parse(value);
            }
        }
        [XmlIgnore]
        public bool _xmlSurrogateSTTEXT_LISTSpecified
        {
            get { return true; }
            set { if (!value) STTEXT_LIST = null; }
        }
        [XmlIgnore]
        public DateTime? VISA_TYPE
        {
            get { return _visaType; }
            set { _visaType = value == null ? value : DateTime.SpecifyKind(value.Value, DateTimeKind.Local); }
        }
        /// <summary>
        /// Same always-written pattern; a null VISA_TYPE is written as the fixed string.
        /// </summary>
        [XmlAttribute("VISA_TYPE")]
        public string _xmlSurrogateVISA_TYPE
        {
            get
            {
                if (VISA_TYPE != null) return VISA_TYPE.Value.ToString("O");
                else return "1970-01-01T00:00:00.0000000";
            }
            set
            {
                VISA_TYPE = DateTime.Parse(value);
            }
        }
        [XmlIgnore]
        public bool _xmlSurrogateVISA_TYPESpecified
        {
            get { return true; }
            set { if (!value) VISA_TYPE = null; }
        }
        [XmlIgnore]
        public DateTime? RESOLUTION_CATEGORY
        {
            get { return _resCat; }
            set { _resCat = value == null ? value : DateTime.SpecifyKind(value.Value, DateTimeKind.Local); }
        }
        [XmlAttribute("RESOLUTION_CATEGORY")]
        public string _xmlSurrogateRESOLUTION_CATEGORY
        {
            get
            {
                if (RESOLUTION_CATEGORY != null) return RESOLUTION_CATEGORY.Value.ToString("O");
                else return "1970-01-01T00:00:00.0000000";
            }
            set
            {
                RESOLUTION_CATEGORY = DateTime.Parse(value);
            }
        }
        [XmlIgnore]
        public bool _xmlSurrogateRESOLUTION_CATEGORYSpecified
        {
            get { return true; }
            set { if (!value) RESOLUTION_CATEGORY = null; }
        }
        [XmlIgnore]
        public DateTime? STATUS_REPLY
        {
            get { return _statRep; }
            set { _statRep = value == null ? value : DateTime.SpecifyKind(value.Value, DateTimeKind.Local); }
        }
        /// <summary>
        /// Same pattern again for STATUS_REPLY, and below for USERS and FOLDERS.
        /// </summary>
        [XmlAttribute("STATUS_REPLY")]
        public string _xmlSurrogateSTATUS_REPLY
        {
            get
            {
                if (STATUS_REPLY != null) return STATUS_REPLY.Value.ToString("O");
                else return "1970-01-01T00:00:00.0000000";
            }
            set
            {
                STATUS_REPLY = DateTime.Parse(value);
            }
        }
        [XmlIgnore]
        public bool _xmlSurrogateSTATUS_REPLYSpecified
        {
            get { return true; }
            set { if (!value) STATUS_REPLY = null; }
        }
        [XmlIgnore]
        public DateTime? USERS
        {
            get { return _usrs; }
            set { _usrs = value == null ? value : DateTime.SpecifyKind(value.Value, DateTimeKind.Local); }
        }
        [XmlAttribute("USERS")]
        public string _xmlSurrogateUSERS
        {
            get
            {
                if (USERS != null) return USERS.Value.ToString("O");
                else return "1970-01-01T00:00:00.0000000";
            }
            set
            {
                USERS = DateTime.Parse(value);
            }
        }
        [XmlIgnore]
        public bool _xmlSurrogateUSERSSpecified
        {
            get { return true; }
            set { if (!value) USERS = null; }
        }
        [XmlIgnore]
        public DateTime? FOLDERS
        {
            get { return _fldrs; }
            set { _fldrs = value == null ? value : DateTime.SpecifyKind(value.Value, DateTimeKind.Local); }
        }
        [XmlAttribute("FOLDERS")]
        public string _xmlSurrogateFOLDERS
        {
            get
            {
                if (FOLDERS != null) return FOLDERS.Value.ToString("O");
                else return "1970-01-01T00:00:00.0000000";
            }
            set
            {
                FOLDERS = DateTime.Parse(value);
            }
        }
        [XmlIgnore]
        public bool _xmlSurrogateFOLDERSSpecified
        {
            get { return true; }
            set { if (!value) FOLDERS = null; }
        }
        public ResourceList ResourceList { get; set; }
        /// <summary>
        /// Leaves the ResourceList element out of the XML when it holds no resources.
        /// </summary>
        public bool ResourceListSpecified { get { return ResourceList.Resource.Count > 0; } }
        /// <summary>
        /// Backing fields for the Local-relabelled values. The nullable ones stay null until they
        /// are set or read from XML.
        /// </summary>
        private DateTime _time;
        private DateTime? _depList;
        private DateTime? _sttextList;
        private DateTime? _visaType;
        private DateTime? _resCat;
        private DateTime? _statRep;
        private DateTime? _usrs;
        private DateTime? _fldrs;
    }
    /// <summary>
    /// Writes its name as element text and its version as an attribute, next to the UID and LID
    /// attributes inherited from DeloEntity.
    /// </summary>
    [Serializable]
    public class EDMS:DeloEntity
    {
        [XmlText]
        public string Name { get; set; }
        [XmlAttribute]
        public string Version { get; set; }
    }

    [Serializable]
    public class ResourceList
    {
        /// <summary>
        /// Starts empty, and ExportHeader.ResourceListSpecified checks that count to decide whether
        /// to write the list.
        /// </summary>
        public ResourceList()
        {
            Resource = new List<ResourceInfo>();
        }

        [XmlElement]
        public List<ResourceInfo> Resource { get; set; }
    }
    [Serializable]
    public class ResourceInfo
    {
        /// <summary>
        /// UID and UniqueName are written as attributes of each Resource element.
        /// </summary>
        [XmlAttribute]
        public int UID { get; set; }
        [XmlAttribute]
        public string UniqueName { get; set; }
        /// <summary>
        /// Not serialized. After the export hook runs, ExportInfo.UpdateData removes every resource
        /// that has this flag set.
        /// </summary>
        [XmlIgnore]
        public bool Ignore { get; set; }
    }
}
