/*
 * Drains a POP3 mailbox one message at a time, keeps a copy of each message on disk, and routes it
 * by a service identifier found in its subject or body. Whenever ReceivePeriod minutes have
 * passed, Run calls CheckEmail repeatedly until no message is fetched. ReceiveEmail saves each
 * message to <in dir>/<new GUID>/Email.eml and stores that path and GUID in fields. CheckEmail,
 * MoveToSpam and ExtractEmailData then read those fields, so they must run after a successful
 * receive and before the next one. Messages with no usable identifier or no matching workflow go
 * to the spam directory; the others have their attachments filed under the sending user.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.WF;
using SOLDEVO.Briefcase.WF.Parser;
using Chilkat;
using log4net;

namespace SOLDEVO.Briefcase.Service
{
    public class MailReciever : IServerProcess
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(MailReciever));
        /// <summary>
        /// ServiceId takes exactly 36 letters, digits or hyphens after the label, which is the
        /// length of a hyphenated GUID.
        /// </summary>
        private static readonly Regex ServiceIdReg = new Regex(@"(ServiceId:)(?<serviceId>[A-Za-z0-9-]{36})", RegexOptions.Compiled);
        /// <summary>
        /// ServiceSubject takes 7 to 10 such characters and cuts off a longer run:
        /// "ServiceSubject:ABCDEFGHIJKL" yields ABCDEFGHIJ.
        /// </summary>
        private static readonly Regex ServiceSubjReg = new Regex(@"(ServiceSubject:)(?<serviceSubject>[A-Za-z0-9-]{7,10})", RegexOptions.Compiled);

        public static bool Stopped = false;
        /// <summary>
        /// Holds the message of the last exception caught in ReceiveEmail. _lastErrorText holds
        /// MailMan's error text from the last fetch and appears only in decrypt and signature
        /// errors.
        /// </summary>
        public string LastErrorText;
        private string _currentEmailFileSourcePath;
        private string _lastErrorText;
        public bool IsStopped { get; private set; }
        private DateTime _lastExecuted;
        private string _currentId;

        public MailReciever()
        {
            // A date far in the past makes the first loop pass check mail at once.
            _lastExecuted = new DateTime(2001, 1, 1);
        }

        public void Run()
        {
            IsStopped = false;
            Stopped = false;

            try
            {
                while (!Stopped)
                {
                    try
                    {
                        MobileChiefSettings settings = ConverterService.Settings;
                        DateTime dtnow = DateTime.Now;
                        // Example: with ReceivePeriod 5 and a check started at 10:00, the next
                        // check starts on the first one-second tick after 10:05. The time is taken
                        // before draining, so a long drain counts toward the period.
                        if (_lastExecuted.AddMinutes(settings.ReceivePeriod) < dtnow)
                        {
                            _lastExecuted = dtnow;
                            // CheckEmail returns false only when nothing was fetched, so this loop
                            // empties the mailbox. An exception ends the drain and leads to the 60
                            // second pause below.
                            while (CheckEmail()) { }
                        }
                        Thread.Sleep(1000);
                    }
                    catch (Exception ex)
                    {
                        WriteErrorLog(ex);
                        Thread.Sleep(60 * 1000);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog(ex);
            }
            finally
            {
                IsStopped = true;
            }
        }
     
        private static void WriteErrorLog(Exception ex)
        {
            Logger.Error(ex.Message, ex);
            if (ex.InnerException != null)
                WriteErrorLog(ex.InnerException);
        }
        /// <summary>
        /// Returns true whenever a message was fetched, including when it went to spam. Decrypt and
        /// signature failures throw before routing, after the message was saved locally and
        /// DeleteByUidl was already called for it.
        /// </summary>
        private bool CheckEmail()
        {
            Email email = ReceiveEmail();
            if (email != null)
            {
                MobileChiefSettings settings = ConverterService.Settings;
                bool receivedSigned = email.ReceivedSigned;
                bool signaturesValid = email.SignaturesValid;
                bool receivedEncrypted = email.ReceivedEncrypted;
                bool decrypted = email.Decrypted;
                if (receivedEncrypted && !decrypted)
                    throw new Exception("Не удалось расшифровать сообщение: " + _lastErrorText);
                if (receivedSigned && !signaturesValid)
                    throw new Exception("Не удалось выполнить проверку цифровой подписи: " + _lastErrorText);

                try
                {
                    // A second copy goes to a new GUID folder in the temp letters directory. A
                    // failure here is only logged and does not stop routing.
                    string tempLettersDir = Path.Combine(SettingsHelper.GetTmpLettersDir(settings.EmailNotificationSinkSettings), Guid.NewGuid().ToString());
                    Directory.CreateDirectory(tempLettersDir);
                    Logger.Debug("Saving temporary copy of e-mail to " + tempLettersDir);
                    File.Copy(_currentEmailFileSourcePath, Path.Combine(tempLettersDir, "Email.eml"));
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message, ex);
                }

                try
                {
                    // The ServiceSubject label is searched first, in the subject and then in the
                    // body. Only when neither yields a value is ServiceId tried the same way, and
                    // matchSubject records which label won.
                    string parserId = "";
                    bool matchSubject = true;

                    //Поиск по теме письма
                    Match serviceMatch = ServiceSubjReg.Match(email.Subject);
                    if (serviceMatch.Success)
                        parserId = serviceMatch.Groups["serviceSubject"].Value;
                    else
                    {
                        //Поиск по телу письма
                        string body = email.GetPlainTextBody();
                        // With no plain-text part but an HTML body, the HTML is converted to text
                        // so the pattern can still match. A failed unlock throws.
                        if (string.IsNullOrEmpty(body) && !string.IsNullOrEmpty(email.Body))
                        {
                            var plainTextConverter = new HtmlToText();
                            bool success = plainTextConverter.UnlockComponent("HTMLTOTEXT_UNLOCK_CODE_PLACEHOLDER");
                            if (!success)
                                throw new Exception("Не удалось активировать компонент Chilkat.HtmlToText: " + plainTextConverter.LastErrorText);

                            body = plainTextConverter.ToText(email.Body);
                        }

                        if (!string.IsNullOrEmpty(body))
                        {
                            serviceMatch = ServiceSubjReg.Match(body);
                            if (serviceMatch.Success)
                                parserId = serviceMatch.Groups["serviceSubject"].Value;
                        }
                    }

                    if (string.IsNullOrEmpty(parserId))
                    {
                        matchSubject = false;
                        //Поиск по теме письма
                        serviceMatch = ServiceIdReg.Match(email.Subject);
                        if (serviceMatch.Success)
                            parserId = serviceMatch.Groups["serviceId"].Value;
                        else
                        {
                            //Поиск по телу письма
                            string body = email.GetPlainTextBody();
                            if (string.IsNullOrEmpty(body) && !string.IsNullOrEmpty(email.Body))
                            {
                                var plainTextConverter = new HtmlToText();
                                bool success = plainTextConverter.UnlockComponent("HTMLTOTEXT_UNLOCK_CODE_PLACEHOLDER");
                                if (!success)
                                    throw new Exception("Не удалось активировать компонент Chilkat.HtmlToText: " + plainTextConverter.LastErrorText);

                                body = plainTextConverter.ToText(email.Body);
                            }

                            if (!string.IsNullOrEmpty(body))
                            {
                                serviceMatch = ServiceIdReg.Match(body);
                                if (serviceMatch.Success)
                                    parserId = serviceMatch.Groups["serviceId"].Value;
                            }
                        }
                    }

                    if (string.IsNullOrEmpty(parserId))
                    {
                        string error = string.Format("Ошибка анализа сообщения. Не удалось извлечь идентификатор сервиса из письма (Тема: {0}).", email.Subject);
                        Logger.Warn(error);
                        // Returning true lets Run go on to the next message.
                        MoveToSpam();
                        return true;
                    }
                    // Both sides go through ToUpper, and the first matching workflow is used.
                    // Example: the subject "Re: ServiceSubject:abc-1234" gives parserId abc-1234
                    // with matchSubject true, which matches a workflow whose ServiceSubject is
                    // ABC-1234.
                    WorkflowSettings workflowSettings = settings.WorkflowList.ToList().Find(w => (matchSubject ? w.ServiceSubject : w.ServiceId).ToUpper() == parserId.ToUpper());
                    if (workflowSettings == null)
                    {
                        string error = string.Format("Не удалось найти процесс для анализа сообщения (Тема: {0}).", email.Subject);
                        Logger.Warn(error);
                        MoveToSpam();
                        return true;
                    }

                    ExtractEmailData(email);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message, ex);
                    // The new exception carries only the original message text, so Run logs no
                    // inner exception for it.
                    throw new Exception(string.Format("Ошибка определения типа сообщения: {0}", ex.Message));
                }
            }

            return email != null;
        }

        /// <summary>
        /// Attachments go to &lt;temp in dir&gt;/&lt;user email&gt;/&lt;current GUID&gt;, and that
        /// folder is then passed to UserUtils.SaveRecievedMessage. A sender with no matching user
        /// is only logged: the method returns normally and the message stays in the in directory.
        /// </summary>
        private void ExtractEmailData(Email email)
        {
            MobileChiefSettings settings = ConverterService.Settings;
            var messageParser = new MessageParser(email);
            string key = messageParser.GetKeyString();
            if (string.IsNullOrEmpty(key))
                key = Guid.NewGuid().ToString();
            User user = UserHelper.GetUser(email.FromAddress);
            if (user == null)
            {
                Logger.Warn(string.Format("Пользователь с адресом {0} не найден", email.FromAddress));
                return;
            }

            string messagePath = Path.Combine(SettingsHelper.GetTmpInDir(settings.EmailNotificationSinkSettings), user.Email);
            if (!Directory.Exists(messagePath))
                Directory.CreateDirectory(messagePath);

            messagePath = Path.Combine(messagePath, _currentId);
            if (!Directory.Exists(messagePath))
                Directory.CreateDirectory(messagePath);

            email.SaveAllAttachments(messagePath);

            string[] dataFile = Directory.GetFiles(messagePath);
            // A lone attachment ending in .dat, in any letter case, is renamed to Operation.xml.
            // With two or more files nothing is renamed.
            if (dataFile.Length == 1 && dataFile[0].ToLower().EndsWith(".dat"))
            {
                File.Move(dataFile[0], Path.Combine(messagePath, "Operation.xml"));
            }

            UserUtils.SaveRecievedMessage(user, messagePath, _currentId, email.Subject, email.FromAddress, ConverterService.Settings, new object());
        }

        /// <summary>
        /// Moves the whole GUID folder holding Email.eml into the spam directory under the same
        /// folder name. Errors are logged and swallowed, so CheckEmail still goes on to the next
        /// message.
        /// </summary>
        private void MoveToSpam()
        {
            try
            {
                var fInfo = new FileInfo(_currentEmailFileSourcePath);
                MobileChiefSettings settings = ConverterService.Settings;
                if (!Directory.Exists(SettingsHelper.GetSpamDir(settings.EmailNotificationSinkSettings)))
                    Directory.CreateDirectory(SettingsHelper.GetSpamDir(settings.EmailNotificationSinkSettings));

                if (fInfo.Directory != null && fInfo.DirectoryName != null)
                    Directory.Move(fInfo.DirectoryName, Path.Combine(SettingsHelper.GetSpamDir(settings.EmailNotificationSinkSettings), fInfo.Directory.Name));
                Logger.Info(string.Format("Сообщение {0} перемещено в папку \"Спам\"", fInfo.DirectoryName));
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// CopyMail reads the mailbox without removing anything, only the first message is taken,
        /// and it is deleted from the server by its UIDL only after it was saved. Returns null on
        /// an empty mailbox or on any error.
        /// </summary>
        private Email ReceiveEmail()
        {
            // Both fields are cleared first, so a failed call leaves no path from the previous
            // message.
            _currentEmailFileSourcePath = null;
            _lastErrorText = string.Empty;

            Email newmsg = null;
            try
            {
                MobileChiefSettings settings = ConverterService.Settings;
                string inDir = SettingsHelper.GetInDir(settings.EmailNotificationSinkSettings);

                using (var mailman = new MailMan())
                {

                    mailman.UnlockComponent("MAILMAN_UNLOCK_CODE_PLACEHOLDER");
                    mailman.MailHost = settings.Pop3Server.Host;
                    mailman.MailPort = settings.Pop3Server.Port;

                    mailman.PopUsername = settings.Pop3Server.Login;
                    mailman.PopPassword = settings.Pop3Server.Password;
                    // A UseSSL value that is empty or "Нет" means plain POP3, "SSL" means implicit
                    // SSL and "TLS" means STLS. Other values keep MailMan's defaults.
                    if (string.IsNullOrEmpty(settings.Pop3Server.UseSSL) || settings.Pop3Server.UseSSL == "Нет")
                    {
                        mailman.PopSsl = false;
                        mailman.Pop3Stls = false;
                    }
                    else if (settings.Pop3Server.UseSSL == "SSL")
                    {
                        mailman.PopSsl = true;
                        mailman.Pop3Stls = false;
                    }
                    else if (settings.Pop3Server.UseSSL == "TLS")
                    {
                        mailman.PopSsl = false;
                        mailman.Pop3Stls = true;
                    }
                    mailman.UseApop = true;

                    EmailBundle bundle = mailman.CopyMail();
                    if (bundle == null)
                        throw new Exception(mailman.LastErrorText);

                    if (bundle.MessageCount > 0)
                    {
                        Email email = bundle.GetEmail(0);
                        if (email == null)
                            throw new Exception(mailman.LastErrorText);
                        try
                        {
                            // ExtractEmailData reuses this GUID for the attachment folder, which
                            // ties that folder to the saved copy.
                            _currentId = Guid.NewGuid().ToString();
                            string pathDir = Path.Combine(inDir, _currentId);

                            Logger.Debug("Saving letter to: " + pathDir);

                            _currentEmailFileSourcePath = Path.Combine(pathDir, "Email.eml");
                            Directory.CreateDirectory(pathDir);
                            if (!email.SaveEml(_currentEmailFileSourcePath))
                                throw new Exception(email.LastErrorText);
                            newmsg = email;
                        }
                        finally
                        {
                            // This runs even when the save failed. newmsg is set only after a
                            // successful save, so an unsaved message stays on the server for the
                            // next call.
                            _lastErrorText = mailman.LastErrorText;
                            if (newmsg != null)
                                mailman.DeleteByUidl(email.Uidl);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);

                LastErrorText = ex.Message;
                return null;
            }
            return newmsg;
        }

        public void Stop()
        {
            Stopped = true;
        }
    }
}
