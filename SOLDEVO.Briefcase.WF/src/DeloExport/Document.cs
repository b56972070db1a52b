/*
 * Defines the serializable shape of documents in the export XML: DocumentList holds Document
 * entries, and each carries registration data, classifiers, files and nested lists of people and
 * links. Optional scalar values are kept as nullable properties hidden from the serializer. Each
 * is exposed through a non-null surrogate paired with a ...Specified flag, so an unset value is
 * left out of the XML and a missing one reads back as null. Date setters relabel values as local
 * time, and timestamps travel as round-trip strings. Members marked XmlIgnore, such as docKind and
 * folders, stay in memory only.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using SOLDEVO.Briefcase.WF.Types.Events;
using Briraria.Delo96.Api.Entities;
using SOLDEVO.Briefcase.Common.DAL;
using KIND_DOC = Briraria.Delo96.Api.Entities.KIND_DOC;

namespace SOLDEVO.Briefcase.WF.DeloExport
{
    [Serializable]
    public class DocumentList
    {
        /// <summary>
        /// The list starts empty rather than null, so callers can add documents at once and
        /// ExportInfo.DocumentListSpecified can read Count without a null check.
        /// </summary>
        public DocumentList()
        {
            Document = new List<Document>();
        }

        /// <summary>
        /// XmlElement on the list makes the serializer write each Document as a direct child of
        /// DocumentList, with no extra wrapper element per list.
        /// </summary>
        [XmlElement]
        public List<Document> Document { get; set; }
    }
    /// <summary>
    /// Документ
    /// </summary>
    [Serializable]
    public class Document:DeloEntity
    {
        /// <summary>
        /// Every collection is created empty here, so code that fills a document can call Add
        /// directly. An empty list marked XmlElement produces no elements at all in the output.
        /// </summary>
        public Document()
        {
            Rubric = new List<Rubric>();
            File = new List<DeloFile>();
            Author = new List<DocumentAuthor>();
            Visa = new List<Visa>();
            Approval = new List<Approval>();
            Addressee = new List<Addressee>();
            Writer = new List<Writer>();
            AdditionalField = new List<AdditionalField>();
            Link = new List<Link>();
        }
        /// <summary>
        /// Внутренний номер документа
        /// </summary>
        [XmlAttribute]
        public string DocumentID { get; set; }
        /// <summary>
        /// Kept out of the XML itself; the string surrogate below carries it. The setter relabels
        /// the kind as Local without shifting the clock value, so 10:00 Utc is stored as 10:00
        /// Local.
        /// </summary>
        [XmlIgnore]
        public System.DateTime Timestamp
        {
            get { return _timestamp; }
            set { _timestamp = DateTime.SpecifyKind(value, DateTimeKind.Local); }
        }
        /// <summary>
        /// Written in the round-trip O format, which for a Local value includes the machine's UTC
        /// offset. On reading, DateTime.Parse gives a value that the Timestamp setter again marks
        /// as Local.
        /// </summary>
        [XmlAttribute("Timestamp")]
        public string _xmlSurrogateTimestamp
        {
            get { return Timestamp.ToString("O"); }
            set { Timestamp = DateTime.Parse(value); }
        }
        /// <summary>
        /// тип документ
        /// </summary>
        [XmlAttribute]
        public DocumentType Type { get; set; }
        /// <summary>
        /// Является ли документ основным
        /// </summary>
        [XmlAttribute]
        public bool MainDocument { get; set; }
        /// <summary>
        /// Статус документа
        /// </summary>
        [XmlIgnore]
        public System.Nullable<Status> Status { get; set; }
        /// <summary>
        /// Attribute surrogate for the nullable Status. The getter reads Status.Value, so the
        /// serializer must reach it only when the Specified flag below is true, and that is the
        /// order in which the serializer checks them.
        /// </summary>
        [XmlAttribute("Status")]
        public Status _xmlSurrogateStatus
        {
            get { return Status.Value; }
            set { Status = value; }
        }
        /// <summary>
        /// The serializer checks this flag before writing the Status attribute and sets it when
        /// reading. Setting it to false clears Status back to null.
        /// </summary>
        [XmlIgnore]
        public bool _xmlSurrogateStatusSpecified
        {
            get { return Status != null; }
            set { if (!value) Status = null; }
        }
        /// <summary>
        /// Номер версии
        /// </summary>
        [XmlIgnore]
        public System.Nullable<Int32> Version { get; set; }
        /// <summary>
        /// Same surrogate pattern as Status, written as an xs:int attribute. While Version is null
        /// the attribute is omitted.
        /// </summary>
        [XmlAttribute("Version",DataType="int")]
        public int _xmlSurrogateVersion
        {
            get { return Version.Value; }
            set { Version = value; }
        }
        [XmlIgnore]
        public bool _xmlSurrogateVersionSpecified
        {
            get { return Version != null; }
            set { if (!value) Version = null; }
        }

        /// <summary>
        /// Регистрационная информация
        /// </summary>
        public RegistrationInfo RegistrationInfo { get; set; }
        /// <summary>
        /// Группа объектов
        /// </summary>
        public Group Group { get; set; }
        /// <summary>
        /// Уровень доступа
        /// </summary>
        public Access Access { get; set; }
        /// <summary>
        /// Состав
        /// </summary>
        public string Consists { get; set; }
        /// <summary>
        /// Краткое содержание
        /// </summary>
        public string Annotation { get; set; }
        /// <summary>
        /// Примечание
        /// </summary>
        public string Note { get; set; }
        /// <summary>
        /// Коллективный документ
        /// </summary>
        [XmlIgnore]
        public System.Nullable<bool> Collective { get; set; }
        /// <summary>
        /// Unlike Status and Version, this surrogate is an element rather than an attribute. The
        /// flag below decides whether the Collective element appears.
        /// </summary>
        [XmlElement("Collective")]
        public bool _xmlSurrogateCollective
        {
            get { return Collective.Value; }
            set { Collective = value; }
        }
        [XmlIgnore]
        public bool _xmlSurrogateCollectiveSpecified
        {
            get { return Collective != null; }
            set { if (!value) Collective = null; }
        }
        /// <summary>
        /// Рубрика
        /// </summary>
        [XmlElement()]
        public List<Rubric> Rubric { get; set; }
        /// <summary>
        /// Файл(ы)
        /// </summary>
        [XmlElement]
        public List<DeloFile> File { get; set; }
        /// <summary>
        /// Автор(ы)
        /// </summary>
        [XmlElement]
        public List<DocumentAuthor> Author { get; set; }
        /// <summary>
        /// Виза(ы)
        /// </summary>
        [XmlElement]
        public List<Visa> Visa { get; set; }
        /// <summary>
        /// Согласования
        /// </summary>
        [XmlElement]
        public List<Approval> Approval { get; set; }
        /// <summary>
        /// Адресат(ы)
        /// </summary>
        [XmlElement]
        public List<Addressee> Addressee { get; set; }
        /// <summary>
        /// Вычитка
        /// </summary>
        [XmlElement]
        public List<Writer> Writer { get; set; }
        /// <summary>
        /// Дополнительное поле(я)
        /// </summary>
        [XmlElement]
        public List<AdditionalField> AdditionalField { get; set; }
        /// <summary>
        /// Связанные документы
        /// </summary>
        [XmlElement]
        public List<Link> Link { get; set; }
        /// <summary>
        /// Контрольная информация
        /// </summary>
        public Control Control { get; set; }
        /// <summary>
        /// Список поручений
        /// </summary>
        [XmlElement]
        public TaskList TaskList { get; set; }
        /// <summary>
        /// Because its name is TaskList plus Specified, this read-only flag tells the serializer to
        /// omit the TaskList element when it is null, when its Task list is null, or when that list
        /// is empty.
        /// </summary>
        public bool TaskListSpecified { get { return TaskList!=null && TaskList.Task!=null && TaskList.Task.Count>0; } }
        [XmlIgnore]
        private System.DateTime _timestamp;
        /// <summary>
        /// docKind and folders are never written or read by the serializer; they hold in-memory
        /// data alongside the document.
        /// </summary>
        [XmlIgnore]
        public KIND_DOC docKind { get; set; }
        [XmlIgnore]
        public List<UserFolder> folders { get; set; }
    }
    /// <summary>
    /// Регистрационная информация
    /// </summary>
    [Serializable]
    public class RegistrationInfo
    {
        public string Number { get; set; }
        /// <summary>
        /// DataType date makes the serializer write only the date part and drop the time of day.
        /// The setter relabels the value as Local without changing it.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime Date
        {
            get
            {
                return _date;
            }
            set
            {
                _date = DateTime.SpecifyKind(value, DateTimeKind.Local);
            }
        }
        private DateTime _date;
    }
    /// <summary>
    /// Файл(ы)
    /// </summary>
    [Serializable]
    public class DeloFile:DeloEntity
    {
        /// <summary>
        /// EDS starts empty so entries can be added directly; XmlElement on the list makes each
        /// entry a direct child element.
        /// </summary>
        public DeloFile()
        {
            EDS = new List<EDS>();
        }
        /// <summary>
        /// These three carry no attribute markers, so they are written as child elements, not as
        /// attributes like ResourceID below.
        /// </summary>
        public int EntityIsn { get; set; }
        public int SubEntityIsn { get; set; }
        public string EntityType { get; set; }
        [XmlIgnore]
        public System.Nullable<int> ResourceID { get; set; }
        /// <summary>
        /// ResourceID, OrderNum and Size each follow the nullable surrogate pattern. The int
        /// attribute is written only while the nullable value is set, and a missing attribute
        /// leaves the value null after reading.
        /// </summary>
        [XmlAttribute("ResourceID", DataType = "int")]
        public int _xmlSurrogateResourceID
        {
            get { return ResourceID.Value; }
            set { ResourceID = value; }
        }
        [XmlIgnore]
        public bool _xmlSurrogateResourceIDSpecified
        {
            get { return ResourceID != null; }
            set { if (!value) ResourceID = null; }
        }
        [XmlIgnore]
        public System.Nullable<int> OrderNum { get; set; }
        [XmlAttribute("OrderNum", DataType = "int")]
        public int _xmlSurrogateOrderNum
        {
            get { return OrderNum.Value; }
            set { OrderNum = value; }
        }
        [XmlIgnore]
        public bool _xmlSurrogateOrderNumSpecified
        {
            get { return OrderNum != null; }
            set { if (!value) OrderNum = null; }
        }
        public string Description { get; set; }
        public string Extension { get; set; }
        [XmlIgnore]
        public System.Nullable<int> Size { get; set; }
        [XmlAttribute("Size", DataType = "int")]
        public int _xmlSurrogateSize
        {
            get { return Size.Value; }
            set { Size = value; }
        }
        [XmlIgnore]
        public bool _xmlSurrogateSizeSpecified
        {
            get { return Size != null; }
            set { if (!value) Size = null; }
        }
        [XmlElement()]
        public List<EDS> EDS { get; set; }
    }
}
