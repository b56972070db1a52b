using System;
using System.Collections.Generic;
using Briraria.Delo.Common;
using Briraria.Delo96.Api.Entities;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.Common.AdditionalTypes;
using SOLDEVO.Briefcase.WF.DeloExport;

namespace SOLDEVO.Briefcase.WF.Types.Events
{
    /// <summary>
    /// Уведомление руководителя о событии (компонент посылки)
    /// </summary>
    [Serializable]
    public class NotifyItem
    {
        public virtual Chief Chief { get; set; }
        /// <summary>
        /// Пользователь СЭД руководителя
        /// </summary>
        public virtual USER_CL_Entity ChiefUser { get; set; }
        public virtual int ChiefUserId { get; set; }
        /// <summary>
        /// Учётные записи, получающие коллизии по уведомлению
        /// </summary>
        public virtual List<User> CollisionUsers { get; set; }
        /// <summary>
        /// Уведомление отправлено
        /// </summary>
        public virtual bool Completed { get; set; }
        public virtual bool Control { get; set; }
        public virtual EventType EventType { get; set; }
        public virtual UserEvent Event { get; set; }
        /// <summary>
        /// Уведомление о завершении события
        /// </summary>
        public virtual bool Finished { get; set; }
        /// <summary>
        /// Ответ на инициативный запрос руководителя
        /// </summary>
        public virtual bool InquiryAnswer { get; set; }
        /// <summary>
        /// Папки руководителя, в которые попадает документ события
        /// </summary>
        public virtual List<UserFolder> UserFolders { get; set; }
    }

    /// <summary>
    /// Событие СЭД для пользователя (поручение, проект резолюции, виза, подпись...)
    /// </summary>
    [Serializable]
    public class UserEvent
    {
        private int? _authorId;

        /// <summary>
        /// Автор события
        /// </summary>
        public virtual USER_CL_Entity Author { get; set; }
        public virtual int? AuthorId
        {
            get { return Author != null ? Author.ISN_LCLASSIF : _authorId; }
            set { _authorId = value; }
        }
        public virtual bool Control { get; set; }
        public virtual int DepartmentId { get; set; }
        /// <summary>
        /// ISN РК (документа или проекта)
        /// </summary>
        public virtual int EntityIsn { get; set; }
        public virtual string EntityNum { get; set; }
        public virtual DateTime EventDate { get; set; }
        public virtual bool Finished { get; set; }
        public virtual bool? ForController { get; set; }
        public virtual bool? ForResponsible { get; set; }
        public virtual ForwardType ForwardType { get; set; }
        public virtual string Key { get; set; }
        /// <summary>
        /// Ключ исходного запроса, на который отвечает событие
        /// </summary>
        public virtual string ParentKey { get; set; }
        public virtual EntityBase RCEntity { get; set; }
        public virtual bool Read { get; set; }
        /// <summary>
        /// Событие уже отправлялось: не отправлять снова
        /// </summary>
        public virtual bool Skip { get; set; }
        public virtual EntityBase SubEntity { get; set; }
        public virtual int SubEntityIsn { get; set; }
        public virtual string Title { get; set; }
        /// <summary>
        /// Подразделение (должностное лицо) получателя
        /// </summary>
        public virtual DEPARTMENT_Entity UserDepartment { get; set; }
        /// <summary>
        /// Событие отозвано
        /// </summary>
        public virtual bool Withdraw { get; set; }
    }
}
