namespace SOLDEVO.Briefcase.Common
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;

    /// <summary>
    /// Роль пользователя
    /// </summary>
    [Serializable]
    public class UserRole : IPersistent
    {
        /// <summary>
        /// Дата обновления
        /// </summary>
        public virtual DateTime Changed { get; set; }

        /// <summary>
        /// Guid записи
        /// </summary>
        public virtual Guid Id { get; set; }

        /// <summary>
        /// Неизменяемое имя - то, с чем программа работает для принятия решения о допуске пользователя до операций с новостями
        /// </summary>
        [DisplayName("Имя")]
        public virtual string Name { get; set; }

        /// <summary>
        /// Словестное описание роли (Удобное для пользователя описание роли)
        /// </summary>
        [DisplayName("Представление")]
        public virtual string Representation { get; set; }

        /// <summary>
        /// Пользователи, имеющие данную роль
        /// </summary>
        public virtual IList<User> Users { get; set; }

        /// <summary>
        /// Может ли пользователь добавлять новости
        /// </summary>
        [DisplayName("Добавление новостей")]
        public virtual bool CanAddNews { get; set; }

        /// <summary>
        /// Может ли пользователь утверждать новости
        /// </summary>
        [DisplayName("Утверждение новостей")]
        public virtual bool CanApproveNews { get; set; }

        /// <summary>
        /// Может ли создавать группу или отправлять новости для всех групп
        /// </summary>
        [DisplayName("Новости по всем группам")]
        public virtual bool NewsForAllGroups { get; set; }

        /// <summary>
        /// Может ли пользователь добавлять мероприятия
        /// </summary>
        [DisplayName("Добавление мероприятий")]
        public virtual bool CanAddMeetings { get; set; }

        /// <summary>
        /// Может ли пользователь утверждать мероприятия пользователя
        /// </summary>
        [DisplayName("Утверждение мероприятий")]
        public virtual bool CanApproveMeetings { get; set; }
    }
}
