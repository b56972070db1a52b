using System;
using System.ComponentModel;

namespace SOLDEVO.Briefcase.Common
{
    /// <summary>
    /// Вид визирования
    /// </summary>
    [Serializable]
    public class VisaKind : IPersistent
    {
        /// <summary>
        /// Идентификатор (ISN вида визы)
        /// </summary>
        public virtual string Id { get; set; }

        /// <summary>
        /// Наименование
        /// </summary>
        [DisplayName("Наименование")]
        public virtual string Name { get; set; }

        /// <summary>
        /// Признак подписи
        /// </summary>
        public virtual bool Sign { get; set; }

        /// <summary>
        /// Тип визы
        /// </summary>
        public virtual СVisaType Type { get; set; }

        /// <summary>
        /// Дата обновления
        /// </summary>
        public virtual DateTime Changed { get; set; }
    }
}
