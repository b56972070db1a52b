using System;
using System.Linq;

namespace SOLDEVO.Briefcase.Common.Old
{
	/// <summary>
	/// Базовые настройки службы почтового сообщения
	/// </summary>
	[Serializable]
	public class EmailBaseSettings : BaseSettings
	{
		/// <summary>
		/// Параметры доступа к серверу исходящей почты
		/// </summary>
		public virtual SmtpServerSettings SmtpServer { get; set; }
		/// <summary>
		/// подписывать письма
		/// </summary>
		public virtual bool Sign { get; set; }
		/// <summary>
		/// Шифровать письма
		/// </summary>
		public virtual bool Encrypt { get; set; }
		/// <summary>
		/// Количество попыток отправки
		/// </summary>
		public virtual int SendingAttemptsCount { get; set; }
		/// <summary>
		/// Конвертировать документы для мобильных клиентов
		/// </summary>
		public virtual bool UseConvertionService { get; set; }
		/// <summary>
		/// Использовать отдельную службу конвертации
		/// </summary>
		public virtual bool ConvertExternally { get; set; }
		/// <summary>
		/// Адрес веб-службы конвертации для мобильных клиентов
		/// </summary>
		public virtual string ConversionServiceAddress { get; set; }
		/// <summary>
		/// Список видов ссылок (AcceptedLinkTypes), которые следует отправлять
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public virtual System.Collections.Generic.IList<string> AcceptedLinkTypes
		{
			// Never null on read: an empty list is created and stored.
			get { return AcceptedLinkTypesSurrogate ?? (AcceptedLinkTypesSurrogate = new System.Collections.Generic.List<string>()); }
			// Copies the incoming sequence; null throws.
			set { AcceptedLinkTypesSurrogate = value.ToList(); }
		}
		/// <summary>
		/// Суррогат автосвойства AcceptedLinkTypes для сериализации
		/// </summary>
		public virtual System.Collections.Generic.List<string> AcceptedLinkTypesSurrogate { get; set; }

		/// <summary>
		/// Проверка корректности настроек
		/// </summary>
		public override void Validate()
		{
			// Base checks run first, so a missing storage dir is reported before a missing
			// conversion address.
			base.Validate();
			// The conversion address is only required when conversion is enabled.
			if (UseConvertionService)
				CheckException(string.IsNullOrEmpty(ConversionServiceAddress), "Не задан адрес веб-сервиса для конвертации документов");
		}

		/// <summary>
		/// Скопировать параметры в целевые настройки
		/// </summary>
		/// <param name="settings"></param>
		public override void CopyTo(MobileChiefSettings settings)
		{
			// Common fields are copied first, then the mail fields.
			base.CopyTo(settings);
			settings.SmtpServer = SmtpServer;
			settings.Sign = Sign;
			settings.Encrypt = Encrypt;
			settings.SendingAttemptsCount = SendingAttemptsCount;
			settings.UseConvertionService = UseConvertionService;
			settings.ConvertExternally = ConvertExternally;
			settings.ConversionServiceAddress = ConversionServiceAddress;
			// The target's setter copies the list, so the two objects do not share it.
			settings.AcceptedLinkTypes = AcceptedLinkTypes;
		}
	}
}
