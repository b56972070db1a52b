/*
 * Defines two record types with no logic. StatisticsRecord is a persistent row for one parcel sent
 * to a user; it has every member virtual and carries the event date, the parcel state, and flags
 * for an inquiry answer and a finished notification. StatisticsData is a plain, non-persistent
 * report row holding a user's id, name parts, email and one integer Stat.
 */
using System;
using SOLDEVO.Briefcase.Common;

namespace SOLDEVO.Briefcase.WF
{
    /// <summary>
    /// Запись статистики отправленных посылок (таблица StatisticsRecord)
    /// </summary>
    [Serializable]
    public class StatisticsRecord : IPersistent
    {
        public virtual Guid Id { get; set; }
        public virtual DateTime Changed { get; set; }
        public virtual DateTime EventDate { get; set; }
        public virtual Guid ParcelId { get; set; }
        public virtual int EntityIsn { get; set; }
        public virtual int SubEntityIsn { get; set; }
        public virtual User User { get; set; }
        public virtual ParcelState State { get; set; }
        public virtual bool InquiryAnswer { get; set; }
        public virtual bool FinishedNotification { get; set; }
    }

    /// <summary>
    /// Строка отчёта статистики по руководителю
    /// </summary>
    public class StatisticsData
    {
        public Guid UserId { get; set; }
        public string Name { get; set; }
        public string Surname { get; set; }
        public string Email { get; set; }
        public int Stat { get; set; }
    }
}
