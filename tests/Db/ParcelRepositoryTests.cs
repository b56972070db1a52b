/*
 * Saves three parcels of one chief through ParcelRepository and checks which queue query returns
 * each, by state and priority, then that turning the chief into a user deletes them. Keys and the
 * address carry a random tag, so every query result is first narrowed to this run's address.
 */
using System;
using System.Linq;
using NUnit.Framework;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.Common.AdditionalTypes;
using SOLDEVO.Briefcase.WF;
using SOLDEVO.Briefcase.WF.Types.Events;

namespace SOLDEVO.Briefcase.Tests.Db
{
    /// <summary>Parcels and their task queue through ParcelRepository on the PostgreSQL of hibernate.cfg.xml.</summary>
    [TestFixture]
    public class ParcelRepositoryTests
    {
        [Test]
        public void Parcels_are_queued_by_state_and_priority()
        {
            var repo = new ParcelRepository();
            // The first eight hex digits of a new Guid, appended to every key and to the address
            // so that rows from earlier runs neither collide with these nor show up in the checks.
            var tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            var address = "parcel" + tag + "@test.local";
            using (var session = NHibernateHelper.OpenSession())
            {
                var users = new UserRepository();
                var chief = new Chief { Name = "Parcel chief", Email = address };
                users.SaveChief(chief, session, false);
                Parcel Make(string key, ParcelState state, bool priority) => new Parcel
                {
                    ParcelIdentifier = new ParcelIdentifier { Key = key + tag, Adressee = address }, State = state, Priority = priority,
                    NotifyItem = new NotifyItem { Chief = chief, EventType = EventType.Visa, Event = new UserEvent { EntityIsn = 42, EntityNum = "N-" + tag, EventDate = DateTime.Today } }
                };
                var urgent = Make("a", ParcelState.Extracted, true);
                foreach (var p in new[] { urgent, Make("b", ParcelState.Extracted, false), Make("c", ParcelState.Ready, true) })
                    repo.SaveParcel(p, session);

                // Reduces a query result to this run's parcels and their sorted one-letter key
                // prefixes; for example, parcels b and a give "a,b", and rows of other runs are
                // dropped.
                string Keys(System.Collections.Generic.IEnumerable<Parcel> ps) => string.Join(",", ps.Where(p => p.ParcelIdentifier.Adressee == address).Select(p => p.ParcelIdentifier.Key.Substring(0, 1)).OrderBy(k => k));
                // The convert queue with true must hold only the Extracted priority parcel a, and
                // with false only b; the send queue with true must hold only the Ready priority
                // parcel c.
                Assert.AreEqual("a", Keys(repo.GetParcelsToConvert(session, true)));
                Assert.AreEqual("b", Keys(repo.GetParcelsToConvert(session, false)));
                Assert.AreEqual("c", Keys(repo.GetParcelsToSend(session, true)));
                Assert.AreEqual("N-" + tag, repo.GetParcel("c" + tag, address, session).NotifyItem.Event.EntityNum);

                urgent.State = ParcelState.Sent;
                repo.SaveParcel(urgent, session);
                Assert.AreEqual("", Keys(repo.GetParcelsToConvert(session, true)), "a sent parcel leaves the queue");
                Assert.AreEqual("a", Keys(repo.GetAvailableParcels(address, session)));
                // All three parcels still count for the chief, the sent one included.
                Assert.AreEqual(3, repo.GetChiefParcels(users.GetChiefByEmail(address, session), session).Count());

                // Turning the chief into a plain user removes the chief's parcels with it.
                session.Clear();
                users.CreateUserFromChief(users.GetChiefByEmail(address, session), session);
                session.Clear();
                Assert.IsNull(repo.GetParcel("a" + tag, address, session));
                Assert.IsNotNull(users.GetUserByEmail(address, session));
            }
        }
    }
}
