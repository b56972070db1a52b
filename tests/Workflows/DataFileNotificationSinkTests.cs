using System.IO;
using System.Linq;
using NUnit.Framework;
using SOLDEVO.Briefcase.Common;
using static SOLDEVO.Briefcase.Tests.Engine.EngineTests;

namespace SOLDEVO.Briefcase.Tests.Workflows
{
    /// <summary>DataFileNotificationSinkWorkflow started by the engine as a job, polling HttpIn.</summary>
    [TestFixture]
    public class DataFileNotificationSinkTests
    {
        [Test]
        public void KnownServiceStartsTheParserAndAnUnknownOneGoesToSpam()
        {
            using (var run = new WorkflowRun("wf-sink"))
            {
                run.Settings.WorkflowList = new System.Collections.Generic.List<WorkflowSettings> { new WorkflowSettings
                    { ServiceId = "6a1f3e0c-0d7e-4c1b-9a34-1b2c3d4e5f60", ServiceSubject = "MOBREPLY", ProcessTypeName = "SOLDEVO.Briefcase.WF.EmailProcessingWorkflow" } };
                string inDir = Path.Combine(run.Settings.HttpStorageDir, "IN", "ivanov" + run.Tag + "@test.local");
                foreach (var message in new[] { "known", "spam" })
                {
                    Directory.CreateDirectory(Path.Combine(inDir, message));
                    File.WriteAllText(Path.Combine(inDir, message, "Email.qry"), message == "known" ? "ServiceSubject:MOBREPLY\r\n" : "ServiceSubject:UNKNOWN1\r\n");
                }
                run.Start(doc => WorkflowRun.Config(doc, 1, "<Configuration><Start><Job id=\"1\"/></Start></Configuration>"));
                string spam = Path.Combine(run.Settings.StorageDir, "Spam", "spam");
                WaitFor(() => Directory.Exists(spam) && Rows(run.Data(), "WF_INSTANCE", "ISN_PROCESS_TYPE", 2).Any());

                FileAssert.Exists(Path.Combine(spam, "Email.qry"));
                string tmp = Path.Combine(run.Settings.StorageDir, "TEMP", Path.GetFileName(inDir), "known");
                FileAssert.Exists(Path.Combine(tmp, "Email.qry"));
                StringAssert.Contains("<EmailFileSourcePath>" + tmp + "</EmailFileSourcePath>", (string)Rows(run.Data(), "WF_INSTANCE", "ISN_PROCESS_TYPE", 2)[0].Attribute("PARAMS"));
            }
        }
    }
}
