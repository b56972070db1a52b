namespace Briraria.Delo96.WF.Activities
{
	using global::System;
	using global::System.Collections;
	using global::System.Collections.Generic;
	using global::System.ComponentModel;
	using global::System.ComponentModel.Design;
	using global::System.ComponentModel.Design.Serialization;
	using global::System.Drawing;
	using global::System.IO;
	using global::System.Linq;
	using global::System.Reflection;
	using global::System.Workflow.Activities;
	using global::System.Workflow.Activities.Rules;
	using global::System.Workflow.ComponentModel;
	using global::System.Workflow.ComponentModel.Compiler;
	using global::System.Workflow.ComponentModel.Design;
	using global::System.Workflow.ComponentModel.Serialization;
	using global::System.Workflow.Runtime;

	[Designer(typeof(ActivityDesigner), typeof(IDesigner))]
	[ToolboxBitmap(typeof(SendEmailActivity),"Resources.SendEmailActivity.png")]
	public class SendEmailActivity : global::System.Workflow.Activities.SequenceActivity
	{
		public SendEmailActivity()
		{
			InitializeComponent();
		}

		#region Public event "OnResumeAfterError"
		private EventHandler<EventArgs> onResumeAfterErrorEvent;

		[Category("Handlers")]
		public event EventHandler<EventArgs> OnResumeAfterError
		{
			add
			{
				EventHandler<EventArgs> preValue;
				EventHandler<EventArgs> newValue;
				do
				{
					preValue = this.onResumeAfterErrorEvent;
					newValue = (EventHandler<EventArgs>)Delegate.Combine(preValue, value);
				}
				while (preValue != System.Threading.Interlocked.CompareExchange<EventHandler<EventArgs>>(ref this.onResumeAfterErrorEvent, newValue, preValue));
			}
			remove
			{
				EventHandler<EventArgs> preValue;
				EventHandler<EventArgs> newValue;
				do
				{
					preValue = this.onResumeAfterErrorEvent;
					newValue = (EventHandler<EventArgs>)Delegate.Remove(preValue, value);
				}
				while (preValue != System.Threading.Interlocked.CompareExchange<EventHandler<EventArgs>>(ref this.onResumeAfterErrorEvent, newValue, preValue));
			}
		}
		#endregion
		
		#region Свойства
		public static readonly DependencyProperty HostProperty = DependencyProperty.Register("Host", typeof(string), typeof(SendEmailActivity));
		public string Host
		{
			get { return (string)this.GetValue(HostProperty); }
			set { this.SetValue(HostProperty, value); }
		}
		
		public static readonly DependencyProperty PortProperty = DependencyProperty.Register("Port", typeof(int), typeof(SendEmailActivity));
		public int Port
		{
			get { return (int)this.GetValue(PortProperty); }
			set { this.SetValue(PortProperty, value); }
		}
		
		public static readonly DependencyProperty AuthMethodProperty = DependencyProperty.Register("AuthMethod", typeof(string), typeof(SendEmailActivity));
		public string AuthMethod
		{
			get { return (string)this.GetValue(AuthMethodProperty); }
			set { this.SetValue(AuthMethodProperty, value); }
		}
		
		public static readonly DependencyProperty UserNameProperty = DependencyProperty.Register("UserName", typeof(string), typeof(SendEmailActivity));
		public string UserName
		{
			get { return (string)this.GetValue(UserNameProperty); }
			set { this.SetValue(UserNameProperty, value); }
		}
		
		public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register("Password", typeof(string), typeof(SendEmailActivity));
		public string Password
		{
			get { return (string)this.GetValue(PasswordProperty); }
			set { this.SetValue(PasswordProperty, value); }
		}
		
		public static readonly DependencyProperty SendSignedProperty = DependencyProperty.Register("SendSigned", typeof(bool), typeof(SendEmailActivity));
		public bool SendSigned
		{
			get { return (bool)this.GetValue(SendSignedProperty); }
			set { this.SetValue(SendSignedProperty, value); }
		}
		
		public static readonly DependencyProperty SendEncryptedProperty = DependencyProperty.Register("SendEncrypted", typeof(bool), typeof(SendEmailActivity));
		public bool SendEncrypted
		{
			get { return (bool)this.GetValue(SendEncryptedProperty); }
			set { this.SetValue(SendEncryptedProperty, value); }
		}
		
		public static readonly DependencyProperty EmailFileSourcePathProperty = DependencyProperty.Register("EmailFileSourcePath", typeof(string), typeof(SendEmailActivity));
		public string EmailFileSourcePath
		{
			get { return (string)this.GetValue(EmailFileSourcePathProperty); }
			set { this.SetValue(EmailFileSourcePathProperty, value); }
		}
		
		public static readonly DependencyProperty AttemptsCountProperty = DependencyProperty.Register("AttemptsCount", typeof(int), typeof(SendEmailActivity));
		public int AttemptsCount
		{
			get { return (int)this.GetValue(AttemptsCountProperty); }
			set { this.SetValue(AttemptsCountProperty, value); }
		}
		
		public static readonly DependencyProperty SuspendOnErrorProperty = DependencyProperty.Register("SuspendOnError", typeof(bool), typeof(SendEmailActivity));
		public bool SuspendOnError
		{
			get { return (bool)this.GetValue(SuspendOnErrorProperty); }
			set { this.SetValue(SuspendOnErrorProperty, value); }
		}
		
		public static readonly DependencyProperty LastErrorTextProperty = DependencyProperty.Register("LastErrorText", typeof(string), typeof(SendEmailActivity));
		public string LastErrorText
		{
			get { return (string)this.GetValue(LastErrorTextProperty); }
			set { this.SetValue(LastErrorTextProperty, value); }
		}
		#endregion
		
		public int SendingAttemptsCount;
		public bool WhileResult;
		
		private void ResetSendingAttemptsSettings_ExecuteCode(object sender, EventArgs e)
		{
			this.SendingAttemptsCount = 0;
		}
		
		public void SendEmail_ExecuteCode(object sender, EventArgs e)
		{
			try
			{
				this.LastErrorText = string.Empty;
				if (!File.Exists(this.EmailFileSourcePath)) throw new Exception("Не найден файл содержащий email: " + 
					this.EmailFileSourcePath);

				string htUser = "";
				string htPassword = "";
				Impersonator impersonator = null;
				try
				{
					switch (this.AuthMethod.ToUpper())
					{
						case "NTLM":
							{
								string[] ss = this.UserName.Split(new string[] {"\\"}, StringSplitOptions.None);
								string domain = ss.Length > 1 ? ss[0] : "";			
								string login = ss.Length > 1 ? ss[1] : this.UserName;
				
								impersonator = new Impersonator(
									domain, login, this.Password);
								if (!impersonator.Impersonated) throw new Exception("Не удалось выполнить вход пользователя: " +
									this.UserName);
								break;
							}
						case "LOGIN":
							{
								htUser = this.UserName;
								htPassword = this.Password;
								break;
							}
						case "NONE":
						case "":
							break;
						default:
							throw new Exception("Неизвестный тип авторизации");
					}
				
					Chilkat.MailMan mm = new Chilkat.MailMan();
					try
					{
						mm.UnlockComponent("CHILKAT_UNLOCK_CODE_PLACEHOLDER");
						mm.SmtpHost = this.Host;
						mm.SmtpPort = this.Port;
						mm.SmtpAuthMethod = this.AuthMethod;
						mm.SmtpUsername = htUser;
						mm.SmtpPassword = htPassword;

						Chilkat.Email email = new Chilkat.Email();
						email.LoadEml(this.EmailFileSourcePath);
						email.SendEncrypted = this.SendEncrypted;
						email.SendSigned = this.SendSigned;
						bool success = mm.SendEmail(email);
						if (!success) throw new Exception(mm.LastErrorText);
					}
					finally
					{
						if(mm != null) ((IDisposable)mm).Dispose();
					}
				}
				finally
				{
					if (impersonator != null)
						impersonator.UndoImpersonation();
				}
			}
			catch (Exception Ex)
			{
				this.LastErrorText = string.Format(
					"Ошибка при отправке E-mail сообщения.\r\n{0}", Ex.Message);
			}
			this.SendingAttemptsCount++;
		}
		
		private void InitWhileResult_ExecuteCode(object sender, EventArgs e)
		{
			this.WhileResult = false;
		}
		
		private void SetWhileResult_ExecuteCode(object sender, EventArgs e)
		{
			this.WhileResult = string.IsNullOrEmpty(this.LastErrorText) || !this.SuspendOnError;
		}
		
		private void ResumeAfterError_ExecuteCode(object sender, EventArgs e)
		{
			if (this.onResumeAfterErrorEvent != null) 
				onResumeAfterErrorEvent(this, EventArgs.Empty);			
		}
		
		[System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name="FullTrust")]
		public class Impersonator
		{
			// Declaring the constants
			private const int LOGON32_LOGON_INTERACTIVE = 2;
			private const int LOGON32_PROVIDER_DEFAULT = 0;
			private System.Security.Principal.WindowsImpersonationContext ImpersonationContext;
		
			// Importing the API functions
			[System.Runtime.InteropServices.DllImport("advapi32.dll", EntryPoint = "LogonUser", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
			[System.Security.SuppressUnmanagedCodeSecurity()]
			private static extern int LogonUser(string lpszUserName, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);
		
			[System.Runtime.InteropServices.DllImport("advapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
			[System.Security.SuppressUnmanagedCodeSecurity()]
			private static extern int DuplicateToken(IntPtr hToken, int impersonationLevel, ref IntPtr hNewToken);
		
			[System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
			private static extern bool CloseHandle(IntPtr handle);
			
			public bool Impersonated { get { return _Impersonated; } }

			private bool _Impersonated = false;
			
			public Impersonator(string domain, string userName, string password)
			{
				ImpersonateValidUser(userName, domain, password);
			}
			
			public Impersonator()
			{
				
			}
					
			public bool ImpersonateValidUser(string userName, string domain, string password)
			{
				IntPtr tokenHandle = new IntPtr(0);
				IntPtr dupeTokenHandle = new IntPtr(0);
				try
				{
					if (this._Impersonated)
						this.UndoImpersonation();

			
					if (LogonUser(userName, domain, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, ref tokenHandle) != 0)
					{
						if (DuplicateToken(tokenHandle, 2, ref dupeTokenHandle) != 0)
						{
							using (System.Security.Principal.WindowsIdentity newId = new System.Security.Principal.WindowsIdentity(dupeTokenHandle))
								ImpersonationContext = newId.Impersonate();
							_Impersonated = !(ImpersonationContext == null);
						}
						else
						{
							_Impersonated = false;
						}
					}
					else
					{
						_Impersonated = false;
					}

					return this._Impersonated;
				}
				catch(Exception)
				{
					return false;
				}
				finally
				{
					if (dupeTokenHandle != IntPtr.Zero)
						CloseHandle(dupeTokenHandle);
					if (tokenHandle != IntPtr.Zero)
						CloseHandle(tokenHandle);
				}
			}
		
			public void UndoImpersonation()
			{
				if (ImpersonationContext != null)
					ImpersonationContext.Undo();
				ImpersonationContext = null;
			}
			
			~Impersonator()
			{
				UndoImpersonation();
			}
		}

		#region Component Designer generated code
		
		[System.Diagnostics.DebuggerNonUserCode]
		private void InitializeComponent()
		{
			this.CanModifyActivities = true;
			System.Workflow.Activities.Rules.RuleConditionReference IsNotResult = new System.Workflow.Activities.Rules.RuleConditionReference();
			System.Workflow.ComponentModel.ActivityBind activitybind1 = new System.Workflow.ComponentModel.ActivityBind();
			System.Workflow.Activities.Rules.RuleConditionReference IsNotWhileResult = new System.Workflow.Activities.Rules.RuleConditionReference();
			System.Workflow.Activities.Rules.RuleConditionReference IsSendingAttemptsNotEnd = new System.Workflow.Activities.Rules.RuleConditionReference();
			System.Workflow.Activities.Rules.RuleConditionReference IsNotWhileResult1 = new System.Workflow.Activities.Rules.RuleConditionReference();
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
			IsNotResult.ConditionName = "IsNotResult";
			this.IfNotResult.Condition = IsNotResult;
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
			IsNotWhileResult.ConditionName = "IsNotWhileResult";
			this.IfNotWhileResult.Condition = IsNotWhileResult;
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
			IsSendingAttemptsNotEnd.ConditionName = "IsSendingAttemptsNotEnd";
			this.whileSendingAttemptsNotEnd.Condition = IsSendingAttemptsNotEnd;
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
			IsNotWhileResult1.ConditionName = "IsNotWhileResult";
			this.WhileNotResult.Condition = IsNotWhileResult1;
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

		private DelayActivity delay;

		private IfElseBranchActivity IfNotResult;

		private IfElseActivity CheckResult;

		private CodeActivity SendEmail;

		private IfElseBranchActivity IfNotWhileResult;

		private SequenceActivity sequence;

		private IfElseActivity CheckWhileResult;

		private CodeActivity SetWhileResult;

		private WhileActivity whileSendingAttemptsNotEnd;

		private CodeActivity ResetSendingAttemptsSettings;

		private SequenceActivity SequenceWhileNotResult;

		private WhileActivity WhileNotResult;

		private CodeActivity InitWhileResult;

		private CodeActivity ResumeAfterError;

		private SuspendActivity SuspendWorkflow;
	}
}
