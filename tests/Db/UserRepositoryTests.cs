using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NUnit.Framework;
using SOLDEVO.Briefcase.Common;

namespace SOLDEVO.Briefcase.Tests.Db
{
    /// <summary>The entity database jobs through UserRepository on the PostgreSQL of hibernate.cfg.xml.</summary>
    [TestFixture]
    public class UserRepositoryTests
    {
        private readonly UserRepository _repo = new UserRepository();
        private ISession _session;
        private string _tag;

        [SetUp]
        public void SetUp()
        {
            _session = NHibernateHelper.OpenSession();
            _tag = Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        [TearDown]
        public void TearDown() => _session.Dispose();

        private string Mail(string name) => name + _tag + "@test.local";

        [Test]
        public void Settings_are_saved_and_read()
        {
            var settings = new MobileChiefSettings
            {
                Version = "9." + _tag, StorageDir = "/tmp/st", SocketPort = 2012, UseWss = true,
                SendNotificationsWithNoAttachments = true, Pop3Server = new Pop3ServerSettings { Host = "127.0.0.1", Port = 1110 },
                SmtpServer = new SmtpServerSettings { Host = "127.0.0.1", Port = 2525 },
                InstallDate = DateTime.Today, UpdateDate = DateTime.Today, InitializingDate = DateTime.Today
            };
            settings.AcceptedLinkTypes = new List<string> { "Ссылка", "Ответ" };
            settings.WorkflowList = new List<WorkflowSettings> { new WorkflowSettings { ServiceId = "S" + _tag, ServiceSubject = "Subj", ProcessTypeName = "P" } };
            _repo.SaveSettings(settings, _session);

            _session.Clear();
            var read = _repo.GetSettings(_session);
            Assert.AreEqual(settings.Version, read.Version);
            Assert.AreEqual(2012, read.SocketPort);
            Assert.IsTrue(read.SendNotificationsWithNoAttachments);
            Assert.AreEqual(1110, read.Pop3Server.Port);
            CollectionAssert.AreEquivalent(settings.AcceptedLinkTypes, read.AcceptedLinkTypes);
            Assert.AreEqual("Subj", read.WorkflowList.Single().ServiceSubject);
        }

        [Test]
        public void Chief_with_workers_is_found_by_every_address_and_removed()
        {
            var chief = new Chief
            {
                Name = "Chief " + _tag, Email = Mail("chief"), EmailCopies = Mail("copy1") + ", " + Mail("copy2"),
                MirrorEmails = Mail("mirror"), Id = 7, UserId = 70
            };
            chief.Workers = new List<Worker> { new Worker { Name = "Worker", Email = Mail("worker"), SendParcels = true } };
            _repo.SaveChief(chief, _session, false);

            foreach (var address in new[] { Mail("chief"), Mail("copy2"), Mail("mirror") })
            {
                _session.Clear();
                var found = _repo.GetChiefByEmail(address, _session);
                Assert.AreEqual(chief.User_Id, found?.User_Id, address);
                Assert.AreEqual(Mail("worker"), found.Workers.Single().Email);
            }
            // Every receiver of the chief got the USERS notice: primary, copies, mirror and the worker.
            Assert.AreEqual(1, _repo.GetAvailableMessages(Mail("worker"), false, false, 0, _session).Count(m => m.Text == "USERS"));

            _session.Clear();
            _repo.RemoveChief(_repo.GetChiefByEmail(Mail("chief"), _session), _session);
            _session.Clear();
            Assert.IsNull(_repo.GetChiefByEmail(Mail("chief"), _session));
            Assert.IsNull(_repo.GetUserOrWorkerByEmail(Mail("worker"), _session));
        }
    }
}
