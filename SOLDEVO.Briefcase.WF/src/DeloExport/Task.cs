using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Briraria.Delo96.Api.Entities;

namespace SOLDEVO.Briefcase.WF.DeloExport
{
    /// <summary>
    /// Поручение
    /// </summary>
    [Serializable]
    public class Task:DeloEntity
    {
        /// <summary>
        /// Внутренний номер связанного поручения
        /// </summary>
        [XmlAttribute()]
        public System.Int32 Parent { get; set; }
        /// <summary>
        /// Количество связанных поручений
        /// </summary>
        [XmlAttribute()]
        public System.Int32 Children { get; set; }
        /// <summary>
        /// Тип поручения: 0 - обычное поручение, 1 - поручение рассмотрения, 2 - поручение выполнения
        /// </summary>
        public TASK_TYPE TaskType { get; set; }
        /// <summary>
        /// Класс поручения
        /// </summary>
        public TASK_CLASS TaskClass { get; set; }
        /// <summary>
        /// Вид поручения
        /// </summary>
        public TASK_KIND TaskKind { get; set; }
        /// <summary>
        /// Контакт - Автор поручения
        /// </summary>
        public Contact Author { get; set; }
        /// <summary>
        /// Контакт - Автор исполнения
        /// </summary>
        public Contact Executionist { get; set; }
        /// <summary>
        /// Контакт - Адресат по чужому поручению
        /// </summary>
        public Contact AttendanceContact { get; set; }
        /// <summary>
        /// Контакт - Доверенное лицо
        /// </summary>
        public Contact Confidence { get; set; }
        /// <summary>
        /// Адресат по тексту доверенности
        /// </summary>
        public string ConfidenceAddressee { get; set; }
        /// <summary>
        /// Группа объектов
        /// </summary>
        public Group Group { get; set; }
        /// <summary>
        /// Срок исполнения
        /// </summary>
        public System.DateTime TermExecution { get; set; }
        /// <summary>
        /// Срок рассмотрения
        /// </summary>
        public System.DateTime TermEndorsement { get; set; }
        /// <summary>
        /// Рубрика
        /// </summary>
        public Rubric Rubric { get; set; }
        /// <summary>
        /// Nullable surrogate: the ResultObligatory element is written only when a value is set.
        /// The surrogate getter must not run while the value is null, which the Specified flag
        /// below ensures.
        /// </summary>
        [XmlIgnore]
        public System.Nullable<bool> ResultObligatory { get; set; }
        [XmlElement("ResultObligatory")]
        public bool _xmlSurrogateResultObligatory
        {
            get { return ResultObligatory.Value; }
            set { ResultObligatory = value; }
        }
        [XmlIgnore]
        public bool _xmlSurrogateResultObligatorySpecified
        {
            get { return ResultObligatory != null; }
            set { if (!value) ResultObligatory = null; }
        }
        public string Annotation { get; set; }
        /// <summary>
        /// Same nullable surrogate scheme as ResultObligatory.
        /// </summary>
        [XmlIgnore]
        public System.Nullable<bool> PrintBrief { get; set; }
        [XmlElement("PrintBrief")]
        public bool _xmlSurrogatePrintBrief
        {
            get { return PrintBrief.Value; }
            set { PrintBrief = value; }
        }
        [XmlIgnore]
        public bool _xmlSurrogatePrintBriefSpecified
        {
            get { return PrintBrief != null; }
            set { if (!value) PrintBrief = null; }
        }
        /// <summary>
        /// Автор советующий поручение
        /// </summary>
        public string AuthorAdvice { get; set; }
        /// <summary>
        /// Связанные документы
        /// </summary>
        [XmlArrayItem("DocInfo")]
        public List<DocumentInfo> LinkedDocuments { get; set; }
        /// <summary>
        /// Исполнение
        /// </summary>
        public Execution Execution { get; set; }
        /// <summary>
        /// Статус исполнения
        /// </summary>
        public ExecutionStatus ExecutionStatus { get; set; }
        /// <summary>
        /// Файл(ы)
        /// </summary>
        [XmlArrayItem("DeloFile")]
        public List<DeloFile> Files { get; set; }
        /// <summary>
        /// Примечание
        /// </summary>
        public string Note { get; set; }
        /// <summary>
        /// Контрольная информация
        /// </summary>
        public TaskControl Control { get; set; }
        /// <summary>
        /// Автор отмены
        /// </summary>
        public OfficialPerson AuthorCancel { get; set; }
        /// <summary>
        /// Контакт - Автор
        /// </summary>
        [XmlIgnore]
        public Contact ContactAuthor { get; set; }
        /// <summary>
        /// Контакт - Автор исполнения
        /// </summary>
        [XmlIgnore]
        public Contact ContactExecutionist { get; set; }
        /// <summary>
        /// Контакт - Адресат по чужому поручению
        /// </summary>
        [XmlIgnore]
        public Contact ContactAttendance { get; set; }
        /// <summary>
        /// Контакт - Доверенное лицо
        /// </summary>
        [XmlIgnore]
        public Contact ContactConfidence { get; set; }
        /// <summary>
        /// Contact links are kept in memory only and never written to the XML.
        /// </summary>
        [XmlIgnore]
        public Contact ContactAuthorAdvice { get; set; }
        [XmlIgnore]
        public Contact ContactAuthorCancel { get; set; }
        /// <summary>
        /// Системная информация
        /// </summary>
        [XmlIgnore]
        public object Database { get; set; }

    }
    /// <summary>
    /// Контрольная информация
    /// </summary>
    [Serializable]
    public class TaskControl
    {
        /// <summary>
        /// Контроль исполнения
        /// </summary>
        public Control_Execution Execution { get; set; }
        /// <summary>
        /// Контроль результата
        /// </summary>
        public Control_Result Result { get; set; }
        /// <summary>
        /// Контроль рассмотрения
        /// </summary>
        public Control_Endorsement Endorsement { get; set; }
        /// <summary>
        /// Глобальный контроль
        /// </summary>
        public Control_Global Global { get; set; }
    }
    /// <summary>
    /// Контроль исполнения
    /// </summary>
    [Serializable]
    public class Control_Execution
    {
        /// <summary>
        /// Снимается ли с контроля
        /// </summary>
        [XmlIgnore]
        public System.Nullable<bool> DoneTask { get; set; }
        /// <summary>
        /// The DoneTask element appears only when the nullable has a value.
        /// </summary>
        [XmlElement("DoneTask")]
        public bool _xmlSurrogateDoneTask
        {
            get { return DoneTask.Value; }
            set { DoneTask = value; }
        }
        [XmlIgnore]
        public bool _xmlSurrogateDoneTaskSpecified
        {
            get { return DoneTask != null; }
            set { if (!value) DoneTask = null; }
        }
        /// <summary>
        /// Группа снятия с контроля
        /// </summary>
        public Group DoneTaskGroup { get; set; }
        /// <summary>
        /// Состояние контроля
        /// </summary>
        public OfficialPerson State { get; set; }
        /// <summary>
        /// Состояние руководителя
        /// </summary>
        public OfficialPerson LeaderState { get; set; }
    }
    /// <summary>
    /// Контроль результата
    /// </summary>
    [Serializable]
    public class Control_Result
    {
        /// <summary>
        /// Срок результата
        /// </summary>
        public System.DateTime TermResult { get; set; }
        /// <summary>
        /// Снимается ли с контроля
        /// </summary>
        [XmlIgnore]
        public System.Nullable<bool> DoneTask { get; set; }
        /// <summary>
        /// Same DoneTask surrogate scheme as Control_Execution.
        /// </summary>
        [XmlElement("DoneTask")]
        public bool _xmlSurrogateDoneTask
        {
            get { return DoneTask.Value; }
            set { DoneTask = value; }
        }
        [XmlIgnore]
        public bool _xmlSurrogateDoneTaskSpecified
        {
            get { return DoneTask != null; }
            set { if (!value) DoneTask = null; }
        }
        /// <summary>
        /// Группа снятия с контроля
        /// </summary>
        public Group DoneTaskGroup { get; set; }
        /// <summary>
        /// Состояние контроля
        /// </summary>
        public OfficialPerson State { get; set; }
        /// <summary>
        /// Состояние руководителя
        /// </summary>
        public OfficialPerson LeaderState { get; set; }
    }
    /// <summary>
    /// Контроль рассмотрения
    /// </summary>
    [Serializable]
    public class Control_Endorsement
    {
        /// <summary>
        /// % выполнения рассмотрения
        /// </summary>
        public string PercentEndorsement { get; set; }
        /// <summary>
        /// Снимается ли с контроля
        /// </summary>
        [XmlIgnore]
        public System.Nullable<bool> DoneTask { get; set; }
        /// <summary>
        /// Same DoneTask surrogate scheme as Control_Execution.
        /// </summary>
        [XmlElement("DoneTask")]
        public bool _xmlSurrogateDoneTask
        {
            get { return DoneTask.Value; }
            set { DoneTask = value; }
        }
        [XmlIgnore]
        public bool _xmlSurrogateDoneTaskSpecified
        {
            get { return DoneTask != null; }
            set { if (!value) DoneTask = null; }
        }
        /// <summary>
        /// Группа снятия с контроля
        /// </summary>
        public Group DoneTaskGroup { get; set; }
        /// <summary>
        /// Состояние контроля
        /// </summary>
        public OfficialPerson State { get; set; }
        /// <summary>
        /// Состояние руководителя
        /// </summary>
        public OfficialPerson LeaderState { get; set; }
    }
    /// <summary>
    /// Глобальный контроль
    /// </summary>
    [Serializable]
    public class Control_Global
    {
        /// <summary>
        /// Вид контроля документа
        /// </summary>
        public string ViewControlDoc { get; set; }
        /// <summary>
        /// Вид контроля поручения
        /// </summary>
        public string ViewControlTask { get; set; }
        /// <summary>
        /// Вид контроля результата
        /// </summary>
        public string ViewControlResult { get; set; }
    }

    /// <summary>
    /// Вид контроля поручения
    /// </summary>
    [Serializable]
    public class DocumentInfo:DeloEntity
    {
        /// <summary>
        /// тип документа
        /// </summary>
        [XmlAttribute]
        public string INCOMING_DOCUMENT { get; set; }
        /// <summary>
        /// Имя документа
        /// </summary>
        [XmlAttribute]
        public string Name { get; set; }
        /// <summary>
        /// Дата регистрации вх документа
        /// </summary>
        [XmlAttribute()]
        public System.DateTime TimestampDateID { get; set; }
        /// <summary>
        /// Число
        /// </summary>
        [XmlAttribute()]
        public System.Int32 DocIndex { get; set; }
        /// <summary>
        /// Внутренний номер Документа
        /// </summary>
        [XmlAttribute()]
        public System.Int32 DocID { get; set; }
        /// <summary>
        /// Номер
        /// </summary>
        [XmlAttribute()]
        public System.Int32 RegNumberIndex { get; set; }
        /// <summary>
        /// Год в номере
        /// </summary>
        [XmlAttribute()]
        public System.Int32 YearIndex { get; set; }
        /// <summary>
        /// Тип регистрации документа
        /// </summary>
        [XmlAttribute]
        public DOC_REGTYPE RegType { get; set; }
        /// <summary>
        /// Причина поручения
        /// </summary>
        public string TaskCause { get; set; }
    }
    /// <summary>
    /// Исполнение
    /// </summary>
    [Serializable]
    public class Execution
    {
        /// <summary>
        /// Количество видов исполнения (для мультивыбора)
        /// </summary>
        public System.Int32 Count { get; set; }
        /// <summary>
        /// Дата исполнения
        /// </summary>
        [XmlElement(DataType = "date")]
        public System.DateTime Date { get; set; }
        /// <summary>
        /// Вид результата
        /// </summary>
        public Category Category { get; set; }
        /// <summary>
        /// Текст результата
        /// </summary>
        public string Text { get; set; }
    }
}
