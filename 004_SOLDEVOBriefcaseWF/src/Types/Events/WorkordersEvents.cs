using System.ComponentModel;
using Briraria.Delo96.Api;
using SOLDEVO.Briefcase.DomainModel;
using SecurityTask.Exceptions;

namespace SOLDEVO.Briefcase.WF.Types.Events
{
    /// <summary>
    /// Предназначен для хранения информации о результате поручения
    /// </summary>
    public enum EventType
    {
        /// <summary>
        /// Members have no explicit values, so each one's number is its position; inserting or
        /// reordering shifts the numbers of those after it and changes any value already stored or
        /// sent.
        /// </summary>
        [Description("Ознакомление")]
        Forward,
        [Description("Проект резолюции")]
        ResProject,
        [Description("Виза")]
        Visa,
        [Description("Подпись")]
        Sign,
        [Description("Инициативное поручение")]
        InitiativeResolutionDocument,
        /// <summary>
        /// Blank is the last member; new kinds added above it change its number.
        /// </summary>
        [Description("Пустое")]
        Blank,
    }

    /// <summary>
    /// Тип пересылки
    /// </summary>
    public enum ForwardType
    {
        /// <summary>
        /// Пересылка
        /// </summary>
        Forward,
        /// <summary>
        /// Кого нужно
        /// </summary>
        Who,
        /// <summary>
        /// Отправить
        /// </summary>
        Send,
        /// <summary>
        /// Отправить в папку
        /// </summary>
        Folder,
        /// <summary>
        /// Отправить на проект резолюции
        /// </summary>
        Project,
        /// <summary>
        /// Отправить на резолюцию
        /// </summary>
        Resolution
    }
}
