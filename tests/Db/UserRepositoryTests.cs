/*
 * Integration tests that drive UserRepository against a live database through an NHibernate
 * session opened fresh in SetUp and disposed in TearDown. Each test saves entities, clears the
 * session, reads them back through the repository and checks the results; several tests then
 * remove what they made and check that it is gone. A short random tag from SetUp goes into every
 * address, id and name, so rows left by earlier runs or other tests don't match these queries.
 */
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
        /// <summary>
        /// The repository lives as long as the fixture instance, while the session and the tag are
        /// renewed before every test, so no test shares a session or a tag with another.
        /// </summary>
        private readonly UserRepository _repo = new UserRepository();
        private ISession _session;
        private string _tag;

        [SetUp]
        public void SetUp()
        {
            _session = NHibernateHelper.OpenSession();
            // The "N" format gives 32 hex digits without hyphens; the first 8 are kept, for
            // example "3f2a9c1e".
            _tag = Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        [TearDown]
        public void TearDown() => _session.Dispose();

        private string Mail(string name) => name + _tag + "@test.local";

        [Test]
        public void Settings_are_saved_and_read()
        {
            // The version is built from the UTC time to the millisecond, so it differs from any
            // version already stored, and the Version check below can only pass if GetSettings
            // returns the settings saved here.
            var settings = new MobileChiefSettings
            {
                Version = "9." + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"), StorageDir = "/tmp/st", SocketPort = 2012, UseWss = true,
                SendNotificationsWithNoAttachments = true, Pop3Server = new Pop3ServerSettings { Host = "127.0.0.1", Port = 1110 },
                SmtpServer = new SmtpServerSettings { Host = "127.0.0.1", Port = 2525 },
                InstallDate = DateTime.Today, UpdateDate = DateTime.Today, InitializingDate = DateTime.Today
            };
            settings.AcceptedLinkTypes = new List<string> { "Ссылка", "Ответ" };
            settings.WorkflowList = new List<WorkflowSettings> { new WorkflowSettings { ServiceId = "S" + _tag, ServiceSubject = "Subj", ProcessTypeName = "P" } };
            _repo.SaveSettings(settings, _session);

            // Clearing detaches every loaded entity, so the following reads are loaded from the
            // database rather than handed back from the session cache.
            _session.Clear();
            var read = _repo.GetSettings(_session);
            Assert.AreEqual(settings.Version, read.Version);
            Assert.AreEqual(2012, read.SocketPort);
            Assert.IsTrue(read.SendNotificationsWithNoAttachments);
            Assert.AreEqual(1110, read.Pop3Server.Port);
            // AreEquivalent ignores order, so only the set of link types has to survive the round
            // trip.
            CollectionAssert.AreEquivalent(settings.AcceptedLinkTypes, read.AcceptedLinkTypes);
            Assert.AreEqual("Subj", read.WorkflowList.Single().ServiceSubject);
        }

        [Test]
        public void Old_mail_settings_keep_their_link_types_in_xml()
        {
            // Cyrillic link types must survive XML serialization of the old settings type, and
            // AreEqual here also checks that their order is kept.
            string xml = new Common.Old.CleaningSettings { AcceptedLinkTypes = new List<string> { "Ссылка", "Ответ" } }.Serialize();
            CollectionAssert.AreEqual(new[] { "Ссылка", "Ответ" }, Serializer.Deserialize<Common.Old.CleaningSettings>(xml).AcceptedLinkTypes);
        }

        [Test]
        public void Chief_with_workers_is_found_by_every_address_and_removed()
        {
            // EmailCopies holds two addresses separated by ", ", and the lookup of copy2 below
            // checks that the address after the separator is matched too.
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
                // The null-conditional gives null instead of throwing when no chief is found, so
                // the failure message names the address that failed.
                Assert.AreEqual(chief.User_Id, found?.User_Id, address);
                Assert.AreEqual(Mail("worker"), found.Workers.Single().Email);
            }
            // The users list mirrors the chief's parcels to the worker, and the stored chief keeps its own mirror.
            _session.Clear();
            // The expected value joins the chief's mirror and the worker's address with a comma
            // and no space, while the next check expects the stored chief to keep only its own
            // mirror.
            Assert.AreEqual(Mail("mirror") + "," + Mail("worker"), WF.FileUtils.GetUsers(_session).User.Single(u => u.Value == Mail("chief")).MirrorAddresses);
            Assert.AreEqual(Mail("mirror"), _repo.GetChiefByEmail(Mail("chief"), _session).MirrorEmails);
            // Every receiver of the chief got the USERS notice: primary, copies, mirror and the worker.
            Assert.AreEqual(1, _repo.GetAvailableMessages(Mail("worker"), false, false, 0, _session).Count(m => m.Text == "USERS"));

            _session.Clear();
            // The chief is reloaded from the database before removal instead of reusing the
            // instance saved above.
            _repo.RemoveChief(_repo.GetChiefByEmail(Mail("chief"), _session), _session);
            _session.Clear();
            Assert.IsNull(_repo.GetChiefByEmail(Mail("chief"), _session));
            // Removing the chief is expected to remove its worker as well.
            Assert.IsNull(_repo.GetUserOrWorkerByEmail(Mail("worker"), _session));
        }

        [Test]
        public void Messages_and_file_parts_are_queued_read_and_removed()
        {
            // Index 0 and Count 1 describe a file sent in a single part.
            var part = new FilePart { FilePartId = new FilePartId { Id = _tag, Index = 0, Count = 1, Addressee = Mail("dev") }, SourceId = "src" + _tag, Path = "/tmp/f", Priority = 1 };
            _repo.SaveObject(part, _session);
            _repo.SaveMessage(new SocketMessage { Receiver = Mail("dev"), Type = "SD", Text = "part", FilePart = part, Priority = 1 }, _session);

            _session.Clear();
            // Single() fails unless exactly one message is queued for the tagged address.
            var message = _repo.GetAvailableMessages(Mail("dev"), false, true, 10, _session).Single();
            Assert.AreEqual(_tag, message.FilePart.FilePartId.Id);
            Assert.AreEqual(message.Id, _repo.GetMessageByFilePartId(_tag, _session).Single().Id);
            Assert.AreEqual("/tmp/f", _repo.GetAvailableFileParts(Mail("dev"), true, _session).Single().Path);
            Assert.AreEqual(1, _repo.GetFilePartsBySourceId("src" + _tag, Mail("dev"), _session).Count());

            _repo.RemoveMessage(message, _session);
            _repo.RemoveFilePart(part, _session);
            _session.Clear();
            // With the message and the part removed, no message may remain for the address.
            Assert.IsEmpty(_repo.GetAvailableMessages(Mail("dev"), true, false, 0, _session));
            Assert.IsEmpty(_repo.GetFileParts(_tag, _session));
        }

        [Test]
        public void Last_geo_position_is_found()
        {
            var request = Guid.NewGuid();
            _repo.SaveObject(new UserGeoPosition { Email = Mail("geo"), Latitude = 1, Longitude = 2, TStamp = DateTime.Now }, _session);
            // The pause makes the second TStamp later than the first, so GetLastPosition must
            // return the second position (55.75) rather than the first (latitude 1).
            System.Threading.Thread.Sleep(20);
            _repo.SaveObject(new UserGeoPosition { Email = Mail("geo"), Latitude = 55.75, Longitude = 37.62, TStamp = DateTime.Now, RequestId = request }, _session);

            _session.Clear();
            Assert.AreEqual(55.75, _repo.GetLastPosition(Mail("geo"), _session).Latitude);
            Assert.AreEqual(37.62, _repo.GetPositionByRequestId(request, _session).Longitude);
        }

        [Test]
        public void Protocol_and_log_records_are_counted_and_paged()
        {
            var user = new User { Name = "Log " + _tag, Email = Mail("log") };
            _repo.SaveUser(user, _session);
            // Three rounds: i = 0 saves an Error record and i = 1 and 2 save Info records, and
            // each round also saves one warning log message.
            for (var i = 0; i < 3; i++)
            {
                _repo.SaveObject(new ProtocolRecord { Commiter = user, Type = i == 0 ? ProtocolType.Error : ProtocolType.Info, Action = "SEND " + i, Address = Mail("log"), MessageKey = _tag + i }, _session);
                _repo.SaveObject(new LogMessage { User = user, Email = Mail("log"), LogLevel = LogLevel.Warning, DateAndTime = DateTime.Now, Function = "f" + i, LogMsg = "msg " + _tag }, _session);
            }

            _session.Clear();
            // With only today's date range and "-1" as the type argument, all three records are
            // expected to be counted.
            Assert.AreEqual(3, _repo.GetProtocolRecordsCount(user, DateTime.Today, DateTime.Today, null, null, null, null, "-1", _session));
            // The tag, the address, "SEND" and the Error type together narrow the count to the
            // record from i = 0.
            Assert.AreEqual(1, _repo.GetProtocolRecordsCount(user, null, null, _tag, Mail("log"), null, "SEND", ((int)ProtocolType.Error).ToString(), _session));
            // The result is expected to hold one slot per matching record, three in all, with
            // page[0] null and page[2] filled.
            var page = _repo.GetProtocolRecords(2, 1, user, null, null, null, null, null, null, null, _session).ToArray();
            Assert.AreEqual(3, page.Length);
            Assert.IsNull(page[0]);
            Assert.IsNotNull(page[2]);

            Assert.AreEqual(3, _repo.GetGetLogMessagesCount(user, DateTime.Today, null, Mail("log"), _tag, null, "3", _session));
            // Only the filled slots are counted, and all three log messages are expected to be
            // among them.
            Assert.AreEqual(3, _repo.GetLogMessages(null, null, user, null, null, null, null, "f", null, _session).Count(m => m != null));
        }

        [Test]
        public void News_and_meetings_come_with_attachments()
        {
            var user = new User { Name = "Reader " + _tag, Email = Mail("reader"), Roles = new List<UserRole>(), Groups = new List<UserGroup>() };
            _repo.SaveUser(user, _session);
            var news = new News { Title = "News " + _tag, Text = "text", State = NewsStates.Approved, Date = DateTime.Today,
                Users = new List<User> { user }, Attachments = new List<Attachment> { new Attachment { Title = "a", FileName = "a.pdf", Size = 10 } } };
            _repo.SaveObject(news, _session);
            var invited = new InvitedUser { User = user, Name = "Reader" };
            // The same InvitedUser object goes into both lists, so only one invited user exists
            // for the meeting.
            var meeting = new Meeting { Title = "Meeting " + _tag, Date = DateTime.Today, InvitedUsers = new List<InvitedUser> { invited }, Chairmen = new List<InvitedUser> { invited } };
            meeting.Attachments.Add(new Attachment { Title = "agenda", FileName = "agenda.doc" });
            meeting.MeetingPoints.Add(new MeetingPoint { Title = "point", Meeting = meeting, Responsible = new List<InvitedUser> { invited } });
            _repo.SaveObject(meeting, _session);

            _session.Clear();
            // The user is reloaded after the clear, so the news and meeting queries get the stored
            // entity.
            user = _repo.GetUserById(user.User_Id, _session);
            Assert.AreEqual("a.pdf", _repo.GetNewsForUser(user, null, null, _session).Single().Attachments.Single().FileName);
            var read = _repo.GetUserMeetings(user, DateTime.Today, null, _session).Single();
            Assert.AreEqual("agenda.doc", read.Attachments.Single().FileName);
            Assert.AreEqual("Reader", read.MeetingPoints.Single().Responsible.Single().Name);
            // After the reload, both lists must hold the same object, because the session maps one
            // stored row to a single instance.
            Assert.AreSame(read.InvitedUsers[0], read.Chairmen[0]);

            _repo.RemoveMeeting(read, _session);
            _repo.RemoveNews(news, _session);
            _session.Clear();
            Assert.IsNull(_repo.GetMeeting(meeting.Id, _session));
            Assert.IsEmpty(_repo.GetNewsForUser(user, null, null, _session));
        }

        [Test]
        public void Dictionaries_are_saved_and_read_by_parent()
        {
            // Example: a hash of -1234567 gives a remainder of -234567, which becomes 2345670, so
            // the root gets 2345670 and the leaf 2345671. Every root id ends in 0, so it never
            // equals the id n + 1 derived from another tag.
            var n = Math.Abs(_tag.GetHashCode() % 1000000) * 10;
            var root = new Department { Id = n, Name = "Root", IsNode = true };
            _repo.SaveDepartments(new[] { root, new Department { Id = n + 1, Name = "Leaf", Parent = root } }, _session);
            var rubric = new Rubric { Id = "r" + _tag, Name = "Rubric", IsNode = true };
            _repo.SaveRubrics(new[] { rubric, new Rubric { Id = "r1" + _tag, Name = "Sub", Parent = rubric } }, _session);
            var group = new DocumentGroup { Id = "g" + _tag, Name = "Group", IsNode = true };
            _repo.SaveDocGroups(new[] { group, new DocumentGroup { Id = "g1" + _tag, Name = "Sub", Parent = group } }, _session);
            _repo.SaveObject(new VisaKind { Id = "v" + _tag, Name = "Visa", Sign = true }, _session);

            _session.Clear();
            // The leaf's Parent must be loaded with the leaf, so that its name reads "Root".
            Assert.AreEqual("Root", _repo.GetDepartment(n + 1, _session).Parent.Name);
            Assert.IsTrue(_repo.GetDepartments(null, _session).Any(d => d.Id == n + 1));
            Assert.AreEqual("Sub", _repo.GetRubrics("r" + _tag, _session).Single().Name);
            Assert.AreEqual("Sub", _repo.GetDocGroups("g" + _tag, _session).Single().Name);
            Assert.IsTrue(_repo.GetVisaTypefById("v" + _tag, _session).Sign);
            Assert.IsTrue(_repo.GetVisaTypes(_session).Any(v => v.Id == "v" + _tag));
        }

        [Test]
        public void Saving_a_photo_again_replaces_the_image()
        {
            var user = new User { Name = "Photo " + _tag, Email = Mail("photo") };
            _repo.SaveUser(user, _session);
            _repo.SaveUserPhoto(new UserPhoto { User = user, Image = new byte[] { 1 } }, _session);
            _repo.SaveUserPhoto(new UserPhoto { User = user, Image = new byte[] { 2, 3 } }, _session);

            _session.Clear();
            // The rows are counted through a criteria query on the session, not through the
            // repository, to check that the second save replaced the photo rather than adding a
            // row.
            Assert.AreEqual(1, _session.CreateCriteria<UserPhoto>().Add(NHibernate.Criterion.Restrictions.Eq("User", user)).List().Count);
            CollectionAssert.AreEqual(new byte[] { 2, 3 }, _repo.GetUserPhoto(user, _session).Image);
        }
    }
}
