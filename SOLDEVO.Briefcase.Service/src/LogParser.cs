/*
 * Imports a text log file into the database. A record begins on a line starting with "<|", ends on
 * a line ending with "|>", and may span several lines. Each completed record is handed to
 * Utils.Parse with the given user and email, and non-null results are saved through UserRepository
 * in one session.
 */
using System;
using System.IO;
using SOLDEVO.Briefcase.Common;
using NHibernate;

namespace SOLDEVO.Briefcase.Service
{
    public class LogParser
    {
        public static void ParseFile(string path, User user, string email)
        {
            // A missing file is not an error; nothing is imported.
            if (!File.Exists(path))
                return;
            var repository = new UserRepository();
            using (ISession session = NHibernateHelper.OpenSession())
            {
	            using (var file = new StreamReader(path))
	            {
                    string line = "";
                    string str = "";
                    while (true)
                    {
                        line = file.ReadLine();

                        // The end of the file ends the import.
                        if (line == null)
                            break;

	                    // A start marker drops any unfinished text and begins a new record; other
	                    // lines join the current text with a newline, e.g. "<|a" then "b|>" gives
	                    // "a\nb".
	                    if (line.StartsWith("<|"))
                            str = line.Substring(2);
                        else
                        {
                            str += "\n" + line;
                        }
                        
                        if (str.EndsWith("|>"))
                        {
                            str = str.Substring(0, str.Length - 2);
                            str = str.Trim();

                            // Records that are empty after trimming are skipped without calling
                            // the parser.
                            if (string.IsNullOrEmpty(str))
                                continue;

                            LogMessage message = Utils.Parse(str, user, email);
                            if (message != null)
                            {
                                repository.SaveObject(message, session);
                            }
                        }
                    }
                }
            }
        }
    }
}
