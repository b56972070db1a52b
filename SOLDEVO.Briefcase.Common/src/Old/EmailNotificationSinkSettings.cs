using System;
using System.Collections.Generic;

namespace SOLDEVO.Briefcase.Common.Old
{
    /// <summary>
    /// Параметры для запуска мониторинга входящей почты
    /// </summary>
    [Serializable]
    public sealed class EmailNotificationSinkSettings : BaseSettings 
    {
        /// <summary>
        /// Настройки сервера POP3 
        /// </summary>
        public Pop3ServerSettings Pop3Server { get; set; }

        /// <summary>
        /// Время между запусками мониторинга входящей почты
        /// </summary>
        public int ReceivePeriod { get; set; }

        /// <summary>
        /// Настройки почтовых пряомков для получения корреспонденции
        /// </summary>
        public List<WorkflowSettings> WorkflowList { get; set; }

        /// <summary>
        /// Скопировать настройки в другой экземпляр
        /// </summary>
        public override void CopyTo(MobileChiefSettings settings)
        {
            base.CopyTo(settings);

            // Pop3Server and WorkflowList are reference types, so the target shares the same
            // objects rather than independent copies.
            settings.Pop3Server = Pop3Server;
            settings.ReceivePeriod = ReceivePeriod;
            settings.WorkflowList = WorkflowList;
        }


    }
}
