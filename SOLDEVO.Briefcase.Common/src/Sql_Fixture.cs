/*
 * Integration test against a live SQL Server: it checks whether a Chief table exists and, if so,
 * reads the newest MobileChiefSettings through NHibernate, then asks UserRepository for settings.
 * It asserts nothing, so it passes whenever no call throws.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using NHibernate.Criterion;
using NUnit.Framework;

namespace SOLDEVO.Briefcase.Common
{
	[TestFixture]
	public class Sql_Fixture
	{
		[Test]
		public void can_connect_and_read()
		{
			var cstr = "Data Source=dbserver.example;Initial Catalog=Briefcase_new;User ID=sa;Password=<password>";
			int result = 0;
			using(var con = new SqlConnection(cstr))
			{
				con.Open();

				using (var cmd = con.CreateCommand())
				{
					cmd.CommandText = @"IF EXISTS (SELECT 1 
                                   FROM INFORMATION_SCHEMA.TABLES 
                                   WHERE TABLE_TYPE='BASE TABLE' 
                                   AND TABLE_NAME='Chief') 
                           SELECT 1 AS res ELSE SELECT 0 AS res";
					using (var reader = cmd.ExecuteReader())
					{
						if (reader.Read())
						{
							result = reader.GetInt32(0);
						}
					}
				}
			}

			if (result != 0)
			{
				using (var con = NHibernateHelper.OpenSession())
				{
					// Order("Version", false) sorts descending, so with the first-result and
					// max-results limits the list holds at most the row with the highest Version.
					var chiefSettings = con.CreateCriteria(typeof(MobileChiefSettings))
										   .AddOrder(new Order("Version", false))
										   .SetFirstResult(0)
										   .SetMaxResults(1)
										   .List<MobileChiefSettings>();
					Console.WriteLine(chiefSettings.FirstOrDefault());
				}
			}
			{
				// This block runs whether or not the Chief table was found.
				var userRepository = new UserRepository();
				var socketSettings = userRepository.GetSettings();
			}
		}
	}
}
