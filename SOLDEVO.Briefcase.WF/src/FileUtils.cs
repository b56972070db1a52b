/*
 * Resolves files that a mobile client asks for to paths on disk, builds the user, folder and
 * message lists sent to that client, and reads streams into byte arrays. GetFile, GetFileByDocId
 * and GetAttachment each save a ProtocolRecord through UserRepository in the given NHibernate
 * session. They then join a configured base directory with request values and use
 * IsInsideDirectory to confirm the result stays under that base. Each returns a FileResult and
 * passes the path back in an out parameter. GetFile falls back from the per-user output folder to
 * the document cache by reading the stored Message.xml. GetUsers, GetFolders and GetMessages read
 * repositories into transfer objects whose timestamps let the client see what changed, and
 * GetMessages also moves parcels to Finished or Deleted as it goes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Web;
using System.CodeDom.Compiler;

using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.WF.Helpers;
using SOLDEVO.Briefcase.WF.Types;
using SOLDEVO.Briefcase.WF.Types.Events;
using SOLDEVO.Briefcase.WF.DeloExport;
using log4net;
using NHibernate;
using SOLDEVO.Briefcase.Common.AdditionalTypes;
using DocumentType = SOLDEVO.Briefcase.Common.DAL.DocumentType;

namespace SOLDEVO.Briefcase.WF
{
    public static class FileUtils
    {
        /// <summary>
        /// Shared by every method for debug traces; audit entries are written separately as
        /// ProtocolRecord objects.
        /// </summary>
        static readonly ILog Logger = LogManager.GetLogger(typeof(FileUtils));

        /// <summary>
        /// Получить файл
        /// </summary>
        /// <param name="key"></param>
        /// <param name="filename"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public static FileResult GetFile(string key, string filename, User user, string username,
            ISession session, MobileChiefSettings settings, string address,
            out string path)
        {
            // Stays empty on every result except OK and Gone, which are the only results that
            // assign it below.
            path = "";
            var userRepository = new UserRepository();
            // The Info record is saved before the user check, so a request without a resolved user
            // still leaves an entry, with a null Commiter.
            userRepository.SaveObject(new ProtocolRecord()
            {
                Action = "Получение файла: " + filename,
                Type = ProtocolType.Info,
                Address = address,
                Commiter = user,
                ExtendedInfo = "key: " + key + ", name:" + filename + ", username: " + username,
                MessageKey = key
            }, session);

            Logger.Debug("Get file (" + key + ", " + filename + "): " + username);

            if (user == null)
            {
                Logger.Debug("Get file (" + key + ", " + filename + "): " + username + "; forbidden");
                userRepository.SaveObject(new ProtocolRecord()
                {
                    Action = "Получение файла: " + filename,
                    Type = ProtocolType.Error,
                    Address = address,
                    Commiter = user,
                    ExtendedInfo = "key: " + key + ", name:" + filename + ", username: " + username + ". Forbidden",
                    MessageKey = key
                }, session);
                return FileResult.Forbidden;
            }

            // The layout is outDir/username/key/filename, so out dir "out", user "ivan", key "k1"
            // and file "a.pdf" give "out\ivan\k1\a.pdf".
            var outDirectory = SettingsHelper.GetHttpOutDir(settings.RequestCreateSettings);
            var directory = Path.Combine(outDirectory, username);
            directory = Path.Combine(directory, key);

            var requestedFile = Path.Combine(directory, filename);
            // Both checks are needed: a username or key containing ".." could climb out of the
            // output root, and a filename could climb out of the key folder. A rooted filename
            // makes Path.Combine drop the directory, which the second check also rejects. Either
            // case answers Forbidden before any file is probed.
            if (!IsInsideDirectory(outDirectory, directory) || !IsInsideDirectory(directory, requestedFile))
            {
                Logger.Debug("Get file (" + key + ", " + filename + "): " + username + "; forbidden");
                return FileResult.Forbidden;
            }
            // The file name is compared case-insensitively, but the version must equal "1.1"
            // exactly. When Message11.xml is absent the requested name is restored, so older
            // layouts keep working.
            if (filename.Equals("Message.xml", StringComparison.InvariantCultureIgnoreCase) && user.ProtocolVersion == "1.1")
            {
                requestedFile = Path.Combine(directory, "Message11.xml");
                if (!File.Exists(requestedFile))
                {
                    requestedFile = Path.Combine(directory, filename);
                }
            }
            // Direct hit in the output folder; everything after this resolves the name through the
            // message descriptor and the document cache.
            if (File.Exists(requestedFile))
            {
                Logger.Debug("Get file (" + key + ", " + filename + "): " + username + "; done");
                path = requestedFile;
                return FileResult.OK;
            }

            // Without the descriptor there is nothing to resolve the name against, so the result
            // is Forbidden and no error record is written.
            var oldFormatMessage = Path.Combine(directory, "Message.xml");
            if (!File.Exists(oldFormatMessage))
            {
                return FileResult.Forbidden;
            }


            // A null deserialization result is treated as a missing file and answered with
            // NotFound.
            var msg = Serializer.DeserializeFromFile<ExportInfo>(oldFormatMessage);
            if (msg == null)
            {
                userRepository.SaveObject(new ProtocolRecord()
                {
                    Action = "Получение файла: " + filename,
                    Type = ProtocolType.Error,
                    Address = address,
                    Commiter = user,
                    ExtendedInfo = "key: " + key + ", name:" + filename + ", username: " + username + ". Not found",
                    MessageKey = key
                }, session);
                Logger.Debug("Get file (" + key + ", " + filename + "): " + username + "; not found");
                return FileResult.NotFound;
            }
            // Resources are matched on UniqueName, ignoring case.
            var resource = msg.Header.ResourceList.Resource.FirstOrDefault(r => r.UniqueName.ToLower() == filename.ToLower());
            // An unlisted ".pdf" name falls back to the first resource whose name starts with the
            // name minus ".pdf". For example, "scan.pdf" matches "scan.tif", and it also matches
            // any other name beginning with "scan".
            if (resource == null && filename.ToLower().EndsWith(".pdf"))
            {
                var nameWithoutExtensiotn = filename.Substring(0, filename.Length - 4).ToLower();
                resource = msg.Header.ResourceList.Resource.FirstOrDefault(r => r.UniqueName.ToLower().StartsWith(nameWithoutExtensiotn));
            }
            if (resource == null)
            {
                userRepository.SaveObject(new ProtocolRecord()
                {
                    Action = "Получение файла: " + filename,
                    Type = ProtocolType.Error,
                    Address = address,
                    Commiter = user,
                    ExtendedInfo = "key: " + key + ", name:" + filename + ", username: " + username + ". Not found",
                    MessageKey = key
                }, session);
                Logger.Debug("Get file (" + key + ", " + filename + "): " + username + "; not found");
                return FileResult.NotFound;
            }

            Document document = null;
            // The loop does not break, so when several documents reference the resource UID, the
            // last one in the list wins.
            foreach (var doc in msg.DocumentList.Document)
            {
                var fmsg = doc.File.FirstOrDefault(f => f.ResourceID == resource.UID);
                if (fmsg != null)
                    document = doc;
            }

            // With no owning document the record says "Not found", but the method returns
            // Forbidden.
            if (document == null)
            {
                userRepository.SaveObject(new ProtocolRecord()
                {
                    Action = "Получение файла: " + filename,
                    Type = ProtocolType.Error,
                    Address = address,
                    Commiter = user,
                    ExtendedInfo = "key: " + key + ", name:" + filename + ", username: " + username + ". Not found",
                    MessageKey = key
                }, session);
                Logger.Debug("Get file (" + key + ", " + filename + "): " + username + "; not found");
                return FileResult.Forbidden;
            }

            // Builds the cache path cacheDir/prj-or-doc/LID/filename, with Project documents under
            // "prj" and all others under "doc". The requested filename is used, not the matched
            // resource's UniqueName, so the pdf fallback above only succeeds if the cache holds
            // the file under the requested name.
            path = Path.Combine(SettingsHelper.GetCacheDir(settings.RequestCreateSettings), document.Type == DocumentType.Project ? "prj" : "doc");
            path = Path.Combine(path, document.LID);
            path = Path.Combine(path, filename);

            // A nonzero lid makes the existence check wait until SettingsHelper.WaitForFileInCache
            // returns; a zero lid skips the wait.
            var lid = SettingsHelper.GetFileLid(filename);
            if (lid != 0)
            {
                SettingsHelper.WaitForFileInCache(lid);
            }

            // Gone means the message lists the file but the cache does not hold it; path still
            // carries the expected cache location.
            if (!File.Exists(path))
            {
                return FileResult.Gone;
            }

            Logger.Debug("Get file (" + key + ", " + filename + "): " + username + "; done");
            return FileResult.OK;
        }

        /// <summary>
        /// Looks a file up in the document cache by document id, trying cacheDir/prj/docId first
        /// and cacheDir/doc/docId second. From the combine below onward, fileName keeps the joined
        /// path; it is cleared only when the containment check fails.
        /// </summary>
        public static FileResult GetFileByDocId(string docId, string filename, string username, User user, ISession session,
                                                MobileChiefSettings settings, string address, out string fileName)
        {
            fileName = "";

            Logger.Debug("GetFileByDocId (" + docId + ", " + filename + "): " + username);

            var userRepository = new UserRepository();
            userRepository.SaveObject(new ProtocolRecord()
            {
                Action = "Получение файла из кэша: " + filename,
                Type = ProtocolType.Info,
                Address = address,
                Commiter = user,
                ExtendedInfo = "docId: " + docId + ", name:" + filename + ", username: " + username
            }, session);
            var directory = SettingsHelper.GetCacheDir(settings.RequestCreateSettings);
            directory = Path.Combine(directory, "prj");
            directory = Path.Combine(directory, docId);
            // The "prj" folder is tried first, so it takes priority when both folders exist for
            // the same docId.
            if (!Directory.Exists(directory))
            {
                directory = SettingsHelper.GetCacheDir(settings.RequestCreateSettings);
                directory = Path.Combine(directory, "doc");
                directory = Path.Combine(directory, docId);
            }
            if (!Directory.Exists(directory))
            {
                userRepository.SaveObject(new ProtocolRecord()
                {
                    Action = "Получение файла из кэша: " + filename,
                    Type = ProtocolType.Error,
                    Address = address,
                    Commiter = user,
                    ExtendedInfo = "docId: " + docId + ", name:" + filename + ", username: " + username + ". Not found",
                }, session);
                Logger.Debug("GetFileByDocId (" + docId + ", " + filename + "): " + username + "; not found");
                return FileResult.NotFound;
            }

            fileName = System.IO.Path.Combine(directory, filename);
            // A docId or filename containing ".." could escape the cache or the document folder.
            // Here that answers NotFound, not Forbidden, and writes no error record.
            if (!IsInsideDirectory(SettingsHelper.GetCacheDir(settings.RequestCreateSettings), directory)
                || !IsInsideDirectory(directory, fileName))
            {
                fileName = "";
                return FileResult.NotFound;
            }
            if (!File.Exists(fileName))
            {
                return FileResult.NotFound;
            }

            // Unlike GetFile, the wait happens after the existence check, so it only delays an OK
            // answer.
            var lid = SettingsHelper.GetFileLid(filename);
            if (lid != 0)
            {
                SettingsHelper.WaitForFileInCache(lid);
            }

            Logger.Debug("GetFileByDocId (" + docId + ", " + filename + "): " + username + "; done");


            return FileResult.OK;
        }


        /// <summary>
        /// Looks in NewsDir/key first and then in MeetingAttachmentsDir/key. baseDirectory follows
        /// whichever folder was chosen, so the containment check compares against the matching
        /// root.
        /// </summary>
        public static FileResult GetAttachment(string key, string filename, string address, User user, string username,
            ISession session, MobileChiefSettings settings, out string fileName)
        {
            fileName = "";
            Logger.Debug("Get attachment: " + key + ", " + filename);

            var userRepository = new UserRepository();
            userRepository.SaveObject(new ProtocolRecord()
            {
                Action = "Получение приложения: " + filename,
                Type = ProtocolType.Info,
                Address = address,
                Commiter = user,
                ExtendedInfo = "key: " + key + ",  name:" + filename + ", username: " + username,
                MessageKey = key
            }, session);

            var baseDirectory = SettingsHelper.GetNewsDir(settings.RequestCreateSettings);
            var directory = Path.Combine(baseDirectory, key);
            if (!Directory.Exists(directory))
            {
                baseDirectory = SettingsHelper.GetMeetingAttachmentsDir(settings.RequestCreateSettings);
                directory = Path.Combine(baseDirectory, key);
                if (!Directory.Exists(directory))
                {
                    userRepository.SaveObject(new ProtocolRecord()
                    {
                        Action = "Получение приложения: " + filename,
                        Type = ProtocolType.Error,
                        Address = address,
                        Commiter = user,
                        ExtendedInfo = "key: " + key + ",  name:" + filename + ", username: " + username + ". Not found",
                        MessageKey = key
                    }, session);
                    return FileResult.NotFound;
                }
            }

            fileName = Path.Combine(directory, filename);
            Logger.Debug("fileName: " + fileName);

            if (!IsInsideDirectory(baseDirectory, directory) || !IsInsideDirectory(directory, fileName))
            {
                fileName = "";
                return FileResult.NotFound;
            }

            // When the file is not directly in the key folder, one level of subfolders is searched
            // and the first match in Directory.GetDirectories order wins. Each candidate is
            // checked for containment again. If nothing matches, fileName is left at the last path
            // tried while the result is NotFound.
            if (!File.Exists(fileName))
            {
                var found = false;
                foreach (var hid in Directory.GetDirectories(directory))
                {
                    fileName = Path.Combine(hid, filename);
                    Logger.Debug("fileName: " + fileName);
                    if (IsInsideDirectory(hid, fileName) && File.Exists(fileName))
                    {
                        Logger.Debug("fileName found");
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    userRepository.SaveObject(new ProtocolRecord()
                    {
                        Action = "Получение приложения: " + filename,
                        Type = ProtocolType.Error,
                        Address = address,
                        Commiter = user,
                        ExtendedInfo = "key: " + key + ",  name:" + filename + ", username: " + username + ". Not found",
                        MessageKey = key
                    }, session);
                    return FileResult.NotFound;
                }
            }

            return FileResult.OK;
        }

        /// <summary>
        /// Normalises both paths with Path.GetFullPath, which resolves "." and ".." against the
        /// current directory, and treats null or empty input as ".". Trailing separators are
        /// trimmed, and the comparison ignores case. The result is true when the paths are equal or
        /// the path starts with the root plus a separator. For example, with root "data", "data\x"
        /// passes while "data2\x" fails. Characters that are invalid in a path make GetFullPath
        /// throw to the caller.
        /// </summary>
        private static bool IsInsideDirectory(string baseDirectory, string path)
        {
            var root = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var fullPath = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return fullPath.Equals(root, StringComparison.OrdinalIgnoreCase)
                || fullPath.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Список пользователей
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        public static Users GetUsers(ISession session)
        {
            // Chiefs are listed first with no parent id; each chief's workers follow, tagged with
            // that chief's Id as a string.
            var userRepository = new UserRepository();
            var users = new List<RegisteredUser>();
            var chiefs = userRepository.GetChiefs(null, null, null, null, false, session, null);

            users.AddRange(chiefs.Select(c => c.ToRegisteredUser(null, session)));
            foreach (var chief in chiefs)
            {
                // Workers who are chiefs themselves are skipped, since they are already listed. A
                // worker under two chiefs appears twice, once with each parent id.
                users.AddRange(chief.Workers.Where(w => chiefs.All(c => c.UserId != w.UserId))
                    .Select(c => c.ToRegisteredUser(chief.Id.ToString(), session)));
            }
            Logger.Debug("GetUsers done");
            // The timestamp is the latest Changed value among the listed users, or the current
            // time when the list is empty.
            var timestamp = users.Count == 0 ? DateTime.Now : users.Max(u => u.Changed);
            return new Users()
            {
                User = users,
                Timestamp = timestamp
            };
        }

        /// <summary>
        /// Получить список папок пользователя
        /// </summary>
        /// <param name="user">Загружаемый пользователь</param>
        /// <param name="session">Сессия</param>
        public static Folders GetFolders(User user, ISession session)
        {
            var userRepository = new UserRepository();
            var v2 = new Folders();
            var folders = userRepository.GetFoldersForUser(user, session);
            // With no folders, Timestamp is DateTime.MinValue and Folder is left as Folders
            // initialises it.
            if (folders.Count > 0)
            {
                v2.Timestamp = folders.Max(i => i.Changed);
                v2.Folder = folders.Select(f => new Folder()
                {
                    Color = f.Color,
                    Comment = f.Comment,
                    Initial = f.Initial,
                    Name = f.Name,
                    Order = f.Order,
                    Style = f.Style
                }).ToList();
            }
            else
            {
                v2.Timestamp = DateTime.MinValue;
            }
            return v2;
        }

        /// <summary>
        /// Reads the whole stream into an exact-length array. A seekable stream is read from
        /// position 0 and its original position is restored in finally, even when reading throws. A
        /// non-seekable stream is read from wherever it currently stands.
        /// </summary>
        public static byte[] ReadToEnd(Stream stream)
        {
            long originalPosition = 0;

            if (stream.CanSeek)
            {
                originalPosition = stream.Position;
                stream.Position = 0;
            }

            try
            {
                byte[] readBuffer = new byte[4096];

                int totalBytesRead = 0;
                int bytesRead;

                while ((bytesRead = stream.Read(readBuffer, totalBytesRead, readBuffer.Length - totalBytesRead)) > 0)
                {
                    totalBytesRead += bytesRead;

                    // Once the buffer is full, one extra byte is probed before growing. For a
                    // 5000-byte stream, the first 4096 bytes fill the buffer, the probe returns
                    // byte 4097, and the buffer doubles to 8192 holding 4097 bytes. The next read
                    // adds 903, and the 5000 bytes are copied out at the end. For exactly 4096
                    // bytes the probe returns -1, the next Read asks for zero bytes and returns 0,
                    // and the loop ends.
                    if (totalBytesRead == readBuffer.Length)
                    {
                        int nextByte = stream.ReadByte();
                        if (nextByte != -1)
                        {
                            byte[] temp = new byte[readBuffer.Length * 2];
                            Buffer.BlockCopy(readBuffer, 0, temp, 0, readBuffer.Length);
                            Buffer.SetByte(temp, totalBytesRead, (byte)nextByte);
                            readBuffer = temp;
                            totalBytesRead++;
                        }
                    }
                }

                byte[] buffer = readBuffer;
                // A copy is made only when the buffer is not exactly full, so a stream whose
                // length equals the buffer size is returned without copying.
                if (readBuffer.Length != totalBytesRead)
                {
                    buffer = new byte[totalBytesRead];
                    Buffer.BlockCopy(readBuffer, 0, buffer, 0, totalBytesRead);
                }
                return buffer;

            }
            finally
            {
                if (stream.CanSeek)
                {
                    stream.Position = originalPosition;
                }
            }
        }

        /// <summary>
        /// Builds the message list for a user. It carries the timestamps of the reference
        /// dictionaries, folders and users, plus text data for notification parcels and HttpInfo
        /// entries for the others. When the user directory is missing, empty lists are returned
        /// with no timestamps set and no protocol record written.
        /// </summary>
        public static Messages GetMessages(User user, string userName, MobileChiefSettings settings,
            CompilerResults cr, ISession session)
        {
            var directory = Types.Utils.GetUserDirectory(settings, user, userName);
            var v12 = new Messages
            {
                HttpInfo = new List<HttpInfo>(),
                Data = new List<string>()
            };
            if (!Directory.Exists(directory))
            {
                Logger.Debug("GetMessageListV11 done");
                return v12;
            }
            var parcelDao = new ParcelRepository();
            var userRepository = new UserRepository();
            userRepository.SaveObject(new ProtocolRecord()
            {
                Action = "Получение списка сообщений: " + userName,
                Type = ProtocolType.Info,
                Address = HttpContext.Current?.Request.UserHostAddress, // no HTTP request in the service (WebSocket)
                Commiter = user,
                ExtendedInfo = (user != null).ToString()
            }, session);
            // Each dictionary's Timestamp is copied into the matching property below so the client
            // can compare it with its cached copy.
            var dictionaryFromDatabase = Types.Utils.GetDictionaryFromDatabase("VISA_TYPE", userRepository, session, user);
            var dictionaryFromDatabase2 = Types.Utils.GetDictionaryFromDatabase("DEPARTMENT_LIST", userRepository, session, user);
            var dictionaryFromDatabase3 = Types.Utils.GetDictionaryFromDatabase("RESOLUTION_CATEGORY", userRepository, session, user);
            var dictionaryFromDatabase4 = Types.Utils.GetDictionaryFromDatabase("STTEXT_LIST", userRepository, session, user);
            var dictionaryFromDatabase5 = Types.Utils.GetDictionaryFromDatabase("STATUS_REPLY", userRepository, session, user);
            var foldersFromDatabase = Types.Utils.GetFoldersFromDatabase(userRepository, user, session);


            var chiefsChagedDate = userRepository.GetChiefsChagedDate(session);
            v12.DEPARTMENT_LIST = dictionaryFromDatabase2.Timestamp;
            v12.RESOLUTION_CATEGORY = dictionaryFromDatabase3.Timestamp;
            v12.STATUS_REPLY = dictionaryFromDatabase5.Timestamp;
            v12.STTEXT_LIST = dictionaryFromDatabase4.Timestamp;
            v12.VISA_TYPE = dictionaryFromDatabase.Timestamp;
            v12.FOLDERS = foldersFromDatabase.Timestamp;
            v12.USERS = chiefsChagedDate;

            // Only parcels in the Sent or Informed state are requested.
            var parcelList = parcelDao.GetAvailableParcels(userName, new[] { ParcelState.Sent, ParcelState.Informed }, session).ToList();

            var finishNotifications = parcelList.Where(p => p.FinishedNotification || p.WithdrawNotification);

            // A root parcel, one with an empty ParentId, counts as notified when any finish or
            // withdraw notification in the list has a ParentId equal to its key, compared as
            // lower-case strings. It is saved as Finished at once and so is skipped by the loop
            // below.
            var notifiedParcels = parcelList.Where(p => p.ParentId == Guid.Empty && finishNotifications.Any(f => f.ParentId.ToString().ToLower() == p.ParcelIdentifier.Key.ToLower()));
            foreach (var parcel in notifiedParcels)
            {
                parcel.State = ParcelState.Finished;
                parcelDao.SaveParcel(parcel, session);
            }

            // Parcels with a non-blank NotifyItem contribute message text; all others contribute
            // the HttpInfo.xml from their key folder under the user directory.
            foreach (var parcel in parcelList.Where(p => p.State != ParcelState.Finished))
            {
                if (parcel.NotifyItem != null && parcel.NotifyItem.EventType != EventType.Blank)
                {
                    try
                    {
                        var data = parcel.GetMessageText(cr, settings, false, userRepository, session);
                        // A null text is skipped without changing the parcel.
                        if (data != null)
                        {
                            v12.Data.Add(data);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A parcel whose text cannot be built is saved as Deleted, which takes it
                        // out of the Sent and Informed states requested above. The loop then goes
                        // on with the remaining parcels.
                        Logger.Error(ex.Message, ex);
                        parcel.State = ParcelState.Deleted;
                        parcelDao.SaveParcel(parcel, session);
                    }
                }
                else
                {
                    var directory2 = Path.Combine(directory, parcel.ParcelIdentifier.Key);
                    // A missing parcel folder or HttpInfo.xml skips that parcel silently, with no
                    // record or log entry.
                    if (!Directory.Exists(directory2))
                    {
                        continue;
                    }

                    var httpInfoFile = Path.Combine(directory2, "HttpInfo.xml");
                    if (!File.Exists(httpInfoFile))
                    {
                        continue;
                    }

                    var httpInfo = Serializer.DeserializeFromFile<HttpInfo>(httpInfoFile);
                    v12.HttpInfo.Add(httpInfo);
                }
            }

            Logger.Debug("GetMessageListV11 done");
            return v12;
        }
    }
}
