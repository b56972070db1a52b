/*
 * Builds Chilkat Email objects from SMTP settings: the sender comes from the settings, recipients
 * are parsed with MailAddress, and the text becomes the HTML body before any attachments are
 * added. The folder overload attaches reserved names first, then files with allowed extensions,
 * then a generated .log note for each file with a disallowed extension, all under an optional
 * total-size limit reported through lengthExceeded. The single-file overload attaches one file.
 * When settings.UseZipPackingForEmail is set, files are packed into an archive beside them and
 * only that archive is attached. Two private helpers do the attaching or packing and add each
 * file's length to a running total passed by ref, which callers compare against the limit.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Mail;
using SOLDEVO.Briefcase.Common;
using Chilkat;

namespace SOLDEVO.Briefcase.WF.Helpers
{
    /// <summary>
    /// Extension methods on SmtpServerSettings, so calls read as settings.GenerateEmail(...).
    /// </summary>
    public static class MailHelper
    {
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(MailHelper));

        /// <summary>
        /// Delegates all building to the folder overload of GenerateEmail, then passes the same
        /// text to AddHtmlAlternativeBody; lengthExceeded is passed straight through.
        /// </summary>
        public static Email GenerateEmailHtml(this SmtpServerSettings settings, string text, string subj
            , string[] to, string attachmentsPath, string[] reservedFileNames, string[] fileExtensions
            , int maxAllAttachmentsLength, out bool lengthExceeded, string bounceAddress)
        {
            var email = GenerateEmail(settings, text, subj, to, attachmentsPath, reservedFileNames, fileExtensions, maxAllAttachmentsLength, out lengthExceeded, bounceAddress);
            email.AddHtmlAlternativeBody(text);
            return email;
        }

        /// <summary>
        /// Генерирует письмо
        /// </summary>
        public static Email GenerateEmail(this SmtpServerSettings settings, string htmlText, string subj
            , string[] to, string attachmentsPath, string[] reservedFileNames, string[] fileExtensions
            , int maxAllAttachmentsLength, out bool lengthExceeded, string bounceAddress)
        {
            lengthExceeded = false;
            // The display name is used only when settings.Name is non-empty, so From is either a
            // bare address or a named one.
            var from = string.IsNullOrEmpty(settings.Name) ? new MailAddress(settings.EmailAddress) : new MailAddress(settings.EmailAddress, settings.Name);
            var email = new Email { From = from.ToString(), Subject = subj, BounceAddress = bounceAddress };
            email.SetHtmlBody(htmlText);
            // Each entry may be a bare address or a "Name <address>" string; MailAddress splits
            // it, and a malformed entry throws FormatException before any attachment work starts.
            to.Foreach(e =>
                        {
                            var add = new MailAddress(e);
                            email.AddTo(add.DisplayName, add.Address);
                        });

            #region Attachments
            // With no folder given the email is returned with body and recipients only, and
            // lengthExceeded stays false.
            if (string.IsNullOrEmpty(attachmentsPath))
                return email;

            // Names are upper-cased here and file names are upper-cased when compared, which makes
            // reserved-name matching case-insensitive.
            var reservedFiles = reservedFileNames == null
                                    ? null
                                    : reservedFileNames.Select(n => n.ToUpper()).ToList();
            long allAttachmentsLength = 0;
            // The Zip object is created in both modes, but it is only unlocked and given a target
            // archive when packing is on; otherwise it is just closed at the end.
            using (var zip = new Zip())
            {
                if (settings.UseZipPackingForEmail)
                {
                    bool success = zip.UnlockComponent("YOUR_CHILKAT_ZIP_UNLOCK_CODE");
                    if (success != true)
                    {
                        Logger.Debug("ZIP's error: " + zip.LastErrorText);
                        throw new Exception(zip.LastErrorText);
                    }

                    // Code page 65001 is UTF-8, applied to the file names stored in the archive.
                    zip.OemCodePage = 65001;
                    zip.NewZip(Path.Combine(attachmentsPath, "Message.zip"));
                }

                // Reserved files are looked up only at the top level of the folder and are added
                // without any size check, though their lengths still count toward the running
                // total.
                if (reservedFiles != null)
                    foreach (var fileName in reservedFiles)
                    {
                        var fInfo = new FileInfo(Path.Combine(attachmentsPath, fileName));
                        if (fInfo.Exists)
                        {
                            if (settings.UseZipPackingForEmail)
                            {
                                AddAttachmentToZip(ref allAttachmentsLength, fInfo, zip);
                            }
                            else
                            {
                                AttachFile(ref allAttachmentsLength, fInfo, email);
                            }
                        }
                    }

                var fileExts = fileExtensions == null
                                    ? null
                                    : fileExtensions.Select(n => n.ToUpper()).ToList();

                // The search is recursive, so files in subfolders are candidates too.
                var aFiles = new DirectoryInfo(attachmentsPath).GetFiles(
                    "*.*", SearchOption.AllDirectories);
                // A file is kept when its name is not reserved (matched by name only, so a
                // reserved name in any subfolder is excluded as well) and, if an extension list is
                // given, its extension is in it; FileInfo.Extension includes the leading dot, so
                // list entries must too.
                var attFiles = aFiles.Where(f => reservedFiles == null || !reservedFiles.Contains(f.Name.ToUpper()))
                    .Where(file =>
                           fileExts == null || fileExts.Contains(file.Extension.ToUpper()))
                    .ToList();
                foreach (var file in attFiles)
                {
                    // A limit of zero or less disables the check. Files that would overflow are
                    // skipped rather than ending the loop: with limit 1000 and 700 already added,
                    // a 400-byte file is skipped (1100 > 1000) and the flag set, but a later
                    // 200-byte file still goes in (900).
                    if (maxAllAttachmentsLength > 0 && maxAllAttachmentsLength < allAttachmentsLength + file.Length)
                    {
                        lengthExceeded = true;
                        continue;
                    }
                    if (settings.UseZipPackingForEmail)
                    {
                        AddAttachmentToZip(ref allAttachmentsLength, file, zip);
                    }
                    else
                    {
                        AttachFile(ref allAttachmentsLength, file, email);
                    }
                }

                // The folder is listed again rather than reusing aFiles.
                var fInfos = new DirectoryInfo(attachmentsPath).GetFiles(
                    "*.*", SearchOption.AllDirectories);
                // Unlike the allowed-file filter, this one yields nothing when fileExts is null,
                // so no .log notes are written without an extension list.
                var notAttFiles = fInfos.Where(f => reservedFiles == null || !reservedFiles.Contains(f.Name.ToUpper()))
                    .Where(file => fileExts != null && !fileExts.Contains(file.Extension.ToUpper()))
                    .ToList();
                foreach (var file in notAttFiles)
                {
                    FileInfo logFile = null;
                    try
                    {
                        // The note is written beside the rejected file with the extension swapped
                        // to .log, and an existing file of that name is overwritten.
                        var logFilePath = file.FullName.Replace(file.Extension, ".log");
                        var logWriter = new StreamWriter(new FileStream(logFilePath, FileMode.Create));
                        logWriter.WriteLine("\u0424\u0430\u0439\u043b \u0438\u043c\u0435\u0435\u0442 \u043d\u0435\u0434\u043e\u043f\u0443\u0441\u0442\u0438\u043c\u043e\u0435 \u0440\u0430\u0441\u0448\u0438\u0440\u0435\u043d\u0438\u0435: {0}", file.Extension); // Файл имеет недопустимое расширение: "
                        logWriter.Close();
                        logFile = new FileInfo(logFilePath);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex.Message, ex);
                    }

                    // If writing the note failed, the error is logged and the file is skipped
                    // without stopping the rest.
                    if (logFile == null)
                        continue;
                    
                    // The note is subject to the same total-size limit as ordinary attachments.
                    if (maxAllAttachmentsLength > 0 && maxAllAttachmentsLength < allAttachmentsLength + logFile.Length)
                    {
                        lengthExceeded = true;
                        continue;
                    }
                    if (settings.UseZipPackingForEmail)
                    {
                        AddAttachmentToZip(ref allAttachmentsLength, logFile, zip);
                    }
                    else
                    {
                        AttachFile(ref allAttachmentsLength, logFile, email);
                    }
                }

                // In packing mode the archive is written to disk here, and a failed write throws
                // with Chilkat's error text; in plain mode the unused zip is just closed.
                if (settings.UseZipPackingForEmail)
                {
                    var success = zip.WriteZipAndClose();
                    if (success != true)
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

            // This runs after the using block so the archive is complete and disposed before it is
            // read back. Its own length is added to the total without a limit check.
            if (settings.UseZipPackingForEmail)
            {
                // zip-архив надо прочитать
                Logger.Debug("Attaching ZIP: " + Path.Combine(attachmentsPath, "Message.zip"));
                AttachFile(ref allAttachmentsLength, new FileInfo(Path.Combine(attachmentsPath, "Message.zip")), email);
            }

            #endregion

            return email;
        }


        /// <summary>
        /// Генерирует письмо с указанным файлом во вложении
        /// </summary>
        /// <param name="htmlText">Html-версия сообщения</param>
        /// <param name="subj">Тема сообщения</param>
        /// <param name="to">Список адресов получателей</param>
        /// <param name="filePath">Путь, где лежит файл</param>
        /// <param name="fileName">Имя файла</param>
        /// <param name="maxAllAttachmentsLength">Максимальный размер вложения в байтах</param>
        /// <param name="lengthExceeded">Признак того, что лимит на размер вложения был превышен</param>
        public static Email GenerateEmail(this SmtpServerSettings settings, string htmlText, string subj
            , string[] to, string filePath, string fileName, int maxAllAttachmentsLength, out bool lengthExceeded, string bounceAddress)
        {
            lengthExceeded = false;
            var from = string.IsNullOrEmpty(settings.Name) ? new MailAddress(settings.EmailAddress) : new MailAddress(settings.EmailAddress, settings.Name);
            // The file name is appended to the subject unless it is Message.xml in any case:
            // subject "Docs" with "report.pdf" becomes "Docs FILE:report.pdf".
            var email = new Email { From = from.ToString(), Subject = subj + (string.Equals(fileName, "Message.xml", StringComparison.CurrentCultureIgnoreCase) ? "" : " FILE:" + fileName), BounceAddress = bounceAddress };
            email.SetHtmlBody(htmlText);
            to.Foreach(e =>
                        {
                            var add = new MailAddress(e);
                            email.AddTo(add.DisplayName, add.Address);
                        });

            #region Attachments
            // With no file name the email has no attachment and lengthExceeded stays false.
            if (string.IsNullOrEmpty(fileName))
                return email;

            long allAttachmentsLength = 0;
            var fInfo = new FileInfo(Path.Combine(filePath, fileName));

            if (settings.UseZipPackingForEmail)
            {
                // The archive is named after the file plus ".zip", e.g. report.pdf gives
                // report.pdf.zip in the same folder.
                var zipFilePath = Path.Combine(filePath, fInfo.Name + ".zip");
                using (var zip = new Zip())
                {
                    var success = zip.UnlockComponent("YOUR_CHILKAT_ZIP_UNLOCK_CODE");
                    if (success != true)
                    {
                        Logger.Debug("ZIP's error: " + zip.LastErrorText);
                        throw new Exception(zip.LastErrorText);
                    }
                    zip.OemCodePage = 65001;
                    zip.NewZip(zipFilePath);

                    AddAttachmentToZip(ref allAttachmentsLength, fInfo, zip);

                    zip.WriteZipAndClose();
                }
                // From here on fInfo points to the archive, so the size check and attachment below
                // use it instead of the original file.
                fInfo = new FileInfo(zipFilePath);
            }

            // The check compares only the length of the file that will be attached, which is the
            // zip when packing is on. For example, a 100-byte file packed to 40 bytes gives 40
            // against the limit.
            if (maxAllAttachmentsLength > 0 && maxAllAttachmentsLength < fInfo.Length)
            {
                lengthExceeded = true;
                return email;
            }

            AttachFile(ref allAttachmentsLength, fInfo, email);

            #endregion

            return email;
        }

        /// <summary>
        /// Records the file in the archive and adds its uncompressed length, so limits checked
        /// during packing count original sizes.
        /// </summary>
        private static void AddAttachmentToZip(ref long allAttachmentsLength, FileInfo fInfo, Zip zip)
        {
            zip.AppendOneFileOrDir(fInfo.FullName, false);
            allAttachmentsLength += fInfo.Length;
        }

        /// <summary>
        /// Reads the whole file into memory and attaches it under its bare name;
        /// FileShare.ReadWrite lets it read files another process still has open for writing.
        /// </summary>
        private static void AttachFile(ref long allAttachmentsLength, FileInfo fInfo, Email email)
        {
            using (var fs = new FileStream(fInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (var ms = Utils.CopyStream(fs))
                {
                    email.AddDataAttachment(fInfo.Name, ms.ToArray());
                }
            }
            allAttachmentsLength += fInfo.Length;
        }
    }
}
