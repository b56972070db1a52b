/*
 * Final confirmation page. On load it seeds default transport, storage and directory settings into
 * the session, keeping any values already stored. If no database connection string is stored, it
 * builds a SQL Server connection string from the [Database] section of the configuration file
 * saved by the connect page. It then shows the operation summary read-only and relabels Next to
 * start the operation.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Data.SqlClient;
using System.Windows.Forms;
using SOLDEVO.Briefcase.Setup.Helpers;
using IniParser;

namespace SOLDEVO.Briefcase.Setup.Wizard
{
	public class EndPage : StepWizardPage
	{
		#region Переменные

		private IContainer components;
		private Label lblVerifyReady;
		private TextBox edtOperInfo;
		private Label lblOperInfo;

		#endregion

		public EndPage()
		{
			InitializeComponent();
		}

		public override void LoadSession()
		{
			base.LoadSession();
			// Each line stores the existing value back, or the default if absent: a stored
			// Pop3Port of "995" stays, a missing one becomes "110".
			Session.SetValue("Pop3Port", Session.GetValue("Pop3Port", "110"));
			Session.SetValue("ReceivePeriod", Session.GetValue("ReceivePeriod", "20"));
			Session.SetValue("LivePeriod", Session.GetValue("LivePeriod", "30"));
			Session.SetValue("WaitDeliveredPeriod", Session.GetValue("WaitDeliveredPeriod", "24"));
			Session.SetValue("MaxAllAttachmentsLength", Session.GetValue("MaxAllAttachmentsLength", "10000"));
			Session.SetValue("SendingAttemptsCount", Session.GetValue("SendingAttemptsCount", "1"));
			Session.SetValue("SmtpPort", Session.GetValue("SmtpPort", "25"));
			Session.SetValue("SmtpAuthMethod", Session.GetValue("SmtpAuthMethod", "LOGIN"));
			Session.SetValue("StorageDir", Session.GetValue("StorageDir", @"c:\Briraria\Briefcase\Storage\"));
			Session.SetValue("HttpStorageDir", Session.GetValue("HttpStorageDir", @"c:\Briraria\Briefcase\SOLDEVO.Briefcase.HttpTransport\Data"));
			Session.SetValue("WebDirectory", Session.GetValue("WebDirectory", @"c:\Inetpub\wwwroot\delo_exchange"));
			Session.SetValue("SmtpAuthMethod", Session.GetValue("SmtpAuthMethod", "LOGIN"));
			string connectionDB = Session.GetValue("DBConnectionString", "");
			// An empty stored string is treated as no connection string, so the file is parsed
			// again.
			if (string.IsNullOrEmpty(connectionDB))
			{
				string deloIniFile = Session.GetValue("DeloIniFile");
				if (!string.IsNullOrEmpty(deloIniFile))
				{
					try
					{
						var iniFileParser = new FileIniDataParser();
						// Any exception while loading or reading the file is swallowed below,
						// leaving connectionDB empty.
						IniData iniData = iniFileParser.LoadFile(deloIniFile);
						string serverName = iniData["Database"]["ServerName"];
						string oleDBPooling = iniData["Database"]["OLEDBPooling"];
						string logId = iniData["Database"]["LogId"];
						string logPassword = iniData["Database"]["LogPassword"];
						// Catalog is the Owner value plus "_DB", for example Owner X gives "X_DB",
						// and without Owner it is "DELO_DB".
						string deloCatalog = (iniData["Database"].ContainsKey("Owner") ? iniData["Database"]["Owner"] : "DELO") + "_DB";
						var sqlBuilder = new SqlConnectionStringBuilder
											{
												DataSource = serverName,
												InitialCatalog = deloCatalog
											};
						// An empty LogId selects Windows authentication: no user or password is
						// set, and SSPI is appended below.
						if (!"".Equals(logId))
						{
							sqlBuilder.UserID = logId;
							sqlBuilder.Password = logPassword;
						}
						sqlBuilder.InitialCatalog = deloCatalog;
						// bool.Parse accepts only true/false in any case; anything else throws and
						// discards the whole string.
						sqlBuilder.Pooling = bool.Parse(oleDBPooling);
						// For example, with server srv, no Owner and an empty LogId, the string
						// names srv and DELO_DB and ends with ";Integrated Security=SSPI".
						connectionDB = sqlBuilder.ConnectionString + ("".Equals(logId) ? ";Integrated Security=SSPI" : "");
					}
					catch (Exception)
					{
					}
				}
				// The key was empty here, so this stores connectionDB, which is empty if the file
				// was missing or failed to parse.
				Session.SetValue("DBConnectionString", Session.GetValue("DBConnectionString", connectionDB));
			}
			lblTopHeader.Text = "Программа готова выполнить операцию";
			lblTopComment.Text = " ";
			btnNext.Text = "Выполнить";
			edtOperInfo.Text = Session.GetOperationInfo();
			// Puts the caret at the start so the box shows the beginning of the summary.
			edtOperInfo.SelectionStart = 0;
		}

		#region Component Designer generated code

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			lblVerifyReady = new System.Windows.Forms.Label();
			edtOperInfo = new System.Windows.Forms.TextBox();
			lblOperInfo = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(pbTopBanner)).BeginInit();
			SuspendLayout();
			// 
			// lblVerifyReady
			// 
			lblVerifyReady.Location = new System.Drawing.Point(29, 313);
			lblVerifyReady.Name = "lblVerifyReady";
			lblVerifyReady.Size = new System.Drawing.Size(433, 48);
			lblVerifyReady.TabIndex = 2;
			lblVerifyReady.Text = "Нажмите Выполнить для начала выполнения операции. Нажмите Назад, чтобы просмотреть или изменить настройки операции. Нажмите Отмена для выхода.";
			// 
			// edtOperInfo
			// 
			edtOperInfo.Location = new System.Drawing.Point(33, 87);
			edtOperInfo.Multiline = true;
			edtOperInfo.Name = "edtOperInfo";
			edtOperInfo.ReadOnly = true;
			edtOperInfo.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			edtOperInfo.Size = new System.Drawing.Size(430, 213);
			edtOperInfo.TabIndex = 1;
			// 
			// lblOperInfo
			// 
			lblOperInfo.AutoSize = true;
			lblOperInfo.Location = new System.Drawing.Point(30, 71);
			lblOperInfo.Name = "lblOperInfo";
			lblOperInfo.Size = new System.Drawing.Size(125, 13);
			lblOperInfo.TabIndex = 0;
			lblOperInfo.Text = "Сведения об операции:";
			// 
			// EndPage
			// 
			AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			Controls.Add(lblVerifyReady);
			Controls.Add(lblOperInfo);
			Controls.Add(edtOperInfo);
			Name = "EndPage";
			Controls.SetChildIndex(pbTopBanner, 0);
			Controls.SetChildIndex(edtOperInfo, 0);
			Controls.SetChildIndex(lblOperInfo, 0);
			Controls.SetChildIndex(lblTopHeader, 0);
			Controls.SetChildIndex(lblTopComment, 0);
			Controls.SetChildIndex(lblVerifyReady, 0);
			Controls.SetChildIndex(btnPrev, 0);
			Controls.SetChildIndex(btnNext, 0);
			Controls.SetChildIndex(btnCancel, 0);
			((System.ComponentModel.ISupportInitialize)(pbTopBanner)).EndInit();
			ResumeLayout(false);
			PerformLayout();
		}

		#endregion
	}
}
