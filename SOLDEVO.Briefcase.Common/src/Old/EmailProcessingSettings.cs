using System;

namespace SOLDEVO.Briefcase.Common.Old
{
    /// <summary>
    /// Обработка входящих сообщений
    /// </summary>
    [Serializable]
    public sealed class EmailProcessingSettings : RequestCreateSettings
    {
        /// <summary>
        /// Возможно получение писем только от одного отправителя.
        /// </summary>
        public bool SingleChiefEmail { get; set; }
    }
}
