/*
 * Edits the outgoing-mail settings in the session. LoadSession fills the fields with defaults port
 * 25 and LOGIN authentication, SaveSession writes the raw text back, and SaveSettings later parses
 * SmtpPort as a number. When mail is turned off, the Load handler disables the group and CanNext
 * checks nothing.
 */
using System;
using SOLDEVO.Briefcase.Setup.Helpers;

namespace SOLDEVO.Briefcase.Setup.Wizard
{
	/// <summary>
	/// Параметры сервера исходящей почты (SMTP) и адрес, от имени которого отправляются письма
	/// </summary>
	public class SmtpPage : StepWizardPage
	{
		#region Designer's

		private System.Windows.Forms.GroupBox groupBoxSmtp;
		private System.Windows.Forms.Label lblEmailAddress;
		private System.Windows.Forms.Label lblSmtpHost;
		private System.Windows.Forms.Label lblSmtpPort;
		private System.Windows.Forms.Label lblSmtpAuthMethod;
		private System.Windows.Forms.Label lblSmtpLogin;
		private System.Windows.Forms.Label lblSmtpPassword;
		private System.Windows.Forms.TextBox edtEmailAddress;
		private System.Windows.Forms.TextBox edtSmtpHost;
		private System.Windows.Forms.TextBox edtSmtpPort;
		private System.Windows.Forms.ComboBox cbxSmtpAuthMethod;
		private System.Windows.Forms.TextBox edtSmtpLogin;
		private System.Windows.Forms.TextBox edtSmtpPassword;

		#endregion Designer's

		public SmtpPage()
		{
			InitializeComponent();
		}

		public override void LoadSession()
		{
			base.LoadSession();
			lblTopHeader.Text = Common.Properties.Resources.SmtpPage_LoadSession_SMTP_Params;
			lblTopComment.Text = Common.Properties.Resources.SmtpPage_LoadSession_SMTP_Params_Comment;
			edtEmailAddress.Text = Session.GetValue("EmailAddress");
			edtSmtpHost.Text = Session.GetValue("SmtpHost");
			edtSmtpPort.Text = Session.GetValue("SmtpPort", "25");
			cbxSmtpAuthMethod.Text = Session.GetValue("SmtpAuthMethod", "LOGIN");
			edtSmtpLogin.Text = Session.GetValue("SmtpLogin");
			edtSmtpPassword.Text = Session.GetValue("SmtpPassword");
		}

		/// <summary>
		/// Values are stored as typed, with no trimming or parsing.
		/// </summary>
		public override void SaveSession()
		{
			base.SaveSession();
			Session.SetValue("EmailAddress", edtEmailAddress.Text);
			Session.SetValue("SmtpHost", edtSmtpHost.Text);
			Session.SetValue("SmtpPort", edtSmtpPort.Text);
			Session.SetValue("SmtpAuthMethod", cbxSmtpAuthMethod.Text);
			Session.SetValue("SmtpLogin", edtSmtpLogin.Text);
			Session.SetValue("SmtpPassword", edtSmtpPassword.Text);
		}

		/// <summary>
		/// &amp;&amp; binds tighter than ||, so with mail turned off no check runs. Otherwise the
		/// checks run in order, stop at the first failure, and accept ports 1 to 65535.
		/// </summary>
		public override bool CanNext()
		{
			// Как на странице POP3: без почты поля не проверяются
			return _doNotUseEmail || FieldChecker.CheckEmailField("Адрес электронной почты", "", edtEmailAddress.Text) &&
				FieldChecker.CheckField("SMTP-сервер", edtSmtpHost.Text) &&
				FieldChecker.CheckIntField("SMTP-порт", edtSmtpPort.Text, 1, 65535);
		}

		/// <summary>
		/// Set by the Load handler, so CanNext depends on Load having run first.
		/// </summary>
		private bool _doNotUseEmail;

		/// <summary>
		/// Load fires when the page is first shown; only the exact value "1" turns mail off.
		/// </summary>
		private void SmtpPage_Load(object sender, EventArgs e)
		{
			_doNotUseEmail = Session.GetValue("DoNotUseMail") == "1";
			groupBoxSmtp.Enabled = !_doNotUseEmail;
		}

		#region Component Designer generated code

		/// <summary>
		/// The combo box keeps the default DropDown style, so the listed NONE, LOGIN and NTLM are
		/// suggestions and any typed text is saved. The password box masks its input.
		/// </summary>
		private void InitializeComponent()
		{
			this.groupBoxSmtp = new System.Windows.Forms.GroupBox();
			this.lblEmailAddress = new System.Windows.Forms.Label();
			this.lblSmtpHost = new System.Windows.Forms.Label();
			this.lblSmtpPort = new System.Windows.Forms.Label();
			this.lblSmtpAuthMethod = new System.Windows.Forms.Label();
			this.lblSmtpLogin = new System.Windows.Forms.Label();
			this.lblSmtpPassword = new System.Windows.Forms.Label();
			this.edtEmailAddress = new System.Windows.Forms.TextBox();
			this.edtSmtpHost = new System.Windows.Forms.TextBox();
			this.edtSmtpPort = new System.Windows.Forms.TextBox();
			this.cbxSmtpAuthMethod = new System.Windows.Forms.ComboBox();
			this.edtSmtpLogin = new System.Windows.Forms.TextBox();
			this.edtSmtpPassword = new System.Windows.Forms.TextBox();
			((System.ComponentModel.ISupportInitialize)(this.pbTopBanner)).BeginInit();
			this.groupBoxSmtp.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBoxSmtp
			// 
			this.groupBoxSmtp.Controls.Add(this.lblEmailAddress);
			this.groupBoxSmtp.Controls.Add(this.edtEmailAddress);
			this.groupBoxSmtp.Controls.Add(this.lblSmtpHost);
			this.groupBoxSmtp.Controls.Add(this.edtSmtpHost);
			this.groupBoxSmtp.Controls.Add(this.lblSmtpPort);
			this.groupBoxSmtp.Controls.Add(this.edtSmtpPort);
			this.groupBoxSmtp.Controls.Add(this.lblSmtpAuthMethod);
			this.groupBoxSmtp.Controls.Add(this.cbxSmtpAuthMethod);
			this.groupBoxSmtp.Controls.Add(this.lblSmtpLogin);
			this.groupBoxSmtp.Controls.Add(this.edtSmtpLogin);
			this.groupBoxSmtp.Controls.Add(this.lblSmtpPassword);
			this.groupBoxSmtp.Controls.Add(this.edtSmtpPassword);
			this.groupBoxSmtp.Location = new System.Drawing.Point(59, 78);
			this.groupBoxSmtp.Name = "groupBoxSmtp";
			this.groupBoxSmtp.Size = new System.Drawing.Size(281, 228);
			this.groupBoxSmtp.TabIndex = 0;
			this.groupBoxSmtp.TabStop = false;
			this.groupBoxSmtp.Text = "SMTP-сервер";
			// 
			// lblEmailAddress
			// 
			this.lblEmailAddress.AutoSize = true;
			this.lblEmailAddress.Location = new System.Drawing.Point(44, 22);
			this.lblEmailAddress.Name = "lblEmailAddress";
			this.lblEmailAddress.Size = new System.Drawing.Size(73, 13);
			this.lblEmailAddress.TabIndex = 0;
			this.lblEmailAddress.Text = "Адрес e-mail:";
			// 
			// edtEmailAddress
			// 
			this.edtEmailAddress.Location = new System.Drawing.Point(132, 19);
			this.edtEmailAddress.Name = "edtEmailAddress";
			this.edtEmailAddress.Size = new System.Drawing.Size(143, 20);
			this.edtEmailAddress.TabIndex = 1;
			// 
			// lblSmtpHost
			// 
			this.lblSmtpHost.AutoSize = true;
			this.lblSmtpHost.Location = new System.Drawing.Point(70, 57);
			this.lblSmtpHost.Name = "lblSmtpHost";
			this.lblSmtpHost.Size = new System.Drawing.Size(47, 13);
			this.lblSmtpHost.TabIndex = 2;
			this.lblSmtpHost.Text = "Сервер:";
			// 
			// edtSmtpHost
			// 
			this.edtSmtpHost.Location = new System.Drawing.Point(132, 54);
			this.edtSmtpHost.Name = "edtSmtpHost";
			this.edtSmtpHost.Size = new System.Drawing.Size(143, 20);
			this.edtSmtpHost.TabIndex = 3;
			// 
			// lblSmtpPort
			// 
			this.lblSmtpPort.AutoSize = true;
			this.lblSmtpPort.Location = new System.Drawing.Point(82, 92);
			this.lblSmtpPort.Name = "lblSmtpPort";
			this.lblSmtpPort.Size = new System.Drawing.Size(35, 13);
			this.lblSmtpPort.TabIndex = 4;
			this.lblSmtpPort.Text = "Порт:";
			// 
			// edtSmtpPort
			// 
			this.edtSmtpPort.Location = new System.Drawing.Point(132, 89);
			this.edtSmtpPort.Name = "edtSmtpPort";
			this.edtSmtpPort.Size = new System.Drawing.Size(143, 20);
			this.edtSmtpPort.TabIndex = 5;
			// 
			// lblSmtpAuthMethod
			// 
			this.lblSmtpAuthMethod.AutoSize = true;
			this.lblSmtpAuthMethod.Location = new System.Drawing.Point(42, 127);
			this.lblSmtpAuthMethod.Name = "lblSmtpAuthMethod";
			this.lblSmtpAuthMethod.Size = new System.Drawing.Size(75, 13);
			this.lblSmtpAuthMethod.TabIndex = 6;
			this.lblSmtpAuthMethod.Text = "Авторизация:";
			// 
			// cbxSmtpAuthMethod
			// 
			this.cbxSmtpAuthMethod.FormattingEnabled = true;
			this.cbxSmtpAuthMethod.Items.AddRange(new object[] {
            "NONE",
            "LOGIN",
            "NTLM"});
			this.cbxSmtpAuthMethod.Location = new System.Drawing.Point(132, 124);
			this.cbxSmtpAuthMethod.Name = "cbxSmtpAuthMethod";
			this.cbxSmtpAuthMethod.Size = new System.Drawing.Size(143, 21);
			this.cbxSmtpAuthMethod.TabIndex = 7;
			// 
			// lblSmtpLogin
			// 
			this.lblSmtpLogin.AutoSize = true;
			this.lblSmtpLogin.Location = new System.Drawing.Point(34, 162);
			this.lblSmtpLogin.Name = "lblSmtpLogin";
			this.lblSmtpLogin.Size = new System.Drawing.Size(83, 13);
			this.lblSmtpLogin.TabIndex = 8;
			this.lblSmtpLogin.Text = "Пользователь:";
			// 
			// edtSmtpLogin
			// 
			this.edtSmtpLogin.Location = new System.Drawing.Point(132, 159);
			this.edtSmtpLogin.Name = "edtSmtpLogin";
			this.edtSmtpLogin.Size = new System.Drawing.Size(143, 20);
			this.edtSmtpLogin.TabIndex = 9;
			// 
			// lblSmtpPassword
			// 
			this.lblSmtpPassword.AutoSize = true;
			this.lblSmtpPassword.Location = new System.Drawing.Point(69, 197);
			this.lblSmtpPassword.Name = "lblSmtpPassword";
			this.lblSmtpPassword.Size = new System.Drawing.Size(48, 13);
			this.lblSmtpPassword.TabIndex = 10;
			this.lblSmtpPassword.Text = "Пароль:";
			// 
			// edtSmtpPassword
			// 
			this.edtSmtpPassword.Location = new System.Drawing.Point(132, 194);
			this.edtSmtpPassword.Name = "edtSmtpPassword";
			this.edtSmtpPassword.PasswordChar = '●';
			this.edtSmtpPassword.Size = new System.Drawing.Size(143, 20);
			this.edtSmtpPassword.TabIndex = 11;
			// 
			// SmtpPage
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.groupBoxSmtp);
			this.Name = "SmtpPage";
			this.Load += new System.EventHandler(this.SmtpPage_Load);
			this.Controls.SetChildIndex(this.groupBoxSmtp, 0);
			((System.ComponentModel.ISupportInitialize)(this.pbTopBanner)).EndInit();
			this.groupBoxSmtp.ResumeLayout(false);
			this.groupBoxSmtp.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion Component Designer generated code
	}
}
