using System;

namespace SOLDEVO.Briefcase.Common.Old
{
	/// <summary>
	/// Настройки службы
	/// </summary>
	[Serializable]
	public class BaseSettings
	{
		/// <summary>
		/// Версия настроек
		/// </summary>
		public virtual string Version { get; set; }
		/// <summary>
		/// Дата установки
		/// </summary>
		public virtual DateTime InstallDate { get; set; }
		/// <summary>
		/// Дата обновления
		/// </summary>
		public virtual DateTime UpdateDate { get; set; }
		/// <summary>
		/// Протоколированиe
		/// </summary>
		public virtual bool LogEnabled { get; set; }
		/// <summary>
		/// Директория хранилища
		/// </summary>
		public virtual string StorageDir { get; set; }
		/// <summary>
		/// Директория обмена по протоколу HTTP для отправки внешних сообщений
		/// </summary>
		public virtual string HttpStorageDir { get; set; }
		/// <summary>
		/// Не использовать почту (режим отладки)
		/// </summary>
		public virtual bool DoNotUseMail { get; set; }
		/// <summary>
		/// Строка соединения с БД Дела
		/// </summary>
		public virtual string DBConnectionString { get; set; }
		/// <summary>
		/// Заменять некорректные символы XML в тексте писем перед отправкой
		/// </summary>
		public virtual bool ReplaceControlCharacters { get; set; }
		/// <summary>
		/// Протоколировать отправку сообщений
		/// </summary>
		public virtual bool WriteSentProtocol { get; set; }
		/// <summary>
		/// Протоколировать получение сообщений
		/// </summary>
		public virtual bool WriteReceivedProtocol { get; set; }
		/// <summary>
		/// Протоколировать исполнение задач
		/// </summary>
		public virtual bool WriteTasksProtocol { get; set; }
		/// <summary>
		/// Протоколировать отказы при отправке сообщений
		/// </summary>
		public virtual bool WriteDenialProtocol { get; set; }

		/// <summary>
		/// Скопировать общие параметры в целевые настройки
		/// </summary>
		/// <param name="settings"></param>
		public virtual void CopyTo(MobileChiefSettings settings)
		{
			// Copies only the common fields; logging flags such as SendFinishedNotification,
			// AccumulateStatistics and SendControlResolutions keep their current values in the
			// target.
			settings.Version = Version;
			settings.InstallDate = InstallDate;
			settings.UpdateDate = UpdateDate;
			settings.LogEnabled = LogEnabled;
			settings.StorageDir = StorageDir;
			settings.HttpStorageDir = HttpStorageDir;
			settings.DoNotUseMail = DoNotUseMail;
			settings.DBConnectionString = DBConnectionString;
			settings.ReplaceControlCharacters = ReplaceControlCharacters;
			settings.WriteDenialProtocol = WriteDenialProtocol;
			settings.WriteReceivedProtocol = WriteReceivedProtocol;
			settings.WriteSentProtocol = WriteSentProtocol;
			settings.WriteTasksProtocol = WriteTasksProtocol;
		}

		/// <summary>
		/// Проверка корректности настроек
		/// </summary>
		public virtual void Validate()
		{
			// Only StorageDir is required at this level; subclasses add their own checks after
			// calling this.
			CheckException(string.IsNullOrEmpty(StorageDir), "Не задана директория хранилища");
		}

		/// <summary>
		/// Проверить условие и/или сгенерировать исключение
		/// </summary>
		protected static void CheckException(bool condition, string msg)
		{
			// Throws a plain Exception with the given message when the condition is true.
			if (condition) throw new Exception(msg);
		}
	}
}
