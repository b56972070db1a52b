/*
 * Defines the XML shape of an exported card, and each class here is a plain object that
 * XmlSerializer turns into XML and reads back. Most optional values use one pattern: a nullable
 * property the serializer ignores, a public surrogate property that the serializer reads and
 * writes, and a matching "Specified" flag that decides whether the surrogate is emitted at all.
 * Date setters relabel every value as local time. Where a class has a non-serialized _Version, the
 * caller must assign it before serializing, because it chooses between a full round-trip timestamp
 * and a date-only string.
 */
using SOLDEVO.Briefcase.Common.DAL;

namespace SOLDEVO.Briefcase.WF.DeloExport
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml;
    using System.Xml.Serialization;
    using log4net;
    using SOLDEVO.Briefcase.Common;

    /// <summary>
    /// One signature record: Type becomes the element's text and every other value is an attribute;
    /// ResourceID, Date and KindID are omitted from the XML while they are null.
    /// </summary>
    [Serializable]
    public class EDS
    {
        /// <summary>
        /// Holds the date after the Date setter has marked it as local; null means the Date
        /// attribute is not written.
        /// </summary>
        private DateTime? _date;

        /// <summary>
        /// Тип ЭЦП (как указан в криптопровайдере).
        /// </summary>
        [XmlText]
        public string Type { get; set; }

        /// <summary>
        /// Положение в контейнере.
        /// </summary>
        [XmlAttribute]
        public string LID { get; set; }

        /// <summary>
        /// Код субъекта ЭЦП.
        /// </summary>
        [XmlIgnore]
        public int? ResourceID { get; set; }

        /// <summary>
        /// The serializer reads this only when the Specified flag below is true, so
        /// ResourceID.Value is never reached with a null there; a direct call with no value throws
        /// InvalidOperationException.
        /// </summary>
        [XmlAttribute("ResourceID", DataType = "int")]
        public int _xmlSurrogateResourceID
        {
            get { return ResourceID.Value; }
            set { ResourceID = value; }
        }

        /// <summary>
        /// XmlSerializer consults this flag before writing the surrogate; assigning false clears
        /// ResourceID, while assigning true changes nothing because the surrogate setter has
        /// already stored the value.
        /// </summary>
        [XmlIgnore]
        public Boolean _xmlSurrogateResourceIDSpecified
        {
            get { return ResourceID.HasValue; }
            set { if (!value) ResourceID = null; }
        }

        /// <summary>
        /// Дата цифровой подписи.
        /// </summary>
        [XmlIgnore]
        public DateTime? Date
        {
            get { return _date; }
            // SpecifyKind only relabels the value and never converts it, so a UTC value keeps its
            // clock reading and is treated as local from then on; null passes through unchanged.
            set { _date = value == null ? value : DateTime.SpecifyKind(value.Value, DateTimeKind.Local); }
        }

        [XmlAttribute("Date")]
        public string _xmlSurrogateDate
        {
            // The "O" pattern writes a round-trip timestamp that includes the local offset; the
            // empty-string branch never reaches the XML because the Specified flag is then false.
            get { return Date == null ? "" : Date.Value.ToString("O"); }
            // DateTime.Parse uses the current culture and turns a string that carries an offset
            // into local time before the setter relabels it; an empty or malformed attribute
            // throws FormatException.
            set { Date = DateTime.Parse(value); }
        }

        [XmlIgnore]
        public Boolean _xmlSurrogateDateSpecified
        {
            get { return Date == null ? false : true; }
            set { if (!value) Date = null; }
        }

        /// <summary>
        /// Вид подписи (1 - довер., 0 - дайджест).
        /// </summary>
        [XmlIgnore]
        public EDSKind? KindID { get; set; }

        /// <summary>
        /// Casts between the enum and an integer in both directions; an integer on input is
        /// accepted even if no EDSKind member has that value.
        /// </summary>
        [XmlAttribute("KindID")]
        public Int32 _xmlSurrogateKindID
        {
            get { return (Int32)KindID.Value; }
            set { KindID = (EDSKind)value; }
        }

        [XmlIgnore]
        public Boolean _xmlSurrogateKindIDSpecified
        {
            get { return KindID == null ? false : true; }
            set { if (!value) KindID = null; }
        }

        /// <summary>
        /// Сертификат.
        /// </summary>
        [XmlAttribute]
        public string Certificate { get; set; }
    }

    /// <summary>
    /// Both children are written as nested elements, and a child that is null is left out.
    /// </summary>
    [Serializable]
    public class DocumentAuthor
    {
        public Contact Contact { get; set; }

        public RegistrationInfo RegistrationInfo { get; set; }
    }

    [Serializable]
    public class Visa
    {
        /// <summary>
        /// Дата визирования.
        /// </summary>
        private DateTime? _signDate;

        /// <summary>
        /// Not serialized, so after reading it is null; SignDate keeps its time part only when this
        /// is exactly "1.1".
        /// </summary>
        [XmlIgnore]
        public string _Version { get; set; }

        /// <summary>
        /// Код записи визы.
        /// </summary>
        public string LID { get; set; }

        public Contact Contact { get; set; }

        [XmlIgnore]
        public DateTime? SignDate
        {
            get { return _signDate; }
            set { _signDate = value == null ? value : DateTime.SpecifyKind(value.Value, DateTimeKind.Local); }
        }

        /// <summary>
        /// Дата визирования.
        /// </summary>
        [XmlElement("SignDate")]
        public string _xmlSurrogateSignDate
        {
            // With _Version "1.1" the full "O" timestamp is written; with any other value,
            // including null, only year-month-day is kept, and reading that back produces midnight
            // local time.
            get { return SignDate == null ? "" : (_Version == "1.1") ? SignDate.Value.ToString("O") : SignDate.Value.ToString("yyyy-MM-dd"); }
            set { SignDate = DateTime.Parse(value); }
        }

        [XmlIgnore]
        public Boolean _xmlSurrogateSignDateSpecified
        {
            get { return SignDate == null ? false : true; }
            set { if (!value) SignDate = null; }
        }

        /// <summary>
        /// Содержание визы.
        /// </summary>
        public string VisaInfo { get; set; }
    }

    /// <summary>
    /// Unlike Visa, both of its dates are always written in the full "O" form whatever _Version
    /// holds; the Kind enum is written as an attribute.
    /// </summary>
    [Serializable]
    public class Approval : DeloEntity
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(Approval));

        /// <summary>
        /// None of this class's getters read this value.
        /// </summary>
        [XmlIgnore]
        public string _Version { get; set; }

        /// <summary>
        /// Вид согласования.
        /// </summary>
        [XmlAttribute]
        public ApprovalKind Kind { get; set; }

        public Contact Contact { get; set; }

        /// <summary>
        /// Дата согласования.
        /// </summary>
        private DateTime? _signDate;

        [XmlIgnore]
        public DateTime? SignDate
        {
            get { return _signDate; }
            set { _signDate = value == null ? value : DateTime.SpecifyKind(value.Value, DateTimeKind.Local); }
        }

        [XmlElement("SignDate")]
        public string _xmlSurrogateSignDate
        {
            get { return SignDate == null ? "" : SignDate.Value.ToString("O"); }
            set { SignDate = DateTime.Parse(value); }
        }

        [XmlIgnore]
        public Boolean _xmlSurrogateSignDateSpecified
        {
            get { return SignDate == null ? false : true; }
            set { if (!value) SignDate = null; }
        }

        /// <summary>
        /// Установлен срок исполнения.
        /// </summary>
        private DateTime? _termDate;

        /// <summary>
        /// Установленный срок исполнения.
        /// </summary>
        [XmlIgnore]
        public DateTime? TermDate
        {
            get { return _termDate; }
            // Writes the incoming value and its relabeled form to the debug log before storing,
            // and logs only when a value is present.
            set
            {
                if (value.HasValue)
                {
                    Logger.Debug("TermDate: " + value.Value.ToString("O"));
                    Logger.Debug("TermDate (localized): " + DateTime.SpecifyKind(value.Value, DateTimeKind.Local).ToString("O"));
                }
                _termDate = value == null ? value : DateTime.SpecifyKind(value.Value, DateTimeKind.Local);
            }
        }

        /// <summary>
        /// Written as a child element and left out when TermDate is null, through the Specified
        /// flag below.
        /// </summary>
        [XmlElement("TermDate")]
        public string _xmlSurrogateTermDate
        {
            get { return TermDate == null ? "" : TermDate.Value.ToString("O"); }
            set { TermDate = DateTime.Parse(value); }
        }

        [XmlIgnore]
        public Boolean _xmlSurrogateTermDateSpecified
        {
            get { return TermDate == null ? false : true; }
            set { if (!value) TermDate = null; }
        }

        /// <summary>
        /// Ключевое поручение (не используется).
        /// </summary>
        [XmlAttribute]
        public bool Key { get; set; }

        /// <summary>
        /// Основной текст согласования.
        /// </summary>
        public string MainInfo { get; set; }

        /// <summary>
        /// Дополнительный текст согласования.
        /// </summary>
        public string AddInfo { get; set; }

        /// <summary>
        /// Файлы.
        /// </summary>
        [XmlElement]
        public List<DeloFile> File { get; set; }
    }

    /// <summary>
    /// Wraps a single Contact so that it is nested inside an Addressee element.
    /// </summary>
    [Serializable]
    public class Addressee
    {
        public Contact Contact { get; set; }
    }

    /// <summary>
    /// Wraps a single Contact so that it is nested inside a Writer element.
    /// </summary>
    [Serializable]
    public class Writer
    {
        public Contact Contact { get; set; }
    }

    /// <summary>
    /// A typed extra field: Name, Group and Type are attributes, and the value becomes the
    /// element's text, formatted according to Type.
    /// </summary>
    [Serializable]
    public class AdditionalField
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Group { get; set; }

        [XmlAttribute]
        public AdditionalFieldType Type { get; set; }

        /// <summary>
        /// After reading, this holds a string, DateTime, decimal or bool that matches Type, or null
        /// when the text was empty.
        /// </summary>
        [XmlIgnore]
        public Object Value { get; set; }

        [XmlText]
        public string _xmlSurrogateValue
        {
            get
            {
                // A conversion failure yields null instead of an exception, so the element is
                // written without text; only an unknown Type throws.
                switch (Type)
                {
                    case AdditionalFieldType.Text:
                        try { return Value == null ? null : Value.ToString(); }
                        catch (Exception) { return null; }

                    case AdditionalFieldType.Date:
                        // Only the date part is written, so any time of day held in Value is
                        // dropped.
                        try { return Value == null ? null : Convert.ToDateTime(Value).ToString("yyyy-MM-dd"); }
                        catch (Exception) { return null; }

                    case AdditionalFieldType.Decimal:
                        // The invariant culture always uses a dot as the separator, so 1234.5m is
                        // written as "1234.5" whatever the machine's locale.
                        try { return Value == null ? null : Convert.ToDecimal(Value).ToString("G", System.Globalization.CultureInfo.InvariantCulture); }
                        catch (Exception) { return null; }

                    case AdditionalFieldType.Flag:
                        // Boolean.ToString gives "True" or "False".
                        try { return Value == null ? null : Convert.ToBoolean(Value).ToString(); }
                        catch (Exception) { return null; }

                    default:
                        // Any Type outside the four handled kinds makes serialization fail.
                        throw new Exception(string.Format("Неизвестный тип реквизита: Type = {0}.", Type));
                }
            }

            set
            {
                // Relies on Type already being set; XmlSerializer reads attributes before element
                // text, so the Type attribute is applied first.
                switch (Type)
                {
                    case AdditionalFieldType.Text: Value = value; break;
                    // ParseExact accepts only the "yyyy-MM-dd" form, and any other form throws
                    // FormatException.
                    case AdditionalFieldType.Date: Value = string.IsNullOrEmpty(value) ? null : (Object)DateTime.ParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); break;
                    case AdditionalFieldType.Decimal: Value = string.IsNullOrEmpty(value) ? null : (Object)Decimal.Parse(value, System.Globalization.CultureInfo.InvariantCulture); break;
                    // Boolean.Parse ignores case but rejects numeric forms such as "1".
                    case AdditionalFieldType.Flag: Value = string.IsNullOrEmpty(value) ? null : (Object)Boolean.Parse(value); break;
                    default: throw new Exception(string.Format("Неизвестный тип реквизита: Type = {0}.", Type));
                }
            }
        }
    }

    /// <summary>
    /// A link to another document; Ignore stays in memory only and never appears in the XML.
    /// </summary>
    [Serializable]
    public class Link
    {
        [XmlAttribute]
        public string LID { get; set; }

        [XmlAttribute]
        public string DocumentID { get; set; }

        [XmlAttribute]
        public string Description { get; set; }

        [XmlAttribute]
        public string URLString { get; set; }

        [XmlIgnore]
        public Boolean Ignore { get; set; }

        public LinkType LinkType { get; set; }
    }

    /// <summary>
    /// _Version is not serialized and the constructor does not hand it to the tasks in the list.
    /// </summary>
    [Serializable]
    public class TaskList
    {
        [XmlIgnore]
        public string _Version { get; set; }

        /// <summary>
        /// Starts the list empty so that tasks can be added at once and deserialized items have a
        /// list to append to.
        /// </summary>
        public TaskList()
        {
            Task = new List<Task>();
        }

        [XmlElement]
        public List<Task> Task { get; set; }
    }

    /// <summary>
    /// A task record whose optional Type and Privacy use the surrogate and Specified pattern;
    /// Author, Control, Category and Parent are nested elements.
    /// </summary>
    [Serializable]
    public class Task : DeloEntity
    {
        private string _version;

        /// <summary>
        /// Forwards the value to Author only if Author is already assigned at that moment, so
        /// Author must be set first; Control's _Version is not touched and has to be set
        /// separately.
        /// </summary>
        [XmlIgnore]
        public string _Version { get { return _version; } set { _version = value; if (Author != null) Author._Version = value; } }

        /// <summary>
        /// Starts every list empty so that callers and the deserializer can append without a null
        /// check.
        /// </summary>
        public Task()
        {
            File = new List<DeloFile>();
            Executor = new List<Executor>();
            AdditionalField = new List<AdditionalField>();
        }

        /// <summary>
        /// Код поручения.
        /// </summary>
        [XmlAttribute]
        public string TaskID { get; set; }

        /// <summary>
        /// Ключевое поручение (не используется).
        /// </summary>
        [XmlAttribute]
        public bool Key { get; set; }

        /// <summary>
        /// Связь с документом (код документа).
        /// </summary>
        [XmlAttribute]
        public string DocumentID { get; set; }

        /// <summary>
        /// Связь с поручением (код родительского поручения).
        /// </summary>
        [XmlAttribute]
        public string ParentID { get; set; }

        [XmlIgnore]
        public TaskType? Type { get; set; }

        /// <summary>
        /// Reached by the serializer only when Type has a value, as guarded by the flag below.
        /// </summary>
        [XmlAttribute("Type")]
        public TaskType _xmlSurrogateType
        {
            get { return Type.Value; }
            set { Type = value; }
        }

        [XmlIgnore]
        public Boolean _xmlSurrogateTypeSpecified
        {
            get { return Type == null ? false : true; }
            set { if (!value) Type = null; }
        }

        /// <summary>
        /// Конфиденциальное поручение.
        /// </summary>
        [XmlIgnore]
        public bool? Privacy { get; set; }

        /// <summary>
        /// Reached by the serializer only when Privacy has a value; a direct call with null throws
        /// InvalidOperationException.
        /// </summary>
        [XmlAttribute("Privacy")]
        public bool _xmlSurrogatePrivacy
        {
            get { return Privacy.Value; }
            set { Privacy = value; }
        }

        [XmlIgnore]
        public Boolean _xmlSurrogatePrivacySpecified
        {
            get { return Privacy == null ? false : true; }
            set { if (!value) Privacy = null; }
        }

        /// <summary>
        /// Номер поручения.
        /// </summary>
        public string Number { get; set; }

        /// <summary>
        /// Its SignDate format depends on its own _Version, which the Task._Version setter copies
        /// in.
        /// </summary>
        public ResolutionAuthor Author { get; set; }

        /// <summary>
        /// Текст поручения.
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Файлы.
        /// </summary>
        [XmlElement]
        public List<DeloFile> File { get; set; }

        /// <summary>
        /// Исполнители.
        /// </summary>
        [XmlElement]
        public List<Executor> Executor { get; set; }

        /// <summary>
        /// Each field is written as a repeated AdditionalField element with no wrapping element.
        /// </summary>
        [XmlElement]
        public List<AdditionalField> AdditionalField { get; set; }

        public Control Control { get; set; }

        /// <summary>
        /// Примечания.
        /// </summary>
        public string Note { get; set; }

        /// <summary>
        /// Категория поручения.
        /// </summary>
        public Category Category { get; set; }

        /// <summary>
        /// Родительский документ.
        /// </summary>
        public Parent Parent { get; set; }

        /// <summary>
        /// Has no attribute marker, so it is written as a child element holding true or false.
        /// </summary>
        public bool IsProject { get; set; }

        /// <summary>
        /// Stays in memory only and is never written.
        /// </summary>
        [XmlIgnore]
        public int? Weight { get; set; }
    }

    /// <summary>
    /// Formats SignDate by the same rule as Visa: a full timestamp when _Version is "1.1", and date
    /// only otherwise.
    /// </summary>
    [Serializable]
    public class ResolutionAuthor
    {
        private DateTime? _signDate;

        [XmlIgnore]
        public string _Version { get; set; }

        public Contact Contact { get; set; }

        [XmlIgnore]
        public DateTime? SignDate
        {
            get { return _signDate; }
            set { _signDate = value == null ? value : DateTime.SpecifyKind(value.Value, DateTimeKind.Local); }
        }

        /// <summary>
        /// Дата создания поручения.
        /// </summary>
        [XmlElement("SignDate")]
        public string _xmlSurrogateSignDate
        {
            get { return SignDate == null ? "" : (_Version == "1.1") ? SignDate.Value.ToString("O") : SignDate.Value.ToString("yyyy-MM-dd"); }
            set { SignDate = DateTime.Parse(value); }
        }

        [XmlIgnore]
        public Boolean _xmlSurrogateSignDateSpecified
        {
            get { return SignDate == null ? false : true; }
            set { if (!value) SignDate = null; }
        }
    }

    /// <summary>
    /// A task executor with its own files, where Responsible and ISN_DEPARTMENT are attributes.
    /// </summary>
    [Serializable]
    public class Executor : DeloEntity
    {
        /// <summary>
        /// Starts the file list empty so that it can be appended to directly.
        /// </summary>
        public Executor()
        {
            File = new List<DeloFile>();
        }

        /// <summary>
        /// Отметка "Ответственный".
        /// </summary>
        [XmlAttribute]
        public bool Responsible { get; set; }

        [XmlAttribute]
        public Int32 ISN_DEPARTMENT { get; set; }

        public Contact Contact { get; set; }

        /// <summary>
        /// Текст исполнения.
        /// </summary>
        public string Text { get; set; }

        private DateTime? _date;

        /// <summary>
        /// Дата исполнения.
        /// </summary>
        [XmlIgnore]
        public DateTime? Date
        {
            get { return _date; }
            set { _date = value == null ? value : DateTime.SpecifyKind(value.Value, DateTimeKind.Local); }
        }

        /// <summary>
        /// Unlike the other dates that depend on _Version, this one is always written in the full
        /// "O" form.
        /// </summary>
        [XmlElement("Date")]
        public string _xmlSurrogateDate
        {
            get { return Date == null ? "" : Date.Value.ToString("O"); }
            set { Date = DateTime.Parse(value); }
        }

        [XmlIgnore]
        public Boolean _xmlSurrogateDateSpecified
        {
            get { return Date == null ? false : true; }
            set { if (!value) Date = null; }
        }

        /// <summary>
        /// Статус исполнения.
        /// </summary>
        public ExecutionStatus Status { get; set; }

        /// <summary>
        /// Файлы.
        /// </summary>
        [XmlElement]
        public List<DeloFile> File { get; set; }
    }

    /// <summary>
    /// Deadline and FactDate follow the "1.1" rule through this class's _Version; State is an
    /// attribute and is left out when it is null.
    /// </summary>
    [Serializable]
    public class Control
    {
        [XmlIgnore]
        public ControlState? State { get; set; }

        [XmlAttribute("State")]
        public ControlState _xmlSurrogateState
        {
            // Reached by the serializer only when State has a value, as guarded by the flag below.
            get { return State.Value; }
            set { State = value; }
        }

        [XmlIgnore]
        public Boolean _xmlSurrogateStateSpecified
        {
            get { return State == null ? false : true; }
            set { if (!value) State = null; }
        }

        public Contact Contact { get; set; }

        [XmlIgnore]
        public string _Version { get; set; }

        private DateTime? _deadLine;

        [XmlIgnore]
        public DateTime? Deadline
        {
            get { return _deadLine; }
            set { _deadLine = value == null ? value : DateTime.SpecifyKind(value.Value, DateTimeKind.Local); }
        }

        [XmlElement("Deadline")]
        public string _xmlSurrogateDeadline
        {
            // With _Version "1.1" a full timestamp is written; with any other value only the date
            // is kept.
            get { return Deadline == null ? "" : (_Version == "1.1") ? Deadline.Value.ToString("O") : Deadline.Value.ToString("yyyy-MM-dd"); }
            set { Deadline = DateTime.Parse(value); }
        }

        [XmlIgnore]
        public Boolean _xmlSurrogateDeadlineSpecified
        {
            get { return Deadline == null ? false : true; }
            set { if (!value) Deadline = null; }
        }

        /// <summary>
        /// Инструкция.
        /// </summary>
        public string Summary { get; set; }

        private DateTime? _factDate;

        /// <summary>
        /// Фактическая дата исполнения.
        /// </summary>
        [XmlIgnore]
        public DateTime? FactDate
        {
            get { return _factDate; }
            set { _factDate = value == null ? value : DateTime.SpecifyKind(value.Value, DateTimeKind.Local); }
        }

        [XmlElement("FactDate")]
        public string _xmlSurrogateFactDate
        {
            // Uses the same version rule as Deadline.
            get { return FactDate == null ? "" : (_Version == "1.1") ? FactDate.Value.ToString("O") : FactDate.Value.ToString("yyyy-MM-dd"); }
            set { FactDate = DateTime.Parse(value); }
        }

        [XmlIgnore]
        public Boolean _xmlSurrogateFactDateSpecified
        {
            get { return FactDate == null ? false : true; }
            set { if (!value) FactDate = null; }
        }

        public string Resume { get; set; }
    }

    [Serializable]
    public class Parent
    {
        /// <summary>
        /// Код карточки родительского документа.
        /// </summary>
        [XmlAttribute]
        public string DocumentID { get; set; }

        /// <summary>
        /// Код родительского поручения.
        /// </summary>
        [XmlAttribute]
        public string TaskID { get; set; }
    }

    /// <summary>
    /// XmlRoot renames the root element to User when this class is serialized on its own.
    /// </summary>
    [Serializable]
    [XmlRoot("User")]
    public class RegisteredUser
    {
        /// <summary>
        /// Not nullable, so an unset value stays DateTime.MinValue, which the Specified rule below
        /// treats as absent.
        /// </summary>
        private DateTime _phTimeSamp;

        [XmlAttribute]
        public int Id { get; set; }

        [XmlAttribute]
        public string LID { get; set; }

        [XmlAttribute]
        public string Value { get; set; }

        [XmlAttribute]
        public string FIO { get; set; }

        [XmlAttribute]
        public string Post { get; set; }

        [XmlAttribute]
        public string Organization { get; set; }

        [XmlAttribute]
        public string CopyAdresses { get; set; }

        [XmlAttribute]
        public string MirrorAddresses { get; set; }

        [XmlIgnore]
        public DateTime PhotoTimestamp
        {
            get { return _phTimeSamp; }
            set { _phTimeSamp = DateTime.SpecifyKind(value, DateTimeKind.Local); }
        }

        [XmlAttribute("PhotoTimestamp")]
        public string _xmlSurrogatePhotoTimestamp
        {
            // Returns null when the timestamp is not considered set, and XmlSerializer writes no
            // attribute for a null string.
            get { return _xmlSurrogatePhotoTimestampSpecified ? PhotoTimestamp.ToString("O") : null; }
            // An empty or malformed attribute makes DateTime.Parse throw FormatException.
            set { PhotoTimestamp = DateTime.Parse(value); }
        }

        [XmlAttribute]
        public string Chief { get; set; }

        /// <summary>
        /// Returns true only for a timestamp less than thirty years before the current time:
        /// MinValue gives false, a value forty years back gives false, and yesterday gives true. It
        /// has no setter, so the serializer only reads it.
        /// </summary>
        [XmlIgnore]
        public Boolean _xmlSurrogatePhotoTimestampSpecified { get { return (PhotoTimestamp != DateTime.MinValue) ? PhotoTimestamp > DateTime.Now.AddYears(-30) : false; } }

        /// <summary>
        /// Дата последнего изменения пользователя.
        /// </summary>
        [XmlIgnore]
        public DateTime Changed { get; set; }
    }

    /// <summary>
    /// Папка пользователя.
    /// </summary>
    [Serializable]
    public class UserFolder
    {
        /// <summary>
        /// Only Name, Color, Order, Initial, Style and Comment are written as attributes.
        /// </summary>
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Color { get; set; }

        [XmlAttribute]
        public string Order { get; set; }

        [XmlAttribute]
        public Boolean Initial { get; set; }

        [XmlAttribute]
        public string Style { get; set; }

        [XmlAttribute]
        public string Comment { get; set; }

        /// <summary>
        /// Код.
        /// </summary>
        [XmlIgnore]
        public Int32 Id { get; set; }

        /// <summary>
        /// This and every member below it stay in memory only and are never written to the XML.
        /// </summary>
        [XmlIgnore]
        public Boolean FormattedComment { get; set; }

        [XmlIgnore]
        public Int32 UserId { get; set; }

        [XmlIgnore]
        public string RubricId { get; set; }

        [XmlIgnore]
        public FolderType FolderType { get; set; }
    }
}
