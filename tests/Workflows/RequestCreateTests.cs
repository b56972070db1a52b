using System.IO;
using System.Linq;
using NUnit.Framework;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.WF;
using static SOLDEVO.Briefcase.Tests.Engine.EngineTests;

namespace SOLDEVO.Briefcase.Tests.Workflows
{
    /// <summary>RequestCreateWorkflow started by the engine on an event of the document system's queue.</summary>
    [TestFixture]
    public class RequestCreateTests
    {
        [Test]
        public void ChangeOfAChiefsDocumentPutsAParcelInTheChiefsHttpOut()
        {
            using (var run = new WorkflowRun("wf-request"))
            {
                var chief = run.Chief();
                run.Start(doc =>
                {
                    WorkflowRun.Config(doc, 4, "<Configuration><Start><OnEvent kind_event=\"2\" kind_object=\"DOC_RC\"/></Start></Configuration>");
                    doc.Root.Add(Row("EVNT_QUEUE_ITEM", "ISN_SUBSCRIPTION", 1, "ISN_EVENT", 1, "KIND_EVENT", 2, "KIND_OBJECT", 1, "OBJECT_ID", "ISN#1", "DUE_DOCGROUP", "0.1."));
                });
                string outDir = Path.Combine(run.Settings.HttpStorageDir, "OUT", chief.Email);
                WaitFor(() => Directory.Exists(outDir) && Directory.GetFiles(outDir, "Message.xml", SearchOption.AllDirectories).Any());
                WaitFor(() => Rows(run.Data(), "WF_INSTANCE").Length == 0);

                string key = Path.GetFileName(Directory.GetDirectories(outDir).Single());
                FileAssert.Exists(Path.Combine(outDir, key, "Email.qry"));
                StringAssert.Contains("О проведении совещания", File.ReadAllText(Path.Combine(outDir, key, "Message.xml")));
                using (var session = NHibernateHelper.OpenSession())
                    Assert.AreEqual(1, new ParcelRepository().GetParcel(key, chief.Email, session).NotifyItem.Event.EntityIsn);
                Assert.IsNotEmpty(Rows(run.Data(), "PROT", "REF_ISN", 1));
            }
        }
    }
}
