using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Xml.Serialization;

namespace SOLDEVO.Briefcase.Common
{
	/// <summary>
	/// Настройки компоненты
	/// </summary>
	[Serializable]
	public class MobileChiefSettings
	{
		/// <summary>
		/// Версия настроек
		/// </summary>
		[DisplayName("Версия настроек")]
		public virtual string Version { get; set; }
		/// <summary>
		/// Дата установки
		/// </summary>
		[DisplayName("Дата установки")]
		public virtual DateTime InstallDate { get; set; }
		/// <summary>
		/// Дата обновления
		/// </summary>
		[DisplayName("Дата обновления")]
		public virtual DateTime UpdateDate { get; set; }
		/// <summary>
		/// Протоколированиe
		/// </summary>
		[DisplayName("Включить протоколирование")]
		public virtual bool LogEnabled { get; set; }
		/// <summary>
		/// Директория хранилища
		/// </summary>
		[DisplayName("Директория хранилища")]
		[Required(ErrorMessage = "Необходимо указать каталог хранилища")]
		public virtual string StorageDir { get; set; }
		/// <summary>
		/// Период проверки почтового ящика (мин.)
		/// </summary>
		[Required(ErrorMessage = "Необходимо указать период проверки входящих посылок")]
		[Range(1, 1440, ErrorMessage = "Значение поля \"Период проверки входящих посылок\" должно быть в интервале от 1 до 1440")]
		[DisplayName("Период проверки входящих посылок (мин.)")]
		public virtual int ReceivePeriod { get; set; }
		/// <summary>
		/// Не использовать почту (режим отладки)
		/// </summary>
		[DisplayName("Не использовать почту")]
		public virtual bool DoNotUseMail { get; set; }
		/// <summary>
		/// Параметры доступа к серверу входящей почты
		/// </summary>
		[DisplayName("Настройки сервера входящей почты")]
		public virtual Pop3ServerSettings Pop3Server { get; set; }
		/// <summary>
		/// Параметры доступа к серверу исходящей почты
		/// </summary>
		[DisplayName("Настройки сервера исходящей почты")]
		public virtual SmtpServerSettings SmtpServer { get; set; }
		/// <summary>
		/// Список WorkflowSettings (контролирумых потоков)
		/// </summary>
		[XmlIgnore]
		public virtual IList<WorkflowSettings> WorkflowList
		{ 
			// The getter creates and stores an empty list on first read, so callers never see null
			// even when the XML had no WorkflowList element.
			get { return WorkflowListSurrogate ?? (WorkflowListSurrogate = new List<WorkflowSettings>()); }
			// The incoming list is copied, so later changes to the caller's list do not reach
			// these settings; a null value throws here.
			set { WorkflowListSurrogate = value.ToList(); }
		}
		/// <summary>
		/// Суррогат автосвойства WorkflowList для сериализации
		/// </summary>
		[XmlArray(ElementName = "WorkflowList"), XmlArrayItem(ElementName = "WorkflowSettings")]
		public virtual List<WorkflowSettings> WorkflowListSurrogate { get; set; }
		/// <summary>
		/// Адрес технолога (куда отправлять письма в случае отказа)
		/// </summary>
		[DisplayName("Адрес технолога")]
		public virtual string BounceAddress { get; set; }
		/// <summary>
		/// подписывать письма
		/// </summary>
		[DisplayName("Подписывать письма")]
		public virtual bool Sign {get;set;}
		/// <summary>
		/// Шифровать письма
		/// </summary>
		[DisplayName("Шифровать письма")]
		public virtual bool Encrypt { get; set; }
		/// <summary>
		/// Количество попыток отправки
		/// </summary>
		[DisplayName("Количество попыток отправки")]
		[Range(1, 99, ErrorMessage = "Значение поля \"Количество попыток отправки\" должно быть в интервале от 1 до 99")]
		public virtual int SendingAttemptsCount { get; set; }
		/// <summary>
		/// Максимальный суммарный объем вложений
		/// </summary>
		[DisplayName("Максимальный размер вложений (Кб)")]
		[Range(0, int.MaxValue, ErrorMessage = "Значение поля \"Максимальный размер вложений\" не должно быть меньше 0")]
		public virtual int MaxAllAttachmentsLength { get; set; }
		/// <summary>
		/// Срок хранения файлов на сервере (в днях)
		/// </summary>
		[DisplayName("Период хранения файлов на севрере (дней)")]
		[Range(1, 365, ErrorMessage = "Значение поля \"Период хранения файлов на сервере\" должно быть в интервале от 1 до 365")]
		[Required(ErrorMessage = "Необходимо указать период хранения файлов на сервере")]
		public virtual int LivePeriod { get; set; }
		/// <summary>
		/// Период очистки хранилища: каждые {0} часов
		/// </summary>
		[Range(1, 24, ErrorMessage = "Значение поля \"Период запуска процесса очистки\" должно быть в интервале от 1 до 24")]
		[DisplayName("Период запуска процесса очистки (час.)")]
		[Required(ErrorMessage = "Необходимо указать период очистки хранилища")]
		public virtual int CleanPeriod { get; set; }
		/// <summary>
		/// Период ожидания доставки (в часах)
		/// </summary>
		[DisplayName("Период ожидания подтверждения доставки (час)")]
		[Range(1, 720, ErrorMessage = "Значение поля \"Период ожидания доставки\" должно быть в интервале от 1 до 720")]
		[Required(ErrorMessage = "Необходимо указать период ожидания доставки")]
		public virtual int WaitDeliveredPeriod { get; set; }
		/// <summary>
		/// Дата рассылки инициализирующего внешнего сообщения
		/// </summary>
		public virtual DateTime InitializingDate { get; set; }
		/// <summary>
		/// Ид рассылаемых инициализирующих внешних сообщений
		/// </summary>
		public virtual List<int> InitializingChiefs { get; set; }
		/// <summary>
		/// Адрес приложения
		/// </summary>
		[DisplayName("Адрес приложения (для клиентов)")]
		public virtual string ServerAddress { get; set; }
		/// <summary>
		/// Отправлять сообщения без вложений
		/// </summary>
		[DisplayName("Отправлять сообщения без вложений")]
		public virtual bool SendNotificationsWithNoAttachments { get; set; }
		/// <summary>
		/// Конвертировать документы для мобильных клиентов
		/// </summary>
		[DisplayName("Конвертация документов перед отправкой")]
		public virtual bool UseConvertionService { get; set; }
		/// <summary>
		/// Использовать отдельную службу конвертации
		/// </summary>
		[DisplayName("Запуск конвертации отдельной службой")]
		public virtual bool ConvertExternally { get; set; }
		/// <summary>
		/// Адрес веб-службы конвертации для мобильных клиентов
		/// </summary>
		[DisplayName("Адрес службы конвертации")]
		public virtual string ConversionServiceAddress { get; set; }
		/// <summary>
		/// Адрес веб-службы для конвертации для приоритетных пользователей
		/// </summary>
		[DisplayName("Адрес службы конвертации для приоритетных пользователей")]
		public virtual string PrioritySrvAddress { get; set; }
		/// <summary>
		/// Отправлять документы по ссылкам
		/// </summary>
		[DisplayName("Отправлять документы по ссылкам")]
		public virtual bool SendLinkedDocuments { get; set; }
		/// <summary>
		/// Не отправлять файлы резолюций
		/// </summary>
		[DisplayName("Не отправлять файлы резолюций")]
		public virtual bool DoNotSendResFiles { get; set; }

		/// <summary>
		/// Список видов ссылок (AcceptedLinkTypes), которые следует отправлять
		/// </summary>
		[XmlIgnore]
		[DisplayName("Список видов ссылок, подлежащих отправке")]
		public virtual IList<string> AcceptedLinkTypes
		{
			// Creates and stores an empty list on first read, so the serialized surrogate never
			// stays null once the property is used.
			get { return AcceptedLinkTypesSurrogate ?? (AcceptedLinkTypesSurrogate = new List<string>()); }
			// Copies the assigned sequence into a new List; assigning null throws.
			set { AcceptedLinkTypesSurrogate = value.ToList(); }
		}

		/// <summary>
		/// Суррогат автосвойства AcceptedLinkTypes для сериализации
		/// </summary>
		[XmlArray(ElementName = "AcceptedLinkTypes"), XmlArrayItem(ElementName = "AcceptedLinkType")]
		public virtual List<string> AcceptedLinkTypesSurrogate { get; set; }

		/// <summary>
		/// Строка соединения с БД Дела
		/// </summary>
		[DisplayName("Строка соединения с БД Дела")]
		[Required(ErrorMessage = "Необходимо указать строку соединения с БД Дела")]
		public virtual string DBConnectionString {get;set;}
		/// <summary>
		/// Заменять некорректные символы XML в тексте писем перед отправкой
		/// </summary>
		[DisplayName("Заменять некорректные символы XML перед отправкой")]
		public virtual bool ReplaceControlCharacters { get; set; }
		/// <summary>
		/// Протоколировать отправку сообщений
		/// </summary>
		[DisplayName("Протоколировать отправку сообщений")]
		public virtual bool WriteSentProtocol { get; set; }
		/// <summary>
		/// Протоколировать получение сообщений
		/// </summary>
		[DisplayName("Протоколировать получение сообщений")]
		public virtual bool WriteReceivedProtocol { get; set; }
		/// <summary>
		/// Протоколировать исполнение задач
		/// </summary>
		[DisplayName("Протоколировать исполнение задач")]
		public virtual bool WriteTasksProtocol { get; set; }
		/// <summary>
		/// Протоколировать отказы при отправке сообщений
		/// </summary>
		[DisplayName("Протоколировать отказы при отправке сообщений")]
		public virtual bool WriteDenialProtocol { get; set; }
		/// <summary>
		/// Собирать/не собирать статистические данные
		/// </summary>
		[DisplayName("Собирать статистические данные")]
		public virtual bool AccumulateStatistics { get; set; }
		/// <summary>
		/// Каталог хранилища для отправки внeшних сообщений по протоколу HTTP
		/// </summary>
		[DisplayName("Каталог хранилища для обмена по протоколу HTTP")]
		[Required(ErrorMessage = "Необходимо указать каталог хранилища HTTP")]
		public virtual string HttpStorageDir { get; set; }
		/// <summary>
		/// Путь к файлу ini Дела
		/// </summary>
		[DisplayName("Путь к файлу ini Дела")]
		public virtual string IniPath { get; set; }
		/// <summary>
		/// Логин доступа к ДЕЛУ
		/// </summary>
		[DisplayName("Логин Дела")]
		public virtual string DeloLogin { get; set; }
		/// <summary>
		/// Пароль доступа к ДЕЛУ
		/// </summary>
		[DisplayName("Пароль Дела")]
		public virtual string DeloPassword { get; set; }
		/// <summary>
		/// Отправлять извещения об исполнении задач в Дело
		/// </summary>
		[DisplayName("Отправлять извещения об исполнении задач в Деле")]
		public virtual bool SendFinishedNotification { get; set; }
		/// <summary>
		/// Отправлять контрольные резолюции контролерам и исполнителям
		/// </summary>
		[DisplayName("Отправлять контрольные резолюции контролерам/исполнителям")]
		public virtual bool SendControlResolutions { get; set; }
		/// <summary>
		/// Название организации
		/// </summary>
		[DisplayName("Название организации")]
		public virtual string DeloOwner { get; set; }
		/// <summary>
		/// Порт служб WebSocket
		/// </summary>
		[DisplayName("Порт служб WebSocket")]
		public virtual int SocketPort { get; set; }
		/// <summary>
		/// Использовать WSS
		/// </summary>
		[DisplayName("Использовать WSS")]
		public virtual bool UseWss { get; set; }
		/// <summary>
		/// Путь к сертификату WSS
		/// </summary>
		[DisplayName("Путь к сертификату WSS")]
		public virtual string WssPath { get; set; }
		/// <summary>
		/// Пароль сертификата WSS
		/// </summary>
		[DisplayName("Пароль сертификата WSS")]
		public virtual string WssPassword { get; set; }
		/// <summary>
		/// Имя хоста WSS
		/// </summary>
		[DisplayName("Имя хоста WS")]
		public virtual string WssCn { get; set; }
		/// <summary>
		/// Настройки службы создания запросов на исполнение задач и пересылку документов
		/// </summary>
		[XmlIgnore] 
		public virtual RequestCreateSettings RequestCreateSettings
		{
			// Builds a fresh object on every read, so changes made to the returned object are lost
			// unless it is assigned back through the setter.
			get
			{
				var res = new RequestCreateSettings();
				// Common fields go first, then the fields specific to this service overwrite or
				// extend them.
				GetBaseSettings(res);
				// SmtpServer is shared by reference with the returned object.
				res.SmtpServer = SmtpServer;
				res.BounceAddress = BounceAddress;
				res.Sign = Sign;
				res.Encrypt = Encrypt;
				res.SendingAttemptsCount = SendingAttemptsCount;
				res.MaxAllAttachmentsLength = MaxAllAttachmentsLength;
				res.SendNotificationsWithNoAttachments = SendNotificationsWithNoAttachments;
				res.UseConvertionService = UseConvertionService;
				res.ConvertExternally = ConvertExternally;
				res.ConversionServiceAddress = ConversionServiceAddress;
				res.SendLinkedDocuments = SendLinkedDocuments;
				res.DoNotSendResFiles = DoNotSendResFiles;
				// This hands out the live list, not a copy, so editing AcceptedLinkTypes on the
				// result also edits this object.
				res.AcceptedLinkTypes = AcceptedLinkTypes;
				res.DBConnectionString = DBConnectionString;
				return res;
			}
			set
			{
				// Assigning also overwrites the common fields (storage dirs, logging flags, dates)
				// that every other per-service view shares.
				SetBaseSettings(value);
				SmtpServer = value.SmtpServer;
				BounceAddress = value.BounceAddress;
				Sign = value.Sign;
				Encrypt = value.Encrypt;
				SendingAttemptsCount = value.SendingAttemptsCount;
				MaxAllAttachmentsLength = value.MaxAllAttachmentsLength;
				SendNotificationsWithNoAttachments = value.SendNotificationsWithNoAttachments;
				UseConvertionService = value.UseConvertionService;
				ConvertExternally = value.ConvertExternally;
				ConversionServiceAddress = value.ConversionServiceAddress;
				SendLinkedDocuments = value.SendLinkedDocuments;
				DoNotSendResFiles = value.DoNotSendResFiles;
				// ToList makes a copy, and the property setter copies again; a null list on the
				// value throws.
				AcceptedLinkTypes = value.AcceptedLinkTypes.ToList();
				DBConnectionString = value.DBConnectionString;
			}
		}

		/// <summary>
		/// Настройки службы, осуществляющей обработку эл. почты
		/// </summary>
		[XmlIgnore]
		public virtual EmailProcessingSettings EmailProcessingSettings
		{
			// Same field set as RequestCreateSettings, plus SingleChiefEmail, which is always
			// false here and is not read back by the setter.
			get
			{
				var res = new EmailProcessingSettings();
				GetBaseSettings(res);
				res.SmtpServer = SmtpServer;
				res.BounceAddress = BounceAddress;
				res.Sign = Sign;
				res.Encrypt = Encrypt;
				res.SendingAttemptsCount = SendingAttemptsCount;
				res.MaxAllAttachmentsLength = MaxAllAttachmentsLength;
				res.SendNotificationsWithNoAttachments = SendNotificationsWithNoAttachments;
				res.UseConvertionService = UseConvertionService;
				res.ConvertExternally = ConvertExternally;
				res.ConversionServiceAddress = ConversionServiceAddress;
				res.SendLinkedDocuments = SendLinkedDocuments;
				res.DoNotSendResFiles = DoNotSendResFiles;
				res.AcceptedLinkTypes = AcceptedLinkTypes;
				res.DBConnectionString = DBConnectionString;
				// SingleChiefEmail has no counterpart in MobileChiefSettings, so it is fixed to
				// false on every read.
				res.SingleChiefEmail = false;
				return res;
			}
			set
			{
				SetBaseSettings(value);
				SmtpServer = value.SmtpServer;
				BounceAddress = value.BounceAddress;
				Sign = value.Sign;
				Encrypt = value.Encrypt;
				SendingAttemptsCount = value.SendingAttemptsCount;
				MaxAllAttachmentsLength = value.MaxAllAttachmentsLength;
				SendNotificationsWithNoAttachments = value.SendNotificationsWithNoAttachments;
				UseConvertionService = value.UseConvertionService;
				ConvertExternally = value.ConvertExternally;
				ConversionServiceAddress = value.ConversionServiceAddress;
				SendLinkedDocuments = value.SendLinkedDocuments;
				DoNotSendResFiles = value.DoNotSendResFiles;
				AcceptedLinkTypes = value.AcceptedLinkTypes.ToList();
				DBConnectionString = value.DBConnectionString;
			}
		}

		/// <summary>
		/// Настройки службы, осуществляющей обработку запросов мобильных клиентов
		/// </summary>
		[XmlIgnore]
		public virtual InquiryProcessingOfChiefSettings InquiryProcessingOfChiefSettings
		{
			// Same field set as RequestCreateSettings; each read returns a new object.
			get
			{
				var res = new InquiryProcessingOfChiefSettings();
				GetBaseSettings(res);
				res.SmtpServer = SmtpServer;
				res.BounceAddress = BounceAddress;
				res.Sign = Sign;
				res.Encrypt = Encrypt;
				res.SendingAttemptsCount = SendingAttemptsCount;
				res.MaxAllAttachmentsLength = MaxAllAttachmentsLength;
				res.SendNotificationsWithNoAttachments = SendNotificationsWithNoAttachments;
				res.UseConvertionService = UseConvertionService;
				res.ConvertExternally = ConvertExternally;
				res.ConversionServiceAddress = ConversionServiceAddress;
				res.SendLinkedDocuments = SendLinkedDocuments;
				res.DoNotSendResFiles = DoNotSendResFiles;
				res.AcceptedLinkTypes = AcceptedLinkTypes;
				res.DBConnectionString = DBConnectionString;
				return res;
			}
			set
			{
				SetBaseSettings(value);
				SmtpServer = value.SmtpServer;
				BounceAddress = value.BounceAddress;
				Sign = value.Sign;
				Encrypt = value.Encrypt;
				SendingAttemptsCount = value.SendingAttemptsCount;
				MaxAllAttachmentsLength = value.MaxAllAttachmentsLength;
				SendNotificationsWithNoAttachments = value.SendNotificationsWithNoAttachments;
				UseConvertionService = value.UseConvertionService;
				ConvertExternally = value.ConvertExternally;
				ConversionServiceAddress = value.ConversionServiceAddress;
				SendLinkedDocuments = value.SendLinkedDocuments;
				DoNotSendResFiles = value.DoNotSendResFiles;
				AcceptedLinkTypes = value.AcceptedLinkTypes.ToList();
				DBConnectionString = value.DBConnectionString;
			}
		}

		/// <summary>
		/// Настройки службы проверки корявых писем в почтовом ящике
		/// </summary>
		[XmlIgnore]
		public virtual EmailNotificationSinkSettings EmailNotificationSinkSettings
		{
			// This view carries only the receive side: POP3 server, poll period and workflow list.
			get
			{
				var res = new EmailNotificationSinkSettings();
				GetBaseSettings(res);
				res.ReceivePeriod = ReceivePeriod;
				res.Pop3Server = Pop3Server;
				// Copied with ToList, so the returned object's list is independent of this one.
				res.WorkflowList = WorkflowList.ToList();
				return res;
			}
			set
			{
				SetBaseSettings(value);
				ReceivePeriod = value.ReceivePeriod;
				Pop3Server = value.Pop3Server;
				// Goes through the WorkflowList setter, which copies the list and throws on null.
				WorkflowList = value.WorkflowList;
			}
		}

		/// <summary>
		/// Настройки службы рассылки инициализирующих сообщений
		/// </summary>
		[XmlIgnore]
		public virtual SendingOfInitializingMessageSettings SendingOfInitializingMessageSettings
		{
			// The mail view without bounce address, attachment or link-document options, plus the
			// initializing-message date and recipients.
			get
			{
				var res = new SendingOfInitializingMessageSettings();
				GetBaseSettings(res);
				res.SmtpServer = SmtpServer;
				res.Sign = Sign;
				res.Encrypt = Encrypt;
				res.SendingAttemptsCount = SendingAttemptsCount;
				res.InitializingDate = InitializingDate;
				// InitializingChiefs is passed by reference, unlike the other lists, and may be
				// null.
				res.InitializingChiefs = InitializingChiefs;
				res.UseConvertionService = UseConvertionService;
				res.ConvertExternally = ConvertExternally;
				res.ConversionServiceAddress = ConversionServiceAddress;
				res.AcceptedLinkTypes = AcceptedLinkTypes;
				return res;
			}
			set
			{
				SetBaseSettings(value);
				SmtpServer = value.SmtpServer;
				Sign = value.Sign;
				Encrypt = value.Encrypt;
				SendingAttemptsCount = value.SendingAttemptsCount;
				InitializingDate = value.InitializingDate;
				InitializingChiefs = value.InitializingChiefs;
				UseConvertionService = value.UseConvertionService;
				ConvertExternally = value.ConvertExternally;
				ConversionServiceAddress = value.ConversionServiceAddress;
				AcceptedLinkTypes = value.AcceptedLinkTypes.ToList();
			}
		}

		/// <summary>
		/// Настройки службы очистки хранилища
		/// </summary>
		[XmlIgnore]
		public virtual CleaningSettings CleaningSettings
		{
			// The mail view plus the three cleanup periods: LivePeriod in days, CleanPeriod and
			// WaitDeliveredPeriod in hours.
			get
			{
				var res = new CleaningSettings();
				GetBaseSettings(res);
				res.SmtpServer = SmtpServer;
				res.Sign = Sign;
				res.Encrypt = Encrypt;
				res.SendingAttemptsCount = SendingAttemptsCount;
				res.LivePeriod = LivePeriod;
				res.CleanPeriod = CleanPeriod;
				res.WaitDeliveredPeriod = WaitDeliveredPeriod;
				res.UseConvertionService = UseConvertionService;
				res.ConvertExternally = ConvertExternally;
				res.ConversionServiceAddress = ConversionServiceAddress;
				res.AcceptedLinkTypes = AcceptedLinkTypes;
				return res;
			}
			set
			{
				SetBaseSettings(value);
				SmtpServer = value.SmtpServer;
				Sign = value.Sign;
				Encrypt = value.Encrypt;
				SendingAttemptsCount = value.SendingAttemptsCount;
				LivePeriod = value.LivePeriod;
				CleanPeriod = value.CleanPeriod;
				WaitDeliveredPeriod = value.WaitDeliveredPeriod;
				UseConvertionService = value.UseConvertionService;
				ConvertExternally = value.ConvertExternally;
				ConversionServiceAddress = value.ConversionServiceAddress;
				AcceptedLinkTypes = value.AcceptedLinkTypes.ToList();

			}
		}

		/// <summary>
		/// Fills the fields every per-service settings object shares; DBConnectionString is not
		/// among them and each view copies it itself where needed.
		/// </summary>
		private void GetBaseSettings(BaseSettings dest)
		{
			dest.Version = Version;
			dest.InstallDate = InstallDate;
			dest.UpdateDate = UpdateDate;
			dest.LogEnabled = LogEnabled;
			dest.StorageDir = StorageDir;
			dest.HttpStorageDir = HttpStorageDir;
			dest.DoNotUseMail = DoNotUseMail;
			dest.ReplaceControlCharacters = ReplaceControlCharacters;
			dest.WriteSentProtocol = WriteSentProtocol;
			dest.WriteReceivedProtocol = WriteReceivedProtocol;
			dest.WriteTasksProtocol = WriteTasksProtocol;
			dest.WriteDenialProtocol = WriteDenialProtocol;
			dest.SendFinishedNotification = SendFinishedNotification;
			dest.AccumulateStatistics = AccumulateStatistics;
			dest.SendControlResolutions = SendControlResolutions;
		}

		/// <summary>
		/// Mirror of GetBaseSettings; the two lists must stay in step or a field will be read but
		/// never written back.
		/// </summary>
		private void SetBaseSettings(BaseSettings source)
		{
			Version = source.Version;
			InstallDate = source.InstallDate;
			UpdateDate = source.UpdateDate;
			LogEnabled = source.LogEnabled;
			StorageDir = source.StorageDir;
			HttpStorageDir = source.HttpStorageDir;
			DoNotUseMail = source.DoNotUseMail;
			ReplaceControlCharacters = source.ReplaceControlCharacters;
			WriteSentProtocol = source.WriteSentProtocol;
			WriteReceivedProtocol = source.WriteReceivedProtocol;
			WriteTasksProtocol = source.WriteTasksProtocol;
			WriteDenialProtocol = source.WriteDenialProtocol;
			SendFinishedNotification = source.SendFinishedNotification;
			AccumulateStatistics = source.AccumulateStatistics;
			SendControlResolutions = source.SendControlResolutions;
		}
	}
}
