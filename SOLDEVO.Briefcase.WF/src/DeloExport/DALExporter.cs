/*
 * Turns a Parcel into a Message. Export reads the entity number of the parcel's notify event and
 * loads that document through a UserRepository in the caller's NHibernate session.
 * AddDocumentToMessage then copies the document and its tasks, files, visas, approvals and links
 * into the message. It recurses into each linked document that is not already present. Every
 * repository call uses the same session.
 */
using System.Collections.Generic;
using System.Linq;
using SOLDEVO.Briefcase.Common;
using DAL = SOLDEVO.Briefcase.Common.DAL;
using NHibernate;

namespace SOLDEVO.Briefcase.WF.DeloExport
{
    public static class DALExporter
    {
        public static void AddDocumentToMessage(Message message, DAL.Document document, UserRepository repository, ISession session)
        {

            // The document is added before its links are walked, which is what ends the recursion:
            // a link back to a document already in Documents is skipped.
            message.Documents.Add(document);
            message.Tasks.AddRange(repository.GetDocumentTasks(document, session).Select(t => t as DAL.Task));
            message.Files.AddRange(repository.GetDocumentFiles(document, session).Select(f => f as DAL.DeloFile));
            message.Visas.AddRange(repository.GetDocumentVisas(document, session).Select(v => v as DAL.Visa));
            message.Approvals.AddRange(repository.GetDocumentApprovals(document, session).Select(a => a as DAL.Approval));
            var links = repository.GetDocumentLinks(document,session);
            message.Links.AddRange(links);
            foreach (DAL.Link link in links)
            {
                var link1 = link;
                // Documents are matched by LID against the link's DocumentID. For example, if A
                // links to B and B links back to A, A is added, B is added while A's links are
                // walked, and B's link back to A is skipped.
                if (message.Documents.All(d => d.LID != link1.DocumentID))
                {
                    DAL.Document linkedDocument = repository.GetDocument(link.DocumentID, LockMode.None, session);
                    if (linkedDocument != null)
                    {
                        AddDocumentToMessage(message, linkedDocument, repository, session);
                    }
                }
            }

        }

        /// <summary>
        /// Returns an empty Message when NotifyItem or its Event is null, when EntityIsn is 0, or
        /// when no document is found for that number.
        /// </summary>
        public static Message Export(this Parcel parcel, Chief chief, ISession session)
        {
            var message = new Message();
            var repository = new UserRepository();
            if (parcel.NotifyItem != null && parcel.NotifyItem.Event != null)
            {
                if (parcel.NotifyItem.Event.EntityIsn != 0)
                {
                    int docIsn = parcel.NotifyItem.Event.EntityIsn;
                    DAL.Document document = repository.GetDocument(docIsn.ToString(), LockMode.None, session);
                    if (document != null)
                    {
                        AddDocumentToMessage(message, document, repository, session);
                    }
                }
            }
            return message;
        }
    }
}
