using System;
using System.Xml.Serialization;
using Debug = System.Diagnostics.Debug;

namespace SOLDEVO.Briefcase.Common
{
    /// <summary>
    /// Настройки обработчика запросов жителей, который создает на них запросы в Дело.
    /// </summary>
    [Serializable]
    public class RequestCreateSettings : EmailBaseSettings
    {
        #region Свойства

        /// <summary>
        /// Email-адрес, куда пересылать неразобранные сообщения.
        /// </summary>
        [XmlIgnore]
        public virtual string BounceAddress { get; set; }

        /// <summary>
        /// Максимальная суммарная длина присоединенных файлов в КБ.
        /// </summary>
        [XmlIgnore]
        public virtual int MaxAllAttachmentsLength { get; set; }

        /// <summary>
        /// Отправлять уведомления без вложений.
        /// </summary>
        [XmlIgnore]
        public virtual bool SendNotificationsWithNoAttachments { get; set; }

        /// <summary>
        /// Отправлять связанные документы
        /// </summary>
        [XmlIgnore]
        public virtual bool SendLinkedDocuments { get; set; }

        /// <summary>
        /// Не отправлять файлы с расширением EDELO
        /// </summary>
        [XmlIgnore]
        public virtual bool DoNotSendResFiles { get; set; }
        #endregion // Свойства
    }
}
