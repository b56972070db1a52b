using System;

namespace SOLDEVO.Briefcase.Common
{
    /// <summary>
    /// Сообщение
    /// </summary>
    public class SocketMessage : IPersistent
    {
        /// <summary>
        /// Идентификатор 
        /// </summary>
        public virtual Guid Id { get; set; }

        /// <summary>
        /// Текст сообщения
        /// </summary>
        public virtual string Text { get; set; }

        /// <summary>
        /// Отправитель
        /// </summary>
        public virtual string Sender { get; set; }

        /// <summary>
        /// Получатель
        /// </summary>
        public virtual string Receiver { get; set; }

        /// <summary>
        /// Тип сообщения
        /// </summary>
        public virtual string Type { get; set; }

        /// <summary>
        /// Дата отправки
        /// </summary>
        public virtual DateTime? Sent { get; set; }

        /// <summary>
        /// Флаг: получено
        /// </summary>
        public virtual bool Received { get; set; }

        /// <summary>
        /// Флаг: обработано
        /// </summary>
        public virtual bool Processed { get; set; }

        /// <summary>
        /// Приоритет
        /// </summary>
        public virtual float Priority { get; set; }

        /// <summary>
        /// Число вложений
        /// </summary>
        public virtual int Count { get; set; }

        /// <summary>
        /// Идентификатор документа
        /// </summary>
        public virtual string ParcelId { get; set; }

        /// <summary>
        /// Число ошибок при отправке
        /// </summary>
        public virtual int Errors { get; set; }

        /// <summary>
        /// Часть файла
        /// </summary>
        public virtual FilePart FilePart { get; set; }

        /// <summary>
        /// Дата изменения сообщения
        /// </summary>
        public virtual DateTime Changed { get; set; }
    }
}
