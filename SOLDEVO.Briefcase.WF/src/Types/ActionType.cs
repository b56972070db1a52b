using System.ComponentModel;
using System.Xml.Serialization;
using Briraria.Delo96.Api;

namespace SOLDEVO.Briefcase.WF.Types
{
    /// <summary>
    /// Тип действия
    /// </summary>
    public enum ActionType
    {
        /// <summary>
        /// Пересылка
        /// </summary>
        [Description("Пересылка")]
        PROCESS_FORWARD,
        /// <summary>
        /// Проект резолюции
        /// </summary>
        [Description("Проект резолюции")]
        PROCESS_RES_PROJECT,
        /// <summary>
        /// Виза
        /// </summary>
        [Description("Виза")]
        PROCESS_VISA,
        /// <summary>
        /// Подпись
        /// </summary>
        [Description("Подпись")]
        PROCESS_SIGN,
        /// <summary>
        /// Инициативный документ
        /// </summary>
        [Description("Инициативный документ")]
        CREATE_INITIATIVE_RESOLUTION,
        /// <summary>
        /// Ответ об исполнении
        /// </summary>
        [Description("Ответ об исполнении")]
        PROCESS_REPLY
    }
}
