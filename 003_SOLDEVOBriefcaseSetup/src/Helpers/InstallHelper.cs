using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using log4net;
using Microsoft.Win32;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.Setup.Wizard.Types;

namespace SOLDEVO.Briefcase.Setup.Helpers
{
	/// <summary>
	/// Действия мастера: проверка подключения, настройки БД для хранения настроек, выполнение операции.
	/// </summary>
	internal static class InstallHelper
	{
		private static readonly ILog Logger = LogManager.GetLogger(typeof(InstallHelper));

		private static readonly XNamespace CfgNs = "urn:nhibernate-configuration-2.2";

		/// <summary>
		/// Пишет в журнал сообщение от имени Sender/Proc из словаря.
		/// </summary>
		public static void WriteLog(SourceLevels level, Dictionary<string, object> logDict, string format, params object[] args)
		{
			string text = string.Format("{0}.{1}: {2}", logDict["Sender"], logDict["Proc"], args.Length == 0 ? format : string.Format(format, args));
			logDict["Text"] = text;
			if (level == SourceLevels.Error || level == SourceLevels.Critical)
				Logger.Error(text);
			else if (level == SourceLevels.Warning)
				Logger.Warn(text);
			else
				Logger.Info(text);
		}

		/// <summary>
		/// Проверяет вход в систему Дело с указанными параметрами и сообщает результат через progress.
		/// </summary>
		public static void CheckConnect(IProgress progress, string address, string login, string password, string iniFile, bool quiet)
		{
			var logDict = new Dictionary<string, object> { { "Sender", "InstallHelper" }, { "Proc", "CheckConnect" }, { "Text", "" } };
			try
			{
				progress.SetProgressDescription("Подключение к системе Дело...");
				if (Session.GetValue("DeloPasswordUpper") == "1")
					password = password.ToUpper();
				var head = DeloComHelper.GetHeadType();
				var headObj = Activator.CreateInstance(head);
				head.InvokeMember("LoadSettings", BindingFlags.InvokeMethod, null, headObj, new object[] { iniFile });
				head.InvokeMember("OpenWithParams", BindingFlags.InvokeMethod, null, headObj, new object[] { login, password });
				head.InvokeMember("Close", BindingFlags.InvokeMethod, null, headObj, new object[] { });
				progress.SetPosition(100);
				WriteLog(SourceLevels.Information, logDict, "Подключение к системе Дело выполнено ({0})", address);
				progress.Complete(InstallResult.Success);
			}
			catch (Exception ex)
			{
				var inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
				WriteLog(SourceLevels.Error, logDict, "Не удалось подключиться к системе Дело: {0}", inner);
				if (!quiet)
					progress.ShowAdditionalMessage(Session.GetValue("DialogCaption"), "Не удалось подключиться к системе Дело", inner.Message);
				progress.Complete(InstallResult.Failed);
			}
		}

		/// <summary>
		/// Файл настроек NHibernate: указанный в реестре или hibernate.cfg.xml рядом с программой.
		/// </summary>
		private static string GetHibernateConfigFile()
		{
			using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Business IT\Briefcase"))
			{
				var file = key == null ? null : key.GetValue("HibernateCfg") as string;
				return string.IsNullOrEmpty(file) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hibernate.cfg.xml") : file;
			}
		}

		private static XElement ConnectionStringProperty(XDocument cfg)
		{
			return cfg.Descendants(CfgNs + "property").FirstOrDefault(p => (string)p.Attribute("name") == "connection.connection_string");
		}

		/// <summary>
		/// Строка соединения с БД для хранения настроек из файла настроек NHibernate.
		/// </summary>
		public static string GetEntityConnectionString()
		{
			var file = GetHibernateConfigFile();
			if (!File.Exists(file))
				return "";
			var property = ConnectionStringProperty(XDocument.Load(file));
			return property == null ? "" : property.Value;
		}

		/// <summary>
		/// Записывает строку соединения в файл настроек NHibernate (создает файл, если его нет).
		/// </summary>
		public static void SaveConnectionStringToXml(string connectionString)
		{
			var file = GetHibernateConfigFile();
			var cfg = File.Exists(file)
				? XDocument.Load(file)
				: new XDocument(new XElement(CfgNs + "hibernate-configuration", new XElement(CfgNs + "session-factory")));
			var property = ConnectionStringProperty(cfg);
			if (property == null)
				cfg.Root.Element(CfgNs + "session-factory").Add(property = new XElement(CfgNs + "property", new XAttribute("name", "connection.connection_string")));
			property.Value = connectionString;
			cfg.Save(file);
		}

		/// <summary>
		/// Записывает в реестр путь к файлу настроек NHibernate, по которому его находит NHibernateHelper.
		/// </summary>
		public static void SaveConnectionStringToRegistry(string connectionString)
		{
			using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Business IT\Briefcase"))
			{
				key.SetValue("HibernateCfg", GetHibernateConfigFile());
			}
		}

		/// <summary>
		/// Готовит БД для хранения настроек: первое открытие фабрики сессий проверяет версию и схему БД.
		/// </summary>
		public static void PrepareEntityDatabase()
		{
			var logDict = new Dictionary<string, object> { { "Sender", "InstallHelper" }, { "Proc", "PrepareEntityDatabase" }, { "Text", "" } };
			try
			{
				var factory = NHibernateHelper.SessionFactory;
				WriteLog(SourceLevels.Information, logDict, "БД для хранения настроек готова");
			}
			catch (Exception ex)
			{
				WriteLog(SourceLevels.Error, logDict, "Не удалось подготовить БД для хранения настроек: {0}", ex);
			}
		}

		/// <summary>
		/// Выполняет выбранную операцию (вызывается в отдельном потоке) и сообщает о завершении.
		/// </summary>
		public static void RunOperation(IProgress progress)
		{
			var logDict = new Dictionary<string, object> { { "Sender", "InstallHelper" }, { "Proc", "RunOperation" }, { "Text", "" } };
			try
			{
				string address = Session.GetValue("DeloNotificationAddress");
				progress.SetProgressDescription(string.Format("Подключение к сервису управления процессами на '{0}'...", address));
				progress.SetPosition(10);
				// Библиотеки и настройки процессов загружаются через сервис управления процессами
				// (WFManageService); его клиента в мастере пока нет.
				throw new NotSupportedException(string.Format("Сервис управления процессами (WFManageService) на '{0}' недоступен: клиент этого сервиса в программу установки не включён.", address));
			}
			catch (Exception ex)
			{
				WriteLog(SourceLevels.Error, logDict, "Операция не выполнена: {0}", ex);
				Session.SetValue("FatalWizardPageNote", "Операция не выполнена: " + ex.Message + "\r\n\r\nНажмите на кнопку Готово для выхода.");
				progress.Complete(InstallResult.Failed);
			}
		}
	}
}
