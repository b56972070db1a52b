using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;

using Briraria.Delo.Common;
using Briraria.Delo96.WF.Services;
using log4net;
using log4net.Appender;
using log4net.Config;

namespace SOLDEVO.Briefcase.Common
{
	/// <summary>
	/// Расширения для класса BaseSettings
	/// </summary>
	public static class SettingsHelper
	{
        private static readonly ILog Log = LogManager.GetLogger(typeof (SettingsHelper));

        /// <summary>
        /// Путь к исходящим файлам
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public static string GetOutDir(this BaseSettings settings)
        {
            return Path.Combine(settings.StorageDir, "OUT");
        }

        /// <summary>
        /// Путь к входящим файлам
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public static string GetInDir(this BaseSettings settings)
        {
            return Path.Combine(settings.StorageDir, "IN");
        }

        /// <summary>
        /// Путь к спам-файлам
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public static string GetSpamDir(this BaseSettings settings)
        {
            return Path.Combine(settings.StorageDir, "Spam");
        }

        /// <summary>
        /// Путь к файлам журналов
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public static string GetLogDir(this BaseSettings settings)
        {
            return Path.Combine(settings.StorageDir, "LOG");
        }

        /// <summary>
        /// Путь к файлам журналов log4net
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public static string GetLog4NetDir(this BaseSettings settings)
        {
            return Path.Combine(settings.StorageDir, "LOG4NET");
        }

        /// <summary>
        /// Путь к временным файлам
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public static string GetTmpDir(this BaseSettings settings)
        {
            return Path.Combine(settings.StorageDir, "TEMP");
        }

        /// <summary>
        /// Путь к кэшу
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public static string GetCacheDir(this BaseSettings settings)
        {
            return Path.Combine(settings.StorageDir, "Cache");
        }

        /// <summary>
        /// Путь к вложениям совещаний (только чтение)
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public static string GetMeetingAttachmentsDir(this BaseSettings settings)
        {
            return Path.Combine(settings.HttpStorageDir, "meetings");
        }

        /// <summary>
        /// Путь к временным входящим файлам
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public static string GetTmpInDir(this BaseSettings settings)
        {
            return Path.Combine(settings.StorageDir, "TEMP_IN");
        }

        /// <summary>
        /// Путь к временным добавляемым файлам
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public static string GetTmpAddDir(this BaseSettings settings)
        {
            return Path.Combine(settings.StorageDir, "TEMP_ADD");
        }

        /// <summary>
        /// Путь к временным файлам писем
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public static string GetTmpLettersDir(this BaseSettings settings)
        {
            return Path.Combine(settings.StorageDir, "TEMP_Letters");
        }

        /// <summary>
        /// Путь к файлам XSLT
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public static string GetXsltDir(this BaseSettings settings)
        {
            return Path.Combine(settings.StorageDir, "Xslt");
        }

        /// <summary>
        /// Путь к исходящим файлам (только чтение)
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public static string GetHttpOutDir(this BaseSettings settings)
        {
            return Path.Combine(settings.HttpStorageDir, "OUT");
        }

        /// <summary>
        /// Путь к входящим файлам (только чтение)
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public static string GetHttpInDir(this BaseSettings settings)
        {
            return Path.Combine(settings.HttpStorageDir, "IN");
        }

        /// <summary>
        /// Путь к файлам новостей (только чтение)
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public static string GetNewsDir(this BaseSettings settings)
        {
            return Path.Combine(settings.HttpStorageDir, "news");
        }

        /// <summary>
        /// Путь к файлам сообщений (только чтение)
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public static string GetMessagesDir(this BaseSettings settings)
        {
            return Path.Combine(settings.HttpStorageDir, "messages");
        }

        /// <summary>
        /// Имя файла журнала для сервиса
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        private static string GetLogFileName(this BaseSettings settings)
        {
            if (settings == null)
            {
                // A null settings object still yields a usable file name rather than throwing.
                return "Unknown.log";
            }
            
            // The runtime type name is used, so a derived settings class gets its own log file
            // name, for example MailSettings gives "Mail.log".
            var name = settings.GetType().Name;
            if (name.Contains("Settings"))
            {
                // Strips the last eight characters only when the name ends in "Settings". A name
                // that contains the word elsewhere loses its tail instead, and no ".log" name is
                // produced for types without it beyond the plain name.
                name = name.Remove(name.Length - 8, 8);
            }

            return name + ".log";
        }

        /// <summary>
        /// Писать запись в журнал
        /// </summary>
        /// <param name="settings">Настройки</param>
        /// <param name="sender">Объект-отправитель</param>
        /// <param name="logger">Объект для записи лога</param>
        /// <param name="level">Важность сообщения</param>
        /// <param name="rec">Коллекция записей для журнала</param>
        /// <param name="exception">Исключение для записи - поле Exception</param>
        public static void WriteLog(this BaseSettings settings, object sender, ILog logger, SourceLevels level, Dictionary<string, object> rec, Exception exception)
        {
            // Добавление действия в коллекцию записей в журнал
            if (rec == null)
            {
                // With a null record the entry holds only Action, Level and the timestamp header.
                rec = new Dictionary<string, object>();
            }

            // Action and Level are always overwritten, so values the caller put under these keys
            // are replaced by the sender type and the level.
            if (rec.ContainsKey("Action"))
            {
                // The sender's full type name is recorded, not the object itself. A null sender
                // gives an empty string.
                rec["Action"] = sender == null ? "" : sender.GetType().FullName;
            }
            else
            {
                rec.Add("Action", sender == null ? "" : sender.GetType().FullName);
            }

            if (rec.ContainsKey("Level"))
            {
                rec["Level"] = level.ToString();
            }
            else
            {
                rec.Add("Level", level.ToString());
            }

            // Запись сообщения в журнал
            var sb = new StringBuilder();
            // Local time is written with the current culture's default format, so the header text
            // depends on the machine's regional settings.
            sb.AppendLine(string.Format("[{0}]", DateTime.Now));

            // Entries with null values are skipped, so a key can be present in the record yet
            // absent from the output.
            foreach (var key in rec.Keys.Where(key => rec[key] != null))
            {
                sb.AppendLine(string.Format("\t {0}: {1}", key, rec[key]));
            }

            // SourceLevels is a flags enum. Combined values such as Off or Warning with Error
            // match no case and write nothing.
            switch(level)
            {
                // All, Verbose and Information all go to Info. Only ActivityTracing maps to Debug.
                case SourceLevels.All:
                    logger.Info(sb.ToString());
                    break;
                case SourceLevels.Critical:
                    if (exception == null)
                    {
                        logger.Fatal(sb.ToString());
                    }
                    else
                    {
                        logger.Fatal(sb.ToString(), exception);
                    }
                    break;
                case SourceLevels.Error:
                    if (exception == null)
                    {
                        logger.Error(sb.ToString());
                    }
                    else
                    {
                        logger.Error(sb.ToString(), exception);
                    }
                    break;
                case SourceLevels.Warning:
                    // The exception is not passed at Warning or Info levels, so it is dropped even
                    // when supplied.
                    logger.Warn(sb.ToString());
                    break;
                case SourceLevels.ActivityTracing:
                    logger.Debug(sb.ToString());
                    break;
                case SourceLevels.Verbose:
                    logger.Info(sb.ToString());
                    break;
                case SourceLevels.Information:
                    logger.Info(sb.ToString());
                    break;
            }
        }

        /// <summary>
        /// Записать в журнал
        /// </summary>
        /// <param name="settings">Настройки журнала</param>
        /// <param name="logger">Объект-логгер</param>
        /// <param name="level">Уровень важности</param>
        /// <param name="rec">Коллекция записей</param>
        /// <param name="format">Текст сообщения</param>
        /// <param name="exception">Exception для логгирования</param>
        /// <param name="args">Параметры сообщения</param>
        public static void WriteLog(this BaseSettings settings, object sender, ILog logger, SourceLevels level, Dictionary<string, object> rec, string format, Exception exception, params object[] args)
        {
            // Добавление текста в коллекцию записей в журнал
            if (rec == null)
            {
                rec = new Dictionary<string, object>();
            }
            // Text is always replaced, so an existing Text entry from the caller does not survive
            // this call.
            if (rec.ContainsKey("Text"))
            {
                try
                {
                    // A format string with placeholders that do not match args makes string.Format
                    // throw. The raw format is then logged instead of losing the message.
                    rec["Text"] = string.Format(format, args);
                }
                catch (Exception)
                {
                    rec["Text"] = format;
                }
            }
            else
            {
                try
                {
                    rec.Add("Text", string.Format(format, args));
                }
                catch(Exception)
                {
                    rec.Add("Text", format);
                }
            }

            // The dictionary is shared with the caller and changed in place. Action and Level stay
            // in it after the call.
            WriteLog(settings, sender, logger, level, rec, exception);
            // Text is removed after writing, so a dictionary reused across calls does not carry
            // this message into the next one. Any Text the caller had is gone as well.
            rec.Remove("Text");
        }

        /// <summary>
        /// Записать сообщение об ошибке в журнал
        /// </summary>
        /// <param name="settings">Настройки журнала</param>
        /// <param name="logger">Объект-логгер</param>
        /// <param name="rec">Коллекция записей</param>
        /// <param name="exception">Exception для логгирования</param>
        public static void WriteErrorLog(this BaseSettings settings, object sender, ILog logger, Dictionary<string, object> rec, Exception exception = null)
        {
            WriteLog(settings, sender, logger, SourceLevels.Error, rec, exception);
        }

        /// <summary>
        /// Записать сообщение об ошибке в журнал
        /// </summary>
        /// <param name="settings">Настройки журнала</param>
        /// <param name="logger">Объект-логгер</param>
        /// <param name="rec">Коллекция записей</param>
        /// <param name="format">Текст сообщения</param>
        /// <param name="exception">Exception для логгирования</param>
        /// <param name="args">Параметры сообщения</param>
        public static void WriteErrorLog(this BaseSettings settings, object sender, ILog logger, Dictionary<string, object> rec, string format, Exception exception, params object[] args)
        {
            WriteLog(settings, sender, logger, SourceLevels.Error, rec, format, exception, args);
        }

        /// <summary>
        /// Записать предупреждение об ошибке в журнал
        /// </summary>
        /// <param name="settings">Настройки журнала</param>
        /// <param name="logger">Объект-логгер</param>
        /// <param name="rec">Коллекция записей</param>
        public static void WriteWarningLog(this BaseSettings settings, object sender, ILog logger, Dictionary<string, object> rec)
        {
            WriteLog(settings, sender, logger, SourceLevels.Warning, rec, null);
        }

        /// <summary>
        /// Записать предупреждение об ошибке в журнал
        /// </summary>
        /// <param name="settings">Настройки журнала</param>
        /// <param name="logger">Объект-логгер</param>
        /// <param name="rec">Коллекция записей</param>
        /// <param name="format">Текст сообщения</param>
        /// <param name="args">Параметры сообщения</param>
        public static void WriteWarningLog(this BaseSettings settings, object sender, ILog logger, Dictionary<string, object> rec, string format, params object[] args)
        {
            WriteLog(settings, sender, logger, SourceLevels.Warning, rec, format, null, args);
        }

        /// <summary>
        /// Записать информацию в журнал
        /// </summary>
        /// <param name="settings">Настройки журнала</param>
        /// <param name="logger">Объект-логгер</param>
        /// <param name="rec">Коллекция записей</param>
        public static void WriteInfoLog(this BaseSettings settings, object sender, ILog logger, Dictionary<string, object> rec)
        {
            WriteLog(settings, sender, logger, SourceLevels.Information, rec, null);
        }

        /// <summary>
        /// Записать информацию в журнал
        /// </summary>
        /// <param name="settings">Настройки журнала</param>
        /// <param name="logger">Объект-логгер</param>
        /// <param name="rec">Коллекция записей</param>
        /// <param name="format">Текст сообщения</param>
        /// <param name="args">Параметры сообщения</param>
        public static void WriteInfoLog(this BaseSettings settings, object sender, ILog logger, Dictionary<string, object> rec, string format, params object[] args)
        {
            WriteLog(settings, sender, logger, SourceLevels.Information, rec, format, null, args);
        }

        /// <summary>
        /// Записать информацию в журнал
        /// </summary>
        /// <param name="settings">Настройки журнала</param>
        /// <param name="logger">Объект-логгер</param>
        /// <param name="rec">Коллекция записей</param>
        public static void WriteVerboseLog(this BaseSettings settings, object sender, ILog logger, Dictionary<string, object> rec)
        {
            WriteLog(settings, sender, logger, SourceLevels.Verbose, rec, null);
        }

        /// <summary>
        /// Записать информацию в журнал
        /// </summary>
        /// <param name="settings">Настройки журнала</param>
        /// <param name="logger">Объект-логгер</param>
        /// <param name="rec">Коллекция записей</param>
        /// <param name="format">Текст сообщения</param>
        /// <param name="args">Параметры сообщения</param>
        public static void WriteVerboseLog(this BaseSettings settings, object sender, ILog logger, Dictionary<string, object> rec, string format, params object[] args)
        {
            WriteLog(settings, sender, logger, SourceLevels.Verbose, rec, format, null, args);
        }

        /// <summary>
        /// Загрузить настройки сервиса
        /// </summary>
        /// <param name="config">XML-документ с настройками</param>
        /// <returns>Объект-настройки</returns>
        private static T ReadSettings<T>(XmlDocument config, string[] strSchemas)
        {
			// Проверка на корректность XML-документа
			var validator = new XmlValidator(string.Empty);
            // Validation runs on the whole document text against every schema given. Failure
            // throws with the collected error text before any deserialization.
            var isValid = validator.Validate(config.InnerXml, strSchemas);

		    if (!isValid)
		    {
				throw new Exception(validator.ErrorsText);
		    }

		    // Загрузка настроек
            XmlNode xmlNode = config.SelectSingleNode("/Configuration/" + typeof(T).Name);

			// If that element is missing, the node here is null.
			var settings = Serializer.DeserializeFromXmlNode<T>(xmlNode);
			// T must have a public instance method named Validate with no parameters. Otherwise
			// the reflection call throws, and any exception it raises surfaces wrapped as
			// TargetInvocationException.
			typeof(T).InvokeMember("Validate", BindingFlags.InvokeMethod, null, settings, null);
			return settings;
        }

        /// <summary>
        /// Проверка настроек на корректность
        /// </summary>
        /// <typeparam name="T">Тип настроек</typeparam>
        /// <param name="xmlConfig">Строка с настройками XML-документа</param>
        public static void ValidateSettings<T>(string xmlConfig, string[] strSchemas)
        {
            XmlDocument config;
            config = new XmlDocument();
            // Assigning InnerXml parses the string, so malformed XML throws here, before schema
            // validation.
            config.InnerXml = xmlConfig;
            // The loaded object is discarded. Only the exceptions thrown while reading matter
            // here.
            ReadSettings<T>(config, strSchemas);
        }

        /// <summary>
        /// Проверка настроек на корректность
        /// </summary>
        /// <typeparam name="T">Тип настроек</typeparam>
        /// <param name="config">XML-документ с настройками</param>
        public static void ValidateSettings<T>(XmlDocument config, string[] strSchemas)
        {
            ReadSettings<T>(config, strSchemas);
        }

        /// <summary>
        /// Загрузка настроек
        /// </summary>
        /// <typeparam name="T">Тип настроек</typeparam>
        /// <param name="xmlConfig">Строка с настройками XML-документа</param>
        /// <returns>Настройки</returns>
        public static T LoadSettings<T>(string xmlConfig, string[] strSchemas)
        {
            XmlDocument config = new XmlDocument();
            config.InnerXml = xmlConfig;
            // Parsing errors from the string are thrown above, before the try block of the
            // overload, so they are not wrapped with the loading message.
            return LoadSettings<T>(config, strSchemas);
        }

        /// <summary>
        /// Загрузка настроек
        /// </summary>
        /// <typeparam name="T">Тип настроек</typeparam>
        /// <param name="config">XML-документ с настройками</param>
        /// <returns>Настройки</returns>
        public static T LoadSettings<T>(XmlDocument config, string[] strSchemas)
        {
            try
            {
                return ReadSettings<T>(config, strSchemas);
            }
            catch (Exception ex)
            {
                // Only the message text is kept. The original exception type and stack trace are
                // lost to callers.
                throw new Exception("Ошибка при загрузке конфигурации: " + ex.Message);
            }
        }

        /// <summary>
        /// Инициализация лога
        /// </summary>
        /// <param name="settings">Настройки журнала</param>
        public static void ConfigureLog4Net(this BaseSettings settings, ILog logger, object sender)
        {
            // All failures are swallowed, so logging may stay unconfigured without any sign.
            try
            {
                var configFile = Path.Combine(settings.GetLog4NetDir(), "log4net.xml");
                // When the file is missing or unreadable, configuration falls back to the
                // application's own config file.
                if (File.Exists(configFile))
                {
                    try
                    {
                        // FileMode.Open without an explicit share mode gets an exclusive read lock
                        // by default. Another process holding the file open makes this throw,
                        // which takes the fallback path.
                        using (var stream = new FileStream(configFile, FileMode.Open))
                        {
                            XmlConfigurator.Configure(stream);
                            stream.Close();
                        }
                    }
                    catch
                    {
                        XmlConfigurator.Configure();
                    }
                }
                else
                {
                    XmlConfigurator.Configure();
                }

                // отладка
                var appenders = LogManager.GetRepository().GetAppenders();
                // The result is discarded, and this line has no effect on configuration.
                appenders.Aggregate("", (current, appender) => current + appender.Name + "\n");
            }
            catch
            {
            }
        }

        public static void WaitForFileInCache(int lid)
        {
            try
            {
                // The named mutex "BCase#" plus the lid is assumed to be held by whoever is
                // caching that file. The name must match the one used on the caching side.
                using (Mutex fileIsBeingCached = Mutex.OpenExisting("BCase#" + lid))
                {
                    if (fileIsBeingCached != null)
                    {
                        // Blocks with no timeout until the holder releases it. The mutex is then owned
                        // by this thread, so it is released at once and the handle is disposed.
                        fileIsBeingCached.WaitOne();
                        fileIsBeingCached.ReleaseMutex();
                    }
                }
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                /* можно не ожидать */
            }
            catch (Exception ex)
            {
                // Any other failure is only logged, and the caller continues as if the wait had
                // finished.
                Logger.Instance.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// The number between the last square brackets of the file name is returned, for example
        /// "doc[123].pdf" gives 123. It returns 0 when none is found or the text is not an integer.
        /// </summary>
        public static int GetFileLid(string filename)
        {
            int lid = 0;
            int startBracket = filename.LastIndexOf('[');
            // A bracket at position 0 is ignored, so a name starting with "[" yields 0.
            if (startBracket > 0)
            {
                int endBracket = filename.LastIndexOf(']');
                string l = "";
                // Covers a "[" after the last "]", as in "a[12]b[c". The search falls back to the
                // "[" before that "]", which gives 12.
                if (endBracket < startBracket)
                {
                    var f = filename.Substring(0, endBracket + 1);
                    startBracket = f.LastIndexOf('[');
                    // With no "]" at all, endBracket is -1 and the substring is empty, so the
                    // result is 0.
                    l = filename.Substring(startBracket + 1, Math.Max(0, endBracket - startBracket - 1));
                }
                else
                {
                    l = filename.Substring(startBracket + 1, endBracket - startBracket - 1);
                }

                try
                {
                    // Parse failures and overflow are swallowed, and lid keeps 0.
                    lid = int.Parse(l);
                }
                catch
                {
                }
            }

            return lid;
        }
	}
}
