/*
 * Runs as a background server process that, once per configured clean period, deletes aged
 * request, temporary, message and cache folders from disk and prunes old protocol, log and
 * statistics rows from the database. Run polls once a second until the static Stopped flag is set,
 * either by Stop or by an exception that escapes a pass, and IsStopped reports that the loop has
 * exited. Each cleanup pass first collects folder paths into one list from several scans with
 * different age rules. It then deletes them in a second step and finally opens a database session
 * for the row deletions. Settings are reread from ConverterService on every poll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLDEVO.Briefcase.Common;
using IServerProcess=SOLDEVO.Briefcase.Service.IServerProcess;
using System.IO;
using SOLDEVO.Briefcase.WF;
using log4net;
using System.Threading;
using SOLDEVO.Briefcase.WF.Helpers;
using NHibernate;

namespace SOLDEVO.Briefcase.Service
{
    public class FileCleaner : IServerProcess
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(FileCleaner));

        /// <summary>
        /// Start time of the last cleanup pass; the next pass is due once this plus CleanPeriod
        /// hours lies before now.
        /// </summary>
        private DateTime _lastExecuted;

        /// <summary>
        /// Static, so it is shared by every FileCleaner instance: Stop on any one of them ends the
        /// loop of all, and Run on any one clears it again.
        /// </summary>
        public static bool Stopped = false;
        /// <summary>
        /// Set only when Run exits, in its finally block, so a caller can wait on it after calling
        /// Stop.
        /// </summary>
        public bool IsStopped { get; private set; }

        public FileCleaner()
        {
            // A start value far in the past makes the first poll start a cleanup pass at once,
            // since adding CleanPeriod hours to it still lands before now.
            _lastExecuted = new DateTime(2001, 1, 1);
        }

        public void Run()
        {
            // Both flags are reset so the same FileCleaner can be run again after an earlier Stop.
            IsStopped = false;
            Stopped = false;
            try
            {
                while (!Stopped)
                {
                    // Read on every poll, so changed settings take effect on the next poll.
                    MobileChiefSettings settings = ConverterService.Settings;

                    DateTime now = DateTime.Now;

                    // Example: with CleanPeriod 6 and a last pass at 08:00, this stays false until
                    // the first poll after 14:00.
                    if (_lastExecuted.AddHours(settings.CleanPeriod) < now)
                    {
                        // Recorded before the work starts, so the period is measured from the
                        // start of a pass, not its end.
                        _lastExecuted = now;
                        // Удаляем из папки запросов устаревшие записи
                        string requestDir = settings.RequestCreateSettings.GetHttpOutDir();
                        // The request folder holds one folder per chief, each holding one folder
                        // per request; a missing root just means there is nothing to scan.
                        string[] chiefDirs = Directory.Exists(requestDir) ? Directory.GetDirectories(requestDir) : new string[0];
                        var repository = new ParcelRepository();
                        var userRepository = new UserRepository();
                        // Paths are only collected here and deleted together later; the same path
                        // may be added more than once, which the Exists check at deletion absorbs.
                        var toDelete = new List<string>();
                        foreach (string chiefDir in chiefDirs)
                        {
                            string[] directories = Directory.GetDirectories(chiefDir);
                            foreach (string directory in directories)
                            {
                                var dirInfo = new DirectoryInfo(directory);
                                string httpFile = Path.Combine(directory, "HttpInfo.xml");
                                // Folders without HttpInfo.xml are skipped, since both the age
                                // test and the parcel lookup come from that file.
                                if (!File.Exists(httpFile)) continue;

                                try
                                {
                                    var info = Serializer.DeserializeFromFile<HttpInfo>(httpFile);
                                    // Age comes from the date stored in the file, not from the
                                    // folder: with LivePeriod 3, a request dated on the 1st
                                    // expires after that time on the 4th.
                                    if (info.Date.AddDays(settings.LivePeriod) < now)
                                    {
                                        // A separate session is opened and disposed for each
                                        // expired request.
                                        using (var session = NHibernateHelper.OpenSession())
                                        {
                                            Parcel parcel = repository.GetParcel(info.Key, info.UserAddress, session);
                                            // The folder is removed only if no parcel matches the
                                            // key and user address, or if the parcel state is
                                            // Delivered or ordered after it; expired folders of
                                            // undelivered parcels are kept.
                                            if (parcel == null || parcel.State >= ParcelState.Delivered)
                                            {
                                                toDelete.Add(directory);
                                                // The matching output folder uses the same chief and
                                                // request folder names under the out directory, e.g.
                                                // httpOut/A/R pairs with out/A/R.
                                                string outDir = Path.Combine(
                                                    Path.Combine(settings.RequestCreateSettings.GetOutDir(),
                                                                 dirInfo.Parent.Name), dirInfo.Name);
                                                if (Directory.Exists(outDir))
                                                    toDelete.Add(outDir);
                                            }
                                        }
                                    }
                                }
                                catch (Exception exc)
                                {
                                    // An unreadable HttpInfo.xml or a failing lookup only skips
                                    // that one folder; the scan goes on.
                                    Logger.Error(exc.Message, exc);
                                }
                            }
                        }

                        if(Directory.Exists(settings.RequestCreateSettings.GetTmpLettersDir()))
                        {
							var tmpDirs = Directory.GetDirectories(settings.RequestCreateSettings.GetTmpLettersDir());
							// Direct children of the temporary letters folder are collected when
							// their folder creation time is more than LivePeriod days old.
							toDelete.AddRange(from tmpDir in tmpDirs select new {dirInfo = new DirectoryInfo(tmpDir), tmpDir} into a where a.dirInfo.CreationTime.AddDays(settings.LivePeriod) < now select a.tmpDir);
                        }

                        if (Directory.Exists(settings.RequestCreateSettings.GetInDir()))
                        {
                        	var tmpDirs = Directory.GetDirectories(settings.RequestCreateSettings.GetInDir());
                            // The same rule applies to the direct children of the in folder.
                            toDelete.AddRange(from tmpDir in tmpDirs select new {dirInfo = new DirectoryInfo(tmpDir), tmpDir} into a where a.dirInfo.CreationTime.AddDays(settings.LivePeriod) < now select a.tmpDir);
                        }

                        if (Directory.Exists(settings.RequestCreateSettings.GetOutDir()))
                        {
                            string[] chiefDirs1 = Directory.GetDirectories(settings.RequestCreateSettings.GetOutDir());
                            // Out, Tmp and Messages use the two-level chief/request layout with a
                            // fixed one-day limit on the request folder's creation time,
                            // independent of LivePeriod; only request folders are listed, and the
                            // chief folders stay.
                            toDelete.AddRange((from requestDir1 in
                                                   (from chiefDir in chiefDirs1
                                                    from requestDir2 in Directory.GetDirectories(chiefDir)
                                                    select new {chiefDir, inDir = requestDir2})
                                               select new {requestDir1, dirInfo = new DirectoryInfo(requestDir1.inDir)}
                                               into a
                                              where a.dirInfo.CreationTime.AddDays(1) < now
                                              select a.requestDir1.inDir).ToArray());
                        }

                        if (Directory.Exists(settings.RequestCreateSettings.GetTmpDir()))
                        {
                            string[] chiefDirs1 = Directory.GetDirectories(settings.RequestCreateSettings.GetTmpDir());
                            toDelete.AddRange((from requestDir1 in
                                                   (from chiefDir in chiefDirs1
                                                    from requestDir2 in Directory.GetDirectories(chiefDir)
                                                    select new {chiefDir, inDir = requestDir2})
                                               select new {requestDir1, dirInfo = new DirectoryInfo(requestDir1.inDir)}
                                               into a
                                              where a.dirInfo.CreationTime.AddDays(1) < now
                                              select a.requestDir1.inDir).ToArray());
                        }

                        if (Directory.Exists(settings.RequestCreateSettings.GetTmpInDir()))
                        {
                            string[] chiefDirs1 = Directory.GetDirectories(settings.RequestCreateSettings.GetTmpInDir());
                            // TmpIn uses the same two-level layout but keeps request folders for
                            // seven days.
                            toDelete.AddRange((from requestDir1 in
                                                   (from chiefDir in chiefDirs1
                                                    from requestDir2 in Directory.GetDirectories(chiefDir)
                                                    select new {chiefDir, inDir = requestDir2})
                                               select new {requestDir1, dirInfo = new DirectoryInfo(requestDir1.inDir)}
                                               into a
                                              where a.dirInfo.CreationTime.AddDays(7) < now
                                              select a.requestDir1.inDir).ToArray());
                        }

                        if (Directory.Exists(settings.RequestCreateSettings.GetTmpAddDir()))
                        {
                            string[] chiefDirs1 = Directory.GetDirectories(settings.RequestCreateSettings.GetTmpAddDir());
                            // TmpAdd uses the two-level layout with the LivePeriod limit.
                            toDelete.AddRange((from requestDir1 in
                                                   (from chiefDir in chiefDirs1
                                                    from requestDir2 in Directory.GetDirectories(chiefDir)
                                                    select new {chiefDir, inDir = requestDir2})
                                               select new {requestDir1, dirInfo = new DirectoryInfo(requestDir1.inDir)}
                                               into a
                                              where a.dirInfo.CreationTime.AddDays(settings.LivePeriod) < now
                                              select a.requestDir1.inDir).ToArray());
                        }

                        if (Directory.Exists(settings.RequestCreateSettings.GetMessagesDir()))
                        {
                            string[] chiefDirs1 = Directory.GetDirectories(settings.RequestCreateSettings.GetMessagesDir());
                            // Message folders are kept for one day, as in Out and Tmp.
                            toDelete.AddRange((from requestDir1 in
                                                   (from chiefDir in chiefDirs1
                                                    from requestDir2 in Directory.GetDirectories(chiefDir)
                                                    select new {chiefDir, inDir = requestDir2})
                                               select new {requestDir1, dirInfo = new DirectoryInfo(requestDir1.inDir)}
                                               into a
                                              where a.dirInfo.CreationTime.AddDays(1) < now
                                              select a.requestDir1.inDir).ToArray());
                        }
                        
                        if (Directory.Exists(settings.RequestCreateSettings.GetCacheDir()))
                        {
                            // Cache holds session folders with package folders inside; a package
                            // is removed only if it has no persistent marker file and has a
                            // timestamp file whose creation time is older than six LivePeriods.
                            string[] sessionDirs = Directory.GetDirectories(settings.RequestCreateSettings.GetCacheDir());
                            foreach (string sessionDir in sessionDirs)
                            {
                                string[] packageDirs = Directory.GetDirectories(sessionDir);
                                foreach (string packageDir in packageDirs)
                                {
                                    string persistentFile = Path.Combine(packageDir, "persistent");
                                    if (!File.Exists(persistentFile))
                                    {
                                        var timestampFile = new FileInfo(Path.Combine(packageDir, "timestamp"));
                                        if (timestampFile.Exists)
                                        {
                                            // Example: LivePeriod 5 gives a 30-day limit; packages
                                            // without a timestamp file are never collected here.
                                            if (timestampFile.CreationTime.AddDays(settings.LivePeriod*6) < now)
                                            {
                                                toDelete.Add(packageDir);
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Deletion is recursive and each path is tried on its own, so one locked
                        // folder does not stop the rest.
                        foreach (string dir in toDelete)
                        {
                            try
                            {
                                // Skips paths already gone, such as an output folder listed both
                                // by the request scan and by the out scan.
                                if (Directory.Exists(dir))
                                    Directory.Delete(dir, true);
                            }
                            catch (Exception exc)
                            {
                                Logger.Error(exc.Message, exc);
                            }
                        }
                        
                        // Удаляем из базы данных запись о доставке длиннее 7 дней
                        using (ISession session = NHibernateHelper.OpenSession())
                        {
                            // Each database cleanup runs in its own try, so a failure in one still
                            // lets the next run on the same session.
                            try
                            {
                                userRepository.DeleteProtocols(now.AddDays(-7), session);
                            }
                            catch
                            {
                            }
	                        try
	                        {
	                            userRepository.DeleteLogs(now.AddDays(-7), session);
	                        }
	                        catch
	                        {
	                        }
                            try {
                                // Statistics are kept for four months, longer than the seven days
                                // used for protocols and logs.
                                userRepository.DeleteStat(now.AddMonths(-4), session);
                            } catch {
                            }
                        }
                    }
                    // Stopped is checked only here at the top of the loop, so Stop takes effect
                    // within about a second unless a pass is in progress.
                    Thread.Sleep(1000);
                }
            }
            catch (Exception exc)
            {
                // Any exception escaping a pass, such as one from listing a folder outside the
                // per-folder try, ends the loop by setting Stopped.
                Logger.Error(exc.Message, exc);
                Stopped = true;
            }
            finally
            {
                // IsStopped is set whether Run ends through Stop or through an error.
                IsStopped = true;
            }
        }

        public void Stop()
        {
            // Only sets the shared flag; the loop notices it at its next check, and IsStopped
            // turns true once Run has returned.
            Stopped = true;
        }
    }
}
