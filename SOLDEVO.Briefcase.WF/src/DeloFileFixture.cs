/*
 * Saves a document, a task that refers to it and a file, all with fixed identifiers, through one
 * NHibernate session ten times in a loop. Each pass looks up every entity by its identifier and
 * builds a new one only when none is found. It then saves document, task and file in that order,
 * each in its own serializable transaction, so the document is committed before the task that
 * refers to it.
 */
using System;
using System.Data;
using NHibernate.Cfg;
using NUnit.Framework;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.Common.DAL;
using NHibernate;

namespace SOLDEVO.Briefcase.WF
{
    [TestFixture]
    public class DeloFileFixture
    {
        [Test]
        public void SaveFileTest()
        {
            using (ISession session = NHibernateHelper.OpenSession())
            {
                // The session stays open across passes, so entities saved in the first pass come
                // back from the session cache through Get in later passes; only the first pass
                // builds new objects, which is why a description such as "Test file 0" is set just
                // once.
                for (int i = 0; i < 10; i++)
                {

                    // Fixed identifiers let repeated runs reuse rows left in the database by
                    // earlier runs instead of creating new ones.
                    string docId = "9988776655";
                    Document document = session.Get<Document>(docId);
                    if (document == null)
                    {
                        document = new Document
                                       {
                                           LID = docId,
                                           RegistrationInfo = new RegistrationInfo
                                                                  {
                                                                      Date = DateTime.Now,
                                                                      Number = "JKL-998"
                                                                  },
                                           Timestamp = DateTime.Now
                                       };
                    }


                    string taskId = "12345678";
                    Task task = session.Get<Task>(taskId);
                    if (task == null)
                    {
                        // The task refers to whichever document instance was found or built above
                        // in this pass.
                        task = new Task
                                   {
                                       LID = taskId,
                                       Document = document
                                   };
                    }


                    string fileId = "999333";
                    DeloFile file = session.Get<DeloFile>(fileId);
                    if (file == null)
                    {
                        file = new DeloFile
                                   {
                                       LID = fileId,
                                       Description = "Test file " + i,
                                       Extension = "doc"
                                   };
                    }

                    // Each entity is committed in its own transaction, so a failure while saving
                    // the task or the file does not undo a document already committed.
                    using (ITransaction transaction = session.BeginTransaction(IsolationLevel.Serializable))
                    {
                        session.Save(document);
                        transaction.Commit();
                    }

                    using (ITransaction transaction = session.BeginTransaction(IsolationLevel.Serializable))
                    {
                        session.Save(task);
                        transaction.Commit();
                    }

                    using (ITransaction transaction = session.BeginTransaction(IsolationLevel.Serializable))
                    {
                        session.Save(file);
                        transaction.Commit();
                    }
                }
            }
        }
    }
}
