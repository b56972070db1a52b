/*
 * Checks how the service's jobs behave when something goes wrong, using the fixture, temp folder,
 * database and local mail servers set up in the other part of ServiceJobTests. The tests cover
 * four cases: the mail sender attaching a parcel's Message.xml, the conversion client registering
 * a parcel even though one document fails, senders stopped in mid-send putting their letters back
 * in the queue, and GetEmailActivity, run in its own workflow runtime, leaving a letter it can't
 * save in the box and opening TLS on port 995. Each test starts only the job it needs and stops it
 * in a finally block, so later tests find that job off.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Workflow.Activities;
using System.Workflow.Runtime;
using Briraria.Delo96.WF.Activities;
using NUnit.Framework;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.Common.AdditionalTypes;
using SOLDEVO.Briefcase.Service;
using SOLDEVO.Briefcase.WF;
using SOLDEVO.Briefcase.WF.DeloExport;
using SOLDEVO.Briefcase.WF.Types.Events;

namespace SOLDEVO.Briefcase.Tests.Service
{
    /// <summary>The reserved files of a mailed parcel, a document the conversion server can't convert, letters a stop leaves
    /// unsent, and the activities' mail receipt (GetEmailActivity in a workflow of its own) on the same POP3 box.</summary>
    public partial class ServiceJobTests
    {
        [Test]
        public void Mailed_parcel_carries_its_message_xml()
        {
            // The per-run tag keeps this key apart from rows that earlier runs left in the shared
            // database.
            string key = "x" + _tag;
            Write("http/OUT/" + _mailChief + "/" + key + "/HttpInfo.xml", "<HttpInfo Key=\"" + key + "\"><UserAddress>" + _mailChief + "</UserAddress><Subject>Passport " + key + "</Subject></HttpInfo>");
            // An empty ExportInfo is enough here; the test only looks for an attachment named
            // Message.xml in the letter.
            Serializer.SerializeToFile(new ExportInfo(), P("http/OUT/" + _mailChief + "/" + key + "/Message.xml"));
            // The test relies on the mail sender picking up a parcel in the Ready state for the
            // mail chief.
            SaveParcel(key, _mailChief, ParcelState.Ready, false);
            ConverterService.StartMailSender();
            // _sent is read under its lock because the SMTP sink's session threads add letters to
            // it; each entry is the raw letter text, so the Subject header and the attachment's
            // filename parameter can both be matched in it.
            try { Until(() => { lock (_sent) return _sent.Any(m => m.Contains("Subject: Passport " + key) && m.Contains("filename=Message.xml")); }, "letter with Message.xml"); }
            finally { ConverterService.StopMailSender(); }
        }

        [Test]
        public void Unconvertible_document_is_left_and_the_parcel_registered()
        {
            // The parcel belongs to _chief, the chief whose folders the conversion tests use.
            string key = "bad" + _tag, dir = P("http/OUT/" + _chief + "/" + key);
            Write(dir + "/good.txt", "good");
            // FakeConverter stores each document as "%PDF-" plus its bytes, so this one becomes
            // "%PDF-broken" and its get call throws a fault.
            Write(dir + "/bad.txt", "broken");
            Serializer.SerializeToFile(new Request { Key = key, Subject = "Conversion" }, Path.Combine(dir, "Email.qry"));
            Serializer.SerializeToFile(new ExportInfo { Event = new Event { EventType = EventType.Visa } }, Path.Combine(dir, "Message.xml"));
            // Extracted is the state from which the conversion client takes the parcel.
            SaveParcel(key, _chief, ParcelState.Extracted, false);
            ConverterService.StartConversionClient();
            try
            {
                // The parcel reaches Registered even though one of its two documents failed to
                // convert.
                Until(() => State(key, _chief) == ParcelState.Registered, "parcel registered");
                // The fake's "PDF" is "%PDF-" followed by the text, so "good" comes back as
                // "%PDF-good".
                Assert.AreEqual("%PDF-good", File.ReadAllText(Path.Combine(dir, "good.pdf")));
                // The document that failed gets no PDF.
                Assert.IsFalse(File.Exists(Path.Combine(dir, "bad.pdf")));
            }
            finally { ConverterService.StopConversionClient(); }
        }

        [Test]
        public void Letters_left_unsent_by_a_stop_are_queued_again()
        {
            // id is the collision's key, given the run's tag like the parcel key.
            string key = "stop" + _tag, id = "cstop" + _tag;
            Write("http/OUT/" + _mailChief + "/" + key + "/HttpInfo.xml", "<HttpInfo Key=\"" + key + "\"><UserAddress>" + _mailChief + "</UserAddress><Subject>Stopped " + key + "</Subject></HttpInfo>");
            SaveParcel(key, _mailChief, ParcelState.Ready, false);
            var parcels = new ParcelRepository();
            using (var s = NHibernateHelper.OpenSession())
                parcels.SaveObject(new Collision { Id = id, Adressee = _mailChief, Title = "Stopped " + id, Text = "<p>x</p>", State = ParcelState.Extracted, Changed = DateTime.Now }, s);
            // Opens a new session on each call so every poll sees what the sender threads have
            // committed.
            Func<ParcelState> collision = () => { using (var s = NHibernateHelper.OpenSession()) return parcels.GetCollision(id, s).State; };
            ConverterService.Settings.Encrypt = true; // encrypted sending fails here, and a sender waits a minute before its next try
            ConverterService.StartMailSender();
            ConverterService.StartCollisionSender();
            try
            {
                // The parcel moving from Ready to Extracted and the collision moving from
                // Extracted to OnSendToServer show that both senders have taken their letter and
                // are in the middle of sending it.
                Until(() => State(key, _mailChief) == ParcelState.Extracted && collision() == ParcelState.OnSendToServer, "letters being sent");
                // Gives both senders time to fail their first try and begin waiting before they
                // are stopped.
                Thread.Sleep(1000);
            }
            finally
            {
                ConverterService.StopMailSender();
                ConverterService.StopCollisionSender();
                // Settings is static and shared by every test, so Encrypt is reset even when the
                // wait above fails.
                ConverterService.Settings.Encrypt = false;
            }
            // 900 tenths allow up to 90 seconds for the stopped senders to give up their letters.
            Until(() => State(key, _mailChief) != ParcelState.Extracted && collision() != ParcelState.OnSendToServer, "senders stopped", 900);
            // A stopped send puts the parcel back to Ready and the collision back to Extracted,
            // the states they were in before being taken.
            Assert.AreEqual(ParcelState.Ready, State(key, _mailChief));
            Assert.AreEqual(ParcelState.Extracted, collision());
        }

        /// <summary>
        /// WorkflowRuntime builds this workflow through its parameterless constructor, so its
        /// settings come in through the static Setup and the created activity goes out through the
        /// static Get.
        /// </summary>
        public class MailProbe : SequentialWorkflowActivity
        {
            public static Action<GetEmailActivity> Setup;
            public static GetEmailActivity Get;
            /// <summary>
            /// Setup must be assigned before the runtime creates the workflow, because the
            /// constructor calls it.
            /// </summary>
            public MailProbe() { Activities.Add(Get = new GetEmailActivity { Name = "get" }); Setup(Get); }
        }

        /// <summary>
        /// Runs one MailProbe to its end and returns once it has completed or terminated, or after
        /// 60 seconds.
        /// </summary>
        static void RunMailProbe(Action<GetEmailActivity> setup)
        {
            MailProbe.Setup = setup;
            using (var runtime = new WorkflowRuntime())
            using (var done = new ManualResetEvent(false))
            {
                runtime.WorkflowCompleted += (s, e) => done.Set();
                runtime.WorkflowTerminated += (s, e) => done.Set();
                runtime.CreateWorkflow(typeof(MailProbe)).Start();
                // The wait's result is ignored; after 60 seconds the runtime is stopped whether or
                // not the workflow has ended.
                done.WaitOne(60000);
                runtime.StopRuntime();
            }
        }

        [Test]
        public void Mail_activity_keeps_a_message_it_cannot_save_and_uses_ssl_on_port_995()
        {
            // A file named "blocked" stands where the mail folder's parent directory would have to
            // be created, so the activity can't save the letter.
            Write("blocked", "");
            // Each box entry is { uid, full letter text }.
            lock (_box) _box.Add(new[] { "a" + _tag, "From: " + _chief + "\r\nSubject: kept\r\n\r\nbody" });
            RunMailProbe(a => { a.Host = "127.0.0.1"; a.Port = _popPort; a.Login = "u"; a.Password = "p"; a.EmailStorageDir = P("blocked/mail"); });
            // The test expects the failure to be recorded in LastErrorText.
            Assert.IsNotEmpty(MailProbe.Get.LastErrorText);
            // Exactly one match means the activity never deleted the letter. RemoveAll also takes
            // it out of the box so later tests don't see it.
            lock (_box) Assert.AreEqual(1, _box.RemoveAll(m => m[0] == "a" + _tag), "a message not saved stays in the box");

            // The port is fixed at 995 because the activity is expected to choose SSL from that
            // port number alone.
            var ssl = new TcpListener(IPAddress.Loopback, 995);
            ssl.Start();
            // The probe runs on its own thread because AcceptTcpClient blocks this one until the
            // activity connects.
            var probe = new Thread(() => RunMailProbe(a => { a.Host = "127.0.0.1"; a.Port = 995; a.Login = "u"; a.Password = "p"; a.EmailStorageDir = P("mail"); }));
            probe.Start();
            try
            {
                using (var client = ssl.AcceptTcpClient())
                {
                    // The timeout keeps ReadByte from waiting forever if the client sends nothing.
                    client.ReceiveTimeout = 5000;
                    Assert.AreEqual(0x16, client.GetStream().ReadByte(), "the client opens with a TLS handshake");
                }
            }
            finally
            {
                // Stopping the listener ends the activity's connection, so its workflow can finish
                // and the Join returns.
                ssl.Stop();
                probe.Join();
            }
        }
    }
}
