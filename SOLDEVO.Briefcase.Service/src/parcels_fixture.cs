/*
 * Integration test that loads available parcels for a test user through a real NHibernate session
 * and expects at least one, so it depends on the database contents.
 */
using System.Collections.Generic;
using System.Linq;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.WF;
using NUnit.Framework;

namespace SOLDEVO.Briefcase.Service
{
    [TestFixture]
    public class parcels_fixture
    {
        [Test]
        public void vailable_parcels()
        {
            var r = new ParcelRepository();
            IEnumerable<Parcel> parcels;
            using (var session = NHibernateHelper.OpenSession())
            {
                parcels = r.GetAvailableParcels("alpha.user@mail.example", session);
            }
            Assert.True(parcels.Any());
        }
    }
}
