/*
 * Drives the email-processing workflow end to end through a WorkflowRun. Every test seeds a chief
 * and a parcel, queues an incoming message whose subject carries the parcel's key (and, for
 * answers, an Operation), and starts the sink job. It then polls the reloaded parcel's state, the
 * stored rows, or the HTTP OUT folder until the workflow's effect appears.
 */
using System;
using System.Collections.Generic;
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
                // A status message carries no Operation, only the subject with the parcel key that
                // the workflow matches against.
                run.Incoming("status", "ServiceSubject:MOBREPLY ARM: OK Key:" + parcel.ParcelIdentifier.Key);
                run.Start(WorkflowRun.SinkJob);
                // Waiting for the state to leave Sent, rather than for Received, lets a wrong
                // final state fail the assertion below instead of timing out.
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
                var parcel = run.Parcel(chief, EventType.Visa, 1, 1);
                // The comment includes run.Tag, so the REP_TEXT check below can only match text
                // written by this run.
                run.Incoming("answer", "ServiceSubject:MOBREPLY Key:" + parcel.ParcelIdentifier.Key, new Operation
                {
                    Action = ActionType.PROCESS_VISA,
                    Visa = new Visa { Comment = "Согласен, " + run.Tag, SignDate = DateTime.Now, VisaType = new VisaType { Id = "1" } }
                });
                run.Start(WorkflowRun.SinkJob);
                WaitFor(() => run.Reload(parcel).State == ParcelState.Finished);

                var visa = Rows(run.Data(), "PRJ_VISA_SIGN", "ISN_PRJ_VISA_SIGN", 1).Single();
                Assert.AreEqual("Согласен, " + run.Tag, (string)visa.Attribute("REP_TEXT"));
                Assert.IsNotNull(visa.Attribute("REP_DATE"));
                // VisaType Id "1" from the answer is expected to land as ISN_VISA_TYPE "1" on the
                // visa row.
                Assert.AreEqual("1", (string)visa.Attribute("ISN_VISA_TYPE"));
                string outDir = Path.Combine(run.Settings.HttpStorageDir, "OUT", chief.Email);
                // The finished notice is an Operation.xml somewhere under the chief's OUT folder;
                // the subfolder name is not known in advance, so all directories are searched.
                WaitFor(() => Directory.Exists(outDir) && Directory.GetFiles(outDir, "Operation.xml", SearchOption.AllDirectories).Any());
            }
        }

        [Test]
        public void ResolutionAnswerToARequestWithoutResolutionAddsTheProject()
        {
            using (var run = new WorkflowRun("wf-resolution"))
            {
                var chief = run.Chief();
                var parcel = run.Parcel(chief, EventType.ResProject, 2, 0);
                string text = "Подготовить график " + run.Tag;
                run.Incoming("answer", "ServiceSubject:MOBREPLY Key:" + parcel.ParcelIdentifier.Key, new Operation
                {
                    Action = ActionType.PROCESS_RES_PROJECT,
                    ResProject = new ResProject { Text = text, SignDate = DateTime.Now, Executor = new List<Executor> { new Executor { Id = "4", Value = "Петров П.П.", Responsible = true } } }
                });
                run.Start(WorkflowRun.SinkJob);
                WaitFor(() => run.Reload(parcel).State == ParcelState.Finished);

                // The new resolution is found by its tagged text, and it must point to document 2.
                Assert.AreEqual("2", (string)Rows(run.Data(), "RESOLUTION", "RESOLUTION_TEXT", text).Single().Attribute("ISN_REF_DOC"));
                string outDir = Path.Combine(run.Settings.HttpStorageDir, "OUT", chief.Email);
                // The outgoing notice is a Message.xml rather than the Operation.xml sent for a
                // visa.
                WaitFor(() => Directory.Exists(outDir) && Directory.GetFiles(outDir, "Message.xml", SearchOption.AllDirectories).Any());
            }
        }

        [Test]
        public void AnswerOfAnotherKindRaisesACollisionThatCarriesTheAnswer()
        {
            using (var run = new WorkflowRun("wf-mismatch"))
            {
                var parcel = run.Parcel(run.Chief(), EventType.Visa, 1, 1);
                // A PROCESS_SIGN answer to a Visa parcel is the mismatch that should trigger the
                // collision.
                run.Incoming("answer", "ServiceSubject:MOBREPLY Key:" + parcel.ParcelIdentifier.Key, new Operation { Action = ActionType.PROCESS_SIGN });
                run.Start(WorkflowRun.SinkJob);
                // the collision goes to the technologist (BounceAddress) with the answer's files
                string outDir = Path.Combine(run.Settings.HttpStorageDir, "OUT"), info = null;
                // The search runs over the whole OUT folder, not a chief's subfolder. info is
                // assigned inside the lambda so the directory of the matching HttpInfo.xml is kept
                // once the wait succeeds.
                WaitFor(() => Directory.Exists(outDir) && (info = Directory.GetFiles(outDir, "HttpInfo.xml", SearchOption.AllDirectories)
                    .FirstOrDefault(f => File.ReadAllText(f).Contains("Коллизия: Неверные входные данные"))) != null);
                // The answer's Operation.xml must sit in the same folder as the collision's
                // HttpInfo.xml.
                FileAssert.Exists(Path.Combine(Path.GetDirectoryName(info), "Operation.xml"));
            }
        }
    }
}
