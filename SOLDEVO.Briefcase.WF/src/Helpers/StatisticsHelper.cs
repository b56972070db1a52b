/*
 * Writes a statistics record for a parcel within the caller's session. It returns without saving
 * unless statistics accumulation is enabled, the parcel has a notify item with an event, its state
 * is Sent, and, for a finished notification, the item answers an inquiry.
 */
using System;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.WF.Types;
using SOLDEVO.Briefcase.WF.Types.Events;
using NHibernate;

namespace SOLDEVO.Briefcase.WF.Helpers
{
    public static class StatisticsHelper
    {

        public static void WriteStatisticsRecord(BaseSettings settings, Parcel parcel, User user, ISession session, ParcelRepository repository)
        {
            if (!settings.AccumulateStatistics || parcel.NotifyItem == null || parcel.NotifyItem.Event == null) return;
            if (parcel.State != ParcelState.Sent || (parcel.FinishedNotification && !parcel.NotifyItem.InquiryAnswer)) return;
            // ParcelIdentifier.Key must be a GUID string, or the Guid constructor throws.
            var record = new StatisticsRecord()
                             {
                                 EntityIsn = parcel.NotifyItem.Event.EntityIsn,
                                 SubEntityIsn = parcel.NotifyItem.Event.SubEntityIsn,
                                 EventDate = parcel.NotifyItem.Event.EventDate,
                                 ParcelId = new Guid(parcel.ParcelIdentifier.Key),
                                 State = parcel.State,
                                 User = user,
                                 InquiryAnswer = parcel.NotifyItem.InquiryAnswer,
                                 FinishedNotification = parcel.FinishedNotification,
                             };
            repository.SaveObject(record, session);
        }
    }
}
