/*
 * Builds one isolated engine run for a workflow test. The constructor creates a fresh data file
 * opened in the run's own application domain, a temp storage folder and in-memory settings, and
 * Dispose tears all of it down. A test saves a chief and parcels, writes incoming messages, then
 * calls Start once with an edit of the data file. Start saves the settings and starts the engine.
 * Data and Reload read back what the engine did.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using NHibernate;
using SOLDEVO.Briefcase.Common.AdditionalTypes;
using SOLDEVO.Briefcase.WF;
using SOLDEVO.Briefcase.WF.Types;
using SOLDEVO.Briefcase.WF.Types.Events;
using System.Threading;
using System.Xml.Linq;
using Briraria.Delo96.WF.Services;
using SOLDEVO.Briefcase.Common;
using static SOLDEVO.Briefcase.Tests.Engine.EngineTests;

namespace SOLDEVO.Briefcase.Tests.Workflows
{
    /// <summary>
    /// The engine behind its licence gate (WorkflowManager.StartRuntime in its own domain, as in EngineTests)
    /// with the seed's 004 process types, on a data file of its own, and the briefcase settings saved to the
    /// entity database with StorageDir/HttpStorageDir in a temp folder.
    /// </summary>
    public sealed class WorkflowRun : IDisposable
    {
        static string Dir { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        /// <summary>
        /// Storage gets a new GUID-named folder under the temp path for each instance, before the
        /// constructor body runs.
        /// </summary>
        public readonly string DataFile, Storage = Path.Combine(Path.GetTempPath(), "wfrun-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Eight hex characters of a new GUID. It goes into the chief's address and into test texts
        /// to tell this run's data apart.
        /// </summary>
        public readonly string Tag = Guid.NewGuid().ToString("N").Substring(0, 8);
        public readonly AppDomain Domain;
        public readonly MobileChiefSettings Settings;
        WorkflowManager _manager;

        public WorkflowRun(string name)
        {
            DataFile = Path.Combine(Dir, name + ".xml");
            // Any file left by an earlier run with the same name is deleted before the domain is
            // created and the data opened.
            File.Delete(DataFile);
            Domain = AppDomainHelper.CreateInitializedAppDomain(name, WriteConfig(name));
            Domain.DoCallBack(OpenData);
            Directory.CreateDirectory(Storage);
            Settings = new MobileChiefSettings
            {
                Version = "9." + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"), StorageDir = Path.Combine(Storage, "Storage"),
                HttpStorageDir = Path.Combine(Storage, "Http"), InstallDate = DateTime.Today.AddYears(-1), UpdateDate = DateTime.Today,
                InitializingDate = DateTime.Today, ReceivePeriod = 1, LivePeriod = 1, CleanPeriod = 1, WaitDeliveredPeriod = 1,
                SendingAttemptsCount = 1, DoNotUseMail = true, BounceAddress = "technolog@test.local", SendNotificationsWithNoAttachments = true, WriteSentProtocol = true, WriteReceivedProtocol = true, AccumulateStatistics = true,
                Pop3Server = new Pop3ServerSettings { Host = "127.0.0.1" }, SmtpServer = new SmtpServerSettings { Host = "127.0.0.1" }
            };
            // Only these two subjects map to parser workflows. Any other subject in HttpIn, such
            // as UNKNOWN1 in the sink test, has no entry here.
            Settings.WorkflowList = new List<WorkflowSettings>
            {
                new WorkflowSettings { ServiceId = Guid.NewGuid().ToString(), ServiceSubject = "MOBREPLY", ProcessTypeName = "SOLDEVO.Briefcase.WF.EmailProcessingWorkflow" },
                new WorkflowSettings { ServiceId = Guid.NewGuid().ToString(), ServiceSubject = "MOBINQRY", ProcessTypeName = "SOLDEVO.Briefcase.WF.InquiryProcessingOfChiefWorkflow" }
            };
        }

        /// <summary>A chief of the seed's department (ISN_NODE 3, DUE 0.1.2.) with an address of this run.</summary>
        public Chief Chief(Action<Chief> setup = null)
        {
            var repo = new UserRepository();
            var department = new Department { Id = 3, Due = "0.1.2.", IsNode = true, Name = "Иванов И.И. - директор", Changed = DateTime.Today };
            repo.SaveObject(department);
            var chief = new Chief { Name = "Иванов И.И.", Email = "ivanov" + Tag + "@test.local", Id = 3, UserId = 2, Department = department };
            // All four action flags are set first and setup runs after them, so a test can turn
            // one off before the chief is saved.
            chief.ActionResProject = chief.ActionVisa = chief.ActionSign = chief.ActionForward = true;
            if (setup != null) setup(chief);
            using (var session = NHibernateHelper.OpenSession())
            {
                // Earlier chiefs with Id 3 and their parcels are removed before saving, so the run
                // has one chief for that department.
                RemoveChiefs(session);
                repo.SaveChief(chief, session, false);
            }
            return chief;
        }

        static void RemoveChiefs(ISession session)
        {
            var parcels = new SOLDEVO.Briefcase.WF.ParcelRepository();
            foreach (var parcel in parcels.GetParcels(session).Where(p => p.NotifyItem.Chief != null && p.NotifyItem.Chief.Id == 3).ToList()) parcels.DeleteParcel(parcel, session);
            var repo = new UserRepository();
            foreach (var old in repo.GetChiefs(null, null, null, null, false, session).Where(c => c.Id == 3).ToList()) repo.RemoveChief(old, session);
        }

        /// <summary>A message from the chief's device under HttpIn/&lt;address&gt;/&lt;name&gt;: Email.qry with the subject line, and an Operation.xml.</summary>
        public string Incoming(string name, string subject, Operation operation = null)
        {
            // The address folder must equal the Email set in Chief(), since both are built from
            // the same Tag.
            string dir = Path.Combine(Settings.HttpStorageDir, "IN", "ivanov" + Tag + "@test.local", name);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "Email.qry"), subject + "\r\n");
            if (operation != null) Serializer.SerializeToXml(operation, Path.Combine(dir, "Operation.xml"));
            return dir;
        }

        /// <summary>Starts DataFileNotificationSinkWorkflow as a job, which hands incoming messages to the parser workflows.</summary>
        public static void SinkJob(XDocument doc)
        {
            Config(doc, 1, "<Configuration><Start><Job id=\"1\"/></Start></Configuration>");
        }

        /// <summary>A parcel sent to the chief (as RequestCreateWorkflow and the service leave it).</summary>
        public Parcel Parcel(Chief chief, EventType type, int entityIsn, int subEntityIsn)
        {
            var parcel = new Parcel
            {
                ParcelIdentifier = new ParcelIdentifier { Key = Guid.NewGuid().ToString(), Adressee = chief.Email }, State = ParcelState.Sent,
                NotifyItem = new NotifyItem { Chief = chief, ChiefUserId = chief.UserId, EventType = type,
                    Event = new UserEvent { EntityIsn = entityIsn, SubEntityIsn = subEntityIsn, EntityNum = "N-" + Tag, EventDate = DateTime.Today } }
            };
            using (var session = NHibernateHelper.OpenSession()) new ParcelRepository().SaveParcel(parcel, session);
            return parcel;
        }

        public Parcel Reload(Parcel parcel)
        {
            // A new session reads the parcel by key and addressee, so changes the engine made from
            // its own domain are seen.
            using (var session = NHibernateHelper.OpenSession()) return new ParcelRepository().GetParcel(parcel.ParcelIdentifier.Key, parcel.ParcelIdentifier.Adressee, session);
        }

        public XDocument Data()
        {
            // The engine may be writing the file, so a failed load is retried every 100 ms. The
            // 22nd failure (i = 21) rethrows, after about 2.1 s of sleeping.
            for (int i = 0; ; i++)
                try { return XDocument.Load(DataFile); }
                catch (Exception) { if (i > 20) throw; Thread.Sleep(100); }
        }

        /// <summary>Saves the settings, edits the data file (e.g. a process config, an event) and starts the engine.</summary>
        public void Start(Action<XDocument> edit)
        {
            // Settings reach the database only here, so a test can change them after construction
            // and before Start.
            using (var session = NHibernateHelper.OpenSession()) new UserRepository().SaveSettings(Settings, session);
            XDocument doc = XDocument.Load(DataFile);
            edit(doc);
            doc.Save(DataFile);
            // The manager is created in the run's domain and kept for Dispose. A second Start
            // would replace that reference.
            _manager = AppDomainHelper.CreateInAppDomain<WorkflowManager>(Domain, null);
            _manager.StartRuntime("DeloWF");
        }

        /// <summary>Sets the configuration of a seed process type (1..6).</summary>
        public static void Config(XDocument doc, int processType, string contents)
        {
            // Only the first row with the given ISN_PROCESS_TYPE is changed. An absent type makes
            // the index throw.
            Rows(doc, "WF_PROCESS_CONFIG", "ISN_PROCESS_TYPE", processType)[0].SetAttributeValue("CONTENTS", contents);
        }

        public void Dispose()
        {
            // The runtime is stopped only if Start ran, and before the domain is unloaded.
            if (_manager != null) _manager.StopRuntime(false);
            AppDomain.Unload(Domain);
            using (var session = NHibernateHelper.OpenSession()) RemoveChiefs(session);
            // Deleting the storage is best effort. An IOException, such as a file still in use,
            // leaves the folder behind.
            try { Directory.Delete(Storage, true); } catch (IOException) { }
        }
    }
}
