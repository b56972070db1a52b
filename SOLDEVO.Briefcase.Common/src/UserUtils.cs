/*
 * Helpers for chiefs, their workers, and a user's received message files. The Chief extensions
 * pick which worker exports lists or gets collision notices. The List<User> extensions turn that
 * selection into a name string and an email array in the same order. SaveRecievedMessage sorts one
 * message's files by subject: log files go to LogParser, answer CSVs to the messages folder, and
 * the rest to a per-request inbox folder. It then writes a request file or marks the answered
 * message, and returns false only if an exception escapes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using log4net;

namespace SOLDEVO.Briefcase.Common
{
    public static class UserUtils
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(UserUtils));

        /// <summary>
        /// The first worker flagged ExportLists, in Workers order, wins; 0 means there is no such
        /// worker.
        /// </summary>
        public static int GetListExportUserId(this Chief chief)
        {
            var worker = chief.Workers.FirstOrDefault(w => w.ExportLists);
            if (worker != null)
            {
                return worker.Id;
            }

            return 0;
        }

        /// <summary>
        /// When any workers are present, only those flagged SendCollision are returned, which can
        /// be an empty list. The chief himself is used only when he has no workers at all.
        /// </summary>
        public static List<User> GetCollisionUsers(this Chief chief)
        {
            if (chief.Workers.Count > 0)
            {
                return chief.Workers.Where(w => w.SendCollision).Select(w => w.ToUser()).ToList();
            }
            return new List<User> { chief.ToUser() };
        }

        /// <summary>
        /// Names are joined with a comma and space, so users A and B give "A, B".
        /// </summary>
        public static string GetFioCollisionWorkers(this List<User> users)
        {
            return string.Join(", ", users.Select(w => w.Name).ToArray());
        }

        public static string[] GetEmailCollisionWorkers(this List<User> users)
        {
            return users.Select(w => w.Email).ToArray();
        }

        public static string EncryptString(string source)
        {
            return source;
        }

        /// <summary>
        /// A separator is appended to the full base before the prefix test. With base /m/a, /m/a/x
        /// passes, while /m/ab, /m/a/../b and /m/a itself fail. Case is ignored, and empty input
        /// means the current directory.
        /// </summary>
        private static bool IsInsideDirectory(string baseDir, string path)
        {
            var fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        public static bool SaveRecievedMessage(this User user, string directory, string key, string subject, string email, MobileChiefSettings settings, object lockObj)
        {
            var messageRepository = new UserRepository();
            var requestKey = string.IsNullOrEmpty(key) ? Guid.NewGuid().ToString() : key;
            var savedMessagesDir = SettingsHelper.GetTmpAddDir(settings.RequestCreateSettings);
            if (!Directory.Exists(savedMessagesDir))
            {
                Directory.CreateDirectory(savedMessagesDir);
            }
            var preserveDir = "";
            // With PreserveRecievedFiles set, a copy of each inbox-bound file is also kept under
            // the temp directory in <email>/<key>.
            if (user.PreserveRecievedFiles)
            {
                preserveDir = Path.Combine(savedMessagesDir, email ?? user.Email);
                preserveDir = Path.Combine(preserveDir, requestKey);
                if (!Directory.Exists(preserveDir))
                {
                    Directory.CreateDirectory(preserveDir);
                }
            }
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            try
            {
                // The email-level folder is made here, but userIndbox then points at the <key>
                // subfolder. That subfolder is created only when a file or the request file needs
                // it.
                var userIndbox = Path.Combine(SettingsHelper.GetHttpInDir(settings.RequestCreateSettings), email ?? user.Email);
                if (!Directory.Exists(userIndbox))
                {
                    Directory.CreateDirectory(userIndbox);
                }
                userIndbox = Path.Combine(userIndbox, requestKey);
                var files = Directory.GetFiles(directory);
                foreach (var file in files)
                {
                    var fi = new FileInfo(file);
                    // For a Log subject, only .log files are handled. Each is parsed with the
                    // other files as companions, excluding .log, Message.zip-prefixed and .headers
                    // files, and is then deleted. Every other file stays where it is.
                    if (subject == "Log")
                    {
                        if (fi.Extension == ".log")
                        {
                            LogParser.ParseFile(file, user, email, files.Where(f =>
                            {
                                var fileInfo = new FileInfo(f);
                                return fileInfo.Extension != ".log" && !fileInfo.Name.StartsWith(Constants.HttpMessageFileName) && fileInfo.Name != ".headers";
                            }), settings);
                            try
                            {
                                File.Delete(file);
                            }
                            catch (Exception)
                            {
                                throw;
                            }
                        }
                        continue;
                    }
                    // "Answer:" is 7 characters, so "Answer:abc" files the CSVs into
                    // <messages>/<email>/abc. A bare "Answer:" points at the user folder itself,
                    // so the check fails and the file is skipped. Non-CSV files fall through to
                    // the inbox branch.
                    if (subject != null && subject.StartsWith("Answer:") && fi.Extension == ".csv")
                    {
                        var userLoggingDir = Path.Combine(SettingsHelper.GetMessagesDir(settings.RequestCreateSettings), email ?? user.Email);
                        var loggingDir = Path.Combine(userLoggingDir, subject.Substring(7));
                        if (!IsInsideDirectory(userLoggingDir, loggingDir))
                        {
                            Logger.Error("Invalid answer folder name: " + subject.Substring(7));
                            continue;
                        }
                        if (!Directory.Exists(loggingDir))
                        {
                            Directory.CreateDirectory(loggingDir);
                        }
                        try
                        {
                            File.Move(file, Path.Combine(loggingDir, fi.Name));
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex.Message, ex);
                        }
                        continue;
                    }
                    // Message.zip and .headers stay in the source folder. Any other file replaces
                    // a same-named file in the inbox, and a failed move is logged without stopping
                    // the loop.
                    if (fi.Name != Constants.HttpMessageFileName && fi.Name != ".headers")
                    {
                        if (!string.IsNullOrEmpty(preserveDir))
                        {
                            File.Copy(file, Path.Combine(preserveDir, fi.Name));
                        }
                        if (!Directory.Exists(userIndbox))
                        {
                            Directory.CreateDirectory(userIndbox);
                        }
                        var newName = Path.Combine(userIndbox, fi.Name);
                        Logger.Debug("Moving file: " + file);
                        if (File.Exists(newName))
                        {
                            Logger.Debug("Removing file: " + newName);
                            File.Delete(newName);
                        }
                        try
                        {
                            File.Move(file, newName);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex.Message, ex);
                        }
                    }
                }
                // An ordinary subject becomes the single line of Email.qry in the inbox folder,
                // replacing any earlier file.
                if (!string.IsNullOrEmpty(subject) && subject != "Log" && subject != "Optional(Log)" && !subject.StartsWith("Answer:"))
                {
                    if (!Directory.Exists(userIndbox))
                    {
                        Directory.CreateDirectory(userIndbox);
                    }
                    var subjFileName = Path.Combine(userIndbox, Constants.RequestFileName);
                    using (var sw = new StreamWriter(subjFileName, false))
                    {
                        sw.WriteLine(subject);
                    }
                }
                if (!string.IsNullOrEmpty(subject) && subject.StartsWith("Answer:"))
                {
                    // The text after "Answer:" must parse as a Guid; otherwise the constructor
                    // throws, which ends in the outer catch and a false result. The lock
                    // serializes this update with other callers that share lockObj.
                    lock (lockObj)
                    {
                        using (var session = NHibernateHelper.OpenSession())
                        {
                            var messageData = subject.Substring(7);
                            var message = messageRepository.GetMessage(new Guid(messageData), session);
                            if (message != null)
                            {
                                message.Processed = true;
                                message.Received = true;
                                messageRepository.SaveMessage(message, session);
                            }
                        }
                    }
                }
                try
                {
                    // A non-recursive delete succeeds only on an empty folder, so leftover files
                    // keep it in place. Any failure here is ignored.
                    Directory.Delete(directory);
                }
                catch (Exception)
                {
                    // ignored
                }
            }
            catch (Exception ex)
            {
                // Steps already done, such as moved files, stay in place when an exception ends
                // the method.
                Logger.Error(ex.Message, ex);

                return false;
            }
            return true;
        }
    }
}
