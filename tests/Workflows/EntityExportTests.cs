using System.Linq;
using NUnit.Framework;
using SOLDEVO.Briefcase.Common;
using static SOLDEVO.Briefcase.Tests.Engine.EngineTests;

namespace SOLDEVO.Briefcase.Tests.Workflows
{
    /// <summary>
    /// EntityExportWorkflow started by the engine on changes of the classifiers it reads through the document system's API
    /// (visa types, reply statuses). Its lists read by direct OleDb SQL (USER_LISTS, STTEXT_LIST) need SQL Server/Oracle.
    /// </summary>
    [TestFixture]
    public class EntityExportTests
    {
        [Test]
        public void ChangedClassifiersRefreshVisaKindsAndDictionariesAndTellTheChief()
        {
            using (var run = new WorkflowRun("wf-export"))
            {
                var chief = run.Chief();
                string visa = "Согласен " + run.Tag, status = "Исполнено " + run.Tag;
                // the seed's object kinds of the two classifiers: VISA_TYPE_CL 13, STATUS_REPLY_CL 12
                run.Start(doc =>
                {
                    WorkflowRun.Config(doc, 6, "<Configuration><Start><OnEvent kind_event=\"2\" kind_object=\"VISA_TYPE_CL\"/><OnEvent kind_event=\"2\" kind_object=\"STATUS_REPLY_CL\"/></Start></Configuration>");
                    Rows(doc, "VISA_TYPE_CL", "ISN_LCLASSIF", 1)[0].SetAttributeValue("CLASSIF_NAME", visa);
                    Rows(doc, "STATUS_REPLY_CL", "ISN_LCLASSIF", 1)[0].SetAttributeValue("CLASSIF_NAME", status);
                    doc.Root.Add(Row("EVNT_QUEUE_ITEM", "ISN_SUBSCRIPTION", 1, "ISN_EVENT", 1, "KIND_EVENT", 2, "KIND_OBJECT", 13, "OBJECT_ID", "ISN#1"),
                        Row("EVNT_QUEUE_ITEM", "ISN_SUBSCRIPTION", 1, "ISN_EVENT", 2, "KIND_EVENT", 2, "KIND_OBJECT", 12, "OBJECT_ID", "ISN#1"));
                });
                var repo = new UserRepository();
                using (var session = NHibernateHelper.OpenSession())
                {
                    WaitFor(() => Rows(run.Data(), "WF_INSTANCE", "STATE", 5).Length == 2);
                    CollectionAssert.IsSubsetOf(new[] { "VISA_TYPE", "STATUS_REPLY" }, repo.GetAvailableMessages(chief.Email, false, false, 0, session).Where(m => m.Type == "CHANGE").Select(m => m.Text));
                    Assert.AreEqual(visa, repo.GetVisaTypes(session).Single(v => v.Id == "1").Name);
                    Assert.AreEqual(status, repo.GetDictionary(0, "STATUS_REPLY", session, true).Single(d => d.ElementId == "1").Value);
                }
            }
        }
    }
}
