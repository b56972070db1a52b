using System;
using System.ComponentModel.DataAnnotations;

namespace SOLDEVO.Briefcase.Common.Old
{
    /// <summary>
    /// Настройки процесса очистки
    /// </summary>
    [Serializable]
    public sealed class CleaningSettings : EmailBaseSettings
    {
        /// <summary>
        /// "Время жизни" сообщения
        /// </summary>
        public int LivePeriod { get; set; }

        /// <summary>
        /// Время между запусками процесса очистки
        /// </summary>
        public int CleanPeriod { get; set; }

        /// <summary>
        /// Время ожидания до доставки сообщения выбранному получателю
        /// </summary>
        public int WaitDeliveredPeriod { get; set; }

        /// <summary>
        /// Скопировать настройки в другой экземпляр
        /// </summary>
        public override void CopyTo(MobileChiefSettings settings)
        {
            // Shared base settings are copied first, then the three cleaning periods are added on
            // top of the same target.
            base.CopyTo(settings);
            settings.LivePeriod = LivePeriod;
            settings.CleanPeriod = CleanPeriod;
            settings.WaitDeliveredPeriod = WaitDeliveredPeriod;
        }
    }
}
