/*
 * Loads NHibernate settings from the application configuration and runs a schema export that
 * executes the generated DDL against the database without echoing the script.
 */
using NHibernate.Cfg;
using NHibernate.Tool.hbm2ddl;
using NUnit.Framework;

namespace SOLDEVO.Briefcase.WF
{
    [TestFixture]
    public class GenerateSchema_WF
    {
        [Test]
        public void Can_generate_schema()
        {
            var cfg = new Configuration();
            cfg.Configure();

            var se = new SchemaExport(cfg);
            se.Execute(false, true, false);
        }
    }
}
