/*
 * NUnit tests that run against a live SQL Server database through a fixed connection string and
 * NHibernateHelper sessions. can_connect_and_read checks for a Chief table with plain ADO.NET,
 * prints the newest MobileChiefSettings row if that table exists, then saves a Chief and a Parcel
 * that refers to it. can_find_parcel looks up parcels by two entity ids and asserts that one chief
 * is absent. Results depend on the rows the database already holds.
 */
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.WF.Types.Events;
using NHibernate.Criterion;
using NUnit.Framework;
using System;
using System.Data.SqlClient;
using System.Linq;
using SOLDEVO.Briefcase.Common.AdditionalTypes;
namespace SOLDEVO.Briefcase.WF
{
    [TestFixture]
    public class Sql_Fixture
    {
        [Test]
        public void can_connect_and_read()
        {
            const string s = "Data Source=dbserver.example;Initial Catalog=Briefcase_new_2;User ID=sa;Password=DB_PASSWORD_PLACEHOLDER";
            int hasChief = 0;
            using (var con = new SqlConnection(s))
            {
                con.Open();
                using (var cmd = con.CreateCommand())
                {
                    // The query returns a single row holding 1 when a base table named Chief
                    // exists and 0 otherwise, so the reader always yields one int column.
                    cmd.CommandText =
                    @"IF EXISTS (SELECT 1 
                                   FROM INFORMATION_SCHEMA.TABLES 
                                   WHERE TABLE_TYPE='BASE TABLE' 
                                   AND TABLE_NAME='Chief') 
                           SELECT 1 AS res ELSE SELECT 0 AS res";

                    using (var rdr = cmd.ExecuteReader())
                    {
                        if (rdr.Read())
                        {
                            hasChief = rdr.GetInt32(0);
                        }
                    }
                }
            }

            // The NHibernate query runs only when the Chief table was found.
            if (hasChief != 0)
            {
                using (var session = NHibernateHelper.OpenSession())
                {
                    // Order("Version", false) sorts descending and the result is limited to one
                    // row, so this prints the settings with the highest Version, or an empty line
                    // when there are none.
                    Console.WriteLine(session.CreateCriteria<MobileChiefSettings>()
                        .AddOrder(new Order("Version", false))
                        .SetFirstResult(0)
                        .SetMaxResults(1).
                        List<MobileChiefSettings>().FirstOrDefault());
                }
            }
            var r = new UserRepository();
            {
                var repo = new ParcelRepository();
                using (var session = NHibernateHelper.OpenSession())
                {
                    // A new Guid string is 36 characters long, the same length the key patterns in
                    // MessageParser accept.
                    var key = Guid.NewGuid().ToString();
                    var chief = new Chief
                    {
                        UserId = 111,
                        Email = "test_adressee",
                        Id = 100,
                        Name = "test_adressee",
                        Surname = "test_adressee"
                    };
                    // The chief is saved before the parcel, whose NotifyItem refers to it by
                    // object and by ChiefUserId 111.
                    r.SaveChief(chief, session, sendFldMsg: false);
                    var parc = new Parcel
                    {
                        State = ParcelState.Extracted,
                        NotifyItem = new NotifyItem
                        {
                            Chief = chief,
                            ChiefUserId = 111,
                            Event = new UserEvent
                            {
                                DepartmentId = 100,
                                EntityIsn = 123,
                                SubEntityIsn = 321,
                                EventDate = DateTime.Now,
                                Key = key,
                                Title = "Test parcel"
                            },
                            EventType = EventType.ResProject
                        }
                    };
                    // No assertion follows, so the test passes as long as saving and listing the
                    // parcels throw no exception.
                    repo.SaveParcel(parc, session);
                    repo.GetParcels(session);
                }

            }
        }

        [Test]
        public void can_find_parcel()
        {
            var repo = new ParcelRepository();
            using (var session = NHibernateHelper.OpenSession())
            {
                var parcels = repo.GetParcelsByEntityIds(369, 315, session);
                // The test passes when the lookup returns null, an empty set, or only parcels
                // whose chief Id differs from 677. A parcel without a NotifyItem or Chief would
                // throw instead.
                Assert.False(parcels != null && parcels.Any(p => p.NotifyItem.Chief.Id == 677));
            }
        }
    }
}
