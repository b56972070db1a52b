/*
 * Sends a MOBINQRY message with an initiative resolution for document 1 through the sink job, then
 * checks the rows it adds to the data file. The sink job finds the parser through the MOBINQRY
 * entry in the run's WorkflowList. Chief() is called first so that a chief with the address
 * Incoming writes under is saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NUnit.Framework;
using SOLDEVO.Briefcase.WF.Types;
using static SOLDEVO.Briefcase.Tests.Engine.EngineTests;

namespace SOLDEVO.Briefcase.Tests.Workflows
{
    /// <summary>InquiryProcessingOfChiefWorkflow, started (ADD_WF_INSTANCE) by the sink job for the chief's own resolution.</summary>
    [TestFixture]
    public class InquiryProcessingTests
    {
        [Test]
        public void ChiefsInitiativeResolutionIsAddedToTheDocument()
        {
            using (var run = new WorkflowRun("wf-inquiry"))
            {
                run.Chief();
                string text = "Подготовить справку " + run.Tag;
                run.Incoming("inquiry", "ServiceSubject:MOBINQRY", new Operation
                {
                    Action = ActionType.CREATE_INITIATIVE_RESOLUTION,
                    InitiativeResolution = new InitiativeResolution
                    {
                        DocumentId = "1",
                        ResProject = new ResProject { Text = text, SignDate = DateTime.Now, Executor = new List<Executor> { new Executor { Id = "4", Value = "Петров П.П.", Responsible = true } } }
                    }
                });
                run.Start(WorkflowRun.SinkJob);
                WaitFor(() => Rows(run.Data(), "RESOLUTION", "RESOLUTION_TEXT", text).Any());

                var resolution = Rows(run.Data(), "RESOLUTION", "RESOLUTION_TEXT", text).Single();
                Assert.AreEqual("1", (string)resolution.Attribute("ISN_REF_DOC"));
                // The resolution carries the DUE of the department saved by Chief(). Its single
                // REPLY row, linked by ISN_RESOLUTION, must carry 0.1.3.
                Assert.AreEqual("0.1.2.", (string)resolution.Attribute("DUE"));
                Assert.AreEqual("0.1.3.", (string)Rows(run.Data(), "REPLY", "ISN_RESOLUTION", (string)resolution.Attribute("ISN_RESOLUTION")).Single().Attribute("DUE"));
            }
        }
    }
}
