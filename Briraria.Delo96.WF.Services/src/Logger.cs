using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;
using Briraria.Delo;
using Briraria.Delo.App;
using Briraria.Delo.Common;
using Briraria.Delo.Diagnostics;

namespace Briraria.Delo96.WF.Services
{
    /// <summary>
    /// Класс Logger для работы с журналом событий
    /// при работе рабочего процесса
    /// </summary>
    /// <remarks>
    /// Только методы Error(...) пишут сообщения в журнал
    /// </remarks>
    public class Logger
    {
        /// <summary>
        /// Логгер
        /// </summary>
        private static Logger logger;

        /// <summary>
        /// Created once per AppDomain; every caller shares the same instance through Instance.
        /// </summary>
        static Logger()
        {
            logger = new Logger();
        }

        /// <summary>
        /// Получить логгер
        /// </summary>
        /// <value>Логгер</value>
        public static Logger Instance
        {
            get { return logger; }
        }

        /// <summary>
        /// Источник, от имени которого пишется событие
        /// </summary>
        private static string source;

        /// <summary>
        /// Установить имя источника
        /// </summary>
        /// <param name="serviceName">Имя источника</param>
        public static void SetSource(string serviceName)
        {
            // Only the first non-empty name takes effect, and later calls are ignored. Until
            // SetSource is called, source is null and the event-log calls fail; Error catches that
            // failure.
            if (String.IsNullOrEmpty(source))
                source = "DeloNotificationSystem " + serviceName;
        }

        /// <summary>
        /// Записать сообщение в журнал событий Delo
        /// </summary>
        /// <param name="message">Текст сообщения</param>
        private void WriteSysLog(string message)
        {
            EventLog log = null;
            try
            {
                // The event source is registered only if it is missing. Creating it needs rights
                // to write the registry, so the first call may fail when the service runs under a
                // limited account.
                if (!EventLog.SourceExists(source))
                {
                    EventLog.CreateEventSource(source, "DeloNotificationSystemLog");
                    log = new EventLog();
                    log.Source = source;
                    // The overflow policy is set only when the source has just been created.
                    // OverwriteAsNeeded with 0 days lets old entries be overwritten whenever the
                    // log is full.
                    log.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 0);
                } else
                {
                    log = new EventLog();
                    log.Source = source;
                }

                EventLogEntryType entryType = EventLogEntryType.Error;
                // Line endings are first reduced to LF and then expanded back to CRLF, so both
                // lone LF and existing CRLF end up as a single CRLF with no doubling. All entries
                // are written as Error.
                log.WriteEntry("WF: " + message.Replace("\r\n", "\n").Replace("\n", "\r\n"), entryType);
            } finally
            {
                if (log != null) log.Close();
            }
        }

        /// <summary>
        /// Записать сообщение об ошибке в журнал событий Delo
        /// </summary>
        /// <param name="message">Сообщение об ошибке</param>
        public void Error(string message)
        {
            // The public overloads always also append to Errors.xml, since kickAdmin is true.
            this.Error(message, null, true);
        }

        /// <summary>
        /// Записать сообщение об ошибке в журнал событий Delo
        /// </summary>
        /// <param name="message">Сообщение об ошибке</param>
        /// <param name="ex">Исключение, вызвавшее ошибку</param>
        public void Error(string message, Exception ex)
        {
            this.Error(message, ex, true);
        }

        /// <summary>
        /// Записать сообщение об ошибке в журнал событий Delo
        /// </summary>
        /// <param name="message">Сообщение об ошибке</param>
        /// <param name="ex">Исключение, вызвавшее ошибку</param>
        /// <param name="kickAdmin">Признак необходимости записать
        /// сообщение в файл ошибок</param>
        private void Error(string message, Exception ex, bool kickAdmin)
        {
            try
            {
                // Layout: the message, then " Системное сообщение: " with the exception text, then
                // one "Внутренняя ошибка: " line for each inner exception, outermost first.
                StringBuilder builder = new StringBuilder(message);

                if (ex != null)
                {
                    builder.AppendFormat(" Системное сообщение: {0}\r\n", ex.Message.Trim());
                    AddInnerExeption(builder, ex.InnerException);
                }

                string strMessage = builder.ToString();
                // The file is written before the event log. WriteError traces its own failures, so
                // a broken Errors.xml never stops the event-log entry.
                if (kickAdmin) WriteError(strMessage);
                WriteSysLog(strMessage);
            }
            catch (Exception ex2)
            {
                // Every failure ends here and is only traced, so logging never throws back into
                // the workflow that reported the error.
                AppTrace.Err("Ошибка при записи сообщения в системный журнал:\r\n{0}", ex2.Message);
            }
        }

        /// <summary>
        /// Пройти по внутренним ошибкам и добавить их в сообщение об ошибке
        /// </summary>
        /// <param name="builder">Буфер, куда записывается сообщение об ошибке</param>
        /// <param name="innerEx">Внутренняя ошибка</param>
        private void AddInnerExeption(StringBuilder builder, Exception innerEx)
        {
            if (innerEx != null)
            {
                // Recurses down the InnerException chain, adding one line per level and stopping
                // at the first null.
                builder.AppendFormat("Внутренняя ошибка: {0}\r\n", innerEx.Message.Trim());
                AddInnerExeption(builder, innerEx.InnerException);
            }
        }

        /// <summary>
        /// Записать ошибку в журнал ошибок
        /// </summary>
        /// <param name="text">Текст ошибки</param>
        private void WriteError(string text)
        {
            string logFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Errors.xml");
            try
            {
                // The share mode lets other processes open the file. Mutual exclusion between
                // writers comes from LockFileEx instead.
                using (FileStream stream = new FileStream(logFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    // Flag 2 asks for an exclusive lock and, without the fail-immediately flag,
                    // waits until it is granted. The locked range is one byte. A false result is
                    // turned into an exception, which the outer catch traces.
                    bool result = SharedLogWriter.LockFileEx(stream.SafeFileHandle, 2, 0, 1, 0, ref SharedLogWriter.overlapped);
                    if (!result) throw new Exception("Ошибка при попытке заблокировать файл: " + logFileName);
                    try
                    {
                        XmlDocument log = new XmlDocument();
                        // With no resolver, loading never fetches external DTDs or entities named
                        // in the file.
                        log.XmlResolver = null;
                        XmlElement errors;
                        // An empty file, whether new or truncated, gets an XML declaration and an
                        // empty Errors root before the first entry.
                        if (stream.Length > 0)
                            log.Load(stream);
                        else
                        {
                            log.AppendChild(log.CreateXmlDeclaration("1.0", null, null));
                            errors = log.CreateElement("Errors");
                            log.AppendChild(errors);
                        }

                        // The existing file must have an Errors root element. If it does not,
                        // xnErrors is null, the append throws, and the entry is lost; the outer
                        // catch traces this.
                        XmlNode xnErrors = log.SelectSingleNode("Errors");
                        XmlElement error = log.CreateElement("Error");
                        XmlAttribute dt = log.CreateAttribute("Date");
                        // The date uses the current culture's format, so the text differs between
                        // machines with different regional settings.
                        dt.Value = DateTime.Now.ToString();
                        error.Attributes.Append(dt);
                        error.InnerText = text;
                        xnErrors.AppendChild(error);

                        // The whole document is rewritten from the start of the stream, not
                        // appended.
                        stream.Position = 0;
                        log.Save(stream);
                        stream.Flush();
                    } finally
                    {
                        // Unlocked in finally, before the stream closes, so a failed load or save
                        // never leaves the range locked.
                        SharedLogWriter.UnlockFileEx(stream.SafeFileHandle, 0, 1, 0, ref SharedLogWriter.overlapped);
                    }
                }
            }
            catch (Exception ex)
            {
                AppTrace.Err("Невозможно записать сведения об ошибке в файл:\r\n{0}", ex);
            }
        }
    }
}
