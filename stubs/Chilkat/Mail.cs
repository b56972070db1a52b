// Stand-in for the Chilkat .NET library's mail classes (Chilkat.Email, Chilkat.EmailBundle,
// Chilkat.MailMan), which can't be had here. Only the members the project calls, written from its
// callers; the work is handed on to MailKit/MimeKit (MIME build/parse, .eml files, POP3, SMTP).
// UnlockComponent always refuses (no licence can be given); the other members work regardless.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using MimeKit.Cryptography;

namespace Chilkat
{
    /// <summary>One mail message: built, loaded from/saved to .eml, received or sent.</summary>
    public class Email
    {
        internal MimeMessage Message = new MimeMessage();
        private BodyBuilder _parts = new BodyBuilder();

        public Email() { }

        internal Email(MimeMessage message, string uidl)
        {
            Message = message;
            Uidl = uidl;
            Read();
        }

        public string LastErrorText { get; private set; } = "";
        public string Uidl { get; private set; }
        public bool SendSigned { get; set; }
        public bool SendEncrypted { get; set; }
        public bool ReceivedSigned { get; private set; }
        public bool SignaturesValid { get; private set; }
        public bool ReceivedEncrypted { get; private set; }
        public bool Decrypted { get; private set; }

        public string Subject
        {
            get { return Message.Subject ?? ""; }
            set { Message.Subject = value; }
        }

        /// <summary>The sender as "Name &lt;address&gt;".</summary>
        public string From
        {
            get { return Message.From.Count > 0 ? Message.From[0].ToString() : ""; }
            set { Message.From.Clear(); Message.From.Add(MailboxAddress.Parse(value)); }
        }

        public string FromAddress
        {
            get { var m = Message.From.Mailboxes.FirstOrDefault(); return m == null ? "" : m.Address; }
        }

        /// <summary>Envelope sender for delivery reports; kept in Return-Path so it survives SaveEml/LoadEml.</summary>
        public string BounceAddress
        {
            get { var v = Message.Headers[HeaderId.ReturnPath]; return v == null ? null : v.Trim().Trim('<', '>'); }
            set
            {
                Message.Headers.Remove(HeaderId.ReturnPath);
                if (!string.IsNullOrEmpty(value)) Message.Headers.Add(HeaderId.ReturnPath, "<" + value + ">");
            }
        }

        /// <summary>The main body: the HTML body when there is one, else the plain text.</summary>
        public string Body
        {
            get { return _parts.HtmlBody ?? _parts.TextBody ?? ""; }
        }

        public string GetPlainTextBody()
        {
            return _parts.TextBody ?? "";
        }

        public int NumAttachments
        {
            get { return _parts.Attachments.Count; }
        }

        public bool SetHtmlBody(string html)
        {
            _parts.TextBody = null;
            _parts.HtmlBody = html;
            return Build();
        }

        public bool AddHtmlAlternativeBody(string html)
        {
            _parts.HtmlBody = html;
            return Build();
        }

        public bool AddDataAttachment(string fileName, byte[] data)
        {
            _parts.Attachments.Add(fileName, data);
            return Build();
        }

        public bool AddTo(string name, string address)
        {
            Message.To.Add(new MailboxAddress(name, address));
            return true;
        }

        public bool AddCC(string name, string address)
        {
            Message.Cc.Add(new MailboxAddress(name, address));
            return true;
        }

        public bool SaveEml(string path)
        {
            return Try(() => Message.WriteTo(path));
        }

        public bool LoadEml(string path)
        {
            return Try(() => { Message = MimeMessage.Load(path); Read(); });
        }

        /// <summary>Writes every attachment into the folder under its own (bare) file name.</summary>
        public bool SaveAllAttachments(string dir)
        {
            return Try(() =>
            {
                Directory.CreateDirectory(dir);
                int i = 0;
                foreach (var a in _parts.Attachments)
                {
                    i++;
                    var part = a as MimePart;
                    var name = part != null ? part.FileName : a.ContentDisposition != null ? a.ContentDisposition.FileName : null;
                    name = Path.GetFileName(name ?? "attachment" + i + (part != null ? ".dat" : ".eml"));
                    using (var s = File.Create(Path.Combine(dir, name)))
                        if (part != null) part.Content.DecodeTo(s);
                        else ((MessagePart)a).Message.WriteTo(s);
                }
            });
        }

        private bool Build()
        {
            return Try(() => Message.Body = _parts.ToMessageBody());
        }

        private bool Try(Action action)
        {
            LastErrorText = "";
            try { action(); return true; }
            catch (Exception ex) { LastErrorText = ex.Message; return false; }
        }

        /// <summary>Reads bodies and attachments of a loaded/received message; S/MIME signatures are
        /// checked (signature only, there is no trust store here); encrypted mail can't be decrypted
        /// here (no private keys), so it stays not Decrypted.</summary>
        private void Read()
        {
            ReceivedSigned = SignaturesValid = ReceivedEncrypted = Decrypted = false;
            MimeEntity content = Message.Body;
            var signed = content as MultipartSigned;
            var pkcs7 = content as ApplicationPkcs7Mime;
            using (var ctx = new TemporarySecureMimeContext())
            {
                if (signed != null)
                {
                    ReceivedSigned = true;
                    SignaturesValid = Verify(() => signed.Verify(ctx));
                }
                else if (pkcs7 != null && pkcs7.SecureMimeType == SecureMimeType.EnvelopedData)
                {
                    ReceivedEncrypted = true;
                    LastErrorText = "The message is S/MIME encrypted; no private key is available to decrypt it.";
                }
                else if (pkcs7 != null && pkcs7.SecureMimeType == SecureMimeType.SignedData)
                {
                    ReceivedSigned = true;
                    MimeEntity inner = null;
                    SignaturesValid = Verify(() => pkcs7.Verify(ctx, out inner));
                    if (inner != null) content = inner;
                }
            }
            var view = content == Message.Body ? Message : new MimeMessage { Body = content };
            _parts = new BodyBuilder { TextBody = view.TextBody, HtmlBody = view.HtmlBody };
            foreach (var e in view.BodyParts.Where(e => !(e is ApplicationPkcs7Signature) && e != pkcs7
                && (e.IsAttachment || (e is MimePart && ((MimePart)e).FileName != null))))
                _parts.Attachments.Add(e);
        }

        private bool Verify(Func<DigitalSignatureCollection> verify)
        {
            try
            {
                var signatures = verify();
                return signatures.Count > 0 && signatures.All(s => s.Verify(true));
            }
            catch (Exception ex) { LastErrorText = ex.Message; return false; }
        }
    }

    /// <summary>The messages one CopyMail fetched.</summary>
    public class EmailBundle
    {
        internal readonly List<Email> Emails = new List<Email>();

        public int MessageCount
        {
            get { return Emails.Count; }
        }

        public Email GetEmail(int index)
        {
            return index >= 0 && index < Emails.Count ? Emails[index] : null;
        }
    }

    /// <summary>POP3 receiving and SMTP sending.</summary>
    public class MailMan : IDisposable
    {
        public string LastErrorText { get; private set; } = "";
        public string MailHost { get; set; }
        public int MailPort { get; set; } = 110;
        public string PopUsername { get; set; }
        public string PopPassword { get; set; }
        public bool PopSsl { get; set; }
        public bool Pop3Stls { get; set; }
        public bool UseApop { get; set; }
        public string SmtpHost { get; set; }
        public int SmtpPort { get; set; } = 25;
        public string SmtpAuthMethod { get; set; }
        public string SmtpUsername { get; set; }
        public string SmtpPassword { get; set; }
        public bool SmtpSsl { get; set; }
        public bool StartTLS { get; set; }

        /// <summary>The stand-in's own version (not the vendor's).</summary>
        public string Version
        {
            get { return typeof(MailMan).Assembly.GetName().Version.ToString(3); }
        }

        /// <summary>Always refused: no licence can be given.</summary>
        public bool UnlockComponent(string unlockCode)
        {
            // Any code is turned down here, so this returns false on every call; in Chilkat a
            // valid unlock code, or any string used as a trial code, unlocks the component and
            // gives true.
            LastErrorText = "Chilkat stand-in: UnlockComponent is refused, no licence is available.";
            return false;
        }

        /// <summary>Fetches every message from the POP3 mailbox and leaves them on the server; null on failure.</summary>
        public EmailBundle CopyMail()
        {
            LastErrorText = "";
            try
            {
                using (var pop = Pop3())
                {
                    var uidls = pop.GetMessageUids();
                    var bundle = new EmailBundle();
                    for (int i = 0; i < pop.Count; i++)
                        bundle.Emails.Add(new Email(pop.GetMessage(i), uidls[i]));
                    pop.Disconnect(true);
                    // what reading the messages found (e.g. a message that can't be decrypted)
                    LastErrorText = string.Join("\n", bundle.Emails.Select(e => e.LastErrorText).Where(t => t != ""));
                    return bundle;
                }
            }
            catch (Exception ex) { LastErrorText = ex.Message; return null; }
        }

        /// <summary>Deletes the message with this UIDL from the POP3 mailbox.</summary>
        public bool DeleteByUidl(string uidl)
        {
            LastErrorText = "";
            try
            {
                using (var pop = Pop3())
                {
                    int index = pop.GetMessageUids().IndexOf(uidl);
                    if (index < 0)
                        LastErrorText = "No message with UIDL " + uidl + " in the mailbox.";
                    else
                        pop.DeleteMessage(index);
                    pop.Disconnect(true);
                    return index >= 0;
                }
            }
            catch (Exception ex) { LastErrorText = ex.Message; return false; }
        }

        private Pop3Client Pop3()
        {
            var pop = new Pop3Client();
            try
            {
                pop.Connect(MailHost, MailPort, PopSsl ? SecureSocketOptions.SslOnConnect
                    : Pop3Stls ? SecureSocketOptions.StartTls : SecureSocketOptions.None);
                if (!UseApop) pop.AuthenticationMechanisms.Remove("APOP");
                pop.Authenticate(PopUsername ?? "", PopPassword ?? "");
                return pop;
            }
            catch { pop.Dispose(); throw; }
        }

        /// <summary>Sends the message over SMTP to its To and CC recipients, with BounceAddress (else From)
        /// as the envelope sender. Signed or encrypted sending is not available here.</summary>
        public bool SendEmail(Email email)
        {
            LastErrorText = "";
            // In Chilkat, setting SendSigned or SendEncrypted makes SendEmail sign or encrypt the
            // message with the certificates it was given and then send it; this stub sends nothing
            // in that case and returns false.
            if (email.SendSigned || email.SendEncrypted)
            {
                LastErrorText = "Signed/encrypted sending needs S/MIME certificates, which this stand-in has none of; the message was not sent.";
                return false;
            }
            var message = email.Message;
            var bounce = email.BounceAddress;
            try
            {
                using (var smtp = new SmtpClient())
                {
                    smtp.Connect(SmtpHost, SmtpPort, SmtpSsl ? SecureSocketOptions.SslOnConnect
                        : StartTLS ? SecureSocketOptions.StartTls : SecureSocketOptions.None);
                    var method = (SmtpAuthMethod ?? "").ToUpperInvariant();
                    if (method != "" && method != "NONE" && !string.IsNullOrEmpty(SmtpUsername))
                        smtp.Authenticate(SmtpUsername, SmtpPassword ?? "");
                    email.BounceAddress = null; // Return-Path is the envelope's, not sent as a header
                    var sender = string.IsNullOrEmpty(bounce) ? message.From.Mailboxes.First() : new MailboxAddress("", bounce);
                    smtp.Send(message, sender, message.To.Mailboxes.Concat(message.Cc.Mailboxes).Concat(message.Bcc.Mailboxes));
                    smtp.Disconnect(true);
                    return true;
                }
            }
            catch (Exception ex) { LastErrorText = ex.Message; return false; }
            finally { email.BounceAddress = bounce; }
        }

        public void Dispose() { }
    }
}
