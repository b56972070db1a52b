/*
 * Fetches at most one message per run from a POP mailbox with the Chilkat MailMan and stores its
 * MIME as Email.eml in a new GUID-named folder under EmailStorageDir. The single CodeActivity
 * child runs ReceiveEmail_ExecuteCode, which sets CurrentEmailFileSourcePath to the file, or to
 * null when the mailbox is empty. It also copies the message's signing and encryption flags into
 * the output properties. Errors raised inside its try block are not thrown out of the activity:
 * their message goes into LastErrorText. A non-empty LastErrorText also blocks later runs until it
 * is cleared, so a workflow reading the outputs has to check it first.
 */
using System;
using System.Drawing;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using System.ComponentModel;
using System.ComponentModel.Design;
using Chilkat;

namespace Briraria.Delo96.WF.Activities
{
    [ToolboxBitmap(typeof(SendEmailActivity), "Resources.GetEmailActivity.png")]
    [Designer(typeof(ActivityDesigner), typeof(IDesigner))]
	public partial class GetEmailActivity : SequenceActivity
	{
		public GetEmailActivity()
		{
			InitializeComponent();
		}

        /// <summary>
        /// Host and Port go straight to MailMan; Login and Password become the POP user name and
        /// password.
        /// </summary>
        public static readonly DependencyProperty HostProperty = DependencyProperty.Register("Host", typeof(string), typeof(GetEmailActivity));
        public static readonly DependencyProperty PortProperty = DependencyProperty.Register("Port", typeof(int), typeof(GetEmailActivity));
        public static readonly DependencyProperty LoginProperty = DependencyProperty.Register("Login", typeof(string), typeof(GetEmailActivity));
        public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register("Password", typeof(string), typeof(GetEmailActivity));
        public static readonly DependencyProperty EmailStorageDirProperty = DependencyProperty.Register("EmailStorageDir", typeof(string), typeof(GetEmailActivity));
        /// <summary>
        /// Set before the save, so after a save error it names a file that may not exist;
        /// LastErrorText tells the cases apart.
        /// </summary>
        public static readonly DependencyProperty CurrentEmailFileSourcePathProperty = DependencyProperty.Register("CurrentEmailFileSourcePath", typeof(string), typeof(GetEmailActivity));
        /// <summary>
        /// The four flags are written only when a message was fetched, so after an empty run they
        /// keep their earlier values.
        /// </summary>
        public static readonly DependencyProperty ReceivedSignedProperty = DependencyProperty.Register("ReceivedSigned", typeof(bool), typeof(GetEmailActivity));
        public static readonly DependencyProperty SignaturesValidProperty = DependencyProperty.Register("SignaturesValid", typeof(bool), typeof(GetEmailActivity));
        public static readonly DependencyProperty ReceivedEncryptedProperty = DependencyProperty.Register("ReceivedEncrypted", typeof(bool), typeof(GetEmailActivity));
        public static readonly DependencyProperty DecryptedProperty = DependencyProperty.Register("Decrypted", typeof(bool), typeof(GetEmailActivity));
        /// <summary>
        /// Holds the message of the first error; while non-empty, ReceiveEmail_ExecuteCode does
        /// nothing.
        /// </summary>
        public static readonly DependencyProperty LastErrorTextProperty = DependencyProperty.Register("LastErrorText", typeof(string), typeof(GetEmailActivity));


        public string Host
        {
            get
            {
                return ((string)(base.GetValue(HostProperty)));
            }
            set
            {
                base.SetValue(HostProperty, value);
            }
        }

        public int Port
        {
            get
            {
                return ((int)(base.GetValue(PortProperty)));
            }
            set
            {
                base.SetValue(PortProperty, value);
            }
        }

        public string Login
        {
            get
            {
                return ((string)(base.GetValue(LoginProperty)));
            }
            set
            {
                base.SetValue(LoginProperty, value);
            }
        }

        public string Password
        {
            get
            {
                return ((string)(base.GetValue(PasswordProperty)));
            }
            set
            {
                base.SetValue(PasswordProperty, value);
            }
        }

        public string EmailStorageDir
        {
            get
            {
                return ((string)(base.GetValue(EmailStorageDirProperty)));
            }
            set
            {
                base.SetValue(EmailStorageDirProperty, value);
            }
        }

        public string CurrentEmailFileSourcePath
        {
            get
            {
                return ((string)(base.GetValue(CurrentEmailFileSourcePathProperty)));
            }
            set
            {
                base.SetValue(CurrentEmailFileSourcePathProperty, value);
            }
        }

        public bool ReceivedSigned
        {
            get
            {
                return ((bool)(base.GetValue(ReceivedSignedProperty)));
            }
            set
            {
                base.SetValue(ReceivedSignedProperty, value);
            }
        }

        public bool SignaturesValid
        {
            get
            {
                return ((bool)(base.GetValue(SignaturesValidProperty)));
            }
            set
            {
                base.SetValue(SignaturesValidProperty, value);
            }
        }

        public bool ReceivedEncrypted
        {
            get
            {
                return ((bool)(base.GetValue(ReceivedEncryptedProperty)));
            }
            set
            {
                base.SetValue(ReceivedEncryptedProperty, value);
            }
        }

        public bool Decrypted
        {
            get
            {
                return ((bool)(base.GetValue(DecryptedProperty)));
            }
            set
            {
                base.SetValue(DecryptedProperty, value);
            }
        }

        public string LastErrorText
        {
            get
            {
                return ((string)(base.GetValue(LastErrorTextProperty)));
            }
            set
            {
                base.SetValue(LastErrorTextProperty, value);
            }
        }

        private void ReceiveEmail_ExecuteCode(object sender, EventArgs e)
        {
            // A previous error stops all further fetching until something clears LastErrorText,
            // and every output, including CurrentEmailFileSourcePath, is then left as it was.
            if (! String.IsNullOrEmpty(LastErrorText))
                return;

            // Cleared up front so that an empty mailbox or an early error leaves null rather than
            // the previous run's path.
            CurrentEmailFileSourcePath = null;
            
            try
            {
                // Checked before connecting, so nothing is copied from the server without
                // somewhere to save it.
                if (String.IsNullOrEmpty(EmailStorageDir))
                    throw new Exception("Не определено значение параметра EmailStorageDir");

                // Create the mailman object
                using (MailMan mailman = new MailMan())
                {
                    mailman.UnlockComponent("CHILKAT_UNLOCK_CODE_PLACEHOLDER");

                    // Set some properties:

                    mailman.MailHost = Host;
                    // MailPort takes Port as given; PopSsl is switched on only for exactly 995,
                    // and any other value leaves it untouched here.
                    mailman.MailPort = Port;
                    mailman.PopUsername = Login;
                    mailman.PopPassword = Password;

                    // SSL is switched on for port 995.
                    if (Port == 995)
                        mailman.PopSsl = true;

                    // Copying the MIME to the local host does not alter 
                    // any mail on the server.

                    EmailBundle bundle = mailman.CopyMail();
                    // A null bundle is treated as failure, and the mailman's LastErrorText becomes
                    // the activity's LastErrorText through the catch below.
                    if (bundle == null)
                        throw new Exception(mailman.LastErrorText);

                    // Only index 0 of the bundle is handled per run; the other messages are not
                    // deleted, so a later run can fetch them.
                    if (bundle.MessageCount > 0)
                    {
                        Email email = bundle.GetEmail(0);
                        if (email == null)
                            throw new Exception(mailman.LastErrorText);

                        // Once the message is saved, a later failure still deletes it from the
                        // server in the finally block, so a message that cannot be decrypted or
                        // verified is not fetched again; one that cannot be saved stays there.
                        bool saved = false;
                        try
                        {
                            // A fresh GUID folder per message keeps files from different runs
                            // apart, e.g. EmailStorageDir\<guid>\Email.eml.
                            String storageDirPath = System.IO.Path.Combine(EmailStorageDir, Guid.NewGuid().ToString());
                            CurrentEmailFileSourcePath = System.IO.Path.Combine(storageDirPath, "Email.eml");
                            System.IO.Directory.CreateDirectory(storageDirPath);

                            // Copied before the save, so they are recorded even when the save or
                            // the checks below fail.
                            ReceivedSigned = email.ReceivedSigned;
                            SignaturesValid = email.SignaturesValid;
                            ReceivedEncrypted = email.ReceivedEncrypted;
                            Decrypted = email.Decrypted;

                            if (!email.SaveEml(CurrentEmailFileSourcePath))
                                throw new Exception(email.LastErrorText);
                            saved = true;

                            // An encrypted message that was not decrypted, or a signed one whose
                            // signatures are not valid, counts as an error even though its file is
                            // already saved; the reason text comes from mailman.LastErrorText.
                            if (ReceivedEncrypted && !Decrypted)
                                throw new Exception("Не удалось расшифровать сообщение: " + mailman.LastErrorText);

                            if (ReceivedSigned && !SignaturesValid)
                                throw new Exception("Не удалось выполнить проверку цифровой подписи: " + mailman.LastErrorText);

                        }
                        finally
                        {
                            // Delete the email from the server:
                            // This completes the "pop" operation.
                            if (saved)
                                mailman.DeleteByUidl(email.Uidl);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept; the exception type and stack trace are dropped.
                LastErrorText = ex.Message;
            }
        }
	}
}
