using System;
using System.ComponentModel;

namespace SOLDEVO.Briefcase.Common
{
    /// <summary>
    /// Запись протокола
    /// </summary>
    public class ProtocolRecord : IPersistent
    {
        /// <summary>
        /// Идентификатор
        /// </summary>
        public virtual Guid Id { get; set; }

        /// <summary>
        /// Тип записи
        /// </summary>
        [DisplayName("Тип записи")]
        public virtual ProtocolType Type { get; set; }

        /// <summary>
        /// Руководитель
        /// </summary>
        [DisplayName("Создатель")]
        public virtual User Commiter { get; set; }

        /// <summary>
        /// Адрес, с которым произошла работа
        /// </summary>
        [DisplayName("Адрес")]
        public virtual string Address { get; set; }

        /// <summary>
        /// Произведенное действие
        /// </summary>
        [DisplayName("Действие")]
        public virtual string Action { get; set; }

        /// <summary>
        /// Расширенная информация
        /// </summary>        
        [DisplayName("Инфо")]
        public virtual string ExtendedInfo { get; set; }

        /// <summary>
        /// Ключ сообщения
        /// </summary>
        [DisplayName("Ключ сообщения")]
        public virtual string MessageKey { get; set; }

        /// <summary>
        /// Дата и время произведения записи
        /// </summary>
        [DisplayName("Дата изменения")]
        public virtual DateTime Changed { get; set; }
    }
}
