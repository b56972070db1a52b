/*
 * Reads a client log file and splits it into entries that open with <| at a line start and close
 * with |> at a line end. Each entry becomes a LogMessage through Utils.Parse and is saved through
 * UserRepository within a single session. At end of file, the first additional file is moved under
 * the messages directory and linked to the last parsed message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;
using NHibernate;

namespace SOLDEVO.Briefcase.Common
{
    public class LogParser
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(LogParser));

        public static void ParseFile(string path, User user, string email, IEnumerable<string> additionalFiles,
            MobileChiefSettings settings)
        {
            // A missing log file ends the call before any session is opened or any file is moved.
            if (!File.Exists(path))
                return;            
            var users = new UserRepository();            
            string file = null;
            // Only the first additional file is ever used. Any is called on the sequence, so it
            // must not be null.
            if (additionalFiles.Any())
            {
                file = additionalFiles.First();                
            }
            using (ISession ss = NHibernateHelper.OpenSession())
            {
                using (var sr = new StreamReader(path))
                {
                    var line = "";
                    var buffer = "";
                    LogMessage message = null;
                    do
                    {
                        // ReadLine returns null at the end of the file, and parsing stops there.
                        // Blank lines are kept as part of the current entry.
                        line = sr.ReadLine();
                        // save final message
                        if (line == null)
                        {
                            // The attachment goes to whichever message was parsed last. If no
                            // message is left in message, the additional file stays where it is.
                            if (message != null && !string.IsNullOrEmpty(file))
                            {
                                try
                                {

                                    var fileInfo = new FileInfo(file);
                                    // With email u and message Id g, the file ends up at <messages
                                    // dir>/u/g/<its name>, and missing directories are created
                                    // first.
                                    string messageScreenDir = Path.Combine(SettingsHelper.GetMessagesDir(settings.RequestCreateSettings), email);
                                    messageScreenDir = Path.Combine(messageScreenDir, message.Id.ToString());
                                    if (!Directory.Exists(messageScreenDir))
                                    {
                                        Directory.CreateDirectory(messageScreenDir);
                                    }
                                    messageScreenDir = Path.Combine(messageScreenDir, fileInfo.Name);
                                    Logger.Debug("Moving file: " + file);
                                    // If the move fails, the error is logged, Filename stays unset
                                    // and the message is not saved again.
                                    File.Move(file, messageScreenDir);
                                    message.Filename = fileInfo.Name;
                                    users.SaveObject(message, ss);
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error(ex.Message, ex);
                                }
                            }
                            break;
                        }
                        if (line.StartsWith("<|"))
                        {
                            buffer = line.Substring(2);
                        }
                        else
                        {
                            buffer += "\n" + line;
                        }
                        // An entry may open and close on one line: the line <|x|> leaves buffer
                        // x|>, which is cut and trimmed to x before parsing.
                        if (buffer.EndsWith("|>"))
                        {
                            buffer = buffer.Substring(0, buffer.Length - 2).Trim();
                            if (!string.IsNullOrEmpty(buffer))
                            {
                                // A null result is not saved and also clears message, so the file
                                // is not attached to an earlier entry.
                                message = Utils.Parse(buffer, user, email);
                                if (message != null)
                                {
                                    users.SaveObject(message, ss);
                                }
                            }
                        }
                    } while (true);
                }
            }
        }
    }
}
