/*
 * Tests the request-creation workflow and the export conversion it relies on. The seeded runs
 * configure workflow 4 with an OnEvent start for one kind_object and add an EVNT_QUEUE_ITEM row
 * that fires it. They then poll the output: the chief's HTTP OUT folder and the emptying of
 * WF_INSTANCE, or the file cache for the document system's own user. One test calls
 * ExportConverter.Convert directly, with no run.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NHibernate.Linq;
using NUnit.Framework;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.Common.AdditionalTypes;
using SOLDEVO.Briefcase.Common.DAL;
using SOLDEVO.Briefcase.WF;
using static SOLDEVO.Briefcase.Tests.Engine.EngineTests;

namespace SOLDEVO.Briefcase.Tests.Workflows
{
    /// <summary>RequestCreateWorkflow started by the engine on an event of the document system's queue.</summary>
    [TestFixture]
    public class RequestCreateTests
    {
        /// <summary>
        /// Both cases lead to document 1. DOC_RC fires on document 1 itself. RESOLUTION (kind 4)
        /// fires on resolution 2, whose seeded row has ISN_REF_DOC 1, so the parcel is expected to
        /// carry EntityIsn 1 either way.
        /// </summary>
        [TestCase("DOC_RC", 1, 1)]
        [TestCase("RESOLUTION", 4, 2)]
        public void ChangeOfAChiefsDocumentPutsAParcelInTheChiefsHttpOut(string kindObject, int kind, int isn)
        {
            using (var run = new WorkflowRun("wf-request"))
            {
                var chief = run.Chief();
                run.Start(doc =>
                {
                    WorkflowRun.Config(doc, 4, "<Configuration><Start><OnEvent kind_event=\"2\" kind_object=\"" + kindObject + "\"/></Start></Configuration>");
                    doc.Root.Add(Row("EVNT_QUEUE_ITEM", "ISN_SUBSCRIPTION", 1, "ISN_EVENT", 1, "KIND_EVENT", 2, "KIND_OBJECT", kind, "OBJECT_ID", "ISN#" + isn, "DUE_DOCGROUP", "0.1."),
                        // a resolution project by Petrov for the chief on document 1, in the chief's folder "На рассмотрении"
                        Row("RESOLUTION", "ISN_RESOLUTION", 2, "ISN_REF_DOC", 1, "KIND_RESOLUTION", 1, "IS_PROJECT", 1, "DUE", "0.1.2.", "INS_WHO", 3, "RESOLUTION_TEXT", "Проект поручения"),
                        Row("DOC_FOLDER_ITEM", "ISN_FOLDER_ITEM", 3, "ISN_FOLDER", 5, "ISN_DOC", 1, "ISN_RESOLUTION", 2, "GREEN_FLAG", 0));
                });
                string outDir = Path.Combine(run.Settings.HttpStorageDir, "OUT", chief.Email);
                WaitFor(() => Directory.Exists(outDir) && Directory.GetFiles(outDir, "Message.xml", SearchOption.AllDirectories).Any());
                // This wait keeps the parcel lookup below from running before the workflow
                // instance has finished and the parcel row exists.
                WaitFor(() => Rows(run.Data(), "WF_INSTANCE").Length == 0);

                // The parcel's folder under the chief's OUT directory is named by its key, which
                // is then used to read the parcel back.
                string key = Path.GetFileName(Directory.GetDirectories(outDir).First());
                FileAssert.Exists(Path.Combine(outDir, key, "Email.qry"));
                StringAssert.Contains("О проведении совещания", File.ReadAllText(Path.Combine(outDir, key, "Message.xml")));
                using (var session = NHibernateHelper.OpenSession())
                    Assert.AreEqual(1, new ParcelRepository().GetParcel(key, chief.Email, session).NotifyItem.Event.EntityIsn);
                // The run is also expected to leave at least one PROT row for document 1.
                Assert.IsNotEmpty(Rows(run.Data(), "PROT", "REF_ISN", 1));
            }
        }

        [Test]
        public void ChiefsVisaOnAProjectGoesOutAsAVisa()
        {
            using (var run = new WorkflowRun("wf-visa"))
            {
                var chief = run.Chief();
                using (var session = NHibernateHelper.OpenSession())
                {
                    // Existing approvals of document 1 are deleted first, so the set asserted at
                    // the end holds only the rows this run exports.
                    foreach (var approval in session.Query<Approval>().Where(a => a.Document.LID == "1").ToList()) session.Delete(approval);
                    session.Flush();
                }
                run.Start(doc =>
                {
                    WorkflowRun.Config(doc, 4, "<Configuration><Start><OnEvent kind_event=\"2\" kind_object=\"PRJ_RC\"/></Start></Configuration>");
                    // project 1 sent to the chief for visa: KIND 2, as 001's ApprovalKind.Visa
                    doc.Root.Add(Row("PRJ_VISA_SIGN", "ISN_PRJ_VISA_SIGN", 3, "ISN_PRJ", 1, "KIND", 2, "DUE_PERSON", "0.1.2.", "RECEIVE_DATE", "2026-12-04T09:00:00"),
                        Row("EVNT_QUEUE_ITEM", "ISN_SUBSCRIPTION", 1, "ISN_EVENT", 1, "KIND_EVENT", 2, "KIND_OBJECT", 7, "OBJECT_ID", "ISN#1", "DUE_DOCGROUP", "0.2."));
                });
                string outDir = Path.Combine(run.Settings.HttpStorageDir, "OUT", chief.Email);
                WaitFor(() => Directory.Exists(outDir) && Directory.GetFiles(outDir, "Message.xml", SearchOption.AllDirectories).Any());
                WaitFor(() => Rows(run.Data(), "WF_INSTANCE").Length == 0); // the parcel is saved after its files

                // Single also asserts that exactly one parcel folder was produced.
                string key = Path.GetFileName(Directory.GetDirectories(outDir).Single());
                using (var session = NHibernateHelper.OpenSession())
                {
                    Assert.AreEqual(EventType.Visa, new ParcelRepository().GetParcel(key, chief.Email, session).NotifyItem.EventType);
                    // the parcel's export copy: the seed's visa (Petrov) and sign (the chief) rows, and the chief's visa, with their contacts
                    var approvals = session.Query<Approval>().Where(a => a.Document.LID == "1").ToList();
                    // LID 3 is the PRJ_VISA_SIGN row seeded by this test; 1 and 2 come from the
                    // seed.
                    CollectionAssert.AreEquivalent(new[] { "1 Visa", "2 Sign", "3 Visa" }, approvals.Select(a => a.LID + " " + a.Kind));
                    Assert.AreEqual(2, approvals.Select(a => a.Contact.LID).Distinct().Count());
                }
            }
        }

        [Test]
        public void ExportCopyOfAContactKeepsItsAddresses()
        {
            // A fresh Guid in the organization LID keeps it from matching an organization stored
            // by another run.
            var data = new WF.DeloExport.Contact
            {
                Organization = new WF.DeloExport.Organization { LID = "org-" + System.Guid.NewGuid(), ShortName = "ООО Ромашка" },
                Address = new List<WF.DeloExport.Address> { new WF.DeloExport.Address { ZipCode = "101000", Text = "Москва" }, new WF.DeloExport.Address { ZipCode = "190000", Text = "Санкт-Петербург" } }
            };
            using (var session = NHibernateHelper.OpenSession())
            {
                // Empty lookup lists and a null second argument make the converter build the
                // contact only from the data given.
                var contact = WF.DeloExport.ExportConverter.Convert(data, null, new List<Contact>(), new List<Organization>(), new List<ContactDepartment>(), new List<OfficialPerson>(), new List<PrivatePerson>(), new List<Region>(), session);
                // AreEqual, not AreEquivalent, so both the addresses and their order must survive
                // the conversion.
                CollectionAssert.AreEqual(new[] { "Москва", "Санкт-Петербург" }, contact.Address.Select(a => a.Text));
            }
        }

        [Test]
        public void FilesOfTheDocumentSystemsOwnUserAreCachedAsPersistent()
        {
            using (var run = new WorkflowRun("wf-persistent"))
            {
                run.Chief(c => c.Email = "delo_user@company.example");
                // The ".files" folder beside the data file supplies the content for REF_FILE 1.
                // "text" is 4 characters, matching FILESIZE 4 in the row below.
                Directory.CreateDirectory(run.DataFile + ".files");
                File.WriteAllText(Path.Combine(run.DataFile + ".files", "file-1"), "text");
                run.Start(doc =>
                {
                    WorkflowRun.Config(doc, 4, "<Configuration><Start><OnEvent kind_event=\"2\" kind_object=\"DOC_RC\"/></Start></Configuration>");
                    doc.Root.Add(Row("REF_FILE", "ISN_REF_FILE", 1, "ISN_REF_DOC", 1, "KIND_DOC", 1, "NAME", "note.txt", "DESCRIPTION", "note.txt", "FILESIZE", 4, "SECURLEVEL", 1),
                        Row("EVNT_QUEUE_ITEM", "ISN_SUBSCRIPTION", 1, "ISN_EVENT", 1, "KIND_EVENT", 2, "KIND_OBJECT", 1, "OBJECT_ID", "ISN#1", "DUE_DOCGROUP", "0.1."));
                });
                // The cache folder is keyed by document ISN, here 1 from the event's OBJECT_ID.
                string cached = Path.Combine(run.Settings.StorageDir, "Cache", "doc", "1");
                // The cached file is expected to keep the .txt extension of the REF_FILE name
                // note.txt.
                WaitFor(() => Directory.Exists(cached) && Directory.GetFiles(cached).Any(f => f.EndsWith(".txt")));
                // A "persistent" marker file next to the cached file is what this test checks for
                // the document system's own user.
                FileAssert.Exists(Path.Combine(cached, "persistent"));
            }
        }
    }
}
