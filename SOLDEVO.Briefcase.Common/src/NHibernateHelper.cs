using System;
using System.Data;
using System.Data.OleDb;
using System.IO;
using Microsoft.Win32;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Tool.hbm2ddl;

namespace SOLDEVO.Briefcase.Common
{
	/// <summary>
	/// Помощь по работе с Hibernate
	/// </summary>
	public class NHibernateHelper
	{
		/// <summary>
		/// Built once and shared by every caller in the process; all access goes through _lock.
		/// </summary>
		private static ISessionFactory _sessionFactory;
		private static Configuration _configuration;
		private static object _lock = new object();

		private static string GetHibernateConfigLocation()
		{
			var localMachine = Registry.LocalMachine;
			// Opens read-only, so no write rights to HKLM are needed; the SessionFactory getter
			// catches any failure.
			var swSubKey = localMachine.OpenSubKey("SOFTWARE", false);
			string hibKey = null;

			if (!(swSubKey is null))
			{
				var businessItSubKey = swSubKey.OpenSubKey("Business IT", false);

				if (!(businessItSubKey is null))
				{
					var deboSubKey = businessItSubKey.OpenSubKey("Briefcase", false);

					if (!(deboSubKey is null))
					{
						// Null when the value is missing; a non-string value makes the cast throw.
						hibKey = (string) deboSubKey.GetValue("HibernateCfg");
						deboSubKey.Close();
					}
					businessItSubKey.Close();
				}
				swSubKey.Close();
			}

			return hibKey;
		}

		/// <summary>
		/// Получить указанную в реестре директорию
		/// </summary>
		public static string GetSettingsPath()
		{
			var localMachine = Registry.LocalMachine;
			// Opens read-only, like GetHibernateConfigLocation.
			var swSubKey = localMachine.OpenSubKey("SOFTWARE", false);
			string exchangeRootPath = null;

			if (!(swSubKey is null))
			{
				var businessItSubKey = swSubKey.OpenSubKey("Business IT", false);

				if (!(businessItSubKey is null))
				{
					var deboSubKey = businessItSubKey.OpenSubKey("Briefcase", false);

					if (!(deboSubKey is null))
					{
						exchangeRootPath = (string) deboSubKey.GetValue("ExchangeRoot");
						deboSubKey.Close();
					}
					businessItSubKey.Close();
				}
				swSubKey.Close();
			}

			return exchangeRootPath;
		}

		/// <summary>
		/// Фабрика сессий.
		/// <remarks>
		/// Creating session factory can be expensive, so you should structure applications
		/// to use a single ISessionFactory per data source if possible.
		/// </remarks>
		/// </summary>
		public static ISessionFactory SessionFactory
		{
			get
			{
				// The lock makes configuration, the database version check and the build run once
				// even under concurrent first access.
				lock (_lock)
				{
					if (!(_sessionFactory is null)) 
						return _sessionFactory;

					var cfgFile = "";

					// A registry failure is ignored and the default configuration is used instead.
					try
					{
						cfgFile = GetHibernateConfigLocation();
					}
					catch (Exception)
					{
					}
					_configuration = new Configuration();

					// Falls back to the application's own NHibernate configuration when the
					// registry path is empty or the file does not exist.
					if (string.IsNullOrEmpty(cfgFile) || !File.Exists(cfgFile))
						_configuration.Configure();
					else
						_configuration.Configure(cfgFile);

					var connStr = _configuration.GetProperty("connection.connection_string");
					var driverClass = _configuration.GetProperty("connection.driver_class");

					// The OleDb schema version check is written for SQL Server and Oracle only; other
					// databases (PostgreSQL) get their schema from hbm2ddl.auto in the configuration.
					if (driverClass == "NHibernate.Driver.SqlClientDriver" || driverClass == "NHibernate.Driver.OracleClientDriver")
					{
					// OleDb needs a Provider part; Oracle driver gets OraOLEDB.Oracle, any other
					// driver gets SQLOLEDB. Throws if no connection string is configured.
					if (!connStr.StartsWith("Provider="))
						connStr = (driverClass == "NHibernate.Driver.OracleClientDriver"
													 ? "Provider=OraOLEDB.Oracle;"
													 : "Provider=SQLOLEDB;") + connStr;
					// The schema version check runs before the factory is built, so sessions are
					// only opened on an updated database.
					using (var conn = new OleDbConnection(connStr))
					{
						conn.Open();
						new EntityDatabaseVersionChecker(conn, null).CheckDatabaseVersionAndUpdateDatabase();
					}
					}

					var listener = new AuditEventListener();
					// These replace any pre-insert and pre-update listeners set in the
					// configuration file.
					_configuration.EventListeners.PreInsertEventListeners = new NHibernate.Event.IPreInsertEventListener[] {listener};
					_configuration.EventListeners.PreUpdateEventListeners = new NHibernate.Event.IPreUpdateEventListener[] {listener};

					_sessionFactory = _configuration.BuildSessionFactory();

					return _sessionFactory;
				}
			}
		}

		/// <summary>
		/// Opens the session.
		/// </summary>
		/// <returns></returns>
		public static ISession OpenSession()
		{
			return SessionFactory.OpenSession();
		}

		/// <summary>
		/// Экспорт схемы БД в файл
		/// </summary>
		public static void ExportSchema()
		{
			// Uses the configuration from SessionFactory, so SessionFactory must have been built
			// first.
			var schemaExport = new SchemaExport(_configuration);
			// The arguments ask to print nothing, export to the database, and not only drop.
			schemaExport.Execute(false, true, false);
		}
	}
}
