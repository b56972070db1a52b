using System;

namespace SOLDEVO.Briefcase.Common
{
    /// <summary>
    /// Данные справочника пользователя
    /// </summary>
    public class UserDictionary : IPersistent
    {
        /// <summary>
        /// Идентификатор справочника
        /// </summary>
        public virtual Guid Id { get; set; }

        /// <summary>
        /// Идентификатор пользователя
        /// </summary>
        public virtual int UserId { get; set; }

        /// <summary>
        /// Тип справочника (например, адреса или документы)
        /// </summary>
        public virtual string DictionaryType { get; set; }

        /// <summary>
        /// Идентификатор элемента справочника
        /// </summary>
        public virtual string ElementId { get; set; }

        /// <summary>
        /// Данные справочника
        /// </summary>
        public virtual string Value { get; set; }

        /// <summary>
        /// Имя группы
        /// </summary>
        public virtual string Group { get; set; }

        /// <summary>
        /// Контакт
        /// </summary>
        public virtual string Contact { get; set; }

        /// <summary>
        /// Дата/время изменения
        /// </summary>
        public virtual DateTime Changed { get; set; }

        /// <summary>
        /// Идентификатор контакта
        /// </summary>
        public virtual string LID { get; set; }

        /// <summary>
        /// Должность
        /// </summary>
        public virtual string Post { get; set; }

        /// <summary>
        /// Учреждение
        /// </summary>
        public virtual string Organization { get; set; }

        /// <summary>
        /// Приоритет (вес) данного контакта
        /// </summary>
        public virtual int Weight { get; set; }
    }
}
