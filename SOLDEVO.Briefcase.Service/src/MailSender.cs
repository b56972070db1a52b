/*
 * Moves outgoing parcels from a web-delivery folder into e-mail. A polling loop asks the parcel
 * repository for parcels to send, builds an .eml file from each parcel's HttpInfo.xml and its
 * attachment files, and hands the folder to a background Sender thread that delivers the letters
 * over SMTP with Chilkat. In the database a parcel becomes Collision when there is no such user,
 * Extracted once the .eml is saved, and then Sent, Ready or Collision when the thread finishes.
 * Attachments that break a size limit turn into collision notices for the addressee's chief or
 * workers instead of a letter. The loop and every Sender thread poll the shared Stopped flag that
 * Stop sets, so a stop takes effect between steps.
 */
#region

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.Common.AdditionalTypes;
using DocumentType = SOLDEVO.Briefcase.Common.DAL.DocumentType;
using Utils = SOLDEVO.Briefcase.Common.Utils;
using SOLDEVO.Briefcase.WF;
using Impersonator = SOLDEVO.Briefcase.WF.Activities.SendEmailActivity.Impersonator;
using SOLDEVO.Briefcase.WF.DeloExport;
using SOLDEVO.Briefcase.WF.Helpers;
using SOLDEVO.Briefcase.WF.Types;
using Chilkat;
using log4net;
using NHibernate;
using ChilkatMail = Chilkat.MailMan;

#endregion

namespace SOLDEVO.Briefcase.Service
{
    /// <summary>
    /// Runs as a server process. Run blocks the calling thread until Stop is called, and IsStopped
    /// turns true only after Run has returned, so a host can wait on it.
    /// </summary>
    public class MailSender : IServerProcess
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof (MailSender));

        #region Implementation of IServerProcess

        /// <summary>
        /// Public stop flag written by Stop and read without locking by Run and by each Sender
        /// thread. It is checked between parcels, between letters and between send attempts, not
        /// during one.
        /// </summary>
        public bool Stopped;

        /// <summary>
        /// Set false at the start of Run and true in its finally block, so it reports whether the
        /// loop has really left, even after an unexpected exception.
        /// </summary>
        public bool IsStopped { get; private set; }
        /// <summary>
        /// Passed unchanged to GetParcelsToSend on every pass; this class does nothing else with
        /// it.
        /// </summary>
        public bool priority { get; set; }
        
        /// <summary>
        /// Polls until Stop is called. Each pass loads the settings and the parcel list in one
        /// short session, then handles the parcels one by one outside that session. A normal pass
        /// ends with a three-second pause. An exception from any parcel aborts the whole pass, is
        /// logged with its inner exceptions, and is followed by a one-minute pause before the next
        /// pass.
        /// </summary>
        public void Run()
        {
            try
            {
                IsStopped = false;
                Stopped = false;
                while (!Stopped)
                {
                    try
                    {
                        // Settings are read again on each pass, so changed directories or SMTP
                        // values take effect without restarting the loop.
                        var settings = ConverterService.Settings;
                        string outDir;
                        string httpOutDir;
                        string cacheDir;
                        IEnumerable<Parcel> parcels;

                        var parcelRepository = new ParcelRepository();
                        using (var session = NHibernateHelper.OpenSession())
                        {
                            outDir = SettingsHelper.GetOutDir(settings.RequestCreateSettings);
                            httpOutDir = SettingsHelper.GetHttpOutDir(settings.RequestCreateSettings);
                            cacheDir = SettingsHelper.GetCacheDir(settings.RequestCreateSettings);
                            // The parcel list is fetched inside the session but enumerated after
                            // the session is closed, so the repository must return parcels that
                            // work without a live session.
                            parcels = parcelRepository.GetParcelsToSend(session, priority);
                        }
                        foreach (var parcel in parcels)
                        {
                            // A stop is honoured between parcels; the current parcel always
                            // finishes, including its database updates.
                            if (Stopped)
                            {
                                break;
                            }
                            //check for user in settings
                            var user = UserHelper.GetUser(parcel.ParcelIdentifier.Adressee);
                            // An addressee unknown to UserHelper is marked Collision. If a chief
                            // is found for that primary e-mail, a statistics record is also
                            // written. No mail is built for this parcel.
                            if (user == null) //user don't exists - collision
                            {
                                using (var session = NHibernateHelper.OpenSession())
                                {
                                    parcel.State = ParcelState.Collision;
                                    parcelRepository.SaveParcel(parcel, session);
                                    var chief = new UserRepository().GetChiefByPrimaryEmail(
                                        parcel.ParcelIdentifier.Adressee, session);
                                    if (chief != null)
                                    {
                                        StatisticsHelper.WriteStatisticsRecord(
                                            ConverterService.Settings.RequestCreateSettings, parcel, chief, session,
                                            parcelRepository);
                                    }
                                }
                                continue;
                            }
                            // Only parcels for users with HttpTransport off are converted to
                            // e-mail. Parcels for other users are passed over on this pass with no
                            // state change.
                            if (!user.HttpTransport)
                            {
                                // The source layout is httpOutDir/<addressee>/<key>. If either
                                // level is missing, the parcel is left as it is and is looked at
                                // again on the next pass.
                                var httpOutDirTo = Path.Combine(httpOutDir, parcel.ParcelIdentifier.Adressee);
                                if (Directory.Exists(httpOutDirTo))
                                {
                                    httpOutDirTo = Path.Combine(httpOutDirTo, parcel.ParcelIdentifier.Key);
                                    if (Directory.Exists(httpOutDirTo))
                                    {
                                        string HttpInfoPath = Path.Combine(httpOutDirTo, "HttpInfo.xml");
                                        // Without HttpInfo.xml there is no subject or body to
                                        // mail, so the parcel is left untouched for now.
                                        if (!File.Exists(HttpInfoPath)) continue;

                                        var httpInfo = Serializer.DeserializeFromFile<HttpInfo>(HttpInfoPath);
                                        // The target folder outDir/<addressee>/<key> is created
                                        // one level at a time. It becomes the Sender's working
                                        // folder, and the Sender deletes it once every letter in
                                        // it is sent.
                                        var passportOutDirTo = Path.Combine(outDir, parcel.ParcelIdentifier.Adressee);
                                        if (!Directory.Exists(passportOutDirTo))
                                        {
                                            Directory.CreateDirectory(passportOutDirTo);
                                        }
                                        passportOutDirTo = Path.Combine(passportOutDirTo, parcel.ParcelIdentifier.Key);
                                        if (!Directory.Exists(passportOutDirTo))
                                        {
                                            Directory.CreateDirectory(passportOutDirTo);
                                        }
                                        // The allowed attachment extensions are the union of three
                                        // lists, so a file type on any of them is attached; Union
                                        // removes duplicates.
                                        var possibleExtensions =
                                            Constants.PossibleFilesExtensions
                                                .Union(Constants.MultimediaFilesExtensions)
                                                .Union(Constants.FilesEdsExtensions)
                                                .ToArray();
                                        //сохраняем письмо
                                        SaveMessageToEmail(parcel, httpInfo, httpOutDirTo, cacheDir, possibleExtensions,
                                            passportOutDirTo, parcel.ParcelIdentifier.Adressee);

                                        // Reached only when SaveMessageToEmail returned, whether
                                        // it saved Email.eml or raised a collision for oversized
                                        // attachments; either way the parcel is marked Extracted
                                        // here. If it threw, the state is not changed and the
                                        // outer catch takes over.
                                        using (var session = NHibernateHelper.OpenSession())
                                        {
                                            parcel.State = ParcelState.Extracted;
                                            parcelRepository.SaveParcel(parcel, session);
                                            var chief = new UserRepository().GetChiefByPrimaryEmail(
                                                parcel.ParcelIdentifier.Adressee, session);
                                            if (chief != null)
                                            {
                                                StatisticsHelper.WriteStatisticsRecord(
                                                    ConverterService.Settings.RequestCreateSettings, parcel, chief,
                                                    session, parcelRepository);
                                            }
                                        }
                                        //ищем сообщения в папке. если такие есть - их нужно отправить
                                        var mails = Directory.GetFiles(passportOutDirTo, "*.eml",
                                            SearchOption.TopDirectoryOnly);
                                        // Every .eml at the top of the folder is sent, not only
                                        // the Email.eml just written.
                                        if (mails.Any())
                                        {
                                            // Sending runs on its own thread, which this loop
                                            // never joins, so the loop goes on while letters are
                                            // retried. The one-second sleep spaces out thread
                                            // starts, one per parcel with mail.
                                            var sendLetterThread = new Sender(passportOutDirTo, parcel.ParcelIdentifier,
                                                this);
                                            var thread = new Thread(sendLetterThread.SendLetter);
                                            thread.Start();
                                            Thread.Sleep(1000);
                                        }
                                    }
                                }
                            }
                        }
                        // Pause between passes when the pass completed without an exception.
                        Thread.Sleep(3000);
                    }
                    catch (Exception e)
                    {
                        WriteErrorLog(e);
                        // A longer pause after a failed pass, so a lasting fault such as a
                        // database or disk error is not retried every few seconds.
                        Thread.Sleep(60000);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only if something outside the inner try fails. The loop then ends for
                // good, and the finally block sets IsStopped.
                WriteErrorLog(ex);
            }
            finally
            {
                IsStopped = true;
            }
        }

        #endregion

        /// <summary>
        /// Logs the exception, then recurses into InnerException. A chain of three nested
        /// exceptions therefore gives three log entries, outermost first.
        /// </summary>
        private static void WriteErrorLog(Exception ex)
        {
            Logger.Error(ex.Message, ex);
            if (ex.InnerException != null)
            {
                WriteErrorLog(ex.InnerException);
            }
        }

        /// <summary>
        /// Builds the letter for one parcel from HttpInfo, with its HTML body, its subject and the
        /// addressee as recipient. Files in emailAttachmentsPath, plus cached documents named in
        /// Message.xml, are attached. On success it writes messagePath/Email.eml and copies the
        /// source files next to it. When GenerateEmail reports that the size limit was passed, no
        /// letter is saved and a collision notice is produced instead. Errors from saving or from
        /// the collision notice reach Run.
        /// </summary>
        private void SaveMessageToEmail(Parcel parcel, HttpInfo info, string emailAttachmentsPath, string cachePath,
            IEnumerable<string> possibleExtensions, string messagePath, string adressee)
        {
            var settings = ConverterService.Settings;
            bool lengthExceeded;
            var subj = info.Subject;
            var htmlText = info.Body;
            var htmltext = subj;
            // The two reserved names are passed in upper case because GenerateEmail compares file
            // names in upper case. Those files are attached (or zipped) first and are left out of
            // the general scan.
            var email = GenerateEmail(htmlText, htmltext, new[] { adressee }, emailAttachmentsPath,
                cachePath,
                new[] { "Message.xml".ToUpper(), "Operation.xml".ToUpper() },
                possibleExtensions,
                settings.MaxAllAttachmentsLength, out lengthExceeded,
                settings.BounceAddress);
            // When the limit is hit, the email object already built is discarded. It may hold some
            // attachments that fit, but nothing is saved.
            if (lengthExceeded)
            {
                Logger.Error(
                    $"Ошибка при обработке {subj}. Файлы, прикрепляемые к письму, не проходят по требуемому в настройках объему.");
                GenerateCollision(messagePath, parcel, CollisionType.AttachmentsLengthExceeded);
            }
            else
            {
                var mailName = Path.Combine(messagePath, "Email.eml");
                // SaveEml reports failure by its return value, so it is turned into an exception
                // carrying Chilkat's LastErrorText, which aborts the current pass.
                if (!email.SaveEml(mailName))
                {
                    throw new Exception(email.LastErrorText);
                }
                // Every top-level file except Message.xml is copied beside Email.eml, overwriting
                // earlier copies. The name comparison is exact and case-sensitive. A failed copy
                // is only logged, so the letter is still sent.
                var files = Directory.GetFiles(emailAttachmentsPath);
                foreach (var filePath in files)
                {
                    var fileInfo = new FileInfo(filePath);
                    if (fileInfo.Name == "Message.xml")
                    {
                        continue;
                    }

                    var newFilePath = Path.Combine(messagePath, fileInfo.Name);
                    try
                    {
                        File.Copy(filePath, newFilePath, true);
                    }
                    catch (Exception exception)
                    {
                        Logger.Error(exception.Message, exception);
                    }
                }
            }
        }

        /// <summary>
        /// Only raises the flag. Run and the Sender threads see it at their next check, and
        /// IsStopped shows when Run has really ended.
        /// </summary>
        public void Stop()
        {
            Stopped = true;
        }

        /// <summary>
        /// Creates a Chilkat Email with the configured sender (with a display name when one is
        /// set), the subject, the bounce address and the HTML body, and adds each address in to.
        /// Reserved-name files are attached first, then the scanned list. With
        /// UseZipPackingForEmail on, the files are packed into attachmentsPath/Message.zip, which
        /// is attached as one file and then deleted. lengthExceeded becomes true when any file was
        /// left out for size, but the remaining files are still processed, so callers must check
        /// the flag rather than the attachment count.
        /// </summary>
        private static Chilkat.Email GenerateEmail(string htmlText, string subj, IEnumerable<string> to,
            string attachmentsPath, string cacheDir, IEnumerable<string> reservedFileNames,
            IEnumerable<string> fileExtensions, int maxAllAttachmentsLength, out bool lengthExceeded,
            string bounceAddress)
        {
            var settings = ConverterService.Settings;
            lengthExceeded = false;

            
            // MailAddress throws on a malformed configured address, which aborts building the
            // letter.
            var fromAddress = string.IsNullOrEmpty(settings.SmtpServer.Name)
                                  ? new MailAddress(settings.SmtpServer.EmailAddress)
                                  : new MailAddress(settings.SmtpServer.EmailAddress,
                                                    settings.SmtpServer.Name);
            
            var email = new Chilkat.Email
            {
                From = fromAddress.ToString(),
                Subject = subj,
                BounceAddress = bounceAddress
            };
            email.SetHtmlBody(htmlText);

            // Each recipient string given to the lambda is parsed by MailAddress. A form like
            // "Name <a@b>" gives a display name; a bare address gives an empty one.
            Utils.Foreach(to, (string e) =>
                                  {
                                      var to1 = new MailAddress(e);
                                      email.AddTo(to1.DisplayName, to1.Address);
                                  });

            // With no attachments folder the letter carries only the body, and lengthExceeded
            // stays false.
            if (string.IsNullOrEmpty(attachmentsPath))
                return email;
            var reservedFiles = reservedFileNames == null
                                    ? null
                                    : reservedFileNames.Select(n => n.ToUpper()).ToList();

            long allAttachmentsLength = 0;
            long allZippedFilesLength = 0;
            using (var zip = new Chilkat.Zip())
            {
                // The zip component is unlocked and a new archive is opened only in zip mode. In
                // plain mode the Zip object is created and closed without being used.
                if (settings.SmtpServer.UseZipPackingForEmail)
                {
                    var success = zip.UnlockComponent("ZIP_UNLOCK_CODE_PLACEHOLDER");
                    if (!success)
                    {
                        Logger.Debug("ZIP's error: " + zip.LastErrorText);
                        throw new Exception(zip.LastErrorText);
                    }
                    zip.OemCodePage = 65001;

                    zip.NewZip(Path.Combine(attachmentsPath, "Message.zip"));
                }

                // Reserved files are looked up by case-insensitive name in the top folder only.
                // They skip the extension filter and every size check. In plain mode they still
                // add to allAttachmentsLength, which leaves less room for later files.
                if (reservedFiles != null)
                {
                    foreach (var filePath in reservedFiles)
                    {
                        var f = new DirectoryInfo(attachmentsPath).GetFiles().FirstOrDefault(x => x.Name.ToUpper() == filePath);
                        if (f != null)
                        {
                            if (settings.SmtpServer.UseZipPackingForEmail)
                                AddAttachmentToZip(f, zip);
                            else
                                AttachFile(ref allAttachmentsLength, f, email);
                        }
                    }
                }

                var fileExts = fileExtensions == null
                                   ? null
                                   : fileExtensions.Select(n => n.ToUpper()).ToList();
                // Scans attachmentsPath and all its subfolders. It drops files with reserved names
                // at any depth and, when an extension list is given, files whose extension is not
                // on it; extensions are compared in upper case with the leading dot.
                var files =
                    (new DirectoryInfo(attachmentsPath)).GetFiles("*.*", SearchOption.AllDirectories).Where(
                        f => reservedFiles == null || !reservedFiles.Contains(f.Name.ToUpper())).Where(
                            file => fileExts == null || fileExts.Contains(file.Extension.ToUpper())).ToList();
                //добавляем для 2+2 аттачи, указанные только в паспорте
                var messageFileName = Path.Combine(attachmentsPath, "Message.xml");
                // Documents listed in Message.xml are also taken from the cache, with the same
                // name and extension filters. Project documents come from cacheDir/prj/<LID> and
                // all others from cacheDir/doc/<LID>; a missing cache folder is skipped.
                if (File.Exists(messageFileName))
                {
                    var exportInfo = Serializer.DeserializeFromFile<ExportInfo>(messageFileName);
                    if (exportInfo != null)
                        foreach (var doc in exportInfo.DocumentList.Document)
                        {
                            var fromCacheDir = Path.Combine(cacheDir,
                                                            doc.Type == DocumentType.Project ? "prj" : "doc");
                            fromCacheDir = Path.Combine(fromCacheDir, doc.LID);

                            if (Directory.Exists(fromCacheDir))
                                files.AddRange(
                                    (new DirectoryInfo(fromCacheDir)).GetFiles("*.*", SearchOption.AllDirectories).Where(
                                        f => reservedFiles == null || !reservedFiles.Contains(f.Name.ToUpper())).Where(
                                            file => fileExts == null ||
                                                    fileExts.Contains(file.Extension.ToUpper())).ToList());
                        }
                }
                // Files are taken in list order, so which ones fit under a limit depends on that
                // order. A skipped file does not stop later, smaller files from being added.
                foreach (var fInfo in files)
                {
                    if (settings.SmtpServer.UseZipPackingForEmail)
                    {
                        // In zip mode the running total counts every file considered, including
                        // skipped ones, against a fixed byte limit. Once the total reaches the
                        // limit, every later file is skipped too. Reserved files are not counted
                        // here.
                        allZippedFilesLength += fInfo.Length;
                        if (allZippedFilesLength >= 314572800L)
                        {
                            lengthExceeded = true;
                        }
                        else
                        {
                            AddAttachmentToZip(fInfo, zip);
                        }
                    }
                    else
                    {
                        // maxAllAttachmentsLength is in kilobytes, and zero or less turns the
                        // check off. Example: with a limit of 1024 and 1,000,000 bytes already
                        // attached, a 100,000-byte file gives 1,100,000/1024 = 1074 > 1024, so
                        // that file is skipped and lengthExceeded is set.
                        if (maxAllAttachmentsLength > 0 &&
                            maxAllAttachmentsLength < (allAttachmentsLength + fInfo.Length)/1024)
                        {
                            lengthExceeded = true;
                        }
                        else
                        {
                            AttachFile(ref allAttachmentsLength, fInfo, email);
                        }
                    }
                }

                if (settings.SmtpServer.UseZipPackingForEmail)
                {
                    // WriteZipAndClose writes the archive to disk. If it fails, the error is
                    // logged and thrown, and the caller gets no letter.
                    var success = zip.WriteZipAndClose();
                    if (!success)
                    {
                        Logger.Debug("ZIP's error: " + zip.LastErrorText);
                        throw new Exception(zip.LastErrorText);
                    }
                }
                else
                {
                    zip.CloseZip();
                }
            }

            if (settings.SmtpServer.UseZipPackingForEmail)
            {
                // In zip mode allAttachmentsLength is still zero here, so the kilobyte limit
                // applies to the archive size alone. An archive over the limit is not attached,
                // and lengthExceeded is set.
                Logger.Debug("Attaching ZIP: " + Path.Combine(attachmentsPath, "Message.zip") + " (" + File.Exists(Path.Combine(attachmentsPath, "Message.zip")));
                var zipFileInfo = new FileInfo(Path.Combine(attachmentsPath, "Message.zip"));
                if (maxAllAttachmentsLength > 0 &&
                    maxAllAttachmentsLength < (allAttachmentsLength + zipFileInfo.Length)/1024)
                    lengthExceeded = true;
                else
                {
                    AttachFile(ref allAttachmentsLength, zipFileInfo, email);
                }
            }
            // The archive is removed in both modes once its bytes are in the email. It is
            // therefore neither copied into the letter folder nor picked up by a later scan.
            if (File.Exists(Path.Combine(attachmentsPath, "Message.zip")))
                File.Delete(Path.Combine(attachmentsPath, "Message.zip"));

            return email;
        }

        /// <summary>
        /// The false argument tells Chilkat not to store the file's directory path inside the
        /// archive.
        /// </summary>
        private static void AddAttachmentToZip(FileInfo fInfo, Chilkat.Zip zip)
        {
            zip.AppendOneFileOrDir(fInfo.FullName, false);
        }

        /// <summary>
        /// Reads the whole file into memory. FileShare.ReadWrite lets it open a file that another
        /// process still holds open for writing. The file is attached under its bare name, and the
        /// running total grows by the file's length in bytes only after the attachment is added.
        /// </summary>
        private static void AttachFile(ref long allAttachmentsLength, FileInfo fInfo, Chilkat.Email email)
        {
            using (var fStream = new FileStream(fInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (var stream = Utils.CopyStream(fStream))
                {
                    email.AddDataAttachment(fInfo.Name, stream.ToArray());
                }
            }
            allAttachmentsLength += fInfo.Length;
        }

        /// <summary>
        /// Builds a collision notice for the parcel's chief. The HTML body is an XSLT transform of
        /// the parcel's Message.xml (or of an empty document if that file is absent), with the
        /// collision type, event type, chief's name and kilobyte limit as parameters. A second
        /// transform produces the subject. If no chief is found, nothing is produced. Any failure
        /// is logged and rethrown as a new exception that carries only the message.
        /// </summary>
        private void GenerateCollision(string passportPath, Parcel parcel, CollisionType collisionType)
        {
            try
            {
                var messageFileName = Path.Combine(passportPath, "Message.xml");
                // The chief on the notify item is used first. Only when it is null is one looked
                // up by the addressee's e-mail, in a separate session.
                var chief = parcel.NotifyItem.Chief;
                if (chief == null)
                {
                    using (var session = NHibernateHelper.OpenSession())
                    {
                        var userRepository = new UserRepository();
                        chief = userRepository.GetChiefByEmail(parcel.ParcelIdentifier.Adressee, session);
                    }
                }

                if (chief == null)
                {
                    return;
                }

                var templateData = new Dictionary<string, string>
                                       {
                                           {"CollisionType", collisionType.ToString()},
                                           {"EventType", parcel.NotifyItem.EventType.ToString()},
                                           {"ChiefFio", chief.Name},
                                           {
                                               "MaxAllAttachmentsLength",
                                               ConverterService.Settings.MaxAllAttachmentsLength.ToString(
                                               CultureInfo.InvariantCulture)
                                           }
                                       };
                var settings = ConverterService.Settings;
                var xsltDir = SettingsHelper.GetXsltDir(ConverterService.Settings.RequestCreateSettings);
                var xmlHelper = new XmlHelper(xsltDir, settings.UpdateDate);
                var htmlText = xmlHelper.TransformContentToString(
                    !File.Exists(messageFileName) ? string.Empty : File.ReadAllText(messageFileName),
                    XsltHelper.Collision, templateData);

                var subj = xmlHelper.TransformContentToString(string.Empty,
                    XsltHelper.CollisionSubject,
                    new Dictionary<string, string>
                        {
                            {"ChiefFio", chief.Name}
                        });
                // The notice goes to every worker of the chief flagged SendCollision or, if the
                // chief has no workers, to the chief alone. If the chief has workers but none is
                // flagged, the list is empty and no notice is saved.
                var users = chief.Workers.Count != 0
                                ? chief.Workers.Where(w => w.SendCollision).Select(w => w.ToUser()).ToList()
                                : new List<User> { chief.ToUser() };
                foreach (var u in users)
                {
                    SaveCollisionToDirectory(subj, htmlText, u);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.Message, e);
                // The new exception keeps only the inner message text, so the original stack trace
                // survives only in the log entry just written.
                throw new Exception(string.Format("Ошибка формирования сообщения-коллизии:\r\n{0}", e.Message));
            }
        }

        /// <summary>
        /// Each recipient gets a separate notice. A fresh GUID serves as both its Id and its Key,
        /// and its file lists are empty because a collision carries no attachments. The notice is
        /// written to the user's web folder and then recorded by HttpHelper.SaveCollision.
        /// </summary>
        private void SaveCollisionToDirectory(string subject, string text, User user)
        {
            var key = Guid.NewGuid().ToString();
            var info = new HttpInfo
            {
                Subject = subject,
                Body = text,
                Date = DateTime.Now,
                Id = key,
                Key = key,
                InfoType = InfoType.Collision,
                UserName = user.Name,
                UserAddress = user.Email,
                Files = new List<HttpFile>(),
                FilesFullNames = new List<string>()
            };
            HttpHelper.SaveToToWebDirectory(info, user, ConverterService.Settings.RequestCreateSettings);
            HttpHelper.SaveCollision(info);
        }

        /// <summary>
        /// Delivers the .eml files of one parcel folder on a background thread, then updates the
        /// parcel's state, statistics and notification message. It keeps the owning MailSender only
        /// to read its Stopped flag.
        /// </summary>
        private class Sender
        {
            private static readonly ILog Logger = LogManager.GetLogger(typeof (Sender));

            private readonly string _path;
            private readonly ParcelIdentifier _id;
            private readonly MailSender sender;
            public Sender(string path, ParcelIdentifier id, MailSender sender)
            {
                _path = path;
                _id = id;
                
                this.sender = sender;
            }

            /// <summary>
            /// Sends each .eml in the folder, making up to ten attempts with a one-minute pause
            /// after each failure, so one broken letter can hold the thread for about ten minutes.
            /// Errors from all letters build up in log. When a letter fails every attempt, the
            /// whole log so far is written to .senderror in the folder, replacing any earlier file.
            /// Afterwards the parcel state is saved in a new session.
            /// </summary>
            public void SendLetter()
            {
                var parcelRepository = new ParcelRepository();
                var log = "";
                try
                {
                    // The file list is read once, so letters added to the folder after this point
                    // wait for another Sender.
                    var mails = Directory.GetFiles(_path, "*.eml", SearchOption.TopDirectoryOnly);

                    foreach (var aMail in mails)
                    {
                        if (sender.Stopped)
                        {
                            break;
                        }
                        // countError is raised before each attempt, so SendEml is called at most
                        // ten times per letter.
                        var countError = 0;
                        var sendSuccess = false;
                        while (!sendSuccess && countError < 10)
                        {
                            if (sender.Stopped)
                            {
                                break;
                            }
                            try
                            {
                                countError++;
                                SendEml(aMail);
                                sendSuccess = true;
                                // SendEml deletes the file after a successful send. When no .eml
                                // is left, the whole folder is deleted, copied attachments
                                // included, and the missing folder later tells a stopped run that
                                // everything was sent.
                                if (Directory.GetFiles(_path, "*.eml", SearchOption.TopDirectoryOnly).Length == 0)
                                    Directory.Delete(_path, true);
                            }
                            catch (Exception exception)
                            {
                                log += exception.Message + "\n" + exception.StackTrace + "\n";
                                Logger.Error(exception.Message, exception);
                                Thread.Sleep(60000);
                            }
                        }
                        if (!sendSuccess)
                        {
                            // The folder still exists here because this letter's .eml is still in
                            // it, so the error file can be written beside it.
                            var errorFile = Path.Combine(_path, ".senderror");
                            if (File.Exists(errorFile))
                            {
                                File.Delete(errorFile);
                            }
                            using (var f = File.Create(errorFile))
                            {
                                using (var writer = new StreamWriter(f))
                                {
                                    writer.Write(log);
                                }
                            }
                        }
                    }
                    using (var session = NHibernateHelper.OpenSession())
                    {
                        try
                        {
                            // The parcel is reloaded by key and addressee in a new session rather
                            // than reused from the loop, because this runs on its own thread after
                            // the main loop has moved on. It is set to Sent (which takes it off
                            // the send queue) even when some letters failed all retries; those
                            // failures are recorded only in the .senderror file. A stop that
                            // leaves letters unsent puts it back to Ready, to be sent on the next
                            // start.
                            var parcel = parcelRepository.GetParcel(_id.Key, _id.Adressee, session);
                            parcel.State = sender.Stopped && Directory.Exists(_path) ? ParcelState.Ready : ParcelState.Sent;
                            parcelRepository.SaveParcel(parcel, session);
                            // Unless a stop put the parcel back to Ready, only the addressee
                            // comparison decides this branch. That address never gets a TITLE
                            // socket message.
                            if (parcel.State == ParcelState.Sent && _id.Adressee != "service@mail.example")
                            {
                                try
                                {
                                    // A null text means no TITLE message is queued, and the parcel
                                    // stays Sent.
                                    var titleMessageText = Converter.GetTitleMessageText(parcel);

                                    if (titleMessageText != null)
                                    {

                                        var message = new SocketMessage
                                        {
                                            Receiver = _id.Adressee,
                                            Type = "TITLE",
                                            Text = titleMessageText,
                                            ParcelId = _id.Key,
                                            Priority = 1
                                        };

                                        // The message is saved through the same session as the
                                        // state change.
                                        new UserRepository().SaveMessage(message, session);
                                        Logger.Debug("Saved message " + message.Id + ":" 
                                            + message.Text + " for " + _id.Adressee);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error(ex.Message, ex);
                                    // A failure while building or saving the TITLE message turns
                                    // the Sent state already saved into Collision, and the early
                                    // return skips the statistics record.
                                    parcel.State = ParcelState.Collision;
                                    parcelRepository.SaveParcel(parcel, session);
                                    return;
                                }
                            }
                            // Statistics are written only when a chief exists for the addressee's
                            // primary e-mail. They are written after the final state is saved, so
                            // the record sees Sent or Ready.
                            var chief = new UserRepository().GetChiefByPrimaryEmail(parcel.ParcelIdentifier.Adressee,
                                                                                    session);
                            if (chief != null)
                            {
                                StatisticsHelper.WriteStatisticsRecord(ConverterService.Settings.RequestCreateSettings,
                                                                       parcel, chief, session, parcelRepository);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure here is logged only at debug level. If it happens before
                            // the first SaveParcel, the parcel keeps the Extracted state saved by
                            // Run.
                            Logger.Debug(ex.Message, ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message, ex);
                }
            }

            /// <summary>
            /// Sends one .eml through a new Chilkat MailMan built from the current SMTP settings.
            /// The file is deleted only after the server accepts the letter, so a failed attempt
            /// leaves it for the next try. Every error is logged here and rethrown to the retry
            /// loop in SendLetter.
            /// </summary>
            private void SendEml(string emlName)
            {
                Logger.Debug("Sending email: " + emlName);
                try
                {
                    if (!File.Exists(emlName))
                    {
                        throw new Exception("Не найден файл содержащий email: " + emlName);
                    }
                    var settings = ConverterService.Settings;

                    var login = "";
                    var password = "";
                    Impersonator imp = null;
                    Logger.Debug("AuthMethod: " + settings.SmtpServer.AuthMethod);
                    // The method is matched in upper case, and null counts as none. Any other
                    // value throws, which counts as a failed attempt, and all ten attempts fail
                    // the same way.
                    var authMethod = settings.SmtpServer.AuthMethod == null ? "" : settings.SmtpServer.AuthMethod.ToUpper();
                    try
                    {
                        switch (authMethod)
                        {
                            case "":
                            case "NONE":
                                break;
                            case "NTLM":
                                // An NTLM login such as dom\name is split into domain dom and user
                                // name name. Without a backslash the domain is empty and the whole
                                // login is the user name. The thread then runs under that account
                                // until the finally block undoes it.
                                var loginParts = settings.SmtpServer.Login.Split(new[] { "\\" }, StringSplitOptions.None);
                                imp = new Impersonator(loginParts.Length > 1 ? loginParts[0] : "",
                                                       loginParts.Length > 1 ? loginParts[1] : settings.SmtpServer.Login,
                                                       settings.SmtpServer.Password);
                                break;
                            case "LOGIN":
                                // Only LOGIN passes credentials to MailMan; for NTLM and none, the
                                // user name and password stay empty.
                                login = settings.SmtpServer.Login;
                                password = settings.SmtpServer.Password;
                                break;
                            default:
                                throw new Exception("Неизвестный тип авторизации");
                        }

                        using (var SMTP = new ChilkatMail())
                        {
                            SMTP.UnlockComponent("MAIL_UNLOCK_CODE_PLACEHOLDER");
                            SMTP.SmtpHost = settings.SmtpServer.Host;
                            SMTP.SmtpPort = settings.SmtpServer.Port;
                            // The configured method string is passed as written, not the
                            // upper-cased form used in the switch.
                            SMTP.SmtpAuthMethod = settings.SmtpServer.AuthMethod;
                            SMTP.SmtpUsername = login;
                            SMTP.SmtpPassword = password;

                            // Empty or "Нет" means a plain connection, "SSL" an SSL connection and
                            // "TLS" STARTTLS. Any other value leaves MailMan's defaults in place.
                            if (string.IsNullOrEmpty(settings.SmtpServer.UseSSL) || settings.SmtpServer.UseSSL == "Нет")
                            {
                                SMTP.SmtpSsl = false;
                                SMTP.StartTLS = false;
                            }
                            else if (settings.SmtpServer.UseSSL == "SSL")
                            {
                                SMTP.SmtpSsl = true;
                                SMTP.StartTLS = false;
                            }
                            else if (settings.SmtpServer.UseSSL == "TLS")
                            {
                                SMTP.SmtpSsl = false;
                                SMTP.StartTLS = true;
                            }
                            SMTP.UseApop = true;

                            var email = new Chilkat.Email();
                            email.LoadEml(emlName);
                            
                            // Encryption and signing come from the settings at send time, not from
                            // the time the .eml was built.
                            email.SendEncrypted = settings.Encrypt;
                            email.SendSigned = settings.Sign;

                            if (!SMTP.SendEmail(email))
                            {
                                throw new Exception(SMTP.LastErrorText);
                            }
                            Logger.Debug("Email sent: " + emlName);
                            File.Delete(emlName);
                        }
                    }
                    finally
                    {
                        // Impersonation is undone whether or not the send succeeded. imp is null
                        // for every method except NTLM.
                        imp?.UndoImpersonation();
                    }
                }
                catch(Exception ex) {
                    Logger.Error(ex.Message, ex);
                    throw;
                }
            }
        }
    }
}
