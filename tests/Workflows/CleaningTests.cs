/*
 * Runs the cleaning workflow through the engine as a job and checks what it deletes and what it
 * reports. The test builds a storage tree with old and new log files, old and new spam folders,
 * and an outgoing request folder for a parcel. Old backdates items so they count as aged. After
 * start it waits for a delivered.failed marker in the request folder, then checks that only the
 * aged items were removed.
 */
using System;
using System.IO;
using NUnit.Framework;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.Common.AdditionalTypes;
using static SOLDEVO.Briefcase.Tests.Engine.EngineTests;

namespace SOLDEVO.Briefcase.Tests.Workflows
{
    /// <summary>CleaningWorkflow started by the engine as a job over the storage folders.</summary>
    [TestFixture]
    public class CleaningTests
    {
        // Mono reports the older of a file's change and write times as its creation time.
        static string Old(string path, int hours)
        {
            if (Directory.Exists(path)) Directory.SetLastWriteTime(path, DateTime.Now.AddHours(-hours));
            else File.SetLastWriteTime(path, DateTime.Now.AddHours(-hours));
            // Returns the path, so a call can be used inline.
            return path;
        }

        [Test]
        public void OldLogsAndSpamAreRemovedAndAnUndeliveredParcelRaisesACollision()
        {
            using (var run = new WorkflowRun("wf-cleaning"))
            {
                var chief = run.Chief();
                var parcel = run.Parcel(chief, EventType.Visa, 1, 2);
                // LOG and Spam are folders under the storage directory that the cleaning run
                // scans.
                string log = Path.Combine(run.Settings.StorageDir, "LOG"), spam = Path.Combine(run.Settings.StorageDir, "Spam");
                Directory.CreateDirectory(Path.Combine(spam, "old"));
                Directory.CreateDirectory(Path.Combine(spam, "new"));
                Directory.CreateDirectory(log);
                File.WriteAllText(Path.Combine(log, "old.log"), "");
                File.WriteAllText(Path.Combine(log, "new.log"), "");
                Old(Path.Combine(log, "old.log"), 48);
                Old(Path.Combine(spam, "old"), 48);
                // Request folders live under OUT, then the chief's email, then the parcel key.
                string request = Path.Combine(run.Settings.HttpStorageDir, "OUT", chief.Email, parcel.ParcelIdentifier.Key);
                Directory.CreateDirectory(request);
                Serializer.SerializeToXml(new Request { Chief = chief, Subject = "Key:" + parcel.ParcelIdentifier.Key, EventType = EventType.Visa, IsnEntity = 1, IsnSubEntity = 2,
                    CollisionUsers = new System.Collections.Generic.List<User> { chief } }, Path.Combine(request, "Email.qry"));
                // The request is backdated only 2 hours, unlike the 48 hours for logs and spam.
                Old(request, 2);

                // Starts the run with a configuration whose Start element holds a single Job.
                run.Start(doc => WorkflowRun.Config(doc, 5, "<Configuration><Start><Job id=\"1\"/></Start></Configuration>"));
                // The delivered.failed file is the collision marker; the file checks below run
                // only after it appears.
                WaitFor(() => File.Exists(Path.Combine(request, "delivered.failed")));

                FileAssert.DoesNotExist(Path.Combine(log, "old.log"));
                FileAssert.Exists(Path.Combine(log, "new.log"));
                DirectoryAssert.DoesNotExist(Path.Combine(spam, "old"));
                DirectoryAssert.Exists(Path.Combine(spam, "new"));
            }
        }
    }
}
