/*
 * Runs the setup wizard's long actions on a worker thread and reports each step through IProgress,
 * which must receive exactly one Complete call. CheckConnect test-logs into Delo through
 * late-bound COM calls. The connection-string methods read and write the NHibernate configuration
 * file and record its path in the registry. RunOperation stops the process service, then either
 * saves the session settings to the settings database (SaveSettings) and loads the process library
 * with configurations built by GetConfigs, or unloads the library, and finally starts the service
 * again. Every message goes through WriteLog, which shares a Sender/Proc/Text dictionary with its
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using log4net;
using Microsoft.Win32;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.Setup.Wizard.Types;
using Manage = SOLDEVO.Briefcase.Setup.WFManageService;

namespace SOLDEVO.Briefcase.Setup.Helpers
{
	/// <summary>
	/// Действия мастера: проверка подключения, настройки БД для хранения настроек, выполнение операции.
	/// </summary>
	internal static class InstallHelper
	{
		/// <summary>
		/// One log4net logger shared by every method; WriteLog is the only place that writes to it.
		/// </summary>
		private static readonly ILog Logger = LogManager.GetLogger(typeof(InstallHelper));

		/// <summary>
		/// Elements of the NHibernate configuration must be looked up and created in this
		/// namespace, otherwise Descendants and Element find nothing in a real hibernate.cfg.xml.
		/// </summary>
		private static readonly XNamespace CfgNs = "urn:nhibernate-configuration-2.2";

		/// <summary>
		/// Пишет в журнал сообщение от имени Sender/Proc из словаря.
		/// </summary>
		public static void WriteLog(SourceLevels level, Dictionary<string, object> logDict, string format, params object[] args)
		{
			// logDict must hold "Sender" and "Proc" or the indexer throws KeyNotFoundException.
			// With no args the format text is used as is, so braces in a message are not parsed.
			// Example: Sender=InstallHelper, Proc=CheckConnect gives "InstallHelper.CheckConnect:
			// <message>".
			string text = string.Format("{0}.{1}: {2}", logDict["Sender"], logDict["Proc"], args.Length == 0 ? format : string.Format(format, args));
			// The final text is written back into the dictionary, so the caller can read the last
			// message.
			logDict["Text"] = text;
			// Error and Critical go to Error and Warning goes to Warn; every other level,
			// including Verbose, goes to Info.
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
				// Only the exact session value "1" upper-cases the password before login.
				if (Session.GetValue("DeloPasswordUpper") == "1")
					password = password.ToUpper();
				// The three calls must run in this order: settings from the ini file, login,
				// close. Any failure throws and lands in the catch, which reports Failed; address
				// appears only in the log message.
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
				// InvokeMember wraps an exception raised inside the COM method in
				// TargetInvocationException, so the inner exception is unwrapped to show the real
				// message.
				var inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
				WriteLog(SourceLevels.Error, logDict, "Не удалось подключиться к системе Дело: {0}", inner);
				// quiet suppresses only the dialog; the error is still logged and Failed is still
				// reported.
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
			// OpenSubKey returns null when the key does not exist. A missing or empty HibernateCfg
			// value falls back to hibernate.cfg.xml in the program directory.
			using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Business IT\Briefcase"))
			{
				var file = key == null ? null : key.GetValue("HibernateCfg") as string;
				return string.IsNullOrEmpty(file) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hibernate.cfg.xml") : file;
			}
		}

		private static XElement ConnectionStringProperty(XDocument cfg)
		{
			// Returns the first property whose name attribute is connection.connection_string, or
			// null when there is none.
			return cfg.Descendants(CfgNs + "property").FirstOrDefault(p => (string)p.Attribute("name") == "connection.connection_string");
		}

		/// <summary>
		/// Строка соединения с БД для хранения настроек из файла настроек NHibernate.
		/// </summary>
		public static string GetEntityConnectionString()
		{
			// Returns an empty string when the file or the property is missing. XDocument.Load
			// still throws on malformed XML.
			var file = GetHibernateConfigFile();
			if (!File.Exists(file))
				return "";
			var property = ConnectionStringProperty(XDocument.Load(file));
			return property == null ? "" : property.Value;
		}

		/// <summary>
		/// Записывает строку соединения в файл настроек NHibernate (создает файл, если его нет)
		/// в виде Server=..;Database=..;User ID=..;Password=.., который читают и SqlClient, и Npgsql.
		/// </summary>
		public static void SaveConnectionStringToXml(string connectionString)
		{
			var file = GetHibernateConfigFile();
			// When the file is missing, a minimal hibernate-configuration/session-factory skeleton
			// is built, so the Element lookup below never returns null for a new file.
			var cfg = File.Exists(file)
				? XDocument.Load(file)
				: new XDocument(new XElement(CfgNs + "hibernate-configuration", new XElement(CfgNs + "session-factory")));
			var property = ConnectionStringProperty(cfg);
			if (property == null)
				cfg.Root.Element(CfgNs + "session-factory").Add(property = new XElement(CfgNs + "property", new XAttribute("name", "connection.connection_string")));
			// SqlConnectionStringBuilder throws ArgumentException on an unknown keyword or
			// malformed text. Only these four values are copied, so other keywords such as
			// timeouts are dropped. Example: "Data Source=srv;Initial Catalog=db;User
			// ID=u;Password=p" becomes "Server=srv;Database=db;User ID=u;Password=p".
			var sql = new SqlConnectionStringBuilder(connectionString);
			property.Value = string.Format("Server={0};Database={1};User ID={2};Password={3}", sql.DataSource, sql.InitialCatalog, sql.UserID, sql.Password);
			cfg.Save(file);
		}

		/// <summary>
		/// Записывает строку соединения в файл настроек NHibernate и в реестр путь к нему, по которому его находит NHibernateHelper.
		/// </summary>
		public static void SaveConnectionStringToRegistry(string connectionString)
		{
			// The file is written first, at the path already resolved from the registry or the
			// program directory. The registry then pins that same path, so later reads find it
			// even when the default would differ.
			SaveConnectionStringToXml(connectionString);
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
				// Reading the property is what builds the factory; the variable is only there to
				// force that. A failure is only logged, so the caller carries on.
				var factory = NHibernateHelper.SessionFactory;
				WriteLog(SourceLevels.Information, logDict, "БД для хранения настроек готова");
			}
			catch (Exception ex)
			{
				WriteLog(SourceLevels.Error, logDict, "Не удалось подготовить БД для хранения настроек: {0}", ex);
			}
		}

		/// <summary>
		/// Библиотека процессов подсистемы (сборка рядом с программой установки).
		/// </summary>
		private const string LibraryName = "SOLDEVO.Briefcase.WF";

		/// <summary>
		/// Выполняет выбранную операцию (вызывается в отдельном потоке) и сообщает о завершении:
		/// установка и повторная загрузка сохраняют настройки в БД для хранения настроек, загружают
		/// библиотеку процессов и конфигурации процессов через сервис управления процессами и запускают
		/// сервис процессов; выгрузка удаляет библиотеку с ее конфигурациями.
		/// </summary>
		public static void RunOperation(IProgress progress)
		{
			// Progress runs 10, 20, 50, then 60 and 75 for loading or 70 for unloading, then 90
			// and 100. Any exception jumps to the catch and reports Failed.
			var logDict = new Dictionary<string, object> { { "Sender", "InstallHelper" }, { "Proc", "RunOperation" }, { "Text", "" } };
			try
			{
				string address = Session.GetValue("DeloNotificationAddress");
				progress.SetProgressDescription(string.Format("Подключение к сервису управления процессами на '{0}'...", address));
				progress.SetPosition(10);
				var manage = new Manage.WFManageService { Url = address.Contains("://") ? address : "http://" + address + "/WFManageService.asmx" };
				string serviceName = Session.GetValue("InstallService");
				// The service is matched by exact display name; when none matches, the operation
				// fails before anything is changed.
				var service = manage.GetServiceList().FirstOrDefault(s => s.DISPLAY_NAME == serviceName);
				if (service == null)
					throw new InvalidOperationException(string.Format("Сервис процессов '{0}' не найден", serviceName));

				MobileChiefSettings settings = null;
				// Settings are saved for every operation except UnloadDll. A null settings value
				// therefore selects the unload branch below.
				if (OperationHelper.CurrentOperationId != OperationHelper.OperationId.UnloadDll)
				{
					progress.SetProgressDescription("Сохранение настроек в БД для хранения настроек...");
					progress.SetPosition(20);
					settings = SaveSettings();
				}

				progress.SetProgressDescription(string.Format("Остановка сервиса процессов '{0}'...", serviceName));
				progress.SetPosition(50);
				// The service is stopped before the library changes and started again at the end
				// in both branches.
				manage.ServiceStop(service.ISN_SERVICE);
				// STRONG_NAME is parsed as a full assembly name and only its simple name is
				// compared with LibraryName.
				var library = manage.GetLibraryList().FirstOrDefault(l => new AssemblyName(l.STRONG_NAME).Name == LibraryName);
				if (settings == null)
				{
					progress.SetProgressDescription("Выгрузка библиотеки процессов...");
					progress.SetPosition(70);
					// Unloading with no library present skips the delete and still restarts the
					// service.
					if (library != null)
						manage.LibraryDelete(library.ISN_LIBRARY);
				}
				else
				{
					progress.SetProgressDescription("Загрузка библиотеки процессов...");
					progress.SetPosition(60);
					// The DLL next to the setup program is uploaded. The list is then fetched
					// again to get the library's new record; First throws if it is not listed.
					manage.LibraryLoad(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LibraryName + ".dll")));
					library = manage.GetLibraryList().First(l => new AssemblyName(l.STRONG_NAME).Name == LibraryName);

					progress.SetProgressDescription("Загрузка конфигураций процессов...");
					progress.SetPosition(75);
					manage.ConfigUpdate(GetConfigs(manage, service, library, settings, logDict));
				}

				progress.SetProgressDescription(string.Format("Запуск сервиса процессов '{0}'...", serviceName));
				progress.SetPosition(90);
				manage.ServiceRun(service.ISN_SERVICE);
				progress.SetPosition(100);
				WriteLog(SourceLevels.Information, logDict, "Операция выполнена: {0}", Session.GetValue("OperationName"));
				progress.Complete(InstallResult.Success);
			}
			catch (Exception ex)
			{
				WriteLog(SourceLevels.Error, logDict, "Операция не выполнена: {0}", ex);
				// The failure page shows this note.
				Session.SetValue("FatalWizardPageNote", "Операция не выполнена: " + ex.Message + "\r\n\r\nНажмите на кнопку Готово для выхода.");
				progress.Complete(InstallResult.Failed);
			}
		}

		/// <summary>
		/// Сохраняет настройки из сессии, справочники системы Дело и руководителей в БД для хранения настроек.
		/// </summary>
		private static MobileChiefSettings SaveSettings()
		{
			// The NHibernate session stays open for every save below and is disposed after the
			// settings are returned.
			var repository = new UserRepository();
			using (var session = NHibernateHelper.OpenSession())
			{
				// Version and InstallDate are set only when no settings row exists yet, so a
				// reinstall keeps the original values.
				var settings = repository.GetSettings(session) ?? new MobileChiefSettings
				{
					Version = typeof(MobileChiefSettings).Assembly.GetName().Version.ToString(),
					InstallDate = DateTime.Now
				};
				// A missing key parses as "0"; text that is not an integer throws FormatException
				// and fails the whole operation.
				Func<string, int> number = key => int.Parse(Session.GetValue(key, "0"));
				// Only the exact string "1" counts as true.
				Func<string, bool> flag = key => Session.GetValue(key) == "1";
				settings.UpdateDate = DateTime.Now;
				settings.LogEnabled = flag("LogEnabled");
				settings.StorageDir = Session.GetValue("StorageDir");
				settings.HttpStorageDir = Session.GetValue("HttpStorageDir");
				settings.DBConnectionString = Session.GetValue("DBConnectionString");
				settings.ReceivePeriod = number("ReceivePeriod");
				settings.DoNotUseMail = flag("DoNotUseMail");
				settings.Pop3Server = new Pop3ServerSettings
				{
					Host = Session.GetValue("Pop3Host"), Port = number("Pop3Port"), Login = Session.GetValue("Pop3Login"),
					Password = Session.GetValue("Pop3Password"), UseSSL = Session.GetValue("Pop3UseSSL")
				};
				settings.SmtpServer = new SmtpServerSettings
				{
					EmailAddress = Session.GetValue("EmailAddress"), Host = Session.GetValue("SmtpHost"), Port = number("SmtpPort"),
					AuthMethod = Session.GetValue("SmtpAuthMethod"), Login = Session.GetValue("SmtpLogin"), Password = Session.GetValue("SmtpPassword")
				};
				settings.BounceAddress = Session.GetValue("BounceAddress");
				settings.Sign = flag("Sign");
				settings.Encrypt = flag("Encrypt");
				settings.SendingAttemptsCount = number("SendingAttemptsCount");
				settings.MaxAllAttachmentsLength = number("MaxAllAttachmentsLength");
				settings.LivePeriod = number("LivePeriod");
				settings.CleanPeriod = number("CleanPeriod");
				settings.WaitDeliveredPeriod = number("WaitDeliveredPeriod");
				settings.SendNotificationsWithNoAttachments = flag("SendNotificationsWithNoAttachments");
				settings.UseConvertionService = flag("UseConvertionService");
				settings.ConvertExternally = flag("ConvertExternally");
				settings.ConversionServiceAddress = Session.GetValue("ConversionServiceAddress");
				settings.SendLinkedDocuments = flag("SendLinkedDocuments");
				// Empty entries are dropped, so "1,,3" gives ["1", "3"].
				settings.AcceptedLinkTypes = Session.GetValue("AcceptedLinkTypes").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
				settings.ReplaceControlCharacters = flag("ReplaceControlCharacters");
				settings.WriteSentProtocol = flag("WriteSentProtocol");
				settings.WriteReceivedProtocol = flag("WriteReceivedProtocol");
				settings.WriteTasksProtocol = flag("WriteTasksProtocol");
				settings.WriteDenialProtocol = flag("WriteDenialProtocol");
				settings.IniPath = Session.GetValue("DeloIniFile");
				settings.DeloLogin = Session.GetValue("DeloNotificationLogin");
				settings.DeloPassword = Session.GetValue("DeloNotificationPassword");
				var initializing = Session.GetValue("InitializingChiefs");
				// An empty session value gives an empty list; anything else must be the serialized
				// list of ints.
				settings.InitializingChiefs = initializing == "" ? new List<int>() : Serializer.Deserialize<List<int>>(initializing);
				// InitializingDate is set only when chiefs are being initialized; otherwise the
				// stored date is kept.
				if (settings.InitializingChiefs.Count > 0)
					settings.InitializingDate = DateTime.Now;
				repository.SaveSettings(settings, session);

				// Руководители ссылаются на подразделения, группы документов и рубрики: справочники сохраняются первыми
				repository.SaveDepartments(DeloComHelper.SelectAllDepartments(), session);
				repository.SaveDocGroups(DeloComHelper.SelectAllDocGroups(), session);
				repository.SaveRubrics(DeloComHelper.SelectAllRubrics(), session);
				foreach (var visaKind in DeloComHelper.SelectAllVisaKinds())
					repository.SaveObject(visaKind, session);
				// Program seeds ChiefSettings with a serialized empty list, so deserialization has
				// a value even when no chiefs were edited.
				var chiefs = Serializer.Deserialize<List<Chief>>(Session.GetValue("ChiefSettings"));
				foreach (var chief in chiefs)
				{
					// A chief that already exists keeps its stored User_Id. New chiefs keep the
					// User_Id that came from the session.
					var saved = repository.GetChiefById(chief.Id, session);
					if (saved != null)
						chief.User_Id = saved.User_Id;
				}
				repository.AddChiefsRange(chiefs, session);
				// RunOperation builds the process configurations from this returned object.
				return settings;
			}
		}

		/// <summary>
		/// Конфигурации процессов библиотеки для сервиса: прежние конфигурации ее типов процессов удаляются,
		/// новые строятся по настройкам (ConfigHelper).
		/// </summary>
		private static Manage.WF_PROCESS_CONFIG[] GetConfigs(Manage.WFManageService manage, Manage.WF_SERVICE service, Manage.WF_LIBRARY library,
			MobileChiefSettings settings, Dictionary<string, object> logDict)
		{
			// Maps the short process type name to its configuration texts; each text becomes one
			// configuration, so RequestCreateWorkflow and EntityExportWorkflow get five each.
			var rc = settings.RequestCreateSettings;
			var configs = new Dictionary<string, string[]>
			{
				{ "EmailProcessingWorkflow", new[] { settings.EmailProcessingSettings.GetConfig() } },
				{ "InquiryProcessingOfChiefWorkflow", new[] { settings.InquiryProcessingOfChiefSettings.GetConfig() } },
				{ "RequestCreateWorkflow", new[] { rc.GetConfigAddressee(), rc.GetConfigResolutions(), rc.GetConfigForwards(), rc.GetConfigVisa(), rc.GetConfigFolders() } },
				{ "EntityExportWorkflow", new[] { rc.GetConfigDicRes(), rc.GetConfigDicStatReply(), rc.GetConfigVisaType(), rc.GetConfigDicStText(), rc.GetConfigDicDeps() } },
				{ "DataFileNotificationSinkWorkflow", new[] { settings.EmailNotificationSinkSettings.GetConfig() } },
				{ "SendingOfInitializingMessageWorkflow", new[] { settings.SendingOfInitializingMessageSettings.GetConfig() } },
				{ "CleaningWorkflow", new[] { settings.CleaningSettings.GetConfig() } },
			};
			// Types marked deleted in the library get neither old nor new configurations.
			var types = library.PROCESS_TYPES.Where(t => !t.DELETED).ToList();
			// Existing configurations of this service for the library's types are marked Deleted,
			// so ConfigUpdate removes them and the result holds both deletions and additions.
			var result = manage.GetConfigList(service.ISN_SERVICE).Where(c => types.Any(t => t.ISN_PROCESS_TYPE == c.ISN_PROCESS_TYPE)).ToList();
			result.ForEach(c => c.EntityState = Manage.EntityStateEnum.Deleted);
			foreach (var type in types)
			{
				string[] contents;
				// The short name is the text after the last dot: "A.B.CleaningWorkflow" gives
				// "CleaningWorkflow". A name without a dot gives index -1 + 1 = 0, so the whole
				// name is used. A type with no entry only loses its old configurations.
				if (!configs.TryGetValue(type.PROCESS_TYPE_NAME.Substring(type.PROCESS_TYPE_NAME.LastIndexOf('.') + 1), out contents))
					continue;
				foreach (var content in contents)
					result.Add(new Manage.WF_PROCESS_CONFIG { ISN_SERVICE = service.ISN_SERVICE, ISN_PROCESS_TYPE = type.ISN_PROCESS_TYPE, CONTENTS = content, EntityState = Manage.EntityStateEnum.Added });
			}
			return result.ToArray();
		}
	}
}
