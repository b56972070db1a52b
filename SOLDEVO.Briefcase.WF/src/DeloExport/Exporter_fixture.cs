/*
 * Reads an exported message from an XML file, converts its folders and documents into persistence
 * entities and writes them to the database in one serializable NHibernate transaction. Folders are
 * converted first and compared field by field with stored rows, so that only new or changed ones
 * are saved. The resulting folder list is then passed, with many empty collector lists, into the
 * document converter, which fills those lists with related files, visas, approvals, links and
 * tasks. For each saved document, its stored files, tasks, visas and approvals are deleted, and
 * after all documents are processed the collected child entities are saved. Any exception rolls
 * the transaction back and is rethrown, so the test fails.
 */
using System;
using System.Collections.Generic;
using System.Data;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.Common.DAL;
using DAL = SOLDEVO.Briefcase.Common.DAL;
using log4net;
using NHibernate;
using NUnit.Framework;

namespace SOLDEVO.Briefcase.WF.DeloExport
{
    [TestFixture]
    public class Exporter_fixture
    {

        private static readonly ILog Logger = LogManager.GetLogger(typeof(Exporter_fixture));

        [Test]
        public void TestExporter()
        {
            // Deserialization happens before any session is opened, so a missing or malformed file
            // fails the test without touching the database.
            ExportInfo exportInfo = Serializer.DeserializeFromFile<ExportInfo>(@"C:\1\Message.xml");
            
            UserRepository repository = new UserRepository();

            // These lists start empty and are shared by every call to ExportConverter.Convert
            // below, so they accumulate entries across all documents. Only files, visas,
            // approvals, links and tasks are saved from them later in this method.
            List<BCGroup> groups = new List<BCGroup>();

            List<SOLDEVO.Briefcase.Common.DAL.Access> accessList = new List<DAL.Access>();
            List<BCRubric> rubrics = new List<BCRubric>();
            List<DAL.Contact> contacts = new List<DAL.Contact>();
            List<Folder> folders = new List<Folder>();
            List<DAL.Organization> organizations = new List<DAL.Organization>();
            List<DAL.ContactDepartment> contactDepartments = new List<DAL.ContactDepartment>();
            List<DAL.OfficialPerson> officialPersons = new List<DAL.OfficialPerson>();
            List<DAL.PrivatePerson> privatePersons = new List<DAL.PrivatePerson>();
            List<DAL.Region> regions = new List<DAL.Region>();

            List<DAL.DeloFile> files = new List<DAL.DeloFile>();
            List<DAL.EDS> signs = new List<DAL.EDS>();
            List<DAL.Visa> visas = new List<DAL.Visa>();
            List<DAL.Approval> approvals = new List<DAL.Approval>();
            List<DAL.Link> links = new List<DAL.Link>();
            List<DAL.LinkType> linkTypes = new List<DAL.LinkType>();
            List<DAL.Task> tasks = new List<DAL.Task>();
            List<DAL.ExecutionStatus> executionStatuses = new List<DAL.ExecutionStatus>();
            List<DAL.Category> categories = new List<DAL.Category>();

            using (ISession session = NHibernateHelper.OpenSession())
            {
                // Serializable isolation with a single commit at the end makes the folder saves,
                // deletions and inserts succeed or roll back together.
                using (ITransaction transaction = session.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {

                        #region export folders

                        // Folders are optional in the message; when they are null, Header.FOLDERS
                        // is left as it was.
                        if (exportInfo.Folders != null)
                        {
                            // Starting at DateTime.MinValue lets the first non-null Changed value
                            // replace it; a lifted comparison with a null Changed is false, so
                            // folders without a timestamp never change max.
                            DateTime? max = DateTime.MinValue;
                            #region folders
                            foreach (var item in exportInfo.Folders)
                            {
                                Folder folder = ExportConverter.Convert(item);

                                // A null result means the folder is new, which sets state to true
                                // below and forces a save.
                                Folder dbFolder = repository.GetFolder(folder.LID, session);

                                bool state = dbFolder == null;

                                if (!state)
                                {
                                    // Once state is true the remaining comparisons short-circuit.
                                    // Changed is not compared, so a folder differing only in its
                                    // Changed value is treated as unchanged and the stored
                                    // instance is kept.
                                    state = state || dbFolder.Initial != folder.Initial;
                                    state = state || dbFolder.FormattedComment != folder.FormattedComment;
                                    state = state || dbFolder.Color != folder.Color;
                                    state = state || dbFolder.Comment != folder.Comment;
                                    state = state || dbFolder.FolderType != folder.FolderType;
                                    state = state || dbFolder.Name != folder.Name;
                                    state = state || dbFolder.Order != folder.Order;
                                    state = state || dbFolder.Style != folder.Style;
                                    state = state || dbFolder.UserId != folder.UserId;
                                    state = state || dbFolder.RubricId != folder.RubricId;
                                }

                                if (state)
                                {
                                    // Detaching the loaded instance lets SaveOrUpdate attach the
                                    // converted object with the same LID without clashing with a
                                    // copy already held by the session.
                                    session.Evict(dbFolder);
                                    session.SaveOrUpdate(folder);
                                }
                                else
                                {
                                    // For unchanged folders the stored entity is used, so max and
                                    // the list passed to the document converter reflect database
                                    // values.
                                    folder = dbFolder;
                                }

                                if (max < folder.Changed)
                                {
                                    max = folder.Changed;
                                }

                                folders.Add(folder);
                            }   

                            // Example: folders changed at 10:00 and 12:00 give 12:00; if no folder
                            // has a Changed value the header receives DateTime.MinValue.
                            exportInfo.Header.FOLDERS = max;
                            #endregion
                        }

                        #endregion

                        #region export documents
                        // Null entries in the document list are skipped; DocumentList itself is
                        // used without a null check.
                        foreach (var document in exportInfo.DocumentList.Document)
                        {
                            if (document == null)
                            {
                                continue;
                            }

                            // Besides building the document, the converter appends its related
                            // entities to the collector lists and may read from the session.
                            SOLDEVO.Briefcase.Common.DAL.Document basicDocument = ExportConverter.Convert(document, accessList, groups, rubrics, contacts,
                                folders, organizations, contactDepartments, officialPersons, privatePersons, regions,
                                files, signs, visas, approvals, links, linkTypes, tasks, executionStatuses, categories, session); 

                            // Evicting first detaches any instance the converter loaded under the
                            // same identifier, so the converted object is the one persisted.
                            session.Evict(basicDocument);
                            session.SaveOrUpdate(basicDocument);

                          
                            // The document's stored files, and below its tasks, visas and
                            // approvals, are deleted so that the sets collected from the message
                            // replace them instead of adding to them.
                            IEnumerable<DAL.DeloEntity> dbFiles = repository.GetDocumentFiles(basicDocument, session);
                            Logger.Debug("Deleting files");
                            foreach (var dbFile in dbFiles)
                            {
                                session.Delete(dbFile);
                            }

                            IEnumerable<DAL.DeloEntity> dbTasks = repository.GetDocumentTasks(basicDocument, session);
                            Logger.Debug("Deleting tasks");
                            foreach (var task in dbTasks)
                            {
                                session.Delete(task);
                            }

                            IEnumerable<DAL.DeloEntity> dbVisas = repository.GetDocumentVisas(basicDocument, session);
                            Logger.Debug("Deleting visas");
                            foreach (var visa in dbVisas)
                            {
                                session.Delete(visa);
                            }

                            IEnumerable<DAL.DeloEntity> dbApprovals = repository.GetDocumentApprovals(basicDocument, session);
                            Logger.Debug("Deleting approvals");
                            foreach (var approval in dbApprovals)
                            {
                                session.Delete(approval);
                            }
                        } 
                        #endregion

                        #region export files
                        // Child entities are saved only after every document has gone through
                        // SaveOrUpdate, so each one references a document already attached to the
                        // session; Save inserts them as new rows.
                        foreach (DAL.DeloFile file in files)
                        {
                            session.Evict(file);
                            session.Save(file);
                        }
                        #endregion

                        #region export visas
                        foreach (DAL.Visa visa in visas)
                        {
                            session.Evict(visa);
                            session.Save(visa);
                        } 
                        #endregion

                        #region export approvals
                        foreach (DAL.Approval approval in approvals)
                        {
                            session.Evict(approval);
                            session.Save(approval);
                        } 
                        #endregion

                        #region export links
                       
                        foreach (DAL.Link link in links)
                        {
                            session.Evict(link);
                            session.Save(link);
                        } 
                        #endregion



                        #region export tasks
                        foreach (DAL.Task task in tasks)
                        {
                            Logger.Debug("Saving task: " + task.LID);
                            session.Evict(task);
                            session.Save(task);
                        } 
                        #endregion

                        // The assertion sits inside the try block: when no tasks were collected,
                        // its exception reaches the catch, the transaction is rolled back and
                        // nothing is committed.
                        Assert.Greater(tasks.Count, 0);

                        transaction.Commit();
                    }
                    catch (Exception exception)
                    {
                        // The error is logged before rollback, and the bare throw rethrows the
                        // original exception with its stack trace so the test runner reports it.
                        Logger.Error(exception.Message, exception);
                        transaction.Rollback();
                        throw;
                    }
                }
            }
        }
    }
}
