/*
 * Runs a full ConverterService against a fresh temp folder, fresh ports and local fakes: a POP3
 * box, an SMTP sink and a WCF conversion server. OneTimeSetUp saves the settings and two chiefs in
 * the database, opens the converter and then starts the service. Tests then either talk to the
 * service over WebSocket through Device or start single jobs through ConverterService's static
 * Start and Stop methods. The fakes run on background threads and share _box, _sent and
 * _popSessions with the tests, with locks around the lists. A per-run _tag makes keys and
 * addresses unique, because the database persists between runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using System.Threading;
using NUnit.Framework;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.Common.AdditionalTypes;
using SOLDEVO.Briefcase.Service;
using SOLDEVO.Briefcase.Service.OfficeConverter;
using SOLDEVO.Briefcase.WF;
using SOLDEVO.Briefcase.WF.DeloExport;
using SOLDEVO.Briefcase.WF.Types.Events;
using WebSocketSharp;

namespace SOLDEVO.Briefcase.Tests.Service
{
    /// <summary>The service's jobs as ConverterService runs them: devices and a managing server on its WebSocket
    /// port, its processes on the entity database, a local POP3 box, SMTP sink and conversion server.</summary>
    [TestFixture, NonParallelizable]
    public partial class ServiceJobTests
    {
        /// <summary>
        /// Exposes the service's protected OnStart and OnStop so the fixture can start and halt it
        /// in-process.
        /// </summary>
        class Host : ConverterService { public void Start() => OnStart(null); public void Halt() => OnStop(); }

        Host _host;
        ServiceHost _converter;
        /// <summary>
        /// _chief has a password and HTTP transport and is the one that signs in over WebSocket;
        /// _mailChief has neither and is the addressee of the mailing tests.
        /// </summary>
        string _dir, _tag, _chief, _mailChief;
        /// <summary>
        /// Letters in the fake POP3 box as { uid, text }; POP3 session threads read and change it,
        /// always under its lock.
        /// </summary>
        readonly List<string[]> _box = new List<string[]>();
        readonly List<string> _sent = new List<string>();

        /// <summary>
        /// Makes a path under the run's temp folder.
        /// </summary>
        string P(string path) => Path.Combine(_dir, path);
        /// <summary>
        /// Takes a path relative to _dir and creates its parent directories before writing.
        /// </summary>
        void Write(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(P(path))); File.WriteAllText(P(path), text); }
        /// <summary>
        /// Lets the OS pick an unused loopback port, reads it, and releases it so a server started
        /// later can bind it.
        /// </summary>
        static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }
        /// <summary>
        /// Polls every 100 ms up to tenths times (the default 300 gives 30 s), then asserts one
        /// final check, so a condition met during the last sleep still passes.
        /// </summary>
        static void Until(Func<bool> done, string what, int tenths = 300) { for (int i = 0; i < tenths && !done(); i++) Thread.Sleep(100); Assert.IsTrue(done(), what); }

        int _wsPort, _popPort, _smtpPort, _convPort;

        /// <summary>
        /// Writes all service settings, pointing at this run's ports and folders. Version is built
        /// from the UTC time to the millisecond so each save differs. LivePeriod is the only value
        /// the tests change: 1 at setup, 2 when checking that settings are read again.
        /// </summary>
        void SaveSettings(int livePeriod)
        {
            using (var s = NHibernateHelper.OpenSession())
                new UserRepository().SaveSettings(new MobileChiefSettings
                {
                    Version = "9." + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"), StorageDir = P("st"), HttpStorageDir = P("http"), SocketPort = _wsPort,
                    LivePeriod = livePeriod, DoNotUseMail = true, ConvertExternally = true, UseConvertionService = true, ConversionServiceAddress = "http://127.0.0.1:" + _convPort + "/",
                    DeloLogin = "srv", DeloPassword = "srvpw", BounceAddress = "bounce@test.local", MaxAllAttachmentsLength = 1 << 20,
                    Pop3Server = new Pop3ServerSettings { Host = "127.0.0.1", Port = _popPort, Login = "u", Password = "p" },
                    SmtpServer = new SmtpServerSettings { Host = "127.0.0.1", Port = _smtpPort, EmailAddress = "briefcase@test.local", AuthMethod = "NONE" },
                    WorkflowList = new List<WorkflowSettings> { new WorkflowSettings { ServiceId = "S" + _tag, ServiceSubject = "BRIEFCASE", ProcessTypeName = "P" } },
                    AcceptedLinkTypes = new List<string>(), InstallDate = DateTime.Today, UpdateDate = DateTime.Today, InitializingDate = DateTime.Today
                }, s);
        }

        [OneTimeSetUp]
        public void SetUp()
        {
            _dir = Path.Combine(Path.GetTempPath(), "svc-" + Guid.NewGuid().ToString("N"));
            _tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            _chief = "chief" + _tag + "@test.local";
            _mailChief = "mail" + _tag + "@test.local";
            // A request folder dated 2020, written before the service starts, for the file cleaner
            // to remove as expired.
            Write("http/OUT/" + _chief + "/old/HttpInfo.xml", "<HttpInfo Date=\"2020-01-01T00:00:00\" Key=\"old" + _tag + "\"><UserAddress>" + _chief + "</UserAddress></HttpInfo>");
            // The conversion port is picked up front because its ServiceHost opens later; the POP3
            // and SMTP fakes bind port 0 themselves inside Serve and return the port they got.
            _convPort = FreePort();
            _wsPort = FreePort(); _popPort = Serve(Pop3); _smtpPort = Serve(Smtp);
            // The settings are saved before the host starts so the service picks up these ports
            // and folders.
            SaveSettings(1);
            var repo = new UserRepository();
            using (var s = NHibernateHelper.OpenSession())
            {
                // The password is stored through UserUtils.EncryptString, while the devices send
                // "pw" in plain form when they connect.
                repo.SaveChief(new Chief { Name = "Chief", Email = _chief, Password = UserUtils.EncryptString("pw"), HttpTransport = true, Workers = new List<Worker>() }, s, false);
                repo.SaveChief(new Chief { Name = "Mail chief", Email = _mailChief, Workers = new List<Worker>() }, s, false);
            }
            _converter = new ServiceHost(new FakeConverter(), new Uri("http://127.0.0.1:" + _convPort + "/"));
            // The 16 MB message limit leaves room for document parts sent in one call.
            _converter.AddServiceEndpoint(typeof(offservice), new BasicHttpBinding { MaxReceivedMessageSize = 1 << 24 }, "");
            var open = new Thread(_converter.Open); // Mono's ServiceHost.Open leaves an ambient transaction on its thread
            open.Start();
            // The service is started only after the converter is listening.
            open.Join();
            _host = new Host();
            _host.Start();
        }

        [OneTimeTearDown]
        public void TearDown()
        {
            // The service is halted before its fakes are shut down. Stopping the listeners makes
            // their accept loops end with a SocketException.
            _host.Halt();
            _converter.Close();
            _listeners.ForEach(l => l.Stop());
            Directory.Delete(_dir, true);
        }

        /// <summary>A device (or managing server) on the WebSocket port; it confirms the text messages pushed to it.</summary>
        class Device : IDisposable
        {
            /// <summary>
            /// Connects to the socket port the running service read from its settings.
            /// </summary>
            readonly WebSocket _ws = new WebSocket("ws://127.0.0.1:" + ConverterService.Settings.SocketPort + "/");
            readonly List<MessageEventArgs> _got = new List<MessageEventArgs>();
            public Device()
            {
                _ws.OnMessage += (s, e) =>
                {
                    // Replies OK[id] to each pushed MSG, CHANGE or TITLE text, as a real device
                    // confirms it. Binary frames are matched against an empty string and so are
                    // never confirmed.
                    var pushed = System.Text.RegularExpressions.Regex.Match(e.IsBinary ? "" : e.Data, @"^(MSG|CHANGE|TITLE)\[([^\]]+)\]");
                    if (pushed.Success) _ws.Send("OK[" + pushed.Groups[2].Value + "]");
                    // Every frame is kept, confirmed or not, for Text and Frame to find.
                    lock (_got) _got.Add(e);
                };
                _ws.Connect();
            }
            /// <summary>
            /// A null answerStart sends the command without waiting for any reply.
            /// </summary>
            public string Ask(string command, string answerStart) { _ws.Send(command); return answerStart == null ? null : Text(answerStart); }
            public string Text(string start) => Take(e => !e.IsBinary && e.Data.StartsWith(start))?.Data;
            public void Send(byte[] frame) => _ws.Send(frame);
            /// <summary>
            /// Polls up to 200 times at 100 ms (20 s) and removes the match, so the next call with
            /// the same pattern finds the next message.
            /// </summary>
            MessageEventArgs Take(Func<MessageEventArgs, bool> match)
            {
                for (int i = 0; i < 200; i++, Thread.Sleep(100))
                    lock (_got) { var e = _got.FirstOrDefault(match); if (e != null) { _got.Remove(e); return e; } }
                return null;
            }
            /// <summary>
            /// The header is the text up to and including "###"; a frame without "###" has an empty
            /// header.
            /// </summary>
            static string Header(byte[] data) { string text = Encoding.UTF8.GetString(data); int end = text.IndexOf("###"); return end < 0 ? "" : text.Substring(0, end + 3); }
            /// <summary>The payload of a binary frame whose header contains the text.</summary>
            public byte[] Frame(string header)
            {
                var e = Take(x => x.IsBinary && Header(x.RawData).Contains(header));
                // The header's UTF-8 byte count, not its character count, is skipped, so only the
                // payload bytes that follow "###" are returned.
                return e?.RawData.Skip(Encoding.UTF8.GetByteCount(Header(e.RawData))).ToArray();
            }
            public void Dispose() => _ws.Close();
        }

        /// <summary>
        /// Signs in as _chief with password pw and checks the reply before returning the device.
        /// </summary>
        Device Connect() { var d = new Device(); Assert.AreEqual("OK[k]", d.Ask("CONNECT[k]:" + _chief + ":pw", "OK[k]")); return d; }

        void SaveParcel(string key, string adressee, ParcelState state, bool priority)
        {
            using (var s = NHibernateHelper.OpenSession())
                new ParcelRepository().SaveParcel(new Parcel { ParcelIdentifier = new ParcelIdentifier { Key = key, Adressee = adressee }, State = state, Priority = priority,
                    NotifyItem = new NotifyItem { EventType = EventType.Visa, Event = new UserEvent { EventDate = DateTime.Today } } }, s);
        }

        /// <summary>
        /// Uses a fresh session on each call so polling sees states committed by the service's
        /// threads.
        /// </summary>
        ParcelState State(string key, string adressee) { using (var s = NHibernateHelper.OpenSession()) return new ParcelRepository().GetParcel(key, adressee, s).State; }

        [Test]
        public void Connect_status_and_check()
        {
            using (var d = new Device())
            {
                // STATUS before CONNECT is refused.
                Assert.AreEqual("ERROR[s]:Unknown endpoint address", d.Ask("STATUS[s]", "ERROR[s]"));
                StringAssert.Contains("Unknown user", d.Ask("CONNECT[k]:" + _chief + ":bad", "ERROR[k]"));
                Assert.AreEqual("OK[k]", d.Ask("CONNECT[k]:" + _chief + ":pw", "OK[k]"));
                Assert.AreEqual("OK[s]", d.Ask("STATUS[s]", "OK[s]"));
                Assert.AreEqual("CHECK[c]:True", d.Ask("CHECK[c]:" + _chief, "CHECK[c]"));
                Assert.AreEqual("ERROR[x]:Command not found", d.Ask("NOPE[x]", "ERROR[x]"));
            }
        }

        [Test]
        public void Messages_are_pushed_and_positions_saved()
        {
            using (var d = Connect())
            {
                // The device sends a message to its own chief, so the server pushes it back as
                // MSG, which Device then confirms.
                d.Ask("MSG[m]:" + _chief + ":hello " + _tag, "OK[m]");
                StringAssert.EndsWith("FROM:" + _chief + ":hello " + _tag, d.Text("MSG["));
                // The binary form names the addressee in a to= parameter of the header before
                // "###".
                d.Send(Encoding.UTF8.GetBytes("MSG[to=" + _chief + "]###binary " + _tag));
                StringAssert.EndsWith("FROM:" + _chief + ":binary " + _tag, d.Text("MSG["));
                Assert.AreEqual("OK[b]", d.Ask("BCST[b]:to all", "OK[b]"));
                StringAssert.StartsWith("LST[l]:" + _chief + ":", d.Ask("LST[l]:" + _chief, "LST[l]"));
                // GEO gets no awaited reply; its effect is checked below by polling the saved
                // position.
                d.Ask("GEO[g]:55.75,37.62,2026-01-02T03:04:05", null);
                using (var s = NHibernateHelper.OpenSession())
                    Until(() => new UserRepository().GetLastPosition(_chief, s)?.Latitude == 55.75, "GEO saved");
            }
        }

        [Test]
        public void Server_commands_stop_and_start_processes()
        {
            using (var d = new Device())
            {
                // Before SRVLOGIN, SRVSTATUS gets a plain OK and no status.
                Assert.AreEqual("OK[FLCLNR]", d.Ask("SRVSTATUS[FLCLNR]", "OK[FLCLNR]"), "no status before SRVLOGIN");
                d.Ask("SRVLOGIN[a]:srv:srvpw", "OK[a]");
                Assert.AreEqual("SRVSTATUS[FLCLNR]:True", d.Ask("SRVSTATUS[FLCLNR]", "SRVSTATUS"));
                d.Ask("SRVSTOP[FLCLNR]", "SRVSTOP");
                // The process stops asynchronously, so the status is polled until it reads False.
                Until(() => d.Ask("SRVSTATUS[FLCLNR]", "SRVSTATUS") == "SRVSTATUS[FLCLNR]:False", "file cleaner stopped");
                d.Ask("SRVSTART[FLCLNR]", "SRVSTART");
                Assert.AreEqual("SRVSTATUS[FLCLNR]:True", d.Ask("SRVSTATUS[FLCLNR]", "SRVSTATUS"));
                // The new settings carry a fresh Version and LivePeriod 2; SRVSTART[UPDST] makes
                // the running service read them again.
                SaveSettings(2);
                Assert.AreEqual("SRVSTART[UPDST]", d.Ask("SRVSTART[UPDST]", "SRVSTART"));
                Assert.AreEqual(2, ConverterService.Settings.LivePeriod, "settings read again");
            }
        }

        [Test]
        public void File_cleaner_removes_expired_request_folders()
        {
            // The folder written in SetUp carries a 2020 date, so the running cleaner is expected
            // to remove it.
            Until(() => !Directory.Exists(P("http/OUT/" + _chief + "/old")), "expired folder removed");
        }

        [Test]
        public void Downloads_are_sent_in_parts()
        {
            // 60000 bytes come out as two parts; the check below shows part 0 holds 51200 bytes,
            // leaving 8800 for part 1.
            var data = new byte[60000];
            new Random(1).NextBytes(data);
            Directory.CreateDirectory(P("http/OUT/" + _chief + "/K"));
            File.WriteAllBytes(P("http/OUT/" + _chief + "/K/doc.bin"), data);
            using (var d = Connect())
            {
                d.Ask("GD[g]:GetFile?key=K&filename=doc.bin", "OK[g]");
                // Joining part 0 and part 1 in order gives back the original file.
                CollectionAssert.AreEqual(data, d.Frame("tid=g&part=0&parts=2").Concat(d.Frame("tid=g&part=1&parts=2")));
                // This form names the file in the transfer id itself (key K, file doc.bin) rather
                // than in a GetFile query.
                d.Ask("GD[Download@Event@K@doc.bin]", "OK[Download@Event@K@doc.bin]");
                Assert.AreEqual(51200, d.Frame("tid=Download@Event@K@doc.bin&part=0").Length);
                Assert.AreEqual("ERROR[n]:FORBIDDEN", d.Ask("GD[n]:GetFile?key=K&filename=none.bin", "ERROR[n]"));
                d.Ask("GD[news]:GetNews", "OK[news]");
                StringAssert.Contains("ArrayOfNews", Encoding.UTF8.GetString(d.Frame("tid=news")));
            }
        }

        [Test]
        public void Confirmed_download_part_is_deleted_with_its_file()
        {
            Write("http/OUT/" + _chief + "/C/c.txt", "confirm me");
            using (var d = Connect())
            using (var s = NHibernateHelper.OpenSession())
            {
                var repo = new UserRepository();
                // "OK[c" is a prefix that matches the reply "OK[c<tag>]".
                d.Ask("GD[c" + _tag + "]:GetFile?key=C&filename=c.txt", "OK[c");
                Assert.IsNotNull(d.Frame("tid=c" + _tag));
                // Sending the file recorded exactly one file part under this source id.
                var part = repo.GetFilePartsBySourceId("c" + _tag, _chief, s).Single();
                // The device confirms the message that carries the part, with OK[message id], as
                // it does for pushes.
                d.Ask("OK[" + repo.GetMessageByFilePartId(part.FilePartId.Id, s).Single().Id + "]", null);
                Until(() => !File.Exists(part.Path) && !repo.GetFilePartsBySourceId("c" + _tag, _chief, s).Any(), "part and file removed");
            }
        }

        [Test]
        public void Uploads_are_joined_and_mail_headers_saved()
        {
            // 25 bytes: the first 10 go in a text SD as base64, the other 15 in a binary SD frame.
            byte[] zip = Encoding.ASCII.GetBytes("PK first part|second part");
            using (var d = Connect())
            {
                // The text form's fields are key, part index, part count and base64 data.
                d.Ask("SD[s1]:up,0,2," + Convert.ToBase64String(zip, 0, 10), "OK[s1]");
                d.Send(Encoding.ASCII.GetBytes("SD[tid=up&part=1&parts=2]###").Concat(zip.Skip(10)).ToArray());
                // Joined parts land as Message.zip under st/TEMP_IN/<chief>/<key>.
                string joined = P("st/TEMP_IN/" + _chief + "/up/Message.zip");
                Until(() => File.Exists(joined) && new FileInfo(joined).Length == zip.Length, "parts joined");
                CollectionAssert.AreEqual(zip, File.ReadAllBytes(joined));
                // A MAIL frame whose header carries the id and subject is expected to leave a
                // .headers file in that id's folder.
                d.Send(Encoding.UTF8.GetBytes("MAIL[id=m" + _tag + "&subject=SUBJECT: Re]###"));
                Until(() => File.Exists(P("st/TEMP_IN/" + _chief + "/m" + _tag + "/.headers")), "mail headers saved");
            }
        }

        [Test]
        public void Uploaded_log_is_stored_entry_by_entry()
        {
            // behind the zip's licence gate, as ProcessZip goes on for an upload that is no zip
            string dir = P("st/TEMP_IN/" + _chief + "/log" + _tag);
            // .headers holds the subject, as a MAIL upload would have saved it.
            Write("st/TEMP_IN/" + _chief + "/log" + _tag + "/.headers", "SUBJECT: Log");
            // Each entry lies between "<|" and "|>", with fields split by "||" and the text last;
            // the second entry's text keeps its blank line.
            Write("st/TEMP_IN/" + _chief + "/log" + _tag + "/device.log",
                "<|1.0||E||2026/12/14 10:00:00:000||Sync||first|>\n\n<|1.0||W||2026/12/14 10:00:01:000||Sync||second\n\nline|>\n");
            using (var s = NHibernateHelper.OpenSession())
            {
                var chief = new UserRepository().GetChiefByEmail(_chief, s);
                // ProcessZip is called directly on this thread rather than through the service.
                UserHelper.ProcessZip(Path.Combine(dir, "device.log"), dir, chief, "log" + _tag, _chief, ConverterService.Settings, new object());
                // Reads back every LogMessage stored for _chief.
                var logs = s.CreateCriteria<LogMessage>().Add(NHibernate.Criterion.Restrictions.Eq("Email", _chief)).List<LogMessage>();
                CollectionAssert.AreEquivalent(new[] { "first", "second\n\nline" }, logs.Select(m => m.LogMsg));
            }
        }

        [Test]
        public void Conversion_makes_pdfs_and_registers_the_parcel()
        {
            string dir = P("http/OUT/" + _chief + "/cv" + _tag);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "note.txt"), "text");
            Serializer.SerializeToFile(new Request { Key = "cv" + _tag, Subject = "Conversion" }, Path.Combine(dir, "Email.qry"));
            Serializer.SerializeToFile(new ExportInfo { Event = new Event { EventType = EventType.Visa } }, Path.Combine(dir, "Message.xml"));
            SaveParcel("cv" + _tag, _chief, ParcelState.Extracted, false);
            ConverterService.StartConversionClient();
            try
            {
                Until(() => State("cv" + _tag, _chief) == ParcelState.Registered, "parcel registered");
                // "text" comes back as "%PDF-text", converted by FakeConverter.
                Assert.AreEqual("%PDF-text", File.ReadAllText(Path.Combine(dir, "note.pdf")));
                // The registered parcel is also expected to produce a TITLE message for the chief.
                Until(() => { using (var s = NHibernateHelper.OpenSession()) return new UserRepository().GetAvailableMessages(_chief, true, false, 0, s).Any(m => m.Type == "TITLE" && m.ParcelId == "cv" + _tag); }, "TITLE message");
            }
            finally { ConverterService.StopConversionClient(); }
        }

        [Test]
        public void Mail_receiver_extracts_letters_and_moves_spam()
        {
            // Each letter is multipart with a data.dat attachment holding "<Operation/>".
            string Letter(string subject) => "From: " + _chief + "\r\nSubject: " + subject + "\r\nContent-Type: multipart/mixed; boundary=B\r\n\r\n--B\r\nContent-Type: text/plain\r\n\r\nbody\r\n" +
                "--B\r\nContent-Type: application/octet-stream\r\nContent-Disposition: attachment; filename=data.dat\r\n\r\n<Operation/>\r\n--B--";
            Write("st/IN", ""); // where the incoming folder goes: no letter can be saved
            // Only u1's subject carries the service subject BRIEFCASE from the settings; u2's
            // doesn't, and it is expected to end up in Spam.
            lock (_box) { _box.Add(new[] { "u1", Letter("ServiceSubject:BRIEFCASE") }); _box.Add(new[] { "u2", Letter("no service here") }); }
            // _popSessions counts sessions that ended with QUIT. Waiting for three more shows the
            // receiver read the box repeatedly while saving was blocked.
            int sessions = _popSessions;
            ConverterService.StartMailReceiver();
            try
            {
                Until(() => _popSessions >= sessions + 3, "box read again");
                lock (_box) Assert.AreEqual(2, _box.Count, "letters not saved stay in the box");
                // Removing the file lets the receiver create the incoming folder and save the
                // letters.
                File.Delete(P("st/IN"));
                Until(() => { lock (_box) return _box.Count == 0; }, "letters taken from the box");
                Until(() => Directory.Exists(P("st/Spam")) && Directory.GetDirectories(P("st/Spam")).Length == 1, "spam moved aside");
                // The attachment is extracted as Operation.xml somewhere under http/IN.
                Until(() => Directory.Exists(P("http/IN")) && Directory.GetFiles(P("http/IN"), "Operation.xml", SearchOption.AllDirectories).Length == 1, "letter extracted");
            }
            finally { ConverterService.StopMailReceiver(); }
        }

        [Test]
        public void Parcels_and_collisions_are_mailed()
        {
            // Key "n..." is an ordinary parcel and key "p..." a priority one.
            foreach (var key in new[] { "n" + _tag, "p" + _tag })
            {
                Write("http/OUT/" + _mailChief + "/" + key + "/note.txt", "attached");
                // Size 8 is the length of "attached".
                Write("http/OUT/" + _mailChief + "/" + key + "/HttpInfo.xml", "<HttpInfo Date=\"" + DateTime.Now.ToString("s") + "\" Key=\"" + key + "\"><UserAddress>" + _mailChief +
                    "</UserAddress><Subject>Parcel " + key + "</Subject><Files><HttpFile Size=\"8\" Name=\"note.txt\" Title=\"note.txt\" /></Files></HttpInfo>");
                SaveParcel(key, _mailChief, ParcelState.Ready, key[0] == 'p');
            }
            using (var s = NHibernateHelper.OpenSession())
                new ParcelRepository().SaveObject(new Collision { Id = "c" + _tag, Adressee = _mailChief, Title = "Collision " + _tag, Text = "<p>x</p>", State = ParcelState.Extracted, Changed = DateTime.Now }, s);
            ConverterService.StartMailSender();
            // The priority sender is the one expected to mail the "p" parcel.
            ConverterService.StartPriorityMailSender();
            ConverterService.StartCollisionSender();
            try
            {
                foreach (var subject in new[] { "Parcel n" + _tag, "Parcel p" + _tag, "Collision " + _tag })
                    Until(() => { lock (_sent) return _sent.Any(m => m.Contains("Subject: " + subject)); }, subject + " mailed");
                Until(() => State("n" + _tag, _mailChief) == ParcelState.Sent && State("p" + _tag, _mailChief) == ParcelState.Sent, "parcels sent");
                // Leaves four seconds in which a second mailing of the sent parcel would show up.
                Thread.Sleep(4000);
                lock (_sent) Assert.AreEqual(1, _sent.Count(m => m.Contains("Subject: Parcel n" + _tag)), "a sent parcel is mailed once");
            }
            finally
            {
                ConverterService.StopMailSender();
                ConverterService.StopPriorityMailSender();
                ConverterService.StopCollisionSender();
            }
        }

        readonly List<TcpListener> _listeners = new List<TcpListener>();

        /// <summary>
        /// Binds an OS-chosen loopback port and accepts clients on a background thread, giving each
        /// connection its own background thread. Replies use CRLF and AutoFlush so each line goes
        /// out at once. Stopping the listener makes AcceptTcpClient throw and ends the loop.
        /// </summary>
        int Serve(Action<StreamReader, StreamWriter> session)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _listeners.Add(listener);
            new Thread(() =>
            {
                while (listener.Server.IsBound)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); } catch (SocketException) { return; }
                    new Thread(() => { using (client) session(new StreamReader(client.GetStream()), new StreamWriter(client.GetStream()) { NewLine = "\r\n", AutoFlush = true }); }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        int _popSessions;

        /// <summary>A POP3 box holding _box's letters (uid, text); DELE takes effect at QUIT.</summary>
        void Pop3(StreamReader r, StreamWriter w)
        {
            w.WriteLine("+OK ready");
            var deleted = new List<string>();
            string line;
            while ((line = r.ReadLine()) != null)
            {
                string[] a = line.Split(' ');
                List<string[]> box;
                // Each command works on a fresh copy of the box, taken under the lock.
                lock (_box) box = _box.ToList();
                // Resolves a 1-based message number in the second word, e.g. "RETR 1" gives
                // box[0].
                string[] letter = a.Length > 1 && int.TryParse(a[1], out int n) && n <= box.Count ? box[n - 1] : null;
                switch (a[0].ToUpperInvariant())
                {
                    case "CAPA": w.WriteLine("+OK\r\nUSER\r\nUIDL\r\n."); break;
                    // The size is the letters' total character count.
                    case "STAT": w.WriteLine("+OK " + box.Count + " " + box.Sum(m => m[1].Length)); break;
                    case "UIDL": w.WriteLine("+OK\r\n" + string.Concat(box.Select((m, i) => (i + 1) + " " + m[0] + "\r\n")) + "."); break;
                    case "LIST": w.WriteLine("+OK\r\n" + string.Concat(box.Select((m, i) => (i + 1) + " " + m[1].Length + "\r\n")) + "."); break;
                    case "RETR": w.WriteLine("+OK\r\n" + letter[1] + "\r\n."); break;
                    // DELE only marks the letter; nothing leaves the box until QUIT.
                    case "DELE": deleted.Add(letter[0]); w.WriteLine("+OK"); break;
                    // A session dropped without QUIT deletes nothing, which is how letters that
                    // couldn't be saved stay in the box.
                    case "QUIT": lock (_box) _box.RemoveAll(m => deleted.Contains(m[0])); Interlocked.Increment(ref _popSessions); w.WriteLine("+OK"); return;
                    // USER, PASS and every other command get +OK.
                    default: w.WriteLine("+OK"); break;
                }
            }
        }

        /// <summary>An SMTP sink keeping every letter in _sent.</summary>
        void Smtp(StreamReader r, StreamWriter w)
        {
            w.WriteLine("220 ready");
            string line;
            while ((line = r.ReadLine()) != null)
            {
                // After DATA, every line up to a lone "." is kept as the letter.
                if (line.ToUpperInvariant() == "DATA")
                {
                    w.WriteLine("354 go on");
                    var letter = new StringBuilder();
                    while ((line = r.ReadLine()) != ".") letter.AppendLine(line);
                    lock (_sent) _sent.Add(letter.ToString());
                }
                else if (line.ToUpperInvariant() == "QUIT") { w.WriteLine("221 bye"); return; }
                // This also answers the end of DATA, so each letter is acknowledged with 250.
                w.WriteLine("250 ok");
            }
        }

        /// <summary>A conversion server on the offservice contract: the "PDF" is "%PDF-" and the document; one ending in "broken" fails.</summary>
        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
        class FakeConverter : offservice
        {
            /// <summary>
            /// Holds the bytes received so far for each document id, starting with "%PDF-".
            /// </summary>
            readonly ConcurrentDictionary<string, byte[]> _docs = new ConcurrentDictionary<string, byte[]>();
            public sendPartResponse sendPart(sendPartRequest r)
            {
                // A part sent without an id starts a new document; later parts carry the id
                // returned here.
                string id = string.IsNullOrEmpty(r.arg1) ? Guid.NewGuid().ToString() : r.arg1;
                // The first part seeds "%PDF-" and each part is appended, e.g. "text" gives
                // "%PDF-text".
                _docs[id] = _docs.GetOrAdd(id, Encoding.ASCII.GetBytes("%PDF-")).Concat(r.arg0).ToArray();
                return new sendPartResponse { @return = id };
            }
            public finishSendingResponse finishSending(finishSendingRequest r) => new finishSendingResponse { @return = r.arg0 };
            /// <summary>
            /// Only names ending in ".txt" count as convertible.
            /// </summary>
            public canConvertResponse canConvert(canConvertRequest r) => new canConvertResponse { @return = r.arg0.EndsWith(".txt") };
            public getPartResponse getPart(getPartRequest r) => throw new NotSupportedException();
            public deleteResponse delete(deleteRequest r) { _docs.TryRemove(r.arg0, out _); return new deleteResponse { @return = true }; }
            public sendResponse send(sendRequest r) => throw new NotSupportedException();
            /// <summary>
            /// A document whose bytes end in "broken" makes get throw a ConversionException fault.
            /// </summary>
            public getResponse get(getRequest r) => Encoding.ASCII.GetString(_docs[r.arg0]).EndsWith("broken")
                ? throw new FaultException<ConversionException>(new ConversionException { message = "broken" }, "broken") : new getResponse { @return = _docs[r.arg0] };
        }
    }
}
