namespace SOLDEVO.Briefcase.WF.Types.Events
{
    // EventType: одно перечисление с 001 (SOLDEVO.Briefcase.Common.AdditionalTypes.EventType).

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
        Resolution,
        /// <summary>
        /// Без пересылки
        /// </summary>
        None
    }
}
