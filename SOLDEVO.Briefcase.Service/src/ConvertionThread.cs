/*
 * Runs one conversion job over a directory of received files for a parcel, a news item or a
 * meeting, chosen by EntityType. For parcels it first reads the request, the passport and the
 * HttpInfo manifest from the directory, strips comment files from the passport, and asks
 * CheckIfParcelNeedsConversion whether to go on; that check also moves the parcel's database
 * state. Files from the directory, from meeting-point subdirectories for meetings and from cached
 * document directories for parcels pass through ConvertFile, which records each produced PDF in a
 * shared dictionary keyed by source path and in the manifest. The Save*State methods then copy
 * those records onto attachments, set the final state and queue socket messages, while a failure
 * during conversion sends a parcel back to New.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using SOLDEVO.Briefcase.WF;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.Common.AdditionalTypes;
using DocumentType = SOLDEVO.Briefcase.Common.DAL.DocumentType;
using log4net;
using SOLDEVO.Briefcase.WF.DeloExport;
using NHibernate;
using SOLDEVO.Briefcase.WF.Types;
using SOLDEVO.Briefcase.WF.Helpers;
using System.Web.Hosting;
using System.Threading;

namespace SOLDEVO.Briefcase.Service
{
    /// <summary>
    /// Holds the job parameters as settable properties; a caller fills them in and then calls
    /// ConvertHttpDirectory, which catches and logs every exception itself.
    /// </summary>
    internal class ConvertionThread
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ConvertionThread));

        /// <summary>
        /// Working directory of the job. Because this property is a string named Directory, the
        /// System.IO.Directory type has to be written out in full inside this class.
        /// </summary>
        public string Directory { get; set; }
        public string ServiceAddress { get;  set; }
        /// <summary>
        /// Parcel key and addressee. Parcels are looked up by this pair, and the addressee also
        /// receives TITLE messages and is compared with a fixed literal that switches conversion
        /// off.
        /// </summary>
        public ParcelIdentifier Id { get; set; }
        /// <summary>
        /// Identifier of the news item or meeting; the parcel path does not read it.
        /// </summary>
        public Guid NewsId { get; set; }
        public ConvertEntityType EntityType { get; set; }
        /// <summary>
        /// When false, parcels are finished without conversion; the news and meeting paths do not
        /// check it.
        /// </summary>
        public bool UseConversion { get; set; }
        /// <summary>
        /// Root of the document cache; each passport document's files lie under prj or doc, then
        /// under its LID.
        /// </summary>
        public string CacheDir { get; set; }

        public void ConvertHttpDirectory()
        {
            try
            {
                // Only its parent directory name is used, as UserAddress of a newly built
                // manifest.
                DirectoryInfo dirInfo = new DirectoryInfo(Directory);

                Logger.Debug("Directory: " + Directory);

                ExportInfo passport = null;
                HttpInfo httpInfo = null;
                string httpInfoName = "";

                // Parcel directories carry Email.qry, Message.xml and HttpInfo.xml. The request
                // and passport are read before GetHttpInfo, which builds a new manifest from them
                // when HttpInfo.xml is absent. FillPassportFiles runs after it so the manifest
                // entry for Message.xml gets the rewritten size and checksum.
                if (EntityType == ConvertEntityType.Parcel)
                {
                    httpInfoName = Path.Combine(Directory, "HttpInfo.xml");
                    string requestFileName = Path.Combine(Directory, "Email.qry");
                    Request request = GetRequest(requestFileName);
                    string passportName = Path.Combine(Directory, "Message.xml");
                    passport = GetPassport(passportName);
                    httpInfo = GetHttpInfo(httpInfoName, request, passport, dirInfo, requestFileName);
                    FillPassportFiles(passport, passportName, httpInfo, httpInfoName);
                }

                ParcelRepository repository = new ParcelRepository();
                UserRepository userRepository = new UserRepository();
                User user = null;

                // Returns false when the parcel is missing or a duplicate, and also when
                // conversion is switched off; in that last case the parcel has already been given
                // its final state, so returning here is the normal end.
                if (EntityType == ConvertEntityType.Parcel && !CheckIfParcelNeedsConversion(repository, out user))
                {
                    return;
                }

                // Maps each source file path, exactly as returned by GetFiles, to the record of
                // its PDF. SaveNewsState and SaveMeetingState look attachments up by Path.Combine
                // of the same directory and file name, so keys have to keep that form.
                Dictionary<string, HttpFile> convertedFiles = new Dictionary<string, HttpFile>();
                try
                {
                    // The list is taken before any conversion, so PDFs written into the directory
                    // during this pass are not picked up again.
                    List<string> filesToConvert = System.IO.Directory.Exists(this.Directory) ? System.IO.Directory.GetFiles(this.Directory).ToList() : new List<string>();

                    // Meeting point attachments live in subdirectories named by the point's Id;
                    // their files are appended so one pass converts them too.
                    if (EntityType == ConvertEntityType.Meeting)
                    {
                        using (ISession session = NHibernateHelper.OpenSession())
                        {
                            Meeting meeting = userRepository.GetMeeting(NewsId, session);
                            foreach (var mp in meeting.MeetingPoints)
                            {
                                string mpDir = System.IO.Path.Combine(Directory, mp.Id.ToString());
                                if (System.IO.Directory.Exists(mpDir))
                                {
                                    filesToConvert.AddRange(System.IO.Directory.GetFiles(mpDir));
                                }
                            }
                        }
                    }

                    foreach (string fileToConvert in filesToConvert)
                    {
                        // A non-null result means a file was produced, and only then is the pause
                        // applied.
                        string convertedFileName = ConvertFile(fileToConvert, filesToConvert, httpInfo, convertedFiles);

                        if (convertedFileName != null)
                        {
                            Thread.Sleep(100);
                        }
                    }

                    if (EntityType == ConvertEntityType.Parcel && passport != null)
                    {
                        // Each document's cached files go through the same manifest and
                        // dictionary, so their PDFs are listed in HttpInfo.xml next to the
                        // directory's own files.
                        foreach (var document in passport.DocumentList.Document)
                        {
                            string docDir = Path.Combine(CacheDir, document.Type == DocumentType.Project ? "prj" : "doc");
                            docDir = Path.Combine(docDir, document.LID);
                            if (System.IO.Directory.Exists(docDir))
                            {
                                filesToConvert = System.IO.Directory.GetFiles(docDir).ToList();
                                // The counter restarts for each document, so the limit applies per
                                // document directory, not per parcel: the 100th successful
                                // conversion in one directory stops that directory and the loop
                                // moves to the next document.
                                int filesCount = 0;
                                foreach (var fileToConvert in filesToConvert)
                                {
                                    string convertedFile = ConvertFile(fileToConvert, filesToConvert, httpInfo, convertedFiles);
                                    if (convertedFile != null)
                                    {
                                        filesCount++;
                                        if (filesCount >= 100)
                                        {
                                            Logger.Warn("Too many files to convert ( > 100).");
                                            break;
                                        }
                                        Thread.Sleep(100);
                                    }
                                }
                            }
                        }
                    }

                    if (EntityType == ConvertEntityType.Parcel && httpInfo != null)
                    {
                        // Written only after all conversions so the records appended by
                        // ConvertFile reach the file; if an exception occurs first, this write is
                        // skipped.
                        Serializer.SerializeToFile(httpInfo, httpInfoName);
                    }

                    if (EntityType == ConvertEntityType.Parcel)
                    {
                        // user was set by CheckIfParcelNeedsConversion, which only returns true
                        // after loading it.
                        SaveParcelState(repository, user);
                    }
                    else if (EntityType == ConvertEntityType.News)
                    {
                        SaveNewsState(userRepository, Directory, convertedFiles);
                    }
                    else if (EntityType == ConvertEntityType.Meeting)
                    {
                        SaveMeetingState(userRepository, Directory, convertedFiles);
                    }
                }
                catch (Exception e)
                {
                    // Any failure in conversion or state saving is logged, and a parcel is put
                    // back to New, undoing the Converting state; news and meetings keep their
                    // state.
                    Logger.Error(e.Message, e);
                    if (EntityType == ConvertEntityType.Parcel)
                    {
                        RetractParcel(repository);
                    }
                }
            } catch (Exception e) {
                // Also catches failures outside the conversion block, such as reading the parcel
                // files or the eligibility check, so nothing escapes the job; these do not retract
                // the parcel.
                Logger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Opens its own session, sets the parcel back to New and, when the addressee resolves to a
        /// chief, writes a statistics record with the request-create settings.
        /// </summary>
        private void RetractParcel(ParcelRepository repository)
        {
            using (ISession session = NHibernateHelper.OpenSession())
            {
                var parcel = repository.GetParcel(Id.Key, Id.Adressee, session);
                parcel.State = ParcelState.New;
                repository.SaveParcel(parcel, session);

                Chief adresseeUser = (Chief)new UserRepository().GetChiefByPrimaryEmail(Id.Adressee, session);
                if (adresseeUser != null)
                {
                    StatisticsHelper.WriteStatisticsRecord(ConverterService.Settings.RequestCreateSettings, parcel,
                        adresseeUser, session, repository);
                }
            }
        }

        /// <summary>
        /// Gives a converted parcel its final state: Registered when the addressee user has
        /// HttpTransport, otherwise Sent. A missing parcel ends the method with nothing saved. For
        /// Registered parcels other than the fixed addressee literal, a TITLE message from
        /// Converter.GetTitleMessageText is queued at priority 1; if building or saving it throws,
        /// the parcel becomes RefusalConfirmed. This mirrors the non-conversion branch of
        /// CheckIfParcelNeedsConversion.
        /// </summary>
        private void SaveParcelState(ParcelRepository repository, User user)
        {
            using (ISession session = NHibernateHelper.OpenSession())
            {
                var parcel = repository.GetParcel(Id.Key, Id.Adressee, session);
                if (parcel == null)
                {
                    return; 
                }
                parcel.State = user.HttpTransport ? ParcelState.Registered : ParcelState.Sent;
                repository.SaveParcel(parcel, session);

                if (parcel.State == ParcelState.Registered && Id.Adressee != "noconvert@mail.example")
                {
                    try
                    {
                        var titleMessageText = Converter.GetTitleMessageText(parcel);
                        // A null title text queues no message, but the parcel stays Registered.
                        if (titleMessageText != null)
                        {
                            var message = new SocketMessage
                            {
                                Receiver = Id.Adressee,
                                Type = "TITLE",
                                Text = titleMessageText,
                                ParcelId = Id.Key,
                                Priority = 1
                            };
                            new UserRepository().SaveMessage(message, session);
                            Logger.Debug("Saved message " + message.Id + ":" + message.Text + " for " + Id.Adressee);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e.Message, e);
                        parcel.State = ParcelState.RefusalConfirmed;
                        repository.SaveParcel(parcel, session);
                        return;
                    }
                }

                // Statistics are written only on the normal path; the return in the catch above
                // skips them.
                Chief adresseeUser = (Chief)new UserRepository().GetChiefByPrimaryEmail(Id.Adressee, session);
                if (adresseeUser != null)
                {
                    StatisticsHelper.WriteStatisticsRecord(ConverterService.Settings.RequestCreateSettings, parcel,
                        adresseeUser, session, repository);
                }
            }
        }

        /// <summary>
        /// Copies PDF size, checksum and name from convertedFiles onto each news attachment whose
        /// source file still exists in path and was converted, marks the news Approved and queues a
        /// CHANGE message for each user from GetNewsUsers. Attachments without a converted file
        /// keep their PDF fields. The message text is News for the News type and Info for any other
        /// type.
        /// </summary>
        private void SaveNewsState(UserRepository repository, string path,
            Dictionary<string, HttpFile> convertedFiles)
        {
            Logger.Debug("Saving news state (approved)");
            using (ISession session = NHibernateHelper.OpenSession())
            {
                News news = repository.GetNewsById(NewsId, session);

                foreach (Attachment attachment in news.Attachments)
                {
                    string srcFile = Path.Combine(path, attachment.FileName);
                    if (File.Exists(srcFile) && convertedFiles.ContainsKey(srcFile))
                    {
                        HttpFile httpFile = convertedFiles[srcFile];
                        if (httpFile != null)
                        {
                            // Size was taken from a long file length, so converting it back keeps
                            // the value.
                            attachment.PdfSize = (long)httpFile.Size;
                            attachment.PdfChecksum = httpFile.Checksum;
                            attachment.PdfFileName = httpFile.Name;
                        }
                    }
                }

                news.State = NewsStates.Approved;
                repository.SaveObject(news, session);

                var users = repository.GetNewsUsers(news, session);
                foreach (var user in users)
                {
                    SocketMessage message = new SocketMessage
                    {
                        Receiver = user.Email,
                        Type = "CHANGE",
                        Text = news.Type == NewsTypes.News ? "News" : "Info",
                        Priority = 0.5f
                    };

                    Logger.Debug("Saving message: " + message.Type + " (" + message.Receiver + ")");

                    // Uses SaveMessageForUser with the user object, whereas the meeting and parcel
                    // paths pass only the message.
                    new UserRepository().SaveMessageForUser(message, user, session);
                }
            }
        }

        /// <summary>
        /// Returns the MD5 of the file's bytes as Base64, so the 16-byte hash becomes a
        /// 24-character string ending in two padding signs. The whole file is read, and a missing
        /// file throws from File.OpenRead.
        /// </summary>
        private static string GetMd5Checksum(string path)
        {
            string result = "";
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                using (var stream = File.OpenRead(path))
                {
                    byte[] hash = md5.ComputeHash(stream);
                    result = Convert.ToBase64String(hash);
                }
            }
            return result;
        }

        /// <summary>
        /// Works like SaveNewsState for a meeting, with a second pass over meeting points whose
        /// attachments are looked up in the subdirectory named by the point's Id, the same path
        /// ConvertHttpDirectory scanned. Messages go to invited users with a non-empty email, all
        /// with the text Meetings.
        /// </summary>
        private void SaveMeetingState(UserRepository repository, string path,
            Dictionary<string, HttpFile> convertedFiles)
        {
            using (ISession session = NHibernateHelper.OpenSession())
            {
                Meeting meeting = repository.GetMeeting(NewsId, session);

                foreach (Attachment attachment in meeting.Attachments)
                {
                    string srcFile = Path.Combine(path, attachment.FileName);
                    if (File.Exists(srcFile) && convertedFiles.ContainsKey(srcFile))
                    {
                        HttpFile httpFile = convertedFiles[srcFile];
                        if (httpFile != null)
                        {
                            attachment.PdfSize = (long)httpFile.Size;
                            attachment.PdfChecksum = httpFile.Checksum;
                            attachment.PdfFileName = httpFile.Name;
                        }
                    }
                }

                foreach (MeetingPoint mp in meeting.MeetingPoints)
                {
                    // For a meeting point with Id 42, attachment a.docx is looked up as path
                    // combined with 42 and a.docx, matching the key ConvertHttpDirectory recorded.
                    String mpPath = System.IO.Path.Combine(path, mp.Id.ToString());
                    foreach (Attachment attachment in mp.Attachments)
                    {
                        string srcFile = Path.Combine(mpPath, attachment.FileName);
                        if (File.Exists(srcFile) && convertedFiles.ContainsKey(srcFile))
                        {
                            HttpFile httpFile = convertedFiles[srcFile];
                            if (httpFile != null)
                            {
                                attachment.PdfSize = (long)httpFile.Size;
                                attachment.PdfChecksum = httpFile.Checksum;
                                attachment.PdfFileName = httpFile.Name;
                            }
                        }
                    }
                }

                meeting.State = NewsStates.Approved;
                repository.SaveObject(meeting, session);

                var users = meeting.InvitedUsers.Where(u => !String.IsNullOrEmpty(u.Email));
                foreach (var user in users)
                {
                    SocketMessage message = new SocketMessage()
                    {
                        Receiver = user.Email,
                        Type = "CHANGE",
                        Text = "Meetings",
                        Priority = 0.5f
                    };

                    Logger.Debug("Saving message: " + message.Type + " (" + message.Receiver + ")");

                    new UserRepository().SaveMessage(message, session);
                }
            }
        }

        /// <summary>
        /// Decides whether the parcel goes through conversion and sets its state, all in one
        /// session. Returns true only when the parcel exists, is not a duplicate, UseConversion is
        /// on, the addressee is not the fixed literal and no save throws; the parcel is then left
        /// in Converting. When conversion is off it finishes the parcel at once, like
        /// SaveParcelState, and returns false. user stays null when the parcel is missing.
        /// </summary>
        private bool CheckIfParcelNeedsConversion(ParcelRepository repository, out User user)
        {
            user = null;
            using (ISession session = NHibernateHelper.OpenSession())
            {
                Parcel parcel = repository.GetParcel(Id.Key, Id.Adressee, session);
                if (parcel == null)
                {
                    return false;
                }
                user = UserHelper.GetUser(parcel.ParcelIdentifier.Adressee, session);
                // When EntityIsn is zero the duplicate check does not run.
                if (parcel.NotifyItem.Event.EntityIsn != 0)
                {
                    var parcelsList = repository.GetParcelsByEntityIds(parcel.NotifyItem.Event.EntityIsn, parcel.NotifyItem.Event.SubEntityIsn, session);
                    // The check runs when ForController is null or false and is skipped only when
                    // it is true.
                    if (!parcel.NotifyItem.Event.ForController.GetValueOrDefault() || !parcel.NotifyItem.Event.ForController.HasValue)
                    {
                        // Another parcel for the same addressee and entity ids, with a different
                        // key, the same finished and withdraw flags and a state ordered before
                        // Rejected, makes this one a duplicate: it becomes RefusalConfirmed and is
                        // not converted.
                        if (parcelsList.Any(p => p.ParcelIdentifier.Adressee == parcel.ParcelIdentifier.Adressee
                            && p.ParcelIdentifier.Key != parcel.ParcelIdentifier.Key && p.FinishedNotification == parcel.FinishedNotification
                            && p.WithdrawNotification == parcel.WithdrawNotification && p.State < ParcelState.Rejected))
                        {
                            parcel.State = ParcelState.RefusalConfirmed;
                            repository.SaveParcel(parcel, session);
                            Logger.Debug("Parcel is already sent: " + parcel.ParcelIdentifier.Key);
                            return false;
                        }
                    }
                }

                // Looked up once here and used by both branches for the statistics record.
                Chief adresseeUser = (Chief)new UserRepository().GetChiefByPrimaryEmail(Id.Adressee, session);

                try
                {
                    // Same condition as the final check below, so the state set here and the
                    // return value agree.
                    if (!UseConversion || Id.Adressee == "noconvert@mail.example")
                    {
                        parcel.State = user.HttpTransport ? ParcelState.Registered : ParcelState.Sent;
                        repository.SaveParcel(parcel, session);

                        if (parcel.State == ParcelState.Registered && Id.Adressee != "noconvert@mail.example")
                        {
                            try
                            {
                                var titleMessageText = Converter.GetTitleMessageText(parcel);
                                if (titleMessageText != null)
                                {
                                    var message = new SocketMessage
                                    {
                                        Receiver = Id.Adressee,
                                        Type = "TITLE",
                                        Text = titleMessageText,
                                        ParcelId = Id.Key,
                                        Priority = 1
                                    };
                                    new UserRepository().SaveMessage(message, session);
                                    Logger.Debug("Saved message " + message.Id + ":" + message.Text + " for " + Id.Adressee);
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.Error(e.Message, e);
                                parcel.State = ParcelState.RefusalConfirmed;
                                repository.SaveParcel(parcel, session);
                                return false;
                            }
                        }

                        if (adresseeUser != null)
                        {
                            StatisticsHelper.WriteStatisticsRecord(ConverterService.Settings.RequestCreateSettings, parcel,
                                adresseeUser, session, repository);
                        }
                    }
                    else
                    {
                        // Converting marks the parcel as in progress; RetractParcel resets it to
                        // New if conversion fails, and SaveParcelState replaces it when conversion
                        // succeeds.
                        parcel.State = ParcelState.Converting;
                        repository.SaveParcel(parcel, session);

                        if (adresseeUser != null)
                        {
                            StatisticsHelper.WriteStatisticsRecord(ConverterService.Settings.RequestCreateSettings, parcel,
                                adresseeUser, session, repository);
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failed save returns false, so no conversion runs even with UseConversion
                    // on.
                    Logger.Error(e.Message, e);
                    return false;
                }
            }

            // Reached only after the branches above completed without an exception.
            if (!UseConversion || Id.Adressee == "noconvert@mail.example")
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Removes comment files from the passport and updates its entry in HttpInfo
        /// </summary>
        private static void FillPassportFiles(ExportInfo passport, string passportName, HttpInfo httpInfo, string httpInfoName)
        {
            // delete annotations
            if (passport != null)
            {
                // Comment PDFs are recognised only by the -Comments.pdf suffix, on the resource
                // UniqueName and on the document file Description; the match is case-sensitive.
                if (passport.Header != null && passport.Header.ResourceList != null)
                {
                    passport.Header.ResourceList.Resource = passport.Header.ResourceList.Resource
                        .Where(r => !r.UniqueName.EndsWith("-Comments.pdf"))
                        .ToList();
                }

                if (passport.DocumentList != null)
                {
                    foreach (Document document in passport.DocumentList.Document)
                    {
                        if (document.File != null)
                        {
                            document.File = document.File
                                .Where(f => !f.Description.EndsWith("-Comments.pdf"))
                                .ToList();
                        }
                    }
                }
                
                // The trimmed passport overwrites Message.xml before its length and checksum are
                // read below, so the manifest describes the rewritten file.
                Serializer.SerializeToFile(passport, passportName);

                // get Message.xml
                if (httpInfo != null)
                {
                    var fi = new FileInfo(passportName);
                    // The manifest entry is found by the exact name Message.xml, which GetHttpInfo
                    // lists when it builds a new manifest.
                    HttpFile passportFile = httpInfo.Files.FirstOrDefault(f => f.Name == "Message.xml");
                    passportFile.Size = (ulong)fi.Length;
                    passportFile.Checksum = GetMd5Checksum(passportName);
                    Serializer.SerializeToFile(httpInfo, httpInfoName);
                }
            }
        }

        /// <summary>
        /// Returns null when Email.qry does not exist and an empty Request when it exists but
        /// cannot be deserialized.
        /// </summary>
        private static Request GetRequest(string requestFileName)
        {
            Request request = null;
            Logger.Debug("Reading file contents: " + requestFileName);
            if (File.Exists(requestFileName))
            {
                try
                {
                    request = Serializer.DeserializeFromFile<Request>(requestFileName);
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                    request = new Request();
                }
            }
            
            return request;
        }

        /// <summary>
        /// Returns null both when Message.xml is absent and when it fails to deserialize; the error
        /// is only logged.
        /// </summary>
        private ExportInfo GetPassport(string passportName)
        {
            ExportInfo passport = null;
            if (File.Exists(passportName))
            {
                Logger.Debug("Reading file contents: " + passportName);
                try
                {
                    passport = Serializer.DeserializeFromFile<ExportInfo>(passportName);
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                }
            }
            return passport;
        }

        /// <summary>
        /// Loads HttpInfo.xml if present and returns null if it cannot be read. Otherwise it builds
        /// a fresh manifest from the request and passport, listing the files of the job directory
        /// and of each passport document's cache directory with size and MD5 checksum. The new
        /// manifest is not written here; FillPassportFiles or the end of ConvertHttpDirectory saves
        /// it.
        /// </summary>
        private HttpInfo GetHttpInfo(string infoFileName, Request request, ExportInfo passport, DirectoryInfo dirInfo, string requestFileName)
        {
            HttpInfo httpInfo = null;

            if (File.Exists(infoFileName))
            {
                try
                {
                    httpInfo = Serializer.DeserializeFromFile<HttpInfo>(infoFileName);
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                }
            }
            else
            {
                // Date and EntityDate both take the local time of this call, and UserAddress is
                // the name of the job directory's parent folder.
                httpInfo = new HttpInfo()
                {
                    Subject = request.Subject,
                    Date = DateTime.Now,
                    Id = request.IsnEntity.ToString(),
                    Key = request.Key,
                    EntityDate = DateTime.Now,
                    EventType = passport != null ? passport.Event.EventType.ToString() : null,
                    InfoType = InfoType.Simple,
                    UserAddress = dirInfo.Parent.Name,
                    Files = new List<HttpFile>(),
                    FilesFullNames = new List<string>(),
                    Request = request
                };

                foreach (string fileName in System.IO.Directory.GetFiles(this.Directory))
                {
                    // The manifest and request files and names ending in .ready or timestamp are
                    // left out; Message.xml stays in, and FillPassportFiles later updates that
                    // entry.
                    if (fileName != infoFileName && fileName != requestFileName &&
                        !fileName.EndsWith(".ready") && !fileName.EndsWith("timestamp"))
                    {
                        FileInfo fi = new FileInfo(fileName);
                        HttpFile file = new HttpFile()
                        {
                            Name = fi.Name,
                            Size = (ulong)fi.Length,
                            Title = fi.Name
                        };
                        file.Checksum = GetMd5Checksum(fileName);
                        httpInfo.Files.Add(file);
                    }
                }

                if (passport != null)
                foreach (var document in passport.DocumentList.Document)
                {
                    string docDir = Path.Combine(CacheDir, document.Type == DocumentType.Project ? "prj" : "doc");
                    docDir = Path.Combine(docDir, document.LID);
                    Logger.Debug("Adding files for document " + document.LID + "(directory: " + docDir + ")");
                    if (System.IO.Directory.Exists(docDir))
                    {
                        foreach (string fileName in System.IO.Directory.GetFiles(docDir))
                        {
                            // Cache directories are filtered only against the two job file paths,
                            // so the .ready and timestamp exclusions do not apply there.
                            if (fileName != infoFileName && fileName != requestFileName)
                            {
                                FileInfo fi = new FileInfo(fileName);
                                HttpFile file = new HttpFile()
                                {
                                    Name = fi.Name,
                                    Size = (ulong)fi.Length,
                                    Title = fi.Name
                                };
                                file.Checksum = GetMd5Checksum(fileName);
                                httpInfo.Files.Add(file);
                            }
                        }
                    }
                }
            }

            return httpInfo;
        }

        /// <summary>
        /// Converts one file and records the result, returning the produced PDF path or null. Files
        /// the converter cannot handle return null. If a matching -Comments PDF is among
        /// filesToConvert, that file is used instead: it is renamed to the source's base name plus
        /// -Comments.pdf and recorded. Otherwise ConversionHelper.ConvertFile produces the PDF, and
        /// a null or zero-length result returns null unrecorded. Each record goes into
        /// convertedFiles under the source path and, when a manifest exists, into its file list.
        /// </summary>
        private string ConvertFile(string fileToConvert, List<string> filesToConvert, HttpInfo httpInfo, Dictionary<string, HttpFile> convertedFiles)
        {
            // A non-zero lid ties the file to a cache entry, and WaitForFileInCache is called with
            // it before the file is used.
            int lid = SettingsHelper.GetFileLid(fileToConvert);
            if (lid != 0)
            {
                SettingsHelper.WaitForFileInCache(lid);
            }
            string convertedFile = null;
            if (ConversionHelper.CanConvert(fileToConvert, ServiceAddress))
            {
                // Only bare file names are passed, since CommentsFileName compares names, not
                // paths.
                string commentsFileName = CommentsFileName(fileToConvert, filesToConvert.Select(f => new FileInfo(f).Name));
                if (string.IsNullOrEmpty(commentsFileName))
                {
                    string dstName = ConversionHelper.ConvertFile(Directory, fileToConvert, ServiceAddress);
                    convertedFile = dstName;
                    if (dstName != null)
                    {
                        Logger.Debug("Adding file: " + dstName);
                        FileInfo dstInfo = new FileInfo(dstName);
                        if (dstInfo.Length == 0)
                        {
                            return null;
                        }
                        HttpFile convertedFileRecord = new HttpFile()
                        {
                            Name = dstInfo.Name,
                            Size = (ulong)dstInfo.Length
                        };
                        convertedFileRecord.Checksum = GetMd5Checksum(dstName);
                        // Dictionary.Add throws if the same source path is recorded twice, and
                        // that exception reaches the caller's catch.
                        convertedFiles.Add(fileToConvert, convertedFileRecord);
                        if (httpInfo != null)
                        {
                            httpInfo.Files.Add(convertedFileRecord);
                        }
                    }
                }
                else
                {
                    string sourceFile = filesToConvert.FirstOrDefault(f => f.EndsWith(fileToConvert));
                    string commentsFile = filesToConvert.FirstOrDefault(f => f.EndsWith(commentsFileName));

                    FileInfo sourceInfo = new FileInfo(sourceFile);
                    // For source Report.docx the target name is Report-Comments.pdf, placed in the
                    // source's own directory.
                    string dstCommentsFileName = sourceInfo.Name.Substring(0,
                        sourceInfo.Name.Length - sourceInfo.Extension.Length) + "-Comments.pdf";
                    string dstCommentsPath = Path.Combine(sourceInfo.DirectoryName, dstCommentsFileName);

                    FileInfo dstInfo = new FileInfo(dstCommentsPath);
                    if (commentsFile != dstCommentsFileName)
                    {
                        // An existing target is kept, and the found comments file then stays where
                        // it is.
                        if (!File.Exists(dstCommentsPath))
                        {
                            File.Move(commentsFile, dstCommentsPath);
                        }
                    }

                    convertedFile = dstCommentsPath;

                    // dstInfo was created before the move; its Length is read here, after the
                    // target exists.
                    HttpFile convertedFileRecord = new HttpFile()
                    {
                        Name = dstInfo.Name,
                        Size = (ulong)dstInfo.Length
                    };
                    convertedFileRecord.Checksum = GetMd5Checksum(dstCommentsPath);

                    convertedFiles.Add(fileToConvert, convertedFileRecord);

                    if (httpInfo != null)
                    {
                        // The name comparison ignores case, so a comments PDF already listed in
                        // the manifest is not listed twice.
                        if (httpInfo.Files.All(f => f.Name.ToLower() != dstInfo.Name.ToLower()))
                        {
                            Logger.Debug("Adding file: " + dstInfo.FullName);
                            httpInfo.Files.Add(convertedFileRecord);
                        }
                    }
                }
            }

            return convertedFile;
        }

        /// <summary>
        /// Returns the name from names that starts with the file's base name plus -Comments and
        /// ends with .pdf, comparing case-insensitively; if several match the last one wins, and no
        /// match gives an empty string. For Report.docx the prefix is Report-Comments, so
        /// report-comments.PDF and Report-Comments (2).pdf both match.
        /// </summary>
        private string CommentsFileName(string fileName, IEnumerable<string> names)
        {
            FileInfo fi = new FileInfo(fileName);
            string commentsFileName = fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length) + "-Comments";
            Logger.Debug("Annotated name: " + commentsFileName);
            string name = "";
            foreach (string fileName1 in names)
            {
                if (fileName1.ToLower().StartsWith(commentsFileName.ToLower())
                    && fileName1.ToLower().EndsWith(".pdf"))
                {
                    name = fileName1;
                }

            }
            Logger.Debug("Comments file name: " + name);
            return name;
        }
    }
}
