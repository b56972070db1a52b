using System;
using SOLDEVO.Briefcase.Common;

namespace SOLDEVO.Briefcase.Common
{
    /// <summary>
    /// Сообщение об ошибки из клиента
    /// </summary>
    public class LogMessage : IPersistent
    {
        /// <summary>
        /// Уникальный идентификатор сообщения
        /// </summary>
        public virtual Guid Id { get; set; }

        /// <summary>
        /// Версия клиента
        /// </summary>
        public virtual string Version { get; set; }

        /// <summary>
        /// Уровень журнала log4net
        /// </summary>
        public virtual LogLevel LogLevel { get; set; }

        /// <summary>
        /// Время события
        /// </summary>
        public virtual DateTime DateAndTime { get; set; }

        /// <summary>
        /// Имя метода
        /// </summary>
        public virtual string Function { get; set; }

        /// <summary>
        /// Сообщение
        /// </summary>
        public virtual string LogMsg { get; set; }

        /// <summary>
        /// Изменена
        /// </summary>
        public virtual DateTime Changed { get; set; }

        /// <summary>
        /// email пользователя
        /// </summary>
        public virtual string Email { get; set; }

        /// <summary>
        /// Пользователь, к которому относится это сообщение
        /// </summary>
        public virtual User User { get; set; }

        /// <summary>
        /// The name of the screenshot file stored in the message's folder. It is set only for the
        /// message that receives an attached file.
        /// </summary>
        public virtual string Filename { get; set; }

        /// <summary>
        /// Состояние приложения на момент записи
        /// </summary>
        public virtual AppState State { get; set; }
    }
}
