using System;
using System.Collections.Generic;

namespace SOLDEVO.Briefcase.Common.Old
{
    /// <summary>
    /// Settings for turning incoming mail into requests. EmailProcessingSettings derives from this
    /// class, so a change here affects both.
    /// </summary>
    [Serializable]
    public class RequestCreateSettings : EmailBaseSettings
    {
        /// <summary>
        /// Адрес для контроля недоставки ошибочных писем
        /// </summary>
        public virtual string BounceAddress { get; set; }

        /// <summary>
        /// Максимально суммарный размер приложений
        /// </summary>
        public virtual int MaxAllAttachmentsLength { get; set; }

        /// <summary>
        /// Отсылать уведомление пользователю, если письмо не содержит вложений
        /// </summary>
        public virtual bool SendNotificationsWithNoAttachments { get; set; }

        /// <summary>
        /// Отсылать по одному экземпляру письма для каждого выбранного получателя
        /// </summary>
        public virtual bool SendLinkedDocuments { get; set; }

        /// <summary>
        /// Список руководителей, сообщения которым, необходимо обрабатывать
        /// </summary>
        public virtual List<Chief> Chiefs { get; set; }

        /// <summary>
        /// Проверить настройки перед использованием
        /// </summary>
        public override void Validate()
        {
            base.Validate();
            // The base checks run first, then the chief list is validated, so a base failure stops
            // before the chiefs are checked.
            ChiefListValidator.Validate(Chiefs);
        }

        /// <summary>
        /// Скопировать настройки в другой экземпляр
        /// </summary>
        public override void CopyTo(MobileChiefSettings settings)
        {
            // Base settings are copied first. Only the four scalar settings below are transferred
            // after that.
            base.CopyTo(settings);

            settings.BounceAddress = BounceAddress;
            settings.MaxAllAttachmentsLength = MaxAllAttachmentsLength;
            settings.SendNotificationsWithNoAttachments = SendNotificationsWithNoAttachments;
            settings.SendLinkedDocuments = SendLinkedDocuments;
        }
    }
}
