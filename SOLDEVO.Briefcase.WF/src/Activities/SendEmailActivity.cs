using System;
using System.ComponentModel;
using System.Drawing;
using System.Security;
using System.Workflow.Activities;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using System.Workflow.ComponentModel;
using System.Workflow.Activities.Rules;
using System.Security.Principal;
using SOLDEVO.Briefcase.Common;
using log4net;
using System.IO;
using Chilkat;
using Microsoft.Win32.SafeHandles;

namespace SOLDEVO.Briefcase.WF.Activities
{
	[ToolboxBitmap(typeof(SendEmailActivity), "Resources.SendEmailActivity.png")]
	public class SendEmailActivity : SequenceActivity
	{
		#region Fields (3) 

		public int SendingAttemptsCount;

		private static readonly ILog Logger = LogManager.GetLogger(typeof(SendEmailActivity));

		public bool WhileResult;

		#endregion Fields 

        private CodeActivity InitWhileResult;
        private CodeActivity ResumeAfterError;
        private SuspendActivity SuspendWorkflow;
        private IfElseBranchActivity IfNotWhileResult;
        private IfElseActivity CheckWhileResult;
        private CodeActivity SetWhileResult;
        private SequenceActivity SequenceWhileNotResult;
        private WhileActivity WhileNotResult;
        private CodeActivity ResetSendingAttemptsSettings;
        private WhileActivity whileSendingAttemptsNotEnd;
        private SequenceActivity sequence;
        private DelayActivity delay;
        private IfElseBranchActivity IfNotResult;
        private IfElseActivity CheckResult;
        private CodeActivity SendEmail;

        [Category("Handlers")]
        public event EventHandler<EventArgs> OnResumeAfterError;

		#region Dependency Properties (12) 

		public static readonly DependencyProperty AttemptsCountProperty = DependencyProperty.Register("AttemptsCount", typeof(int), typeof(SendEmailActivity));

		public static readonly DependencyProperty AuthMethodProperty = DependencyProperty.Register("AuthMethod", typeof(string), typeof(SendEmailActivity));

		public static readonly DependencyProperty EmailFileSourcePathProperty = DependencyProperty.Register("EmailFileSourcePath", typeof(string), typeof(SendEmailActivity));

		public static readonly DependencyProperty HostProperty = DependencyProperty.Register("Host", typeof(string), typeof(SendEmailActivity));

		public static readonly DependencyProperty LastErrorTextProperty = DependencyProperty.Register("LastErrorText", typeof(string), typeof(SendEmailActivity));

		public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register("Password", typeof(string), typeof(SendEmailActivity));

		public static readonly DependencyProperty PortProperty = DependencyProperty.Register("Port", typeof(int), typeof(SendEmailActivity));

		public static readonly DependencyProperty SendEncryptedProperty = DependencyProperty.Register("SendEncrypted", typeof(bool), typeof(SendEmailActivity));

		public static readonly DependencyProperty SendSignedProperty = DependencyProperty.Register("SendSigned", typeof(bool), typeof(SendEmailActivity));

		public static readonly DependencyProperty SuspendOnErrorProperty = DependencyProperty.Register("SuspendOnError", typeof(bool), typeof(SendEmailActivity));

		public static readonly DependencyProperty UseSSLProperty = DependencyProperty.Register("UseSSL", typeof(string), typeof(SendEmailActivity));

		public static readonly DependencyProperty UserNameProperty = DependencyProperty.Register("UserName", typeof(string), typeof(SendEmailActivity));



		public string Host
		{
			get
			{
				return (string)GetValue(HostProperty);
			}
			set
			{
				SetValue(HostProperty, value);
			}
		}

		public int Port
		{
			get
			{
				return (int)GetValue(PortProperty);
			}
			set
			{
				SetValue(PortProperty, value);
			}
		}

		public string AuthMethod
		{
			get
			{
				return (string)GetValue(AuthMethodProperty);
			}
			set
			{
				SetValue(AuthMethodProperty, value);
			}
		}

		public string UserName
		{
			get
			{
				return (string)GetValue(UserNameProperty);
			}
			set
			{
				SetValue(UserNameProperty, value);
			}
		}

		public string Password
		{
			get
			{
				return (string)GetValue(PasswordProperty);
			}
			set
			{
				SetValue(PasswordProperty, value);
			}
		}

		public bool SendSigned
		{
			get
			{
				return (bool)GetValue(SendSignedProperty);
			}
			set
			{
				SetValue(SendSignedProperty, value);
			}
		}

		public bool SendEncrypted
		{
			get
			{
				return (bool)GetValue(SendEncryptedProperty);
			}
			set
			{
				SetValue(SendEncryptedProperty, value);
			}
		}

		public string EmailFileSourcePath
		{
			get
			{
				return (string)GetValue(EmailFileSourcePathProperty);
			}
			set
			{
				SetValue(EmailFileSourcePathProperty, value);
			}
		}

		public int AttemptsCount
		{
			get
			{
				return (int)GetValue(AttemptsCountProperty);
			}
			set
			{
				SetValue(AttemptsCountProperty, value);
			}
		}

		public bool SuspendOnError
		{
			get
			{
				return (bool)GetValue(SuspendOnErrorProperty);
			}
			set
			{
				SetValue(SuspendOnErrorProperty, value);
			}
		}

		public string LastErrorText
		{
			get
			{
				return (string)GetValue(LastErrorTextProperty);
			}
			set
			{
				SetValue(LastErrorTextProperty, value);
			}
		}

		public string UseSSL
		{
			get
			{
				return (string)GetValue(UseSSLProperty);
			}
			set
			{
				SetValue(UseSSLProperty, value);
			}
		}

		#endregion Dependency Properties 

		#region Constructors (1) 

		public SendEmailActivity()
		{
			InitializeComponent();
		}

		#endregion Constructors 


        private void ResetSendingAttemptsSettings_ExecuteCode(object sender, EventArgs e)
        {
            SendingAttemptsCount = 0;
        }

        public void SendEmail_ExecuteCode(object sender, EventArgs e)
        {
            Logger.Debug("Sending email: " + EmailFileSourcePath);
            LastErrorText = string.Empty;

            try
            {
                if (!File.Exists(EmailFileSourcePath))
                {
                    throw new Exception("Не найден файл содержащий email: " + EmailFileSourcePath);
                }

                var userName = String.Empty;
                var password = String.Empty;
                Impersonator impersonator = null;
                Logger.Debug("AuthMethod: " + AuthMethod);

                try
                {

                    switch (AuthMethod.ToUpper())
                    {
                        case "NTLM":
                            var authNTML = UserName.Split(new[] { "\\" }, StringSplitOptions.None);
                            impersonator = new Impersonator(
                                authNTML.Length > 1 ? authNTML[0] : "", 
                                authNTML.Length > 1 ? authNTML[1] : UserName, 
                                Password);
                            if (!impersonator.Impersonated)
                            {
                                throw new Exception("Не удалось выполнить вход пользователя: " + UserName);
                            }
                            break;
                        case "":
                        case "NONE":
                            break;
                        case "LOGIN":
                            userName = UserName;
                            password = Password;
                            break;
                        default:
                            throw new Exception("Неизвестный тип авторизации");
                    }

                    using (var mailMan = new MailMan())
                    {
                        mailMan.UnlockComponent("YOUR_MAILMAN_UNLOCK_CODE");
                        mailMan.SmtpHost = Host;
                        mailMan.SmtpPort = Port;

                        mailMan.SmtpAuthMethod = AuthMethod;
                        mailMan.SmtpUsername = userName;
                        mailMan.SmtpPassword = password;

                        if (String.IsNullOrEmpty(UseSSL) || UseSSL == "Нет")
                        {
                            mailMan.SmtpSsl = false;
                            mailMan.StartTLS = false;
                        }
                        else if (UseSSL == "SSL")
                        {
                            mailMan.SmtpSsl = true;
                            mailMan.StartTLS = false;
                        }
                        else if (UseSSL == "TLS")
                        {
                            mailMan.SmtpSsl = false;
                            mailMan.StartTLS = true;
                        }

                        mailMan.UseApop = true;

                        var email = new Email();

                        email.LoadEml(EmailFileSourcePath);
                        email.SendEncrypted = SendEncrypted;
                        email.SendSigned = SendSigned;

                        if (!mailMan.SendEmail(email))
                        {
                            throw new Exception(mailMan.LastErrorText);
                        }
                    }
                }
                finally
                {
                    if (impersonator != null)
                    {
                        impersonator.UndoImpersonation();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);
                LastErrorText = String.Format("Ошибка при отправке E-mail сообщения.\r\n{0}", ex.Message);
            }
            finally
            {
                SendingAttemptsCount++;
            }
        }

		/// <summary>
		/// Impersonation of a user. Allows to execute code under another
		/// user context. 
		/// </summary>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public class Impersonator
        {
            #region Public methods

            public Impersonator(string domain, string userName, string password)
            {
                ImpersonateValidUser(userName, domain, password);
            }

            public Impersonator()
            {
            }

            ~Impersonator()
            {
                UndoImpersonation();
            }

            private static readonly ILog Logger = LogManager.GetLogger(typeof(Impersonator));
            private WindowsImpersonationContext _impersonationContext;

            #endregion Public methods

            #region Interop

            [DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
            [SuppressUnmanagedCodeSecurity]
            private static extern int LogonUser(string lpszUserName,
                string lpszDomain,
                string lpszPassword,
                int dwLogonType,
                int dwLogonProvider,
                ref IntPtr phToken);

            [DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
            [SuppressUnmanagedCodeSecurity]
            private static extern int DuplicateToken(IntPtr hToken,
                int impersonationLevel,
                ref IntPtr hNewToken);

            [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
            private static extern bool CloseHandle(IntPtr handle);

            #endregion Interop

            #region Public members

            public bool Impersonated { get; private set; }

            #endregion Public members


            #region Impersonation logic

            public bool ImpersonateValidUser(String userName, String domain, String password)
            {
                var token = IntPtr.Zero;
                var tokenDuplicate = IntPtr.Zero;

                try
                {
                    Logger.Debug("Impersonated: "+Impersonated);
                    if (Impersonated)
                    {
                        UndoImpersonation();
                    }

                    Logger.Debug("userName: "+userName);
                    Logger.Debug("domain: "+domain);
                    Logger.Debug("password: " + !string.IsNullOrEmpty(password));

                    const int logon32ProviderDefault = 0;

                    const int logon32LogonNetwork = 2;

                    if (LogonUser(userName, domain, password, logon32LogonNetwork, logon32ProviderDefault, ref token) != 0)
                    {
                        Logger.Debug("Logged on");
                        if (DuplicateToken(token, 2, ref tokenDuplicate) != 0)
                        {
                            Logger.Debug("DuplicateToken: true");
                            var tempWindowsIdentity = new WindowsIdentity(tokenDuplicate);
                            _impersonationContext = tempWindowsIdentity.Impersonate();
                            if (_impersonationContext != null)
                            {
                                Impersonated = true;
                            }
                            else
                            {
                                Impersonated = false;
                            }
                            Logger.Debug("Impersonated (after login): " + Impersonated);
                        }
                        else
                        {
                            Impersonated = false;
                        }
                    }
                    else
                    {
                        Impersonated = false;
                    }
                    return Impersonated;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message, ex);
                    return false;
                }
                finally
                {
                    if (tokenDuplicate != IntPtr.Zero)
                    {
                        CloseHandle(tokenDuplicate);
                    }
                    if (token != IntPtr.Zero)
                    {
                        CloseHandle(token);
                    }
                }
            }

            public void UndoImpersonation()
            {
                if (_impersonationContext != null)
                {
                    _impersonationContext.Undo();
                }
                _impersonationContext = null;
            }
            #endregion Impersonation logic
        }

        private void InitWhileResult_ExecuteCode(object sender, EventArgs e)
        {
            WhileResult = false;
        }

        private void SetWhileResult_ExecuteCode(object sender, EventArgs e)
        {
            WhileResult = string.IsNullOrEmpty(LastErrorText) || !SuspendOnError;
        }

        private void ResumeAfterError_ExecuteCode(object sender, EventArgs e)
        {
            if (OnResumeAfterError != null)
            {
                OnResumeAfterError(this, EventArgs.Empty);
            }
        }

        #region Activity Designer generated code

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("", "")]
        private void InitializeComponent()
        {
            this.CanModifyActivities = true;
            System.Workflow.Activities.Rules.RuleConditionReference ruleconditionreference1 = new System.Workflow.Activities.Rules.RuleConditionReference();
            System.Workflow.ComponentModel.ActivityBind activitybind1 = new System.Workflow.ComponentModel.ActivityBind();
            System.Workflow.Activities.Rules.RuleConditionReference ruleconditionreference2 = new System.Workflow.Activities.Rules.RuleConditionReference();
            System.Workflow.Activities.Rules.RuleConditionReference ruleconditionreference3 = new System.Workflow.Activities.Rules.RuleConditionReference();
            System.Workflow.Activities.Rules.RuleConditionReference ruleconditionreference4 = new System.Workflow.Activities.Rules.RuleConditionReference();
            this.delay = new System.Workflow.Activities.DelayActivity();
            this.IfNotResult = new System.Workflow.Activities.IfElseBranchActivity();
            this.ResumeAfterError = new System.Workflow.Activities.CodeActivity();
            this.SuspendWorkflow = new System.Workflow.ComponentModel.SuspendActivity();
            this.CheckResult = new System.Workflow.Activities.IfElseActivity();
            this.SendEmail = new System.Workflow.Activities.CodeActivity();
            this.IfNotWhileResult = new System.Workflow.Activities.IfElseBranchActivity();
            this.sequence = new System.Workflow.Activities.SequenceActivity();
            this.CheckWhileResult = new System.Workflow.Activities.IfElseActivity();
            this.SetWhileResult = new System.Workflow.Activities.CodeActivity();
            this.whileSendingAttemptsNotEnd = new System.Workflow.Activities.WhileActivity();
            this.ResetSendingAttemptsSettings = new System.Workflow.Activities.CodeActivity();
            this.SequenceWhileNotResult = new System.Workflow.Activities.SequenceActivity();
            this.WhileNotResult = new System.Workflow.Activities.WhileActivity();
            this.InitWhileResult = new System.Workflow.Activities.CodeActivity();
            // 
            // delay
            // 
            this.delay.Name = "delay";
            this.delay.TimeoutDuration = System.TimeSpan.Parse("00:00:30");
            // 
            // IfNotResult
            // 
            this.IfNotResult.Activities.Add(this.delay);
            ruleconditionreference1.ConditionName = "IsNotResult";
            this.IfNotResult.Condition = ruleconditionreference1;
            this.IfNotResult.Name = "IfNotResult";
            // 
            // ResumeAfterError
            // 
            this.ResumeAfterError.Name = "ResumeAfterError";
            this.ResumeAfterError.ExecuteCode += new System.EventHandler(this.ResumeAfterError_ExecuteCode);
            // 
            // activitybind1
            // 
            activitybind1.Name = "SendEmailActivity";
            activitybind1.Path = "LastErrorText";
            // 
            // SuspendWorkflow
            // 
            this.SuspendWorkflow.Name = "SuspendWorkflow";
            this.SuspendWorkflow.SetBinding(System.Workflow.ComponentModel.SuspendActivity.ErrorProperty, ((System.Workflow.ComponentModel.ActivityBind)(activitybind1)));
            // 
            // CheckResult
            // 
            this.CheckResult.Activities.Add(this.IfNotResult);
            this.CheckResult.Name = "CheckResult";
            // 
            // SendEmail
            // 
            this.SendEmail.Name = "SendEmail";
            this.SendEmail.ExecuteCode += new System.EventHandler(this.SendEmail_ExecuteCode);
            // 
            // IfNotWhileResult
            // 
            this.IfNotWhileResult.Activities.Add(this.SuspendWorkflow);
            this.IfNotWhileResult.Activities.Add(this.ResumeAfterError);
            ruleconditionreference2.ConditionName = "IsNotWhileResult";
            this.IfNotWhileResult.Condition = ruleconditionreference2;
            this.IfNotWhileResult.Name = "IfNotWhileResult";
            // 
            // sequence
            // 
            this.sequence.Activities.Add(this.SendEmail);
            this.sequence.Activities.Add(this.CheckResult);
            this.sequence.Name = "sequence";
            // 
            // CheckWhileResult
            // 
            this.CheckWhileResult.Activities.Add(this.IfNotWhileResult);
            this.CheckWhileResult.Name = "CheckWhileResult";
            // 
            // SetWhileResult
            // 
            this.SetWhileResult.Name = "SetWhileResult";
            this.SetWhileResult.ExecuteCode += new System.EventHandler(this.SetWhileResult_ExecuteCode);
            // 
            // whileSendingAttemptsNotEnd
            // 
            this.whileSendingAttemptsNotEnd.Activities.Add(this.sequence);
            ruleconditionreference3.ConditionName = "IsSendingAttemptsNotEnd";
            this.whileSendingAttemptsNotEnd.Condition = ruleconditionreference3;
            this.whileSendingAttemptsNotEnd.Name = "whileSendingAttemptsNotEnd";
            // 
            // ResetSendingAttemptsSettings
            // 
            this.ResetSendingAttemptsSettings.Name = "ResetSendingAttemptsSettings";
            this.ResetSendingAttemptsSettings.ExecuteCode += new System.EventHandler(this.ResetSendingAttemptsSettings_ExecuteCode);
            // 
            // SequenceWhileNotResult
            // 
            this.SequenceWhileNotResult.Activities.Add(this.ResetSendingAttemptsSettings);
            this.SequenceWhileNotResult.Activities.Add(this.whileSendingAttemptsNotEnd);
            this.SequenceWhileNotResult.Activities.Add(this.SetWhileResult);
            this.SequenceWhileNotResult.Activities.Add(this.CheckWhileResult);
            this.SequenceWhileNotResult.Name = "SequenceWhileNotResult";
            // 
            // WhileNotResult
            // 
            this.WhileNotResult.Activities.Add(this.SequenceWhileNotResult);
            ruleconditionreference4.ConditionName = "IsNotWhileResult";
            this.WhileNotResult.Condition = ruleconditionreference4;
            this.WhileNotResult.Name = "WhileNotResult";
            // 
            // InitWhileResult
            // 
            this.InitWhileResult.Name = "InitWhileResult";
            this.InitWhileResult.ExecuteCode += new System.EventHandler(this.InitWhileResult_ExecuteCode);
            // 
            // SendEmailActivity
            // 
            this.Activities.Add(this.InitWhileResult);
            this.Activities.Add(this.WhileNotResult);
            this.Name = "SendEmailActivity";
            this.CanModifyActivities = false;

        }

        #endregion
    }
}
