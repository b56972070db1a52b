/*
 * NUnit test that loads the NHibernate configuration and runs the schema export against the
 * database without printing the script.
 */
using NHibernate.Cfg;
using NHibernate.Tool.hbm2ddl;
using NUnit.Framework;

namespace SOLDEVO.Briefcase.Setup
{
	[TestFixture]
	public class GenerateSchema_Fixture
	{
		[Test]
		public void Can_generate_schema()
		{
			Configuration cfg = new Configuration();
			cfg.Configure();
			SchemaExport exp = new SchemaExport(cfg);
			exp.Execute(false, true, false);
		}
	}
}
