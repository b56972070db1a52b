using System;
using System.IO;
using System.Linq;
using NUnit.Framework;
using SOLDEVO.Briefcase.Common.AdditionalTypes;
using SOLDEVO.Briefcase.WF;
using SOLDEVO.Briefcase.WF.Types;
using static SOLDEVO.Briefcase.Tests.Engine.EngineTests;

namespace SOLDEVO.Briefcase.Tests.Workflows
{
    /// <summary>EmailProcessingWorkflow, started (ADD_WF_INSTANCE) by the sink job for a message from the chief's device.</summary>
    [TestFixture]
    public class EmailProcessingTests
    {
        [Test]
        public void DeliveredStatusMarksTheParcelReceived()
        {
            using (var run = new WorkflowRun("wf-status"))
            {
                var parcel = run.Parcel(run.Chief(), EventType.Visa, 1, 2);
                run.Incoming("status", "ServiceSubject:MOBREPLY ARM: OK Key:" + parcel.ParcelIdentifier.Key);
                run.Start(WorkflowRun.SinkJob);
                WaitFor(() => run.Reload(parcel).State != ParcelState.Sent);
                Assert.AreEqual(ParcelState.Received, run.Reload(parcel).State);
            }
        }

        [Test]
        public void VisaAnswerSetsTheVisaAndSendsTheFinishedNotice()
        {
            using (var run = new WorkflowRun("wf-answer"))
            {
                var chief = run.Chief();
                var parcel = run.Parcel(chief, EventType.Visa, 1, 2);
                run.Incoming("answer", "ServiceSubject:MOBREPLY Key:" + parcel.ParcelIdentifier.Key, new Operation
                {
                    Action = ActionType.PROCESS_VISA,
                    Visa = new Visa { Comment = "Согласен, " + run.Tag, SignDate = DateTime.Now, VisaType = new VisaType { Id = "1" } }
                });
                run.Start(WorkflowRun.SinkJob);
                WaitFor(() => run.Reload(parcel).State == ParcelState.Finished);

                var visa = Rows(run.Data(), "PRJ_VISA_SIGN", "ISN_PRJ_VISA_SIGN", 2).Single();
                Assert.AreEqual("Согласен, " + run.Tag, (string)visa.Attribute("REP_TEXT"));
                Assert.IsNotNull(visa.Attribute("REP_DATE"));
                string outDir = Path.Combine(run.Settings.HttpStorageDir, "OUT", chief.Email);
                WaitFor(() => Directory.Exists(outDir) && Directory.GetFiles(outDir, "Operation.xml", SearchOption.AllDirectories).Any());
            }
        }
    }
}
