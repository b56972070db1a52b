/*
 * Shared static helpers: deleting files and directory trees with logged, optionally suppressed
 * failures, copying a stream into a rewound MemoryStream, null-guarded extension helpers, and
 * parsing a '||'-delimited log line into a LogMessage. DeleteDirectory removes each file through
 * DeleteFile, and both write failures to the shared Logger before rethrowing unless ignore is
 * true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace SOLDEVO.Briefcase.Common
{
    public static class Utils
    {
        public static void DeleteFile(string name)
        {
            DeleteFile(name, false);
        }

        /// <summary>
        /// Absent files are skipped. Resetting attributes to Normal lets read-only files be
        /// deleted; it sits outside the try, so its exceptions propagate even when ignore is true.
        /// </summary>
        public static void DeleteFile(string name, bool ignore)
        {
            var attachFile = new FileInfo(name);
            if (!attachFile.Exists)
                return;
            attachFile.Attributes = FileAttributes.Normal;
            try
            {
                attachFile.Delete();
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);

                if (!ignore)
                    throw;
            }
        }


        public static void DeleteDirectory(string name)
        {
            DeleteDirectory(name, false);
        }

        /// <summary>
        /// Null or missing paths do nothing. Subfolders are emptied depth-first and files go
        /// through DeleteFile before Directory.Delete removes the rest.
        /// </summary>
        public static void DeleteDirectory(string name, bool ignore)
        {
            if (name == null) return;
            if (Directory.Exists(name))
            {
                var dirs = Directory.GetDirectories(name);
                foreach (var dirr in dirs)
                    DeleteDirectory(dirr, ignore);
                var files = Directory.GetFiles(name);
                foreach (var file in files)
                    DeleteFile(file, ignore);
                try
                {
                    Directory.Delete(name, true);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message, ex);

                    if (!ignore)
                        throw;
                }
            }
        }

        /// <summary>
        /// Copies from the source's current position in 20 KB chunks; disposing the BinaryReader
        /// also closes the source, while the returned stream stays open.
        /// </summary>
        public static MemoryStream CopyStream(Stream source)
        {
            var memoryStream = new MemoryStream();
            using (var reader = new BinaryReader(source))
            {
                var writer = new BinaryWriter(memoryStream);
                var buffer = new byte[20480];
                for (; ; )
                {
                    var read = reader.Read(buffer, 0, buffer.Length);
                    if (read <= 0)
                        break;
                    writer.Write(buffer, 0, read);
                }
            }

            memoryStream.Seek(0, SeekOrigin.Begin);
            return memoryStream;
        }

        public static void Foreach<T>(this IEnumerable<T> src, Action<T> action)
        {
            foreach (var item in src)
                action(item);
        }

        /// <summary>
        /// For non-nullable value types the null check always passes, so the action always runs.
        /// </summary>
        public static void Map<T>(this T src, Action<T> selector)
        {
            if (src != null)
                selector(src);
        }

        /// <summary>
        /// A null string with s =&gt; s.Length returns 0.
        /// </summary>
        public static TR Map<T, TR>(this T src, Func<T, TR> selector)
        {
            return src == null ? default(TR) : selector(src);
        }

        /// <summary>
        /// Fewer than five tokens returns null. For 'a||W||t||f||m': Warning, Version 'a', Function
        /// 'f', LogMsg 'm'; 't' fails the exact format, so DateAndTime is the current local time.
        /// </summary>
        public static LogMessage Parse(this string source, User user, string email)
        {
            // Empty entries are kept so token positions stay fixed; a message containing '||'
            // spills into extra tokens, the first of which is read as the state.
            var tokens = source.Split(new[] { "||" }, StringSplitOptions.None);
            if (tokens.Length < 5)
                return null;

            var logMessage = new LogMessage { Email = email, User = user, Version = tokens[0], Function = tokens[3], LogMsg = tokens[4] };

            // Codes are case-sensitive; anything else becomes Verbose.
            switch (tokens[1])
            {
                case "E":
                    logMessage.LogLevel = LogLevel.Error;
                    break;
                case "W":
                    logMessage.LogLevel = LogLevel.Warning;
                    break;
                case "I":
                    logMessage.LogLevel = LogLevel.Info;
                    break;
                case "D":
                    logMessage.LogLevel = LogLevel.Debug;
                    break;
                default:
                    logMessage.LogLevel = LogLevel.Verbose;
                    break;
            }

            DateTime dt;
            if (!DateTime.TryParseExact(tokens[2], "yyyy/MM/dd HH:mm:ss:FFF", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                dt = DateTime.Now;
            logMessage.DateAndTime = dt;

            if (tokens.Length > 5)
            {
                switch (tokens[5])
                {
                    case "Active":
                        logMessage.State = AppState.Active;
                        break;
                    case "Inactive":
                        logMessage.State = AppState.Inactive;
                        break;
                    case "Background":
                        logMessage.State = AppState.Background;
                        break;
                    default:
                        logMessage.State = AppState.Unknown;
                        break;
                }
            }

            return logMessage;
        }


        /// <summary>
        /// log4net logger receiving the deletion failures.
        /// </summary>
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(SettingsHelper));
    }
}
