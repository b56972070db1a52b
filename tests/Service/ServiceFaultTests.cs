/*
 * Two further cases of the partial ServiceJobTests fixture. They use its settings, chiefs, SMTP
 * sink and conversion server. One case mails a ready parcel whose folder holds a Message.xml and
 * looks for that file among the attachments of the mailed letter. The other gives the conversion
 * client a folder where one document converts and one faults, and expects the parcel to be
 * registered anyway.
 */
using System.IO;
using System.Linq;
using NUnit.Framework;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.Common.AdditionalTypes;
using SOLDEVO.Briefcase.Service;
using SOLDEVO.Briefcase.WF;
using SOLDEVO.Briefcase.WF.DeloExport;
using SOLDEVO.Briefcase.WF.Types.Events;

namespace SOLDEVO.Briefcase.Tests.Service
{
    /// <summary>The reserved files of a mailed parcel, a document the conversion server can't convert.</summary>
    public partial class ServiceJobTests
    {
        [Test]
        public void Mailed_parcel_carries_its_message_xml()
        {
            string key = "x" + _tag;
            Write("http/OUT/" + _mailChief + "/" + key + "/HttpInfo.xml", "<HttpInfo Key=\"" + key + "\"><UserAddress>" + _mailChief + "</UserAddress><Subject>Passport " + key + "</Subject></HttpInfo>");
            // An empty ExportInfo is enough to give the parcel folder its Message.xml.
            Serializer.SerializeToFile(new ExportInfo(), P("http/OUT/" + _mailChief + "/" + key + "/Message.xml"));
            SaveParcel(key, _mailChief, ParcelState.Ready, false);
            ConverterService.StartMailSender();
            // _sent is locked because the SMTP sink's session threads add to it.
            try { Until(() => { lock (_sent) return _sent.Any(m => m.Contains("Subject: Passport " + key) && m.Contains("filename=Message.xml")); }, "letter with Message.xml"); }
            finally { ConverterService.StopMailSender(); }
        }

        [Test]
        public void Unconvertible_document_is_left_and_the_parcel_registered()
        {
            string key = "bad" + _tag, dir = P("http/OUT/" + _chief + "/" + key);
            Write(dir + "/good.txt", "good");
            // The content ends in "broken", so FakeConverter.get faults for this document.
            Write(dir + "/bad.txt", "broken");
            Serializer.SerializeToFile(new Request { Key = key, Subject = "Conversion" }, Path.Combine(dir, "Email.qry"));
            Serializer.SerializeToFile(new ExportInfo { Event = new Event { EventType = EventType.Visa } }, Path.Combine(dir, "Message.xml"));
            SaveParcel(key, _chief, ParcelState.Extracted, false);
            ConverterService.StartConversionClient();
            try
            {
                Until(() => State(key, _chief) == ParcelState.Registered, "parcel registered");
                Assert.AreEqual("%PDF-good", File.ReadAllText(Path.Combine(dir, "good.pdf")));
                // The failed document gets no PDF, yet the parcel still reaches Registered.
                Assert.IsFalse(File.Exists(Path.Combine(dir, "bad.pdf")));
            }
            finally { ConverterService.StopConversionClient(); }
        }
    }
}
