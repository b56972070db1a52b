/*
 * NUnit test that loads the NHibernate configuration and exports the mapped schema to the
 * configured database without printing the script.
 */
using NHibernate.Cfg;
using NHibernate.Tool.hbm2ddl;
using NUnit.Framework;

namespace SOLDEVO.Briefcase.Common
{
    [TestFixture]
    public class GenerateSchema_Fixture
    {
        [Test]
        public void Can_generate_schema()
        {
            var cfg = new Configuration();
            cfg.Configure();
            new SchemaExport(cfg).Execute(false, true, false);
        }
    }
}
