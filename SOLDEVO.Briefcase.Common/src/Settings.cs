namespace SOLDEVO.Briefcase.Common
{
    using System;
    using System.Xml.Serialization;

    /// <summary>
    /// Базовые настройки
    /// </summary>
    [Serializable]
    public class BaseSettings
    {
        /// <summary>
        /// Номер версии бриф-а, менять при каждом релизе
        /// </summary>
        public virtual string Version { get; set; }

        /// <summary>
        /// Дата установки приложения
        /// </summary>
        public virtual DateTime InstallDate { get; set; }

        /// <summary>
        /// Дата обновления последней версии
        /// </summary>
        public virtual DateTime UpdateDate { get; set; }

        /// <summary>
        /// Признак включена ли запись в лог файл или нет
        /// </summary>
        public virtual bool LogEnabled { get; set; }

        /// <summary>
        /// Архивное хранилище
        /// </summary>
        public virtual string StorageDir { get; set; }

        /// <summary>
        /// Папка на возможном хранилище служебных каталогов http
        /// </summary>
        public virtual string HttpStorageDir { get; set; }

        /// <summary>
        /// Свойство, указывающее на то, что установка использует только http/https транспорт
        /// </summary>
        public virtual bool DoNotUseMail { get; set; }

        ///===============================
        /// Настройки http-транспорта
        ///===============================

        /// <summary>
        /// Строка подключения к серверу Delo.NET
        /// </summary>
        public virtual string DBConnectionString { get; set; }

        ///==========================================
        /// Дополнительные флаги используемой версии
        ///==========================================

        /// <summary>
        /// Замена CR на CR LF при попадании текстов в XML для отправки
        /// </summary>
        public virtual bool ReplaceControlCharacters { get; set; }

        /// <summary>
        /// Писать или нет лог отправляемых сообщений
        /// </summary>
        public virtual bool WriteSentProtocol { get; set; }

        /// <summary>
        /// Писать или нет лог полученных сообщений
        /// </summary>
        public virtual bool WriteReceivedProtocol { get; set; }

        /// <summary>
        /// Писать или нет лог поручений
        /// </summary>
        public virtual bool WriteTasksProtocol { get; set; }

        /// <summary>
        /// Писать или нет лог поручений, от которых отказались
        /// </summary>
        public virtual bool WriteDenialProtocol { get; set; }

        /// <summary>
        /// Отправлять или нет уведомления о завершении исполнения документа помощнику
        /// </summary>
        public virtual bool SendFinishedNotification { get; set; }

        /// <summary>
        /// Отправлять помощнику все контрольные резолюции
        /// </summary>
        public virtual bool SendControlResolutions { get; set;}

        /// <summary>
        /// Признак накопления статистики
        /// </summary>
        public virtual bool AccumulateStatistics { get; set;}

		/// <summary>
		/// Валидация настроек перед отправкой
		/// </summary>
		public virtual void Validate()
		{
		}

	    /// <summary>
	    /// Вспомогательная функция для генерации exception, если нарушаются требования в валидации настроек
	    /// </summary>
	    /// <param name="condition">условие</param>
	    /// <param name="msg">сообщение для exception в случае выполнения условия</param>
	    protected static void CheckException(bool condition, string msg)
	    {
	        // Throws when the condition is true, so callers pass the failure condition, not the
	        // requirement.
	        if (condition)
	        {
	            throw new Exception(msg);
	        }
	    }
	}

	/// <summary>
	/// Настройки, используемые при работе через MsSql/post
	/// </summary>
	[Serializable]
	public class EmailBaseSettings : BaseSettings
	{
        ///===============================
        /// Настройки почтового транспорта
        ///===============================

        /// <summary>
        /// Settings для подключения к SmtpServer
        /// </summary>
        [XmlIgnore]
        public virtual SmtpServerSettings SmtpServer { get; set; }

        /// <summary>Подпись</summary>
        [XmlIgnore]
        public virtual bool Sign { get; set; }

        /// <summary>Шифрование</summary>
        [XmlIgnore]
        public virtual bool Encrypt { get; set; }

        /// <summary>
        /// Количество попыток доставки сообщения
        /// </summary>
        [XmlIgnore]
        public virtual int SendingAttemptsCount { get; set; }

        /// <summary>
        /// Признак того, что работа ведётся с компанентом конвертации из заданий
        /// </summary>
        [XmlIgnore]
        public virtual bool UseConvertionService { get; set; }

        /// <summary>
        /// Признак внешней конвертации
        /// </summary>
        [XmlIgnore]
        public virtual bool ConvertExternally { get; set; }

        /// <summary>
        /// Адрес сервиса конвертации
        /// </summary>
        [XmlIgnore]
        public virtual string ConversionServiceAddress { get; set; }

        ///==========================================
        /// Дополнительные флаги используемой версии
        ///==========================================

        /// <summary>
        /// Типы связанных документов, которые помощник МЗ может принять от руководителя
        /// </summary>
        [XmlIgnore]
        public virtual System.Collections.Generic.IList<string> AcceptedLinkTypes
        {
            get
            {
                // Created lazily, so the getter never returns null and the list it returns is the
                // stored one.
                return AcceptedLinkTypesSurrogate ?? (AcceptedLinkTypesSurrogate = new System.Collections.Generic.List<string>());
            }

            set
            {
                // Stores a copy of the given sequence; a null value throws.
                AcceptedLinkTypesSurrogate = System.Linq.Enumerable.ToList(value);
            }
        }

        /// <summary>
        /// Типы связанных документов, которые помощник МЗ может принять от руководителя
        /// </summary>
        [XmlIgnore]
        public virtual System.Collections.Generic.List<string> AcceptedLinkTypesSurrogate { get; set; }
	}

	/// <summary>
	/// Список руководителей
	/// </summary>
	public static class ChiefListValidator
	{
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(ChiefListValidator));
		/// <summary>
		/// Validate
		/// </summary>
		/// <param name="chiefs">список руководителей</param>
		public static void Validate(this System.Collections.Generic.List<Chief> chiefs)
		{
			// An empty list is rejected first; a null list throws before any message is produced.
			CheckException(chiefs.Count == 0, "не задан список руководителей");

			// The Email field holds a login when HttpTransport is set, hence the two wordings.
			chiefs.ForEach(c => CheckException(string.IsNullOrEmpty(c.Email), "не задан " + (c.HttpTransport ? "логин" : "email адрес") + " руководителя: " + c.Name));
			// Address format is checked only for mail transport; logins are not parsed.
			chiefs.ForEach(c => CheckException((!c.HttpTransport) && !(IsEmailValid(c.Email)), string.Format("строка \"{0}\" не является корректным email адресом", c.Email)));
			// A chief's Email must be unique among chiefs (compared by Id) and must not appear as
			// any worker's Email.
			chiefs.ForEach(c => CheckException(
				System.Linq.Enumerable.Any(chiefs, anotherChief => anotherChief.Id != c.Id && anotherChief.Email == c.Email) ||
					System.Linq.Enumerable.Any(
						System.Linq.Enumerable.Select(chiefs, ch => ch.Workers),
					    wl => System.Linq.Enumerable.Any(wl, w => w.Email == c.Email)),
			    string.Format((c.HttpTransport ? "логин" : "email адрес") + " \"{0}\" руководителя \"{1}\" не является уникальным", c.Email, c.Name)));

			// Workers are checked after all chiefs; the first failure throws and stops validation.
			chiefs.ForEach(c =>
				{
					foreach (var w in c.Workers)
					{
						CheckException(string.IsNullOrEmpty(w.Email), "не задан " + (w.HttpTransport ? "логин" : "email адрес") + " помощника: " + w.Name);
						CheckException((!w.HttpTransport) && !(IsEmailValid(w.Email)), string.Format("строка \"{0}\" не является корректным email адресом", w.Email));
						// A worker's Email must not equal any chief's Email, nor that of another
						// worker (by Id) anywhere in the list.
						CheckException(
							System.Linq.Enumerable.Any(chiefs, chief => chief.Email == w.Email) ||
							System.Linq.Enumerable.Any(
								System.Linq.Enumerable.Select(chiefs, ch => ch.Workers),
								wl => System.Linq.Enumerable.Any(wl, worker => worker.Id != w.Id && worker.Email == w.Email)),
							string.Format((w.HttpTransport ? "логин" : "email адрес") + " \"{0}\" помощника \"{1}\" не является уникальным", w.Email, w.Name));
					}
				});

			// Docgroup comes from Group.Id when Group is set, so this fails only when both are
			// empty.
			chiefs.ForEach(c => CheckException(string.IsNullOrEmpty(c.Docgroup), string.Format("у руководителя \"{0}\" не задана группа документов", c.Name)));
		}

		private static void CheckException(bool condition, string msg)
		{
			if (condition)
			{
				throw new Exception("Ошибка при проверке правильности настройки пользователей: " + msg);
			}
		}

		/// <summary>
		/// Validity means MailAddress accepted the string; rejected strings are logged as errors
		/// and reported false.
		/// </summary>
		private static bool IsEmailValid(string emailAddress)
		{
			try
			{
				System.Net.Mail.MailAddress mailAddress = new System.Net.Mail.MailAddress(emailAddress);
				return true;
			}
			catch (Exception e)
			{
				Logger.Error(e.Message, e);
				return false;
			}
		}
	}
}
