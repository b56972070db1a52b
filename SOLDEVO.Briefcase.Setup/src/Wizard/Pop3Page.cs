/*
 * Edits the POP3 connection settings and the mailbox polling period as one wizard step, copying
 * them between the shared Session and the text boxes in LoadSession and SaveSession. CanNext gates
 * leaving the page by checking host, port and period. When the session value DoNotUseMail is "1",
 * Pop3Page_Load disables the edit boxes and CanNext passes without any checks. The Check button
 * first runs CanNext, then logs into the server with the entered values and reports either success
 * or the error text in a message box.
 */
using System;
using System.Windows.Forms;
using Chilkat;
using SOLDEVO.Briefcase.Setup.Helpers;
using SOLDEVO.Briefcase.Setup.Wizard.Helpers;

namespace SOLDEVO.Briefcase.Setup.Wizard
{
	public class Pop3Page : StepWizardPage
	{
		#region Designer's

		private System.ComponentModel.IContainer components;

		private System.Windows.Forms.GroupBox groupBoxPop3;
		private System.Windows.Forms.Label lblPop3Password;
		private System.Windows.Forms.Label lblPop3Login;
		private System.Windows.Forms.Label lblPop3Port;
		private System.Windows.Forms.Label lblPop3Host;
		private System.Windows.Forms.TextBox edtPop3Password;
		private System.Windows.Forms.TextBox edtPop3Login;
		private System.Windows.Forms.TextBox edtPop3Port;
		private System.Windows.Forms.TextBox edtPop3Host;
		private System.Windows.Forms.Label lblReceivePeriod;
		private System.Windows.Forms.TextBox edtReceivePeriod;
		private System.Windows.Forms.Button btnCheck;
		private System.Windows.Forms.Label lblSSL;
		private System.Windows.Forms.ComboBox cbxUseSSL;

		#endregion Designer's

		public Pop3Page()
		{
			InitializeComponent();
		}

        public override void LoadSession()
        {
            base.LoadSession();
            lblTopHeader.Text = Common.Properties.Resources.Pop3Page_LoadSession_Pop3_Params;
            lblTopComment.Text = Common.Properties.Resources.Pop3Page_LoadSession_Pop3_Params_Comment;
        	edtPop3Host.Text = Session.GetValue("Pop3Host");
        	// A missing or zero port falls back to 110, so a stored "0" is shown as "110".
        	edtPop3Port.Text = Session.GetValue("Pop3Port", "110");
        	if (edtPop3Port.Text == "0")
        		edtPop3Port.Text = "110";
        	edtPop3Login.Text = Session.GetValue("Pop3Login");
        	edtPop3Password.Text = Session.GetValue("Pop3Password");
        	// The polling period follows the same rule, with 20 as the fallback for a missing or
        	// zero value.
        	edtReceivePeriod.Text = Session.GetValue("ReceivePeriod", "20");
        	if (edtReceivePeriod.Text == "0")
        		edtReceivePeriod.Text = "20";
			// Boolean values are mapped onto the combo box items: empty or "false" shows "Нет",
			// "true" shows "SSL", and any other text, such as "TLS", is shown unchanged.
			// SaveSession writes the combo text back, so a stored "true" becomes "SSL" after one
			// save.
			var useSSL = Session.GetValue("Pop3UseSSL");
			cbxUseSSL.Text = String.IsNullOrEmpty(useSSL) || useSSL == "false" ? "Нет" :
				(useSSL == "true" ? "SSL" : useSSL);
        }

        public override void SaveSession()
        {
            base.SaveSession();
			Session.SetValue("Pop3Host", edtPop3Host.Text);
			Session.SetValue("Pop3Port", edtPop3Port.Text);
			Session.SetValue("Pop3Login", edtPop3Login.Text);
			Session.SetValue("Pop3Password", edtPop3Password.Text);
			Session.SetValue("ReceivePeriod", edtReceivePeriod.Text);
			Session.SetValue("Pop3UseSSL", cbxUseSSL.Text);
        }

        public override bool CanNext()
        {
        	// Because && binds tighter than ||, the flag skips all three checks. Otherwise the
        	// checks run in order and stop at the first failure, with the port limited to 1..65535
        	// and the period to 1..10080 minutes.
        	return _doNotUseEmail || FieldChecker.CheckField("POP3-сервер", edtPop3Host.Text) &&
				FieldChecker.CheckIntField("POP3-порт", edtPop3Port.Text, 1, 65535) &&
				FieldChecker.CheckIntField("Период опроса почтовых ящиков", edtReceivePeriod.Text, 1, 10080);
        }

        private void btnCheck_Click(object sender, EventArgs e)
        {
        	if (!CanNext())
        		return;
        	try
        	{
        		var host = edtPop3Host.Text;
        		// Any exception in this block, including a failed parse, ends in the catch below
        		// and is shown to the user as additional text.
        		var port = int.Parse(edtPop3Port.Text);
        		var login = edtPop3Login.Text;
        		var password = edtPop3Password.Text;
				using (var mailman = new MailMan())
				{
					mailman.UnlockComponent("CHILKAT_UNLOCK_CODE");
					mailman.MailHost = host;
					mailman.MailPort = port;
					mailman.PopUsername = login;
					mailman.PopPassword = password;
					// An empty selection counts as "Нет". Text matching none of the three items
					// leaves PopSsl and Pop3Stls at the component's own values.
					var useSSL = String.IsNullOrEmpty(cbxUseSSL.Text) ? "Нет" : cbxUseSSL.Text;
					if (useSSL == "Нет")
					{
						mailman.PopSsl = false;
						mailman.Pop3Stls = false;
					}
					else if (useSSL == "SSL")
					{
						mailman.PopSsl = true;
						mailman.Pop3Stls = false;
					}
					else if (useSSL == "TLS")
					{
						mailman.PopSsl = false;
						mailman.Pop3Stls = true;
					}
					// APOP authentication is requested and then the mailbox is read. A null
					// bundle, or a null first message, becomes an exception carrying
					// LastErrorText, while an empty mailbox still counts as success.
					mailman.UseApop = true;
					var bundle = mailman.CopyMail();
					if (bundle == null)
						throw new Exception(mailman.LastErrorText);
					if (bundle.MessageCount > 0)
					{
						var email = bundle.GetEmail(0);
						if (email == null)
							throw new Exception(mailman.LastErrorText);
					}
				}

				Helpers.MessageBoxHelper.ShowInformation(Session.GetValue("DialogCaption"),
		        "Проверка прошла успешно");
        	}
        	catch (Exception exc)
        	{
        		Helpers.MessageBoxHelper.ShowAdditionalMessage(Session.GetValue("DialogCaption"),
        			"Попытка проверить почту завершилась неудачей.", exc.Message);
        	}
        }

    	/// <summary>
    	/// Set when the page loads and read by CanNext to skip validation.
    	/// </summary>
    	private bool _doNotUseEmail;
    	
    	private void Pop3Page_Load(object sender, EventArgs e)
		{
			// Only the exact value "1" turns mail off. The SSL combo box and the Check button stay
			// enabled either way.
			_doNotUseEmail = Session.GetValue("DoNotUseMail") == "1";
			if (!_doNotUseEmail)
				return;
			edtPop3Host.Enabled = false;
			edtPop3Port.Enabled = false;
			edtPop3Login.Enabled = false;
			edtPop3Password.Enabled = false;
			edtReceivePeriod.Enabled = false;
		}

		#region Component Designer generated code
		
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.groupBoxPop3 = new System.Windows.Forms.GroupBox();
			this.lblPop3Password = new System.Windows.Forms.Label();
			this.lblPop3Login = new System.Windows.Forms.Label();
			this.lblPop3Port = new System.Windows.Forms.Label();
			this.lblPop3Host = new System.Windows.Forms.Label();
			this.edtPop3Password = new System.Windows.Forms.TextBox();
			this.edtPop3Login = new System.Windows.Forms.TextBox();
			this.edtPop3Port = new System.Windows.Forms.TextBox();
			this.edtPop3Host = new System.Windows.Forms.TextBox();
			this.lblReceivePeriod = new System.Windows.Forms.Label();
			this.edtReceivePeriod = new System.Windows.Forms.TextBox();
			this.btnCheck = new System.Windows.Forms.Button();
			this.cbxUseSSL = new System.Windows.Forms.ComboBox();
			this.lblSSL = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.pbTopBanner)).BeginInit();
			this.groupBoxPop3.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBoxPop3
			// 
			this.groupBoxPop3.Controls.Add(this.lblSSL);
			this.groupBoxPop3.Controls.Add(this.cbxUseSSL);
			this.groupBoxPop3.Controls.Add(this.lblPop3Password);
			this.groupBoxPop3.Controls.Add(this.lblPop3Login);
			this.groupBoxPop3.Controls.Add(this.lblPop3Port);
			this.groupBoxPop3.Controls.Add(this.lblPop3Host);
			this.groupBoxPop3.Controls.Add(this.edtPop3Password);
			this.groupBoxPop3.Controls.Add(this.edtPop3Login);
			this.groupBoxPop3.Controls.Add(this.edtPop3Port);
			this.groupBoxPop3.Controls.Add(this.edtPop3Host);
			this.groupBoxPop3.Location = new System.Drawing.Point(59, 78);
			this.groupBoxPop3.Name = "groupBoxPop3";
			this.groupBoxPop3.Size = new System.Drawing.Size(281, 198);
			this.groupBoxPop3.TabIndex = 0;
			this.groupBoxPop3.TabStop = false;
			this.groupBoxPop3.Text = "POP3-сервер";
			// 
			// lblPop3Password
			// 
			this.lblPop3Password.AutoSize = true;
			this.lblPop3Password.Location = new System.Drawing.Point(69, 135);
			this.lblPop3Password.Name = "lblPop3Password";
			this.lblPop3Password.Size = new System.Drawing.Size(48, 13);
			this.lblPop3Password.TabIndex = 6;
			this.lblPop3Password.Text = "Пароль:";
			// 
			// lblPop3Login
			// 
			this.lblPop3Login.AutoSize = true;
			this.lblPop3Login.Location = new System.Drawing.Point(34, 94);
			this.lblPop3Login.Name = "lblPop3Login";
			this.lblPop3Login.Size = new System.Drawing.Size(83, 13);
			this.lblPop3Login.TabIndex = 4;
			this.lblPop3Login.Text = "Пользователь:";
			// 
			// lblPop3Port
			// 
			this.lblPop3Port.AutoSize = true;
			this.lblPop3Port.Location = new System.Drawing.Point(82, 61);
			this.lblPop3Port.Name = "lblPop3Port";
			this.lblPop3Port.Size = new System.Drawing.Size(35, 13);
			this.lblPop3Port.TabIndex = 2;
			this.lblPop3Port.Text = "Порт:";
			// 
			// lblPop3Host
			// 
			this.lblPop3Host.AutoSize = true;
			this.lblPop3Host.Location = new System.Drawing.Point(70, 22);
			this.lblPop3Host.Name = "lblPop3Host";
			this.lblPop3Host.Size = new System.Drawing.Size(47, 13);
			this.lblPop3Host.TabIndex = 0;
			this.lblPop3Host.Text = "Сервер:";
			// 
			// edtPop3Password
			// 
			this.edtPop3Password.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.edtPop3Password.Location = new System.Drawing.Point(132, 132);
			this.edtPop3Password.Name = "edtPop3Password";
			this.edtPop3Password.PasswordChar = '●';
			this.edtPop3Password.Size = new System.Drawing.Size(143, 20);
			this.edtPop3Password.TabIndex = 7;
			this.edtPop3Password.Text = "password";
			// 
			// edtPop3Login
			// 
			this.edtPop3Login.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.edtPop3Login.Location = new System.Drawing.Point(132, 91);
			this.edtPop3Login.Name = "edtPop3Login";
			this.edtPop3Login.Size = new System.Drawing.Size(143, 20);
			this.edtPop3Login.TabIndex = 5;
			this.edtPop3Login.Text = "user";
			// 
			// edtPop3Port
			// 
			this.edtPop3Port.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.edtPop3Port.Location = new System.Drawing.Point(132, 58);
			this.edtPop3Port.Name = "edtPop3Port";
			this.edtPop3Port.Size = new System.Drawing.Size(143, 20);
			this.edtPop3Port.TabIndex = 3;
			this.edtPop3Port.Text = "110";
			// 
			// edtPop3Host
			// 
			this.edtPop3Host.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.edtPop3Host.Location = new System.Drawing.Point(132, 19);
			this.edtPop3Host.Name = "edtPop3Host";
			this.edtPop3Host.Size = new System.Drawing.Size(143, 20);
			this.edtPop3Host.TabIndex = 1;
			this.edtPop3Host.Text = "sample.mail.com";
			// 
			// lblReceivePeriod
			// 
			this.lblReceivePeriod.AutoSize = true;
			this.lblReceivePeriod.Location = new System.Drawing.Point(52, 308);
			this.lblReceivePeriod.Name = "lblReceivePeriod";
			this.lblReceivePeriod.Size = new System.Drawing.Size(205, 13);
			this.lblReceivePeriod.TabIndex = 2;
			this.lblReceivePeriod.Text = "Период опроса почтовых ящиков, мин:";
			// 
			// edtReceivePeriod
			// 
			this.edtReceivePeriod.Location = new System.Drawing.Point(267, 305);
			this.edtReceivePeriod.Name = "edtReceivePeriod";
			this.edtReceivePeriod.Size = new System.Drawing.Size(67, 20);
			this.edtReceivePeriod.TabIndex = 3;
			this.edtReceivePeriod.Text = "10";
			// 
			// btnCheck
			// 
			this.btnCheck.Location = new System.Drawing.Point(346, 247);
			this.btnCheck.Name = "btnCheck";
			this.btnCheck.Size = new System.Drawing.Size(75, 23);
			this.btnCheck.TabIndex = 1;
			this.btnCheck.Text = "Проверка";
			this.btnCheck.UseVisualStyleBackColor = true;
			this.btnCheck.Click += new System.EventHandler(this.btnCheck_Click);
			// 
			// cbxUseSSL
			// 
			this.cbxUseSSL.FormattingEnabled = true;
			this.cbxUseSSL.Items.AddRange(new object[] {
            "Нет",
            "SSL",
            "TLS"});
			this.cbxUseSSL.Location = new System.Drawing.Point(132, 171);
			this.cbxUseSSL.Name = "cbxUseSSL";
			this.cbxUseSSL.Size = new System.Drawing.Size(143, 21);
			this.cbxUseSSL.TabIndex = 8;
			// 
			// lblSSL
			// 
			this.lblSSL.AutoSize = true;
			this.lblSSL.Location = new System.Drawing.Point(11, 174);
			this.lblSSL.Name = "lblSSL";
			this.lblSSL.Size = new System.Drawing.Size(106, 13);
			this.lblSSL.TabIndex = 9;
			this.lblSSL.Text = "Использовать SSL:";
			// 
			// Pop3Page
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.btnCheck);
			this.Controls.Add(this.lblReceivePeriod);
			this.Controls.Add(this.edtReceivePeriod);
			this.Controls.Add(this.groupBoxPop3);
			this.Name = "Pop3Page";
			this.Load += new System.EventHandler(this.Pop3Page_Load);
			this.Controls.SetChildIndex(this.pbTopBanner, 0);
			this.Controls.SetChildIndex(this.btnPrev, 0);
			this.Controls.SetChildIndex(this.btnNext, 0);
			this.Controls.SetChildIndex(this.btnCancel, 0);
			this.Controls.SetChildIndex(this.lblTopHeader, 0);
			this.Controls.SetChildIndex(this.lblTopComment, 0);
			this.Controls.SetChildIndex(this.groupBoxPop3, 0);
			this.Controls.SetChildIndex(this.edtReceivePeriod, 0);
			this.Controls.SetChildIndex(this.lblReceivePeriod, 0);
			this.Controls.SetChildIndex(this.btnCheck, 0);
			((System.ComponentModel.ISupportInitialize)(this.pbTopBanner)).EndInit();
			this.groupBoxPop3.ResumeLayout(false);
			this.groupBoxPop3.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion Component Designer generated code
	}
}
