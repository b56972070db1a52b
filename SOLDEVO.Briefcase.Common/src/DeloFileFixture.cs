/*
 * NUnit test that opens one NHibernate session via NHibernateHelper and, ten times, creates a new
 * Task and DeloFile with fixed LIDs and saves both.
 */
namespace SOLDEVO.Briefcase.Common
{
	using SOLDEVO.Briefcase.Common.DAL;

	using NHibernate;

	using NUnit.Framework;

	[TestFixture]
	public class DeloFileFixture
	{
		[Test]
		public void SaveFileTest()
		{
			using (ISession session = NHibernateHelper.OpenSession())
			{
				for (int i = 0; i < 10; i++)
				{
					Task t = new Task() { LID = "12345678" };
					DeloFile df = new DeloFile() { LID = "999333", Description = "Test file", Extension = "doc" };
					session.Save(t);
					session.Save(df);
				}
			}
		}
	}

}
