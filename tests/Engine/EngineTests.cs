/*
 * Runs the workflow engine once, in its own application domain, against a freshly seeded XML data
 * file, and drives it through a fixed sequence: idle, a project edit, then resume, terminate and
 * delete requests. The data file is copied after each stage. Before the engine starts, RunEngine
 * writes process types, configurations and queued events straight into that file. The tests only
 * read the copies, so every one of them depends on the one-time setup having finished. The
 * exceptions are the watcher test, which uses its own domain and file, and the upgrade test, which
 * calls the manager after it has stopped. Static callbacks run inside the engine's domain through
 * DoCallBack, so values reach them through the domain's SetData/GetData slots rather than through
 * captured variables.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Briraria.Delo.App;
using Briraria.Delo.Common;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo96.WF.Services;
using NUnit.Framework;

namespace SOLDEVO.Briefcase.Tests.Engine
{
    /// <summary>
    /// The workflow engine (006) behind its licence gate, as the watcher would start it
    /// (WorkflowManager.StartRuntime in its own domain), on the document system stand-in's data,
    /// running the activities' example workflow (005): instance A starts on a project's event and
    /// waits for a change, B starts from a job and is suspended (it has no object), C waits 2 s.
    /// </summary>
    [TestFixture]
    public class EngineTests
    {
        /// <summary>
        /// Every process type the setup adds is given this workflow type name. The upgrade test
        /// expects the activity of a stored instance to have exactly this full type name.
        /// </summary>
        const string Example = "Briraria.Delo96.WF.Activities.Examples.ProjectApprovalWorkflow";
        static string Dir { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        /// <summary>
        /// The engine's domain writes this file, because WriteConfig names it as DeloWF.DataFile.
        /// The tests read it from their own domain while the engine may still be writing to it.
        /// </summary>
        static string DataFile { get { return Path.Combine(Dir, "engine-test.xml"); } }

        AppDomain _domain;
        WorkflowManager _manager;
        /// <summary>
        /// Copies of the data taken after each stage of RunEngine, in the order the fields are
        /// listed. The tests assert only against these copies and never against the live file.
        /// </summary>
        XDocument _idle, _changed, _resumed, _terminated, _deleted;

        static XDocument Data()
        {
            // Tries the load up to 22 times, sleeping 100 ms between tries; the 22nd failure, when
            // i is 21 and so i > 20, is rethrown. The other domain may be in the middle of writing
            // the file, so a single failed read is expected now and then.
            for (int i = 0; ; i++)
                try { return XDocument.Load(DataFile); }
                catch (Exception) { if (i > 20) throw; Thread.Sleep(100); }
        }

        internal static XElement[] Rows(XDocument doc, string table, string column = null, object value = null)
        {
            // A table is the set of root children named after it, and its columns are attributes.
            // With no column, every row is returned. Otherwise the attribute's string is compared
            // with value.ToString(), so value must be non-null whenever column is given, and a row
            // without the attribute never matches. Example: Rows(doc, "WF_INSTANCE",
            // "ISN_PROCESS_TYPE", 8) keeps the rows with ISN_PROCESS_TYPE="8".
            return doc.Root.Elements(table).Where(r => column == null || (string)r.Attribute(column) == value.ToString()).ToArray();
        }

        static XElement Instance(XDocument doc, int processType)
        {
            // Returns null when the process type has no instance, for example before the engine
            // has started one.
            return Rows(doc, "WF_INSTANCE", "ISN_PROCESS_TYPE", processType).FirstOrDefault();
        }

        static string State(int processType)
        {
            // Loads a new copy of the data on every call so that polling in WaitFor sees the
            // engine's progress. It returns null until the instance exists.
            XElement i = Instance(Data(), processType);
            return i == null ? null : (string)i.Attribute("STATE");
        }

        internal static void WaitFor(Func<bool> condition)
        {
            // Polls up to 300 times at 100 ms, about 30 seconds. The condition is then evaluated
            // once more, so a condition that turns true right at the end still passes.
            for (int i = 0; i < 300 && !condition(); i++) Thread.Sleep(100);
            Assert.IsTrue(condition(), "timed out");
        }

        internal static XElement Row(string table, params object[] columnValues)
        {
            XElement row = new XElement(table);
            // columnValues alternates column name and value. Example: Row("T", "A", 1, "B", 2)
            // gives <T A="1" B="2"/>. An odd count makes the last columnValues[i + 1] out of
            // range.
            for (int i = 0; i < columnValues.Length; i += 2) row.SetAttributeValue((string)columnValues[i], columnValues[i + 1]);
            return row;
        }

        static XElement ProcessType(int isn)
        {
            // All process types share library 2, which RunEngine adds, and the same workflow type
            // name. They differ only in their number.
            return Row("WF_PROCESS_TYPE", "ISN_PROCESS_TYPE", isn, "ISN_LIBRARY", 2, "PROCESS_TYPE_NAME", Example, "PROCESS_TYPE_DESCRIPTION", "Пример",
                "INSTANCE_LIMIT_TYPE", 0, "DELETE_COMPLETED", 0, "DELETED", 0);
        }

        static XElement Config(int isn, string contents)
        {
            // A configuration takes the same number as its process type, so configuration 7
            // belongs to process type 7. ISN_SERVICE 1 is the service that event subscription 1
            // belongs to.
            return Row("WF_PROCESS_CONFIG", "ISN_PROCESS_CONFIG", isn, "ISN_SERVICE", 1, "ISN_PROCESS_TYPE", isn, "KIND_OBJECT", 7, "CONTENTS", contents);
        }

        /// <summary>Runs in the engine's domain: opens the data (made from the seed when missing).</summary>
        internal static void OpenData()
        {
            Facade.Open("DELO");
            // Looks up the engine's user by the same id that WriteConfig sets as DeloWF.UserId.
            WorkContext.Current.Head.FetchScalar("wf_get_user_isn_by_user_id", "DELOWF");
            WorkContext.DropCurrent();
        }

        /// <summary>Runs in the engine's domain: someone edits project 1.</summary>
        static void ChangeProject()
        {
            Facade.Open("DELO");
            // Project 1 is the object of instance A's event (ISN#1). Saving this edit is the
            // change that A waits for.
            PRJ_RC_Entity prj = EntityHelper.LoadForEdit<PRJ_RC_Entity>(new PRJ_RC_Ref(1));
            // This text is the start of the annotation that
            // SearchScriptAndEditActivitiesRewriteTheAnnotation expects once the workflow has
            // appended its suffix.
            prj.ANNOTAT = "Проект приказа о поощрении (исправлен)";
            Changes changes = new Changes();
            changes.Put(prj);
            changes.Save();
            WorkContext.DropCurrent();
        }

        /// <summary>Runs in the engine's domain: the technologist requests an action on instance B.</summary>
        static void RequestAction()
        {
            Facade.Open("DELO");
            // B is registered third: the two events come before the job in a pass.
            WF_INSTANCE_Entity b = EntityHelper.Load<WF_INSTANCE_Entity>(new WF_INSTANCE_Ref(3));
            // Writes the instance back with its own id, state and message, so only
            // requested_action changes. The action's integer comes from the domain's "action"
            // slot, which Request fills.
            WorkContext.Current.Head.Execute("wf_instance_update", new CmdArguments("isn_instance", b.ISN_INSTANCE, "instance_id", b.INSTANCE_ID,
                "state", (int)b.STATE, "message", b.MESSAGE, "requested_action", (int)AppDomain.CurrentDomain.GetData("action")));
            WorkContext.DropCurrent();
        }

        void Request(WF_INSTANCE_ACTION action)
        {
            // The slot must be filled before DoCallBack, because the static callback reads it
            // inside the engine's domain.
            _domain.SetData("action", (int)action);
            _domain.DoCallBack(RequestAction);
        }

        /// <summary>The engine's settings (CustomAppSettings) for a data file name.xml, written to name.config.</summary>
        internal static string WriteConfig(string name)
        {
            // The one-second timer delay and interval keep the engine's polling, and so the test's
            // waits, short. DeloWF.DataFile ties the domain to name.xml in the base directory.
            string config = Path.Combine(Dir, name + ".config");
            File.WriteAllText(config, "<configuration><configSections><section name=\"CustomAppSettings\" type=\"Briraria.Delo.Common.Config.CustomAppSettings, Briraria.Delo\" />"
                + "</configSections><CustomAppSettings><add key=\"DeloWF.Alias\" value=\"DELO\" /><add key=\"DeloWF.ServiceName\" value=\"DeloWF.Local\" />"
                + "<add key=\"DeloWF.TimerDelay\" value=\"00:00:01\" /><add key=\"DeloWF.TimerInterval\" value=\"00:00:01\" /><add key=\"DeloWF.UserId\" value=\"DELOWF\" />"
                + "<add key=\"DeloWF.DataFile\" value=\"" + name + ".xml\" /></CustomAppSettings></configuration>");
            return config;
        }

        [OneTimeSetUp]
        public void RunEngine()
        {
            string config = WriteConfig("engine-test");
            // With the file gone, OpenData rebuilds it from the seed, so every run starts from the
            // same rows.
            File.Delete(DataFile);
            _domain = AppDomainHelper.CreateInitializedAppDomain("EngineTests", config);
            _domain.DoCallBack(OpenData);

            // The file is edited directly while the engine is not yet running, so the engine sees
            // these rows on its first pass.
            XDocument doc = XDocument.Load(DataFile);
            // The XElement constructor copies project 1. Changing its key and batch to 2 gives
            // instance C an object of its own.
            XElement prj2 = new XElement(Rows(doc, "PRJ_RC", "ISN_PRJ", 1)[0]);
            prj2.SetAttributeValue("ISN_PRJ", 2);
            prj2.SetAttributeValue("ISN_PRJ_BATCH", 2);
            // {0} is the project number in the event's object id, and {1} adds attributes to Visa.
            // Example: format(onEvent, 2, " wait=\"00:00:02\"") yields object_id="ISN#2" and <Visa
            // due="0.1.2." wait="00:00:02"/>.
            string onEvent = "<Configuration><Start><OnEvent kind_event=\"1\" kind_object=\"PRJ_RC\" object_id=\"ISN#{0}\"/></Start><Visa due=\"0.1.2.\"{1}/></Configuration>";
            // Process types 7 and 9 start on the two queued events, for projects 1 and 2 on
            // subscription 1. Process type 8 starts from job 1.
            doc.Root.Add(prj2,
                Row("EVNT_SUBSCRIPTION", "ISN_SUBSCRIPTION", 1, "ISN_SERVICE", 1),
                Row("WF_LIBRARY", "ISN_LIBRARY", 2, "STRONG_NAME", "Briraria.Delo96.WF.Activities"),
                ProcessType(7), Config(7, string.Format(onEvent, 1, "")),
                ProcessType(8), Config(8, "<Configuration><Start><Job id=\"1\"/></Start></Configuration>"),
                ProcessType(9), Config(9, string.Format(onEvent, 2, " wait=\"00:00:02\"")),
                Row("EVNT_QUEUE_ITEM", "ISN_SUBSCRIPTION", 1, "ISN_EVENT", 1, "KIND_EVENT", 1, "KIND_OBJECT", 7, "OBJECT_ID", "ISN#1", "DUE_DOCGROUP", "0.2."),
                Row("EVNT_QUEUE_ITEM", "ISN_SUBSCRIPTION", 1, "ISN_EVENT", 2, "KIND_EVENT", 1, "KIND_OBJECT", 7, "OBJECT_ID", "ISN#2", "DUE_DOCGROUP", "0.2."));
            doc.Save(DataFile);

            // The manager lives in the engine's domain, so every call on _manager crosses domains.
            _manager = AppDomainHelper.CreateInAppDomain<WorkflowManager>(_domain, null);
            _manager.StartRuntime("DeloWF");
            try
            {
                // A (instance 1) writes its subscription as it starts waiting, its state only when it then unloads.
                WaitFor(() => Rows(Data(), "WF_SUBSCRIPTION").Length == 2 && State(8) == "4" && Rows(Data(), "WF_INSTANCE_STATE", "ISN_INSTANCE", 1).Length == 1);
                _idle = Data();
                // The edit is made only after A is idle and subscribed; an edit made earlier could
                // come before A starts waiting for it.
                _domain.DoCallBack(ChangeProject);
                // A finishes because its project changed. C finishes because its two-second delay
                // runs out.
                WaitFor(() => State(7) == "5" && State(9) == "5");
                _changed = Data();
                Request(WF_INSTANCE_ACTION.Resume);
                // The message text and the state are both awaited, because after the resume
                // attempt B ends up in the same state it had before. Only the message shows that
                // the attempt took place.
                WaitFor(() => Instance(Data(), 8).Attribute("MESSAGE").Value.Contains("Попытка продолжить") && State(8) == "4");
                _resumed = Data();
                Request(WF_INSTANCE_ACTION.Terminate);
                WaitFor(() => State(8) == "6");
                _terminated = Data();
                Request(WF_INSTANCE_ACTION.Delete);
                WaitFor(() => Rows(Data(), "WF_INSTANCE", "ISN_INSTANCE", 3).Length == 0);
                _deleted = Data();
            }
            finally
            {
                // Runs in finally so that the runtime stops even when a wait times out.
                // StopRuntimeStopsTheRuntime checks the result.
                _manager.StopRuntime(false);
            }
        }

        [OneTimeTearDown]
        public void Unload()
        {
            // The domain stays loaded until every test has run, because the upgrade test still
            // calls _manager inside it.
            AppDomain.Unload(_domain);
        }

        /// <summary>Runs in a domain of its own: the engine's start, as its program does it.</summary>
        static void RunWatcher()
        {
            WorkflowWatcher watcher = new WorkflowWatcher();
            // The validation handler accepts only a service on 127.0.0.1.
            watcher.OnServiceValidating += delegate(string host, int port, string name) { return host == "127.0.0.1"; };
            watcher.Startup("DeloWF");
            // The watcher runs for two seconds. Shutdown is then requested and IsDown is polled
            // until it completes.
            Thread.Sleep(2000);
            watcher.Shutdown();
            while (!watcher.IsDown) Thread.Sleep(100);
        }

        [Test]
        public void WatcherFindsTheServiceAndTheLicenceCheckDisablesIt()
        {
            string config = Path.Combine(Dir, "engine-test.config");
            string watcherConfig = Path.Combine(Dir, "watcher-test.config");
            // The watcher gets a copy of the engine's settings that points at watcher-test.xml, so
            // it never touches the engine's data. Deleting that file makes it start from the seed.
            File.WriteAllText(watcherConfig, File.ReadAllText(config).Replace("engine-test.xml", "watcher-test.xml"));
            File.Delete(Path.Combine(Dir, "watcher-test.xml"));
            AppDomain domain = AppDomainHelper.CreateInitializedAppDomain("WatcherTest", watcherConfig);
            domain.DoCallBack(RunWatcher);
            AppDomain.Unload(domain);

            XElement service = XDocument.Load(Path.Combine(Dir, "watcher-test.xml")).Root.Element("WF_SERVICE");
            // The licence check is expected to leave the service row disabled and to write its
            // message to Errors.xml.
            Assert.AreEqual("0", service.Attribute("ENABLED").Value);
            StringAssert.Contains("Нарушение лицензии", File.ReadAllText(Path.Combine(Dir, "Errors.xml")));
        }

        [Test]
        public void EventStartsInstanceThatIsPersistedWhileItWaits()
        {
            XElement a = Instance(_idle, 7);
            // Single also checks that A has exactly one persisted state row.
            XElement state = Rows(_idle, "WF_INSTANCE_STATE", "ISN_INSTANCE", a.Attribute("ISN_INSTANCE").Value).Single();
            Assert.AreEqual("2", a.Attribute("STATE").Value);
            Assert.AreEqual("ISN#1", a.Attribute("OBJECT_ID").Value);
            Assert.AreEqual("1", state.Attribute("IS_BLOCKED").Value);
            Assert.IsNotNull(state.Attribute("NEXT_TIMER"));
            Assert.IsNotEmpty(state.Attribute("STATE_DATA").Value);
        }

        [Test]
        public void JobStartsOneInstanceAndItsFaultSuspendsIt()
        {
            XElement b = Instance(_idle, 8);
            Assert.AreEqual("4", b.Attribute("STATE").Value);
            // The job's id reaches the instance as a parameter.
            StringAssert.Contains("<id>1</id>", b.Attribute("PARAMS").Value);
            StringAssert.Contains("не связан с конкретным экземпляром", b.Attribute("MESSAGE").Value);
        }

        [Test]
        public void ExpiredDelayLoadsTheInstanceAgainAndItCompletes()
        {
            XElement c = Instance(_changed, 9);
            Assert.AreEqual("5", c.Attribute("STATE").Value);
            // A completed instance keeps no persisted state row.
            Assert.IsEmpty(Rows(_changed, "WF_INSTANCE_STATE", "ISN_INSTANCE", c.Attribute("ISN_INSTANCE").Value));
            Assert.AreEqual("7", Rows(_changed, "PRJ_RC", "ISN_PRJ", 2)[0].Attribute("PRJ_STAGE").Value);
        }

        [Test]
        public void ChangeOfTheObjectResumesTheWaitingInstance()
        {
            XElement a = Instance(_changed, 7);
            Assert.AreEqual("5", a.Attribute("STATE").Value);
            // The subscription row is removed once A has consumed the change.
            Assert.IsEmpty(Rows(_changed, "WF_SUBSCRIPTION", "ISN_INSTANCE", a.Attribute("ISN_INSTANCE").Value));
        }

        [Test]
        public void VisaActivitiesSendRecallAndSetTheConfiguredVisa()
        {
            // Only the visa for the configured person is checked. Single fails if that person has
            // none, or more than one.
            XElement visa = Rows(_changed, "PRJ_VISA_SIGN", "ISN_PRJ", 1).Single(v => v.Attribute("DUE_PERSON").Value == "0.1.2.");
            Assert.IsNotNull(visa.Attribute("RECEIVE_DATE"));
            Assert.AreEqual("Согласовано", visa.Attribute("NOTE").Value);
            Assert.IsNotNull(visa.Attribute("REP_DATE"));
        }

        [Test]
        public void RegistrationProtocolAndNotificationActivitiesWrite()
        {
            Assert.AreEqual("7", Rows(_changed, "PRJ_RC", "ISN_PRJ", 1)[0].Attribute("PRJ_STAGE").Value);
            Assert.AreEqual(1, Rows(_changed, "PROT", "REF_ISN", 1).Length);
            Assert.AreEqual("OPJV3", Rows(_changed, "NTFY_EVENT", "ISN_OBJECT", 1).Single().Attribute("CODE_OPERATION").Value);
        }

        [Test]
        public void SearchScriptAndEditActivitiesRewriteTheAnnotation()
        {
            Assert.AreEqual("Проект приказа о поощрении (исправлен) (виз: 2)", Rows(_changed, "PRJ_RC", "ISN_PRJ", 1)[0].Attribute("ANNOTAT").Value);
        }

        [Test]
        public void RequestedResumeTerminateAndDeleteActOnTheInstance()
        {
            Assert.AreEqual("4", Instance(_resumed, 8).Attribute("STATE").Value);
            Assert.AreEqual("0", Instance(_resumed, 8).Attribute("REQUESTED_ACTION").Value);
            Assert.AreEqual("6", Instance(_terminated, 8).Attribute("STATE").Value);
            Assert.IsEmpty(Rows(_deleted, "WF_INSTANCE", "ISN_INSTANCE", 3));
        }

        [Test]
        public void JobGetsANewInstanceOnceItsInstanceIsTerminated()
        {
            // Once instance 3 is deleted, job 1 gets exactly one new instance with another number.
            Assert.AreNotEqual("3", Rows(_deleted, "WF_INSTANCE", "ISN_PROCESS_TYPE", 8).Single().Attribute("ISN_INSTANCE").Value);
        }

        /// <summary>Upgrade code that ExecuteUpgrade runs: it looks at a stored instance's tree.</summary>
        public class UpgradeProbe
        {
            public void Run(IWorkflowUpgradeHelper helper)
            {
                // Runs in the engine's domain through ExecuteUpgrade. It takes the instance id
                // from the "upgrade" slot and reports the activity's type name in the "upgraded"
                // slot.
                Guid id = (Guid)AppDomain.CurrentDomain.GetData("upgrade");
                AppDomain.CurrentDomain.SetData("upgraded", helper.GetActivity(id).GetType().FullName);
            }
        }

        [Test]
        public void ExecuteUpgradeHandsStoredInstancesToTheUpgradeCode()
        {
            XElement b2 = Rows(_deleted, "WF_INSTANCE", "ISN_PROCESS_TYPE", 8).Single();
            // INSTANCE_ID holds the Guid's 16 bytes as Base64.
            _domain.SetData("upgrade", new Guid(Convert.FromBase64String(b2.Attribute("INSTANCE_ID").Value)));
            _manager.ExecuteUpgrade(typeof(UpgradeProbe).AssemblyQualifiedName, "Run");
            Assert.AreEqual(Example, _domain.GetData("upgraded"));
        }

        [Test]
        public void StopRuntimeStopsTheRuntime()
        {
            Assert.IsFalse(_manager.IsRuntimeActive);
        }
    }
}
