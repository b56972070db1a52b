/*
 * Two tests run Serializer against real files on fixed local paths, so they need those files and
 * directories to exist.
 */
using System;
using System.Xml.Serialization;
using NHibernate.Linq;
using NUnit.Framework;

namespace SOLDEVO.Briefcase.Common
{
    [TestFixture]
    public class SettingsFixture
    {
        [Test]
        public void Serialize_test()
        {
            Chief chief = Serializer.DeserializeFromFile<Chief>(@"c:\1\chief.xml");

            // Fails when the Workers list is missing or empty, or when its first entry has no
            // Email, meaning nested worker elements did not deserialize.
            if (chief.Workers == null || chief.Workers.Count == 0 || chief.Workers[0].Email == null)
                throw new Exception("Unable to deserialize workers");

            chief.SerializeToFile(@"c:\1\chef_out.xml");
        }

        [Test]
        public void SettingsTest()
        {
            var settings = new UserRepository().GetSettings();

            // Settings come from UserRepository, which must be reachable; the file is written
            // using the object's runtime type.
            Serializer.SerializeToFile(settings, @"C:\Briefcase\Settings.xml");
        }
    }
}
