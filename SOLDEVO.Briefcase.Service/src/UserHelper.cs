/*
 * Finds a user by login name among all chiefs and their workers, matching the primary Email or any
 * comma-separated entry of MirrorEmails or EmailCopies, and unpacks received message archives. The
 * three GetUser overloads search in the same order: each chief is checked before its workers, and
 * the first match ends the search. The password overload also checks the password and stores the
 * client's device details on the match. The session overload uses the caller's NHibernate session,
 * while the others open their own. ProcessZip extracts an archive and hands the folder's message
 * to UserUtils.SaveRecievedMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLDEVO.Briefcase.Common;
using NHibernate;

namespace SOLDEVO.Briefcase.Service
{
    public class UserHelper
    {
        readonly static log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(UserHelper));

        /// <summary>
        /// Returns the matching user only when its stored Password equals
        /// UserUtils.EncryptString(password). A name match with a wrong or null stored password
        /// returns null and still stops the search, so a later user with the same address is never
        /// tried. Any exception is logged and null is returned.
        /// </summary>
        public static User GetUser(string userName, string password, Dictionary<string, string> parameters)
        {
            User foundUser = null;
            try
            {
                Logger.Debug("userName: " + userName);
                var repository = new UserRepository();
                using (var session = NHibernateHelper.OpenSession())
                {
                    // Chiefs are loaded with the same session that later saves the device details,
                    // so both steps share one session.
                    var chiefs = repository.GetChiefs(null, null, null, null, false, session).ToList();
                    bool found = false;
                    foreach (var chief in chiefs)
                    {
                        if (chief == null)
                            continue;
                        if (chief.Email == userName)
                        {
                            Logger.Debug("Found user.");
                            // found is set only for a chief's primary Email match, not for the
                            // MirrorEmails or EmailCopies matches below. So for a chief, only this
                            // path can lead to the device update.
                            foundUser = chief.Password != null && chief.Password == UserUtils.EncryptString(password) ? chief : null;
                            found = true;
                            break;
                        }
                        if (chief.MirrorEmails != null)
                        {
                            var emails = chief.MirrorEmails.Split(',');
                            // Each entry is trimmed before comparing, so "a@x, b@x" matches "b@x".
                            // The comparison is exact and case-sensitive.
                            if (emails.Any(email => email.Trim() == userName))
                            {
                                foundUser = chief.Password != null && chief.Password == UserUtils.EncryptString(password) ? chief : null;
                                // This break leaves the chief loop, with foundUser null if the
                                // password did not match.
                                break;
                            }
                        }
                        if (chief.EmailCopies != null)
                        {
                            var emails = chief.EmailCopies.Split(',');
                            if (emails.Any(email => email.Trim() == userName))
                            {
                                foundUser = chief.Password != null && chief.Password == UserUtils.EncryptString(password) ? chief : null;
                                break;
                            }
                        }
                        // Reset before each worker scan. The worker loop sets it on any address
                        // match, even when the password check fails.
                        found = false;
                        foreach (var worker in chief.Workers)
                        {
                            if (worker.Email == userName)
                            {
                                foundUser = worker.Password != null && worker.Password == UserUtils.EncryptString(password) ? worker : null;
                                found = true;
                                break;
                            }
                            if (worker.MirrorEmails != null)
                            {
                                var emails = worker.MirrorEmails.Split(',');
                                if (emails.Any(email => email.Trim() == userName))
                                {
                                    foundUser = worker.Password != null && worker.Password == UserUtils.EncryptString(password) ? worker : null;
                                    found = true;
                                    break;
                                }
                            }
                            if (worker.EmailCopies != null)
                            {
                                var emails = worker.EmailCopies.Split(',');
                                if (emails.Any(email => email.Trim() == userName))
                                {
                                    foundUser = worker.Password != null && worker.Password == UserUtils.EncryptString(password) ? worker : null;
                                    found = true;
                                    break;
                                }
                            }
                        }
                        // Stops after the first chief whose worker matched, whether or not the
                        // password was right.
                        if (foundUser != null || found)
                            break;
                    }

                    // Device details are written only for a user whose password was verified,
                    // whose match set the found flag, and only when parameters were given.
                    if (found && parameters != null && foundUser != null)
                    {
                        var version = parameters.ContainsKey("version") ? parameters["version"] : null;
                        var protocol = parameters.ContainsKey("protocol") ? parameters["protocol"] : null;
                        var iOSVersion = parameters.ContainsKey("iOSVersion") ? parameters["iOSVersion"] : null;
                        var deviceVersion = parameters.ContainsKey("deviceVersion") ? parameters["deviceVersion"] : null;
                        // jailbroken counts as true only for the exact value "1"; a missing key
                        // means false.
                        var Jailbroken = parameters.ContainsKey("jailbroken") && parameters["jailbroken"] == "1";
                        // All four text values must be present, and the login must be the user's
                        // primary Email, not a mirror or copy address.
                        if (version != null && protocol != null && iOSVersion != null && deviceVersion != null && foundUser.Email == userName)
                        {
                            // Saves only when some value differs, so repeated logins from an
                            // unchanged device do not write to the database.
                            if (foundUser.ClientVersion != version || foundUser.ProtocolVersion != protocol || foundUser.iOSVersion != iOSVersion || foundUser.DeviceVersion != deviceVersion || foundUser.Jailbroken != Jailbroken)
                            {
                                foundUser.ClientVersion = version;
                                foundUser.ProtocolVersion = protocol;
                                foundUser.iOSVersion = iOSVersion;
                                foundUser.DeviceVersion = deviceVersion;
                                foundUser.Jailbroken = Jailbroken;
                                repository.SaveUser(foundUser, session);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);
            }
            return foundUser;
        }

        /// <summary>
        /// Looks up a user by address without checking a password, using the same
        /// chief-then-workers order. Returns null when nothing matches or on error.
        /// </summary>
        public static User GetUser(string userName)
        {
            User foundUser = null;
            try
            {
                var repository = new UserRepository();
                IList<Chief> chiefs;
                using (var session = NHibernateHelper.OpenSession())
                {
                    // ToList runs the query while the session is still open; the loop below works
                    // on the loaded list.
                    chiefs = repository.GetChiefs(null, null, null, null, false, session).ToList();
                }
                foreach (var chief in chiefs)
                {
                    if (chief == null)
                        continue;
                    if (chief.Email == userName)
                    {
                        foundUser = chief;
                        break;
                    }
                    if (chief.MirrorEmails != null)
                    {
                        var emails = chief.MirrorEmails.Split(',');
                        if (emails.Any(email => email.Trim() == userName))
                        {
                            foundUser = chief;
                            break;
                        }
                    }
                    if (chief.EmailCopies != null)
                    {
                        var emails = chief.EmailCopies.Split(',');
                        if (emails.Any(email => email.Trim() == userName))
                        {
                            foundUser = chief;
                            break;
                        }
                    }
                    bool found = false;
                    foreach (var worker in chief.Workers)
                    {
                        if (worker.Email == userName)
                        {
                            foundUser = worker;
                            found = true;
                            break;
                        }
                        if (worker.MirrorEmails != null)
                        {
                            var emails = worker.MirrorEmails.Split(',');
                            if (emails.Any(email => email.Trim() == userName))
                            {
                                foundUser = worker;
                                found = true;
                                break;
                            }
                        }
                        if (worker.EmailCopies != null)
                        {
                            var emails = worker.EmailCopies.Split(',');
                            if (emails.Any(email => email.Trim() == userName))
                            {
                                foundUser = worker;
                                found = true;
                                break;
                            }
                        }
                    }
                    if (found)
                        break;
                }
            }
            catch (Exception ex)
            {
                // Logs the whole chain of inner exceptions, unlike the other overloads.
                WriteErrorLog(ex);
            }
            return foundUser;
        }

        /// <summary>
        /// Recurses through InnerException until it is null, logging each level from the outermost
        /// to the innermost.
        /// </summary>
        private static void WriteErrorLog(Exception ex)
        {
            Logger.Error(ex.Message, ex);
            if (ex.InnerException != null)
                WriteErrorLog(ex.InnerException);
        }

        /// <summary>
        /// Same search as GetUser(string), but on the caller's session, which this method neither
        /// opens nor disposes. The chiefs are enumerated directly from GetChiefs without ToList.
        /// </summary>
        public static User GetUser(string userName, ISession session)
        {
            User foundUser = null;
            try
            {
                var repository = new UserRepository();
                var chiefs = repository.GetChiefs(null, null, null, null, false, session);
                foreach (var chief in chiefs)
                {
                    if (chief == null)
                        continue;
                    if (chief.Email == userName)
                    {
                        foundUser = chief;
                        break;
                    }
                    if (chief.MirrorEmails != null)
                    {
                        var emails = chief.MirrorEmails.Split(',');
                        if (emails.Any(email => email.Trim() == userName))
                        {
                            foundUser = chief;
                            break;
                        }
                    }
                    if (chief.EmailCopies != null)
                    {
                        var emails = chief.EmailCopies.Split(',');
                        if (emails.Any(email => email.Trim() == userName))
                        {
                            foundUser = chief;
                            break;
                        }
                    }
                    bool found = false;
                    foreach (var worker in chief.Workers)
                    {
                        if (worker.Email == userName)
                        {
                            foundUser = worker;
                            found = true;
                            break;
                        }
                        if (worker.MirrorEmails != null)
                        {
                            var emails = worker.MirrorEmails.Split(',');
                            if (emails.Any(email => email.Trim() == userName))
                            {
                                foundUser = worker;
                                found = true;
                                break;
                            }
                        }
                        if (worker.EmailCopies != null)
                        {
                            var emails = worker.EmailCopies.Split(',');
                            if (emails.Any(email => email.Trim() == userName))
                            {
                                foundUser = worker;
                                found = true;
                                break;
                            }
                        }
                    }
                    if (found)
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);
            }
            return foundUser;
        }

        /// <summary>
        /// Extracts dstFile into dstDir if it is a .zip, with the extension compared
        /// case-insensitively. Then, if dstDir holds a .headers file, the folder is saved as a
        /// received message. A non-zip file skips extraction but still reaches the header check.
        /// </summary>
        public static void ProcessZip(string dstFile, string dstDir, User user, string key, string username, MobileChiefSettings settings, object lockObj)
        {
            var file = new System.IO.FileInfo(dstFile);
            if (file.Extension.ToLower() == ".zip")
            {
                using (Chilkat.Zip zip = new Chilkat.Zip())
                {
                    bool unlocked = zip.UnlockComponent("CHILKAT_UNLOCK_CODE_PLACEHOLDER");
                    // If the component cannot be unlocked, the method returns before the header
                    // step, so nothing is saved.
                    if (!unlocked)
                    {
                        Logger.Debug("ZIP's error: " + zip.LastErrorText);
                        return;
                    }
                    zip.OemCodePage = 65001;
                    zip.OpenZip(dstFile);
                    zip.Extract(dstDir);
                    zip.CloseZip();
                }
            }
            var headerFile = System.IO.Path.Combine(dstDir, ".headers");
            if (System.IO.File.Exists(headerFile))
            {
                var subject = "";
                using (System.IO.StreamReader sr = new System.IO.StreamReader(System.IO.File.OpenRead(headerFile)))
                {
                    // Only the first line is read. A line starting "SUBJECT: " yields the text
                    // after the prefix, e.g. "SUBJECT: Report" gives "Report". Any other line is
                    // used whole, and an empty file leaves subject null.
                    subject = sr.ReadLine();
                    if (subject != null && subject.StartsWith("SUBJECT: "))
                        subject = subject.Substring("SUBJECT: ".Length);
                }
                // lockObj is passed through unchanged for SaveRecievedMessage to use.
                UserUtils.SaveRecievedMessage(user, dstDir, key, subject, username, settings, lockObj); 
            }
        }
    }
}
