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
        PROCESS_FORWARD,
        /// <summary>
        /// Проект резолюции
        /// </summary>
        PROCESS_RES_PROJECT,
        /// <summary>
        /// Виза
        /// </summary>
        PROCESS_VISA,
        /// <summary>
        /// Подпись
        /// </summary>
        PROCESS_SIGN,
        /// <summary>
        /// Инициативный документ
        /// </summary>
        CREATE_INITIATIVE_RESOLUTION,
        /// <summary>
        /// Ответ об исполнении
        /// </summary>
        PROCESS_REPLY
    }
}
