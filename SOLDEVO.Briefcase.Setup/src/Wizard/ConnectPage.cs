/*
 * Collects the notification subsystem address, login, password and configuration file path,
 * restores them from the session in LoadSession and writes them back in SaveSession. If the
 * session holds no file path, the path is prefilled from the default value of a registry key under
 * HKLM. CanNext allows moving on only if the required fields are filled, the file exists and a
 * connection check passes. That check runs in a modal progress form. _progress is shared with
 * CheckConnect and is valid only inside CanNext's using block.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using SOLDEVO.Briefcase.Common.Properties;
using SOLDEVO.Briefcase.Setup.Helpers;
using SOLDEVO.Briefcase.Setup.Wizard.Dlg;
using SOLDEVO.Briefcase.Setup.Wizard.Helpers;
using SOLDEVO.Briefcase.Setup.Wizard.Types;
using log4net;
using Microsoft.Win32;

namespace SOLDEVO.Briefcase.Setup.Wizard
{
	public class ConnectPage : StepWizardPage
	{
		#region Logger

		private static readonly ILog Logger = LogManager.GetLogger(typeof (ConnectPage));

		#endregion

		#region Переменные

		/// <summary>
		/// Assigned and disposed within CanNext; CheckConnect reads it to pass to InstallHelper, so
		/// it must not be used outside that window.
		/// </summary>
		private ProgressForm _progress;
		private IContainer components;
		private TextBox edtAddress;
		private TextBox edtLogin;
		private TextBox edtPassword;
		private Label lblLogin;
		private Label lblPassword;
		private Label lblAddress;
		private Label lblIniPath;
		private OpenFileDialog openIniFileDialog;
		private TextBox edtIniPath;
		private Button btnSelect;

		#endregion

		public ConnectPage()
		{
			InitializeComponent();
		}

		public override void LoadSession()
		{
			base.LoadSession();
			lblTopHeader.Text = Resources.ConnectPage_LoadSession_Connection_Patams;
			lblTopComment.Text = Resources.ConnectPage_LoadSession_Connection_Patams_Comment;
			// GetValue returns the given default when the session lacks the key, so a first visit
			// shows these defaults.
			edtAddress.Text = Session.GetValue("DeloNotificationAddress", "localhost");
			edtLogin.Text = Session.GetValue("DeloNotificationLogin", "postgres");
			edtPassword.Text = Session.GetValue("DeloNotificationPassword", "");
			edtIniPath.Text = Session.GetValue("DeloIniFile", "");
			if (string.IsNullOrEmpty(edtIniPath.Text))
			{
				// Reached only when the session gave an empty path; if the key is missing the
				// field stays empty and CanNext later rejects it.
				RegistryKey RK = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BRIRARIA\API\IniFile");
				if (RK != null)
				{
					// GetValue("") reads the key's default value; a missing or non-string value
					// becomes an empty string through the as/?? pair.
					edtIniPath.Text = (RK.GetValue("") as string) ?? "";
				}
			}
		}

		public override void SaveSession()
		{
			base.SaveSession();
			// Keys match LoadSession exactly, so values survive moving back and forth between
			// pages.
			Session.SetValue("DeloNotificationAddress", edtAddress.Text);
			Session.SetValue("DeloNotificationLogin", edtLogin.Text);
			Session.SetValue("DeloNotificationPassword", edtPassword.Text);
			Session.SetValue("DeloIniFile", edtIniPath.Text);
		}

		private void CheckConnect(object context)
		{
			// Runs as the worker passed to StartModalProgress; the outcome is read back through
			// _progress.ProgressResult.
			InstallHelper.CheckConnect(_progress, edtAddress.Text, edtLogin.Text, edtPassword.Text, edtIniPath.Text, false);
		}

		/// <summary>
		/// Only address, login and path are checked as fields, so an empty password passes. The
		/// cheap checks run before the connection attempt.
		/// </summary>
		public override bool CanNext()
		{
			//если поля не заполнены, не даем перейти на следующую страницу
			if (!FieldChecker.CheckField("Адрес подсистемы оповещений и уведомлений, управления процессами", edtAddress.Text)
				|| !FieldChecker.CheckField("Имя пользователя", edtLogin.Text)
				|| !FieldChecker.CheckField("Путь к конфигурационному файлу Дело", edtIniPath.Text))
			{
				return false;
			}
			if (!File.Exists(edtIniPath.Text))
			{
				MessageBoxHelper.ShowWarning(Session.GetValue("DialogCaption"), string.Format("Указанный Вами конфигурационный файл '{0}' не найден", edtIniPath.Text));
				return false;
			}
			using (_progress = new ProgressForm())
			{
				_progress.Text = Resources.ConnectPage_CanNext_Connection_Check;
				// With cancel disabled, the check always runs to completion, and its result alone
				// decides whether the page can be left.
				_progress.CancelEnabled = false;
				_progress.StartModalProgress(CheckConnect);
				return _progress.ProgressResult == InstallResult.Success;
			}
		}

		private void Select_Click(object sender, EventArgs e)
		{
			try
			{
				// FileInfo throws on an empty or malformed path; the error is only logged, and the
				// dialog opens with its designer default name.
				var finfo = new FileInfo(edtIniPath.Text);
				openIniFileDialog.FileName = finfo.Name;
				openIniFileDialog.InitialDirectory = finfo.DirectoryName;
			}
			catch (Exception ex)
			{
				Logger.Error(ex.Message, ex);
			}
			if (openIniFileDialog.ShowDialog() == DialogResult.OK)
			{
				// Any other dialog result leaves the current path unchanged.
				edtIniPath.Text = openIniFileDialog.FileName;
			}
		}

		#region Дизайнер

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

		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			edtAddress = new TextBox();
			edtLogin = new TextBox();
			edtPassword = new TextBox();
			lblLogin = new Label();
			lblPassword = new Label();
			lblAddress = new Label();
			lblIniPath = new Label();
			openIniFileDialog = new OpenFileDialog();
			edtIniPath = new TextBox();
			btnSelect = new Button();
			((ISupportInitialize)(pbTopBanner)).BeginInit();
			SuspendLayout();
			// 
			// pbTopBanner
			// 
			pbTopBanner.Size = new Size(524, 58);
			// 
			// edtAddress
			// 
			edtAddress.Location = new Point(85, 115);
			edtAddress.Name = "edtAddress";
			edtAddress.Size = new Size(303, 20);
			edtAddress.TabIndex = 1;
			// 
			// edtLogin
			// 
			edtLogin.Location = new Point(85, 177);
			edtLogin.Name = "edtLogin";
			edtLogin.Size = new Size(166, 20);
			edtLogin.TabIndex = 3;
			// 
			// edtPassword
			// 
			edtPassword.Location = new Point(85, 244);
			edtPassword.Name = "edtPassword";
			edtPassword.PasswordChar = '●';
			edtPassword.Size = new Size(166, 20);
			edtPassword.TabIndex = 5;
			// 
			// lblLogin
			// 
			lblLogin.AutoSize = true;
			lblLogin.Location = new Point(82, 161);
			lblLogin.Name = "lblLogin";
			lblLogin.Size = new Size(106, 13);
			lblLogin.TabIndex = 2;
			lblLogin.Text = "Имя пользователя:";
			// 
			// lblPassword
			// 
			lblPassword.AutoSize = true;
			lblPassword.Location = new Point(82, 226);
			lblPassword.Name = "lblPassword";
			lblPassword.Size = new Size(48, 13);
			lblPassword.TabIndex = 4;
			lblPassword.Text = "Пароль:";
			// 
			// lblAddress
			// 
			lblAddress.Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);
			lblAddress.Location = new Point(82, 82);
			lblAddress.Name = "lblAddress";
			lblAddress.Size = new Size(306, 30);
			lblAddress.TabIndex = 0;
			lblAddress.Text = "Адрес подсистемы оповещений и уведомлений, управления процессами:";
			// 
			// lblIniPath
			// 
			lblIniPath.AutoSize = true;
			lblIniPath.Location = new Point(82, 288);
			lblIniPath.Name = "lblIniPath";
			lblIniPath.Size = new Size(213, 13);
			lblIniPath.TabIndex = 6;
			lblIniPath.Text = "Путь к конфигурационному файлу Дело:";
			// 
			// openIniFileDialog
			// 
			openIniFileDialog.FileName = "Office.ini";
			openIniFileDialog.Filter = "Конфигурационный файл Дело(Office.ini)|Office.ini|All files (*.*)|*.*";
			// 
			// edtIniPath
			// 
			edtIniPath.Location = new Point(85, 304);
			edtIniPath.Name = "edtIniPath";
			edtIniPath.Size = new Size(303, 20);
			edtIniPath.TabIndex = 7;
			// 
			// btnSelect
			// 
			btnSelect.Location = new Point(394, 301);
			btnSelect.Name = "btnSelect";
			btnSelect.Size = new Size(75, 23);
			btnSelect.TabIndex = 8;
			btnSelect.Text = "Выбрать";
			btnSelect.UseVisualStyleBackColor = true;
			btnSelect.Click += Select_Click;
			// 
			// ConnectPage
			// 
			AutoScaleDimensions = new SizeF(6F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			Controls.Add(btnSelect);
			Controls.Add(edtIniPath);
			Controls.Add(lblIniPath);
			Controls.Add(lblAddress);
			Controls.Add(edtAddress);
			Controls.Add(lblLogin);
			Controls.Add(edtLogin);
			Controls.Add(lblPassword);
			Controls.Add(edtPassword);
			Name = "ConnectPage";
			Controls.SetChildIndex(pbTopBanner, 0);
			Controls.SetChildIndex(lblTopHeader, 0);
			Controls.SetChildIndex(lblTopComment, 0);
			Controls.SetChildIndex(edtPassword, 0);
			Controls.SetChildIndex(lblPassword, 0);
			Controls.SetChildIndex(edtLogin, 0);
			Controls.SetChildIndex(lblLogin, 0);
			Controls.SetChildIndex(edtAddress, 0);
			Controls.SetChildIndex(btnPrev, 0);
			Controls.SetChildIndex(btnNext, 0);
			Controls.SetChildIndex(btnCancel, 0);
			Controls.SetChildIndex(lblAddress, 0);
			Controls.SetChildIndex(lblIniPath, 0);
			Controls.SetChildIndex(edtIniPath, 0);
			Controls.SetChildIndex(btnSelect, 0);
			((ISupportInitialize)(pbTopBanner)).EndInit();
			ResumeLayout(false);
			PerformLayout();
		}

		#endregion
	}
}
