using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SOLDEVO.Briefcase.Common
{
    /// <summary>
    /// Настройки обработчика сообщений специализированного бота отправки сообщений.
    /// </summary>
    [Serializable]
    public sealed class EmailNotificationSinkSettings : BaseSettings
    {
        #region Свойства

        /// <summary>
        /// Основные параметры POP3-сервера.
        /// </summary>
        [XmlIgnore]
        public Pop3ServerSettings Pop3Server { get; set; }

        /// <summary>
        /// Период получения писем.
        /// </summary>
        [XmlIgnore]
        public int ReceivePeriod { get; set; }

        /// <summary>
        /// Список имен воркфлоу, которые генерируются при получении писем и не требуют обработки.
        /// </summary>
        [XmlIgnore]
        public List<WorkflowSettings> WorkflowList { get; set; }
        #endregion // Свойства
    }
}
