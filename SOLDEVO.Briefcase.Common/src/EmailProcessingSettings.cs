using System;
using System.Xml.Serialization;

namespace SOLDEVO.Briefcase.Common
{
    /// <summary>
    /// Настройки обработчика сообщений специализированного бота обработки.
    /// </summary>
    [Serializable]
    public sealed class EmailProcessingSettings: RequestCreateSettings
    {
        #region Свойства
        /// <summary>
        /// В одном емейле выделяются только инициатива (создание запроса на основе файла с меткой Chief) 
        /// и инициатива с дополнительными запросами, остальные отклоняются
        /// </summary>
        [XmlIgnore]
        public bool SingleChiefEmail { get; set; }
        #endregion // Свойства
    }
}
