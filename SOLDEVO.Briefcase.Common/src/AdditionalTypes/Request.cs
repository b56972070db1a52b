using System.Collections.Generic;

namespace SOLDEVO.Briefcase.Common.AdditionalTypes
{
    /// <summary>
    /// Запрос
    /// </summary>
    [System.Serializable]
    public class Request
    {
        /// <summary>
        /// Учётные записи сотрудников, используются для принятия решения по возникшей коллизии
        /// </summary>
        public List<User> CollisionUsers { get; set; }

        /// <summary>
        /// Руководитель
        /// </summary>
        public Chief Chief { get; set; }

        /// <summary>
        /// ID-конфигурации Руководителя
        /// </summary>
        public int ChiefUserId { get; set; }

        /// <summary>
        /// ID-конфигурации сотрудника
        /// </summary>
        public int? WorkerUserId { get; set; }

        /// <summary>
        /// Идентификатор СЭД, определенный в результате предварительной обработки запроса
        /// </summary>
        public int? ChiefSequrityId { get; set; }

        /// <summary>
        /// Тип события
        /// </summary>
        public EventType EventType { get; set; }
        
        /// <summary>
        /// Идентификатор сущности СЭД
        /// </summary>
        /// <remarks>Для определения сущности сообщения (запроса, уведомления, ответа подписчика)</remarks>
        public int IsnEntity { get; set; }

        /// <summary>
        /// Идентификатор вторичной сущности СЭД
        /// </summary>
        /// <remarks>Для хранения идентификатора запроса в сообщении-ответе</remarks>
        public int IsnSubEntity { get; set; }
        
        /// <summary>
        /// Идентификатор облачной услуги
        /// </summary>
        public string ServiceId { get; set; }

        /// <summary>
        /// GUID исходящего сообщения
        /// </summary>
        public string Key { get; set; }
        
        /// <summary>
        /// Тема сообщения
        /// </summary>
        public string Subject { get; set; }
    }
}
