/*
 * Builds the text of XML configuration documents for several workflow settings types, with one
 * extension method per settings type or per set of start triggers. Every method follows the same
 * path: a StringBuilder starts with the XML declaration and opens a Configuration root. Some
 * methods then write a Start block of OnEvent or Job entries. Each adds a Russian-language XML
 * comment that describes the settings fields, inserts the settings object serialized by
 * Serializer.SerializeToXmlNode, and closes the root. The methods share no state, can be called in
 * any order, and each returns a new string without writing it anywhere.
 */
using System.Text;
using SOLDEVO.Briefcase.Common;

namespace SOLDEVO.Briefcase.Setup.Helpers
{
	/// <summary>
	/// The class is static so that its methods can be extension methods called as
	/// settings.GetConfig(), and internal so they are visible only within this assembly. The
	/// RequestCreateSettings variants without extra arguments all have the same parameter list, so
	/// C# overloading cannot tell them apart. Each of them therefore needs its own method name.
	/// Only the kindObject overload, which takes a second parameter, can share the GetConfig name
	/// with the overloads for other settings types.
	/// </summary>
	internal static class ConfigHelper
	{
		/// <summary>
		/// Produces a document with no Start block at all, unlike the RequestCreateSettings and
		/// Job-based methods further down. The root holds only the descriptive comment and the
		/// serialized settings element.
		/// </summary>
		public static string GetConfig(this EmailProcessingSettings settings)
		{
			// The constructor text has no line break, so the first AppendLine puts <Configuration>
			// on the same line as the declaration. That is still well-formed, because whitespace
			// between the declaration and the root is optional. Every AppendLine ends with
			// Environment.NewLine, so the returned string ends with a line break after
			// </Configuration>. The empty AppendLine calls add only a line break, which leaves a
			// blank line on each side of the serialized settings.
			return new StringBuilder(@"<?xml version=""1.0"" encoding=""utf-8"" ?>")
				.AppendLine(@"<Configuration>")
				.AppendLine(
					@"<!-- EmailProcessingSettings - настройки потока
	SmtpServer - настройки почтового ящика
		Name - краткое имя почтового ящика
		EmailAddress - адрес почтового ящика
		Host - сетевой адрес сервера отправки писем
		Port - порт сервера отправки писем
		AuthMethod - метод авторизации на SMTP-сервере ("""", ""LOGIN"", ""NTLM"")
		Login - имя пользователя сервера отправки
		Password - пароль сервера отправки
	UseZipPackingForEmail - использовать упаковку вложений при отправке
	SendingAttemptsCount - число попыток отправки перед приостановкой рабочего потока
	StorageDir - директория хранения параметров сообщений-запросов
-->")
				.AppendLine("")
				.AppendLine(Serializer.SerializeToXmlNode(settings).OuterXml)
				.AppendLine("")

				.AppendLine(@"</Configuration>")
				.ToString();
		}

		/// <summary>
		/// Has the same output shape as the EmailProcessingSettings overload. The only differences
		/// are the settings type passed to the serializer and the type name at the head of the
		/// comment block. The compiler picks between the two overloads by the static type of the
		/// receiver.
		/// </summary>
		public static string GetConfig(this InquiryProcessingOfChiefSettings settings)
		{
			// The inserted markup comes from OuterXml, so it is the serialized node's own markup
			// including its outer tag. It becomes the element that follows the comment inside
			// Configuration.
			return new StringBuilder(@"<?xml version=""1.0"" encoding=""utf-8"" ?>")
				.AppendLine(@"<Configuration>")
				.AppendLine(
					@"<!-- InquiryProcessingOfChiefSettings - настройки потока
	SmtpServer - настройки почтового ящика
		Name - краткое имя почтового ящика
		EmailAddress - адрес почтового ящика
		Host - сетевой адрес сервера отправки писем
		Port - порт сервера отправки писем
		AuthMethod - метод авторизации на SMTP-сервере ("""", ""LOGIN"", ""NTLM"")
		Login - имя пользователя сервера отправки
		Password - пароль сервера отправки
	UseZipPackingForEmail - использовать упаковку вложений при отправке
	SendingAttemptsCount - число попыток отправки перед приостановкой рабочего потока
	StorageDir - директория хранения параметров сообщений-запросов
-->")
				.AppendLine("")
				.AppendLine(Serializer.SerializeToXmlNode(settings).OuterXml)
				.AppendLine("")

				.AppendLine(@"</Configuration>")
				.ToString();
		}

		/// <summary>
		/// This is the generic trigger variant: the caller's kindObject fills kind_object in both
		/// OnEvent entries, one with kind_event 1 and one with kind_event 2. For kindObject "ABC"
		/// the Start block reads &lt;OnEvent kind_event="1" kind_object="ABC"/&gt; followed by the
		/// same line with kind_event="2". The named RequestCreateSettings variants below write a
		/// fixed value instead of taking it from a parameter.
		/// </summary>
		public static string GetConfig(this RequestCreateSettings settings, string kindObject)
		{
			// String concatenation builds each OnEvent line before AppendLine receives it, so
			// kindObject appears exactly as passed, between the quotes. Compared with the
			// EmailProcessingSettings comment, the RequestCreateSettings comment block below also
			// documents InstallDate and MaxAllAttachmentsLength. That comment gives
			// MaxAllAttachmentsLength in bytes, with 0 meaning no limit.
			return new StringBuilder(@"<?xml version=""1.0"" encoding=""utf-8"" ?>")
				.AppendLine(@"<Configuration>")
				.AppendLine(@"<!-- Параметры запуска рабочего потока -->")
				.AppendLine(@"<Start>")
				.AppendLine(@"<OnEvent kind_event=""1"" kind_object=""" + kindObject + @"""/>")
				.AppendLine(@"<OnEvent kind_event=""2"" kind_object=""" + kindObject + @"""/>")
				.AppendLine(@"</Start>")
				.AppendLine(
					@"<!-- RequestCreateSettings - настройки потока
	InstallDate - дата установки подсистемы Портфеля руководителя
	SmtpServer - настройки почтового ящика
		Name - краткое имя почтового ящика
		EmailAddress - адрес почтового ящика
		Host - сетевой адрес сервера отправки писем
		Port - порт сервера отправки писем
		AuthMethod - метод авторизации на SMTP-сервере ("""", ""LOGIN"", ""NTLM"")
		Login - имя пользователя сервера отправки
		Password - пароль сервера отправки
	UseZipPackingForEmail - использовать упаковку вложений при отправке
	SendingAttemptsCount - число попыток отправки перед приостановкой рабочего потока
	StorageDir - директория хранения параметров сообщений-запросов
	MaxAllAttachmentsLength - максимальный суммарный размер отправляемых файлов (Байт), 0 - ограничения нет
-->")
				.AppendLine("")
				.AppendLine(Serializer.SerializeToXmlNode(settings).OuterXml)
				.AppendLine("")

				.AppendLine(@"</Configuration>")
				.ToString();
		}

		/// <summary>
		/// Has the same layout as the kindObject overload, with kind_object fixed to
		/// RESOLUTION_CATEGORY_CL for both kind_event values. The fixed variants differ from one
		/// another only in their Start block.
		/// </summary>
		public static string GetConfigDicRes(this RequestCreateSettings settings)
		{
			// Unlike the kindObject overload, these hard-coded OnEvent lines put a space before
			// the self-closing slash. XML reads both forms as the same empty element.
			return new StringBuilder(@"<?xml version=""1.0"" encoding=""utf-8"" ?>")
				.AppendLine(@"<Configuration>")
				.AppendLine(@"<!-- Параметры запуска рабочего потока -->")
				.AppendLine(@"<Start>")
				.AppendLine(@"<OnEvent kind_event=""1"" kind_object=""RESOLUTION_CATEGORY_CL"" />")
				.AppendLine(@"<OnEvent kind_event=""2"" kind_object=""RESOLUTION_CATEGORY_CL"" />")
				.AppendLine(@"</Start>")
				.AppendLine(
					@"<!-- RequestCreateSettings - настройки потока
	InstallDate - дата установки подсистемы Портфеля руководителя
	SmtpServer - настройки почтового ящика
		Name - краткое имя почтового ящика
		EmailAddress - адрес почтового ящика
		Host - сетевой адрес сервера отправки писем
		Port - порт сервера отправки писем
		AuthMethod - метод авторизации на SMTP-сервере ("""", ""LOGIN"", ""NTLM"")
		Login - имя пользователя сервера отправки
		Password - пароль сервера отправки
	UseZipPackingForEmail - использовать упаковку вложений при отправке
	SendingAttemptsCount - число попыток отправки перед приостановкой рабочего потока
	StorageDir - директория хранения параметров сообщений-запросов
	MaxAllAttachmentsLength - максимальный суммарный размер отправляемых файлов (Байт), 0 - ограничения нет
-->")
				.AppendLine("")
				.AppendLine(Serializer.SerializeToXmlNode(settings).OuterXml)
				.AppendLine("")

				.AppendLine(@"</Configuration>")
				.ToString();
		}

		/// <summary>
		/// Writes the fixed trigger pair for STATUS_REPLY_CL: two OnEvent entries, with kind_event
		/// 1 and 2, and no flag attribute.
		/// </summary>
		public static string GetConfigDicStatReply(this RequestCreateSettings settings)
		{
			// Everything after </Start> matches the other RequestCreateSettings methods. A change
			// to the comment text or to the serialization call must be repeated in each of them to
			// keep the generated documents consistent.
			return new StringBuilder(@"<?xml version=""1.0"" encoding=""utf-8"" ?>")
				.AppendLine(@"<Configuration>")
				.AppendLine(@"<!-- Параметры запуска рабочего потока -->")
				.AppendLine(@"<Start>")
				.AppendLine(@"<OnEvent kind_event=""1"" kind_object=""STATUS_REPLY_CL"" />")
				.AppendLine(@"<OnEvent kind_event=""2"" kind_object=""STATUS_REPLY_CL"" />")
				.AppendLine(@"</Start>")
				.AppendLine(
					@"<!-- RequestCreateSettings - настройки потока
	InstallDate - дата установки подсистемы Портфеля руководителя
	SmtpServer - настройки почтового ящика
		Name - краткое имя почтового ящика
		EmailAddress - адрес почтового ящика
		Host - сетевой адрес сервера отправки писем
		Port - порт сервера отправки писем
		AuthMethod - метод авторизации на SMTP-сервере ("""", ""LOGIN"", ""NTLM"")
		Login - имя пользователя сервера отправки
		Password - пароль сервера отправки
	UseZipPackingForEmail - использовать упаковку вложений при отправке
	SendingAttemptsCount - число попыток отправки перед приостановкой рабочего потока
	StorageDir - директория хранения параметров сообщений-запросов
	MaxAllAttachmentsLength - максимальный суммарный размер отправляемых файлов (Байт), 0 - ограничения нет
-->")
				.AppendLine("")
				.AppendLine(Serializer.SerializeToXmlNode(settings).OuterXml)
				.AppendLine("")

				.AppendLine(@"</Configuration>")
				.ToString();
		}

		/// <summary>
		/// Writes the fixed trigger pair for VISA_TYPE_CL, kind_event 1 and 2, without flags.
		/// </summary>
		public static string GetConfigVisaType(this RequestCreateSettings settings)
		{
			// The serialized settings carry no trigger information here. The Start block is the
			// only part that distinguishes this document from the other RequestCreateSettings
			// outputs.
			return new StringBuilder(@"<?xml version=""1.0"" encoding=""utf-8"" ?>")
				.AppendLine(@"<Configuration>")
				.AppendLine(@"<!-- Параметры запуска рабочего потока -->")
				.AppendLine(@"<Start>")
				.AppendLine(@"<OnEvent kind_event=""1"" kind_object=""VISA_TYPE_CL"" />")
				.AppendLine(@"<OnEvent kind_event=""2"" kind_object=""VISA_TYPE_CL"" />")
				.AppendLine(@"</Start>")
				.AppendLine(
					@"<!-- RequestCreateSettings - настройки потока
	InstallDate - дата установки подсистемы Портфеля руководителя
	SmtpServer - настройки почтового ящика
		Name - краткое имя почтового ящика
		EmailAddress - адрес почтового ящика
		Host - сетевой адрес сервера отправки писем
		Port - порт сервера отправки писем
		AuthMethod - метод авторизации на SMTP-сервере ("""", ""LOGIN"", ""NTLM"")
		Login - имя пользователя сервера отправки
		Password - пароль сервера отправки
	UseZipPackingForEmail - использовать упаковку вложений при отправке
	SendingAttemptsCount - число попыток отправки перед приостановкой рабочего потока
	StorageDir - директория хранения параметров сообщений-запросов
	MaxAllAttachmentsLength - максимальный суммарный размер отправляемых файлов (Байт), 0 - ограничения нет
-->")
				.AppendLine("")
				.AppendLine(Serializer.SerializeToXmlNode(settings).OuterXml)
				.AppendLine("")

				.AppendLine(@"</Configuration>")
				.ToString();
		}

		/// <summary>
		/// Writes the fixed trigger pair for STTEXT_LIST, kind_event 1 and 2, without flags.
		/// </summary>
		public static string GetConfigDicStText(this RequestCreateSettings settings)
		{
			// The output order is the same as in the other variants: declaration and root on one
			// line, then the Start block, the field comment, a blank line, the serialized
			// settings, another blank line and the closing tag.
			return new StringBuilder(@"<?xml version=""1.0"" encoding=""utf-8"" ?>")
				.AppendLine(@"<Configuration>")
				.AppendLine(@"<!-- Параметры запуска рабочего потока -->")
				.AppendLine(@"<Start>")
				.AppendLine(@"<OnEvent kind_event=""1"" kind_object=""STTEXT_LIST"" />")
				.AppendLine(@"<OnEvent kind_event=""2"" kind_object=""STTEXT_LIST"" />")
				.AppendLine(@"</Start>")
				.AppendLine(
					@"<!-- RequestCreateSettings - настройки потока
	InstallDate - дата установки подсистемы Портфеля руководителя
	SmtpServer - настройки почтового ящика
		Name - краткое имя почтового ящика
		EmailAddress - адрес почтового ящика
		Host - сетевой адрес сервера отправки писем
		Port - порт сервера отправки писем
		AuthMethod - метод авторизации на SMTP-сервере ("""", ""LOGIN"", ""NTLM"")
		Login - имя пользователя сервера отправки
		Password - пароль сервера отправки
	UseZipPackingForEmail - использовать упаковку вложений при отправке
	SendingAttemptsCount - число попыток отправки перед приостановкой рабочего потока
	StorageDir - директория хранения параметров сообщений-запросов
	MaxAllAttachmentsLength - максимальный суммарный размер отправляемых файлов (Байт), 0 - ограничения нет
-->")
				.AppendLine("")
				.AppendLine(Serializer.SerializeToXmlNode(settings).OuterXml)
				.AppendLine("")

				.AppendLine(@"</Configuration>")
				.ToString();
		}

		/// <summary>
		/// Writes the fixed trigger pair for USER_LISTS, kind_event 1 and 2, without flags.
		/// </summary>
		public static string GetConfigDicDeps(this RequestCreateSettings settings)
		{
			return new StringBuilder(@"<?xml version=""1.0"" encoding=""utf-8"" ?>")
				.AppendLine(@"<Configuration>")
				.AppendLine(@"<!-- Параметры запуска рабочего потока -->")
				.AppendLine(@"<Start>")
				.AppendLine(@"<OnEvent kind_event=""1"" kind_object=""USER_LISTS"" />")
				.AppendLine(@"<OnEvent kind_event=""2"" kind_object=""USER_LISTS"" />")
				.AppendLine(@"</Start>")
				.AppendLine(
					@"<!-- RequestCreateSettings - настройки потока
	InstallDate - дата установки подсистемы Портфеля руководителя
	SmtpServer - настройки почтового ящика
		Name - краткое имя почтового ящика
		EmailAddress - адрес почтового ящика
		Host - сетевой адрес сервера отправки писем
		Port - порт сервера отправки писем
		AuthMethod - метод авторизации на SMTP-сервере ("""", ""LOGIN"", ""NTLM"")
		Login - имя пользователя сервера отправки
		Password - пароль сервера отправки
	UseZipPackingForEmail - использовать упаковку вложений при отправке
	SendingAttemptsCount - число попыток отправки перед приостановкой рабочего потока
	StorageDir - директория хранения параметров сообщений-запросов
	MaxAllAttachmentsLength - максимальный суммарный размер отправляемых файлов (Байт), 0 - ограничения нет
-->")
				.AppendLine("")
				.AppendLine(Serializer.SerializeToXmlNode(settings).OuterXml)
				.AppendLine("")

				.AppendLine(@"</Configuration>")
				.ToString();
		}

		/// <summary>
		/// This variant writes five triggers on one kind_object: a single kind_event 1 entry
		/// flagged resadd, then four kind_event 2 entries flagged U_RESOLUTION, resdel, resprjdel
		/// and D_RESOLUTION. Entries that share a kind_event differ only in their flag attribute.
		/// </summary>
		public static string GetConfigResolutions(this RequestCreateSettings settings)
		{
			// The flag attribute is written as flag ="..." with a space before the equals sign.
			// XML allows whitespace there, so a parser reads it as an ordinary attribute.
			return new StringBuilder(@"<?xml version=""1.0"" encoding=""utf-8"" ?>")
				.AppendLine(@"<Configuration>")
				.AppendLine(@"<!-- Параметры запуска рабочего потока -->")
				.AppendLine(@"<Start>")
				.AppendLine(@"<OnEvent kind_event=""1"" kind_object=""RESOLUTION"" flag =""resadd"" />")
				.AppendLine(@"<OnEvent kind_event=""2"" kind_object=""RESOLUTION"" flag =""U_RESOLUTION""/>")
				.AppendLine(@"<OnEvent kind_event=""2"" kind_object=""RESOLUTION"" flag =""resdel""/>")
				.AppendLine(@"<OnEvent kind_event=""2"" kind_object=""RESOLUTION"" flag =""resprjdel""/>")
				.AppendLine(@"<OnEvent kind_event=""2"" kind_object=""RESOLUTION"" flag =""D_RESOLUTION""/>")
				.AppendLine(@"</Start>")
				.AppendLine(
					@"<!-- RequestCreateSettings - настройки потока
	InstallDate - дата установки подсистемы Портфеля руководителя
	SmtpServer - настройки почтового ящика
		Name - краткое имя почтового ящика
		EmailAddress - адрес почтового ящика
		Host - сетевой адрес сервера отправки писем
		Port - порт сервера отправки писем
		AuthMethod - метод авторизации на SMTP-сервере ("""", ""LOGIN"", ""NTLM"")
		Login - имя пользователя сервера отправки
		Password - пароль сервера отправки
	UseZipPackingForEmail - использовать упаковку вложений при отправке
	SendingAttemptsCount - число попыток отправки перед приостановкой рабочего потока
	StorageDir - директория хранения параметров сообщений-запросов
	MaxAllAttachmentsLength - максимальный суммарный размер отправляемых файлов (Байт), 0 - ограничения нет
-->")

				.AppendLine("")
				.AppendLine(Serializer.SerializeToXmlNode(settings).OuterXml)
				.AppendLine("")

				.AppendLine(@"</Configuration>")
				.ToString();
		}

		/// <summary>
		/// Writes a single trigger only: kind_event 1 on FORWARD with flag forward. Unlike the pair
		/// variants, it emits no kind_event 2 entry.
		/// </summary>
		public static string GetConfigForwards(this RequestCreateSettings settings)
		{
			// The comment block and serialization that follow are identical to the other
			// RequestCreateSettings variants. Only the one-entry Start block differs.
			return new StringBuilder(@"<?xml version=""1.0"" encoding=""utf-8"" ?>")
				.AppendLine(@"<Configuration>")
				.AppendLine(@"<!-- Параметры запуска рабочего потока -->")
				.AppendLine(@"<Start>")
				.AppendLine(@"<OnEvent kind_event=""1"" kind_object=""FORWARD"" flag =""forward"" />")
				.AppendLine(@"</Start>")
				.AppendLine(
					@"<!-- RequestCreateSettings - настройки потока
	InstallDate - дата установки подсистемы Портфеля руководителя
	SmtpServer - настройки почтового ящика
		Name - краткое имя почтового ящика
		EmailAddress - адрес почтового ящика
		Host - сетевой адрес сервера отправки писем
		Port - порт сервера отправки писем
		AuthMethod - метод авторизации на SMTP-сервере ("""", ""LOGIN"", ""NTLM"")
		Login - имя пользователя сервера отправки
		Password - пароль сервера отправки
	UseZipPackingForEmail - использовать упаковку вложений при отправке
	SendingAttemptsCount - число попыток отправки перед приостановкой рабочего потока
	StorageDir - директория хранения параметров сообщений-запросов
	MaxAllAttachmentsLength - максимальный суммарный размер отправляемых файлов (Байт), 0 - ограничения нет
-->")
				.AppendLine("")
				.AppendLine(Serializer.SerializeToXmlNode(settings).OuterXml)
				.AppendLine("")

				.AppendLine(@"</Configuration>")
				.ToString();
		}

		/// <summary>
		/// Writes the fixed trigger pair for PRJ_RC, kind_event 1 and 2, with no flag attributes.
		/// </summary>
		public static string GetConfigVisa(this RequestCreateSettings settings)
		{
			return new StringBuilder(@"<?xml version=""1.0"" encoding=""utf-8"" ?>")
				.AppendLine(@"<Configuration>")
				.AppendLine(@"<!-- Параметры запуска рабочего потока -->")
				.AppendLine(@"<Start>")
				.AppendLine(@"<OnEvent kind_event=""1"" kind_object=""PRJ_RC"" />")
				.AppendLine(@"<OnEvent kind_event=""2"" kind_object=""PRJ_RC"" />")
				.AppendLine(@"</Start>")
				.AppendLine(
					@"<!-- RequestCreateSettings - настройки потока
	InstallDate - дата установки подсистемы Портфеля руководителя
	SmtpServer - настройки почтового ящика
		Name - краткое имя почтового ящика
		EmailAddress - адрес почтового ящика
		Host - сетевой адрес сервера отправки писем
		Port - порт сервера отправки писем
		AuthMethod - метод авторизации на SMTP-сервере ("""", ""LOGIN"", ""NTLM"")
		Login - имя пользователя сервера отправки
		Password - пароль сервера отправки
	UseZipPackingForEmail - использовать упаковку вложений при отправке
	SendingAttemptsCount - число попыток отправки перед приостановкой рабочего потока
	StorageDir - директория хранения параметров сообщений-запросов
	MaxAllAttachmentsLength - максимальный суммарный размер отправляемых файлов (Байт), 0 - ограничения нет
-->")
				.AppendLine("")
				.AppendLine(Serializer.SerializeToXmlNode(settings).OuterXml)
				.AppendLine("")

				.AppendLine(@"</Configuration>")
				.ToString();
		}

		/// <summary>
		/// Writes four entries on DOC_RC: each of the flags marksend and forward is paired with
		/// both kind_event values. The order is marksend with 1, marksend with 2, forward with 1,
		/// forward with 2.
		/// </summary>
		public static string GetConfigAddressee(this RequestCreateSettings settings)
		{
			// Shares the flag value forward with GetConfigForwards, but here it is attached to
			// DOC_RC rather than FORWARD and appears for both kind_event values.
			return new StringBuilder(@"<?xml version=""1.0"" encoding=""utf-8"" ?>")
				.AppendLine(@"<Configuration>")
				.AppendLine(@"<!-- Параметры запуска рабочего потока -->")
				.AppendLine(@"<Start>")
				.AppendLine(@"<OnEvent kind_event=""1"" kind_object=""DOC_RC"" flag =""marksend"" />")
				.AppendLine(@"<OnEvent kind_event=""2"" kind_object=""DOC_RC"" flag =""marksend"" />")
				.AppendLine(@"<OnEvent kind_event=""1"" kind_object=""DOC_RC"" flag =""forward"" />")
				.AppendLine(@"<OnEvent kind_event=""2"" kind_object=""DOC_RC"" flag =""forward"" />")
				.AppendLine(@"</Start>")
				.AppendLine(
					@"<!-- RequestCreateSettings - настройки потока
	InstallDate - дата установки подсистемы Портфеля руководителя
	SmtpServer - настройки почтового ящика
		Name - краткое имя почтового ящика
		EmailAddress - адрес почтового ящика
		Host - сетевой адрес сервера отправки писем
		Port - порт сервера отправки писем
		AuthMethod - метод авторизации на SMTP-сервере ("""", ""LOGIN"", ""NTLM"")
		Login - имя пользователя сервера отправки
		Password - пароль сервера отправки
	UseZipPackingForEmail - использовать упаковку вложений при отправке
	SendingAttemptsCount - число попыток отправки перед приостановкой рабочего потока
	StorageDir - директория хранения параметров сообщений-запросов
	MaxAllAttachmentsLength - максимальный суммарный размер отправляемых файлов (Байт), 0 - ограничения нет
-->")

				.AppendLine("")
				.AppendLine(Serializer.SerializeToXmlNode(settings).OuterXml)
				.AppendLine("")

				.AppendLine(@"</Configuration>")
				.ToString();
		}

		/// <summary>
		/// Writes a single kind_event 2 entry on USER_CL flagged I_REF_UFOLDER. No kind_event 1
		/// entry is emitted.
		/// </summary>
		public static string GetConfigFolders(this RequestCreateSettings settings)
		{
			return new StringBuilder(@"<?xml version=""1.0"" encoding=""utf-8"" ?>")
				.AppendLine(@"<Configuration>")
				.AppendLine(@"<!-- Параметры запуска рабочего потока -->")
				.AppendLine(@"<Start>")
				.AppendLine(@"<OnEvent kind_event=""2"" kind_object=""USER_CL"" flag =""I_REF_UFOLDER"" />")
				.AppendLine(@"</Start>")
				.AppendLine(
					@"<!-- RequestCreateSettings - настройки потока
	InstallDate - дата установки подсистемы Портфеля руководителя
	SmtpServer - настройки почтового ящика
		Name - краткое имя почтового ящика
		EmailAddress - адрес почтового ящика
		Host - сетевой адрес сервера отправки писем
		Port - порт сервера отправки писем
		AuthMethod - метод авторизации на SMTP-сервере ("""", ""LOGIN"", ""NTLM"")
		Login - имя пользователя сервера отправки
		Password - пароль сервера отправки
	UseZipPackingForEmail - использовать упаковку вложений при отправке
	SendingAttemptsCount - число попыток отправки перед приостановкой рабочего потока
	StorageDir - директория хранения параметров сообщений-запросов
	MaxAllAttachmentsLength - максимальный суммарный размер отправляемых файлов (Байт), 0 - ограничения нет
-->")

				.AppendLine("")
				.AppendLine(Serializer.SerializeToXmlNode(settings).OuterXml)
				.AppendLine("")

				.AppendLine(@"</Configuration>")
				.ToString();
		}

		/// <summary>
		/// Builds a Job-based document: the Start block holds one Job with id 1, written on a
		/// single line, in place of OnEvent entries. Its comment describes the storage directory,
		/// the polling period in minutes, the POP3 mailbox, and the list of parser workflows with
		/// their ServiceId and ProcessTypeName.
		/// </summary>
		public static string GetConfig(this EmailNotificationSinkSettings settings)
		{
			// The comment block here documents Pop3Server, the mailbox being received from, where
			// the earlier comments documented SmtpServer. Apart from that, the serialized settings
			// are inserted the same way as in every other method.
			return new StringBuilder(@"<?xml version=""1.0"" encoding=""utf-8"" ?>")
				.AppendLine(@"<Configuration>")
				.AppendLine(@"<!-- Параметры запуска рабочего потока -->")
				.AppendLine(@"<Start><Job id=""1"" /></Start>")
				.AppendLine(
					@"<!-- EmailNotificationSinkSettings - настройки потока 
	StorageDir - директория хранилища
	ReceivePeriod - период опроса почтовых ящиков (мин)
	Pop3Server - настройки опрашиваемого почтового ящика
		Host - сетевой адрес сервера приема писем
		Port - порт сервера приема писем
		Login - имя пользователя сервера приема
		Password - пароль сервера приема
	WorkflowList - список рабочих потоков-парсеров
		WorkflowSettings - параметры отдельного рабочего потока-парсера
			ServiceId - идентификатор сервиса
			ProcessTypeName - наименование типа процесса
-->")
				.AppendLine("")
				.AppendLine(Serializer.SerializeToXmlNode(settings).OuterXml)
				.AppendLine("")

				.AppendLine(@"</Configuration>")
				.ToString();
		}

		/// <summary>
		/// Writes the same Job id 1 Start block as the notification sink. Its comment block names
		/// the settings type but lists no fields, so the serialized element is the only description
		/// of the settings.
		/// </summary>
		public static string GetConfig(this SendingOfInitializingMessageSettings settings)
		{
			return new StringBuilder(@"<?xml version=""1.0"" encoding=""utf-8"" ?>")
				.AppendLine(@"<Configuration>")
				.AppendLine(@"<!-- Параметры запуска рабочего потока -->")
				.AppendLine(@"<Start><Job id=""1"" /></Start>")
				.AppendLine(
					@"<!-- SendingOfInitializingMessageSettings - настройки потока 
-->")
				.AppendLine("")
				.AppendLine(Serializer.SerializeToXmlNode(settings).OuterXml)
				.AppendLine("")

				.AppendLine(@"</Configuration>")
				.ToString();
		}

        /// <summary>
        /// Writes the Job id 1 Start block again. The comment documents CleanPeriod in hours,
        /// LivePeriod in days and StorageDir.
        /// </summary>
        public static string GetConfig(this CleaningSettings settings)
        {
            // AppendLine(@"") here behaves the same as AppendLine("") in the other methods: each
            // adds only a line break, so a blank line appears on each side of the serialized
            // settings.
            return new StringBuilder(@"<?xml version=""1.0"" encoding=""utf-8"" ?>")
                .AppendLine(@"<Configuration>")

                .AppendLine(@"<!-- Параметры запуска рабочего потока -->")
                .AppendLine(@"<Start><Job id=""1"" /></Start>")

                .AppendLine(@"<!-- CleaningSettings - настройки потока 
	CleanPeriod - период запуска очистки (час)
	LivePeriod - время жизни файлов уведомлений (дней)
	StorageDir - директория хранилища
-->")
                .AppendLine(@"")
                .AppendLine(Serializer.SerializeToXmlNode(settings).OuterXml)
                .AppendLine(@"")

                .AppendLine(@"</Configuration>")
                .ToString();
        }
	}
}
