using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SOLDEVO.Briefcase.WF.Types
{
    /// <summary>
    /// Операция (Operation.xml): что руководитель сделал с событием на устройстве,
    /// и что отправляется ему вместе с запросом
    /// </summary>
    [Serializable]
    public class Operation
    {
        public ActionType Action { get; set; }
        /// <summary>
        /// Файлы, приложенные к ответу
        /// </summary>
        [XmlElement("File")]
        public List<FileOperation> File { get; set; }
        private InitiativeResolution _initiativeResolution;

        /// <summary>
        /// Инициативная резолюция; в ответе на запрос (ResProject без InitiativeResolution) - проект резолюции ответа
        /// </summary>
        public InitiativeResolution InitiativeResolution
        {
            get { return _initiativeResolution ?? (ResProject == null ? null : new InitiativeResolution { ResProject = ResProject }); }
            set { _initiativeResolution = value; }
        }

        public bool ShouldSerializeInitiativeResolution()
        {
            return _initiativeResolution != null;
        }

        public ResProject ResProject { get; set; }
        public Visa Visa { get; set; }
        public Sign Sign { get; set; }
        public Reply Reply { get; set; }
    }

    /// <summary>
    /// Файл операции
    /// </summary>
    [Serializable]
    public class FileOperation
    {
        /// <summary>
        /// ISN заменяемого файла РК (пусто для нового файла)
        /// </summary>
        public string Id { get; set; }
        public string AttachmentName { get; set; }
        public bool Secure { get; set; }
        /// <summary>
        /// Описание файла РК (пусто - описание строится по действию)
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// ЭЦП файла
        /// </summary>
        public EDSInfo EDS { get; set; }
        /// <summary>
        /// ЭЦП оригинального (заменяемого) файла
        /// </summary>
        public EDSInfo EDSOriginal { get; set; }
    }

    /// <summary>
    /// Файл электронной подписи, приложенный к ответу
    /// </summary>
    [Serializable]
    public class EDSInfo
    {
        public string AttachmentName { get; set; }
        public DateTime Date { get; set; }
        public string CertificateOwner { get; set; }
    }

    /// <summary>
    /// Проект резолюции
    /// </summary>
    [Serializable]
    public class ResProject
    {
        public DateTime? Deadline { get; set; }
        public string Text { get; set; }
        public Category Category { get; set; }
        /// <summary>
        /// Контролёр (ISN подразделения)
        /// </summary>
        public string Controller { get; set; }
        [XmlElement("Executor")]
        public List<Executor> Executor { get; set; }
        /// <summary>
        /// ISN родительской резолюции
        /// </summary>
        public int ParentId { get; set; }
        public DateTime SignDate { get; set; }
    }

    /// <summary>
    /// Категория резолюции
    /// </summary>
    [Serializable]
    public class Category
    {
        public string Id { get; set; }
    }

    /// <summary>
    /// Исполнитель резолюции: Id - ISN подразделения (пусто, если исполнитель не выбран из справочника), Value - имя
    /// </summary>
    [Serializable]
    public class Executor
    {
        public string Id { get; set; }
        public string Value { get; set; }
        public bool Responsible { get; set; }
    }

    /// <summary>
    /// Инициативная резолюция
    /// </summary>
    [Serializable]
    public class InitiativeResolution
    {
        /// <summary>
        /// ISN документа (пусто - документ создаётся)
        /// </summary>
        public string DocumentId { get; set; }
        public int ParentId { get; set; }
        public ResProject ResProject { get; set; }
        [XmlElement("File")]
        public List<FileOperation> File { get; set; }
    }

    /// <summary>
    /// Виза
    /// </summary>
    [Serializable]
    public class Visa
    {
        public string Comment { get; set; }
        public DateTime SignDate { get; set; }
        public VisaType VisaType { get; set; }
    }

    /// <summary>
    /// Вид визы
    /// </summary>
    [Serializable]
    public class VisaType
    {
        public string Id { get; set; }
    }

    /// <summary>
    /// Подпись
    /// </summary>
    [Serializable]
    public class Sign
    {
        public string Comment { get; set; }
        public bool IsSign { get; set; }
        public DateTime SignDate { get; set; }
    }

    /// <summary>
    /// Отчёт об исполнении
    /// </summary>
    [Serializable]
    public class Reply
    {
        public int ResolutionId { get; set; }
        public string Text { get; set; }
        public DateTime ReplyDate { get; set; }
        public int StatusId { get; set; }
    }
}
