using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SOLDEVO.Briefcase.Common
{
    /// <summary>
    /// Настройки процесса отсылки информационных сообщений при запуске системы
    /// </summary>
    [Serializable]
    public sealed class SendingOfInitializingMessageSettings : EmailBaseSettings
    {
        /// <summary>
        /// Дата последнего запуска системы
        /// </summary>
        [XmlIgnore]
        public DateTime InitializingDate { get; set; }

        /// <summary>
        /// ID конфигураций руководителей, которым в момент запуска системы осуществлялись какие-либо операции
        /// </summary>
        [XmlIgnore]
        public List<int> InitializingChiefs { get; set; }
    }
}
