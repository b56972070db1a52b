/*
 * Prepares a database from a test. It checks over OLE DB whether a Chief table exists and runs the
 * entity database version check and update on that connection. Only if the table was absent does
 * it export the NHibernate schema through NHibernateHelper. The existence query differs between
 * SQL Server and other providers.
 */
using System.Data.OleDb;
using SOLDEVO.Briefcase.Common;
using log4net.Config;
using NUnit.Framework;

namespace SOLDEVO.Briefcase.Service
{
    [TestFixture]
    public class GenerateSchema_Fixture
    {
        [Test]
        public void Can_generate_schema()
        {
            string connectionString = "Provider=SQLOLEDB;Data Source=db-host.example;Initial Catalog=Briefcase;User Id=sa;Password=<password>;";
            decimal data = 0;

            // A string without a provider is treated as SQL Server by prefixing the SQLOLEDB
            // provider.
            if (!connectionString.StartsWith("Provider=")) connectionString = "Provider=SQLOLEDB;" + connectionString;
            bool mssql = connectionString.StartsWith("Provider=SQLOLEDB");

            using (var conn = new OleDbConnection(connectionString))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    if (mssql)
                    {
                        // Returns 1 or 0 as an int, depending on whether the Chief base table
                        // exists.
                        cmd.CommandText = @"IF EXISTS (SELECT 1 
                                       FROM INFORMATION_SCHEMA.TABLES 
                                       WHERE TABLE_TYPE='BASE TABLE' 
                                       AND TABLE_NAME='Chief') 
                               SELECT 1 AS res ELSE SELECT 0 AS res";
                    }
                    else
                    {
                        // Counts the rows in dba_tables for CHIEF in upper case; the code reads
                        // this result as a decimal.
                        cmd.CommandText = @"SELECT COUNT(*) AS res
                                       FROM dba_tables 
                                       WHERE TABLE_NAME='CHIEF'";
                    }
                    using (OleDbDataReader dataReader = cmd.ExecuteReader())
                    {
                        if (dataReader.Read())
                            data = mssql ? dataReader.GetInt32(0) : dataReader.GetDecimal(0);
                    }
                }

                // Runs on the still-open connection whether or not Chief exists, and before any
                // schema export.
                var checker = new EntityDatabaseVersionChecker(conn, null);
                checker.CheckDatabaseVersionAndUpdateDatabase();
            }

            // A non-zero result means Chief existed before the check, so the schema is not
            // exported.
            if (data != 0) return;

            using (NHibernateHelper.OpenSession())
            {
                NHibernateHelper.ExportSchema();
            }

        }
    }
}
