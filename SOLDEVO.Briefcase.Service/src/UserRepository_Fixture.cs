/*
 * NUnit fixture that checks the repository's settings can be loaded through a session from
 * NHibernateHelper and serialized to XML.
 */
using NUnit.Framework;
using NHibernate.Cfg;
using NHibernate;
using SOLDEVO.Briefcase.Common;

namespace SOLDEVO.Briefcase.Service
{
	[TestFixture]
	public class UserRepository_Fixture
	{
		ISessionFactory _sessionFactory;
		Configuration _configuration;

		[OneTimeSetUp]
		public void TestFixtureSetUp()
		{
			_configuration = new Configuration();
			_configuration.Configure();
			_sessionFactory = _configuration.BuildSessionFactory();
		}

		[Test]
		public void get_chief()
		{
            var chiefRepository = new UserRepository();
			using (var session = NHibernateHelper.OpenSession())
			{
				var settings = chiefRepository.GetSettings(session);
				// There are no assertions, so the test passes unless loading or serializing
				// throws.
				var settingsXml = Serializer.SerializeToXml(settings);
			}
		}
	}
}
