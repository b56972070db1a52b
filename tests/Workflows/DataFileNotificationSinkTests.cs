/*
 * Checks how the sink job routes HttpIn messages by service subject. A subject listed in the
 * settings leads to a parser workflow instance that points at a copy of the message under TEMP. An
 * unlisted subject is moved to the Spam folder.
 */
using System.IO;
using System.Linq;
using NUnit.Framework;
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
                string inDir = Path.GetDirectoryName(run.Incoming("known", "ServiceSubject:MOBREPLY"));
                run.Incoming("spam", "ServiceSubject:UNKNOWN1");
                run.Start(WorkflowRun.SinkJob);
                string spam = Path.Combine(run.Settings.StorageDir, "Spam", "spam");
                // The wait ends only when both outcomes exist: the Spam folder and a WF_INSTANCE
                // row with ISN_PROCESS_TYPE 2. This way the assertions below don't race the
                // engine.
                WaitFor(() => Directory.Exists(spam) && Rows(run.Data(), "WF_INSTANCE", "ISN_PROCESS_TYPE", 2).Any());

                FileAssert.Exists(Path.Combine(spam, "Email.qry"));
                string tmp = Path.Combine(run.Settings.StorageDir, "TEMP", Path.GetFileName(inDir), "known");
                FileAssert.Exists(Path.Combine(tmp, "Email.qry"));
                StringAssert.Contains("<EmailFileSourcePath>" + tmp + "</EmailFileSourcePath>", (string)Rows(run.Data(), "WF_INSTANCE", "ISN_PROCESS_TYPE", 2)[0].Attribute("PARAMS"));
            }
        }
    }
}
