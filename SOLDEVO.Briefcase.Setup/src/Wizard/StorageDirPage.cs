/*
 * A wizard page that collects the storage directory, the HTTP exchange directory, the web
 * application directory, a logging flag and a SQL Server connection string, and moves them between
 * its controls and the shared Session key/value store. LoadSession fills the controls from
 * Session, using fixed default paths when a key is unset. When no connection string is stored, it
 * tries to build one from the INI file whose path is kept under "DeloIniFile". SaveSession writes
 * the same keys back, so values survive moving between pages. CanNext holds the wizard on this
 * page until the connection string opens a database that returns a row from sys.Tables and the
 * storage directory passes FieldChecker.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using SOLDEVO.Briefcase.Setup.Helpers;
using SOLDEVO.Briefcase.Setup.Wizard.Helpers;
using SOLDEVO.Briefcase.Common.Properties;
using System.Data.SqlClient;
using IniParser;
using Microsoft.Data.ConnectionUI;

namespace SOLDEVO.Briefcase.Setup.Wizard
{
	/// <summary>
	/// Страница выбора рабочей директории
	/// </summary>
	public class StorageDirPage : StepWizardPage
	{
		#region Components declaration

		private IContainer components;    // Required designer variable.
		private TextBox edtStorageDir;
		private Label lblStorageDir;
		private CheckBox chbProtocol;
		private System.Windows.Forms.Label lblHttpStorageDir;
		private System.Windows.Forms.TextBox edtHttpStorageDir;
        private System.Windows.Forms.TextBox edtlWebDirectory;
        private System.Windows.Forms.Label lblWebDirectory;
        private System.Windows.Forms.Label lblConnectionString;
        private System.Windows.Forms.TextBox edtConnectionString;
        private System.Windows.Forms.Button btnCreateConnectionString;

		#endregion

		#region .ctor

		/// <summary>
		/// Конструктор страницы
		/// </summary>
		public StorageDirPage()
		{
			InitializeComponent();
		}

		#endregion

		#region Override Methods

		/// <summary>
		/// Загрузка сессионной информации в панели UI
		/// </summary>
		public override void LoadSession()
		{
			base.LoadSession();

            lblTopHeader.Text = SOLDEVO.Briefcase.Common.Properties.Resources.StorageDirPage_LoadSession_Storage_Path;
            lblTopComment.Text = SOLDEVO.Briefcase.Common.Properties.Resources.StorageDirPage_LoadSession_Storage_Path_Comment;

			//Укажем в текстовых полях сессионные значения
            edtStorageDir.Text = Session.GetValue("StorageDir", @"c:\Briraria\Briefcase\Storage\");
            edtHttpStorageDir.Text = Session.GetValue("HttpStorageDir", @"c:\Briraria\Briefcase\BIT.Briefcase.HttpTransport\Data");
			// Only the exact value "1" checks the box; an unset key falls back to "0" and any
			// other text also leaves it unchecked.
			chbProtocol.Checked = (Session.GetValue("LogEnabled","0") ==  "1" ? true : false);

            edtlWebDirectory.Text = Session.GetValue("WebDirectory", @"c:\Inetpub\wwwroot\delo_exchange");

            // The empty default means an unset key falls through to the INI-based guess below.
            string connectionString = Session.GetValue("DBConnectionString", "");
            if (string.IsNullOrEmpty(connectionString))
            {

                //попытаемся разобрать файл OFFICE.INI для установки строки соединения по умолчанию
                string iniPath = Session.GetValue("DeloIniFile");
                // Without an INI path the connection string box is left empty for the user to fill
                // in.
                if (!string.IsNullOrEmpty(iniPath))
                {
                    try
                    {
                        FileIniDataParser fileIniDataParser = new FileIniDataParser();
                        IniData deloIni = fileIniDataParser.LoadFile(iniPath);

                        string dataSource = deloIni["Database"]["ServerName"];
                        string pooling = deloIni["Database"]["OLEDBPooling"];
                        string user = deloIni["Database"]["LogId"];
                        string password = deloIni["Database"]["LogPassword"];
                        // The catalog is the Owner value plus "_DB", so Owner "ABC" gives
                        // "ABC_DB"; without an Owner key it becomes "DELO_DB".
                        string catalog = (deloIni["Database"].ContainsKey("Owner") ? deloIni["Database"]["Owner"] : "DELO") + "_DB";

                        SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder
                        {
                            DataSource = dataSource,
                            InitialCatalog = catalog
                        };
                        // An empty LogId means no SQL login is set; instead, ";Integrated
                        // Security=SSPI" is appended to the built string further down.
                        if (!"".Equals(user))
                        {
                            builder.UserID = user;
                            builder.Password = password;
                        }
                        builder.InitialCatalog = catalog;
                        // Boolean.Parse accepts only "true" or "false" (case-insensitive), so a
                        // value such as "1" or a missing key throws and lands in the catch below.
                        builder.Pooling = Boolean.Parse(pooling);

                        connectionString = builder.ConnectionString + ("".Equals(user) ? ";Integrated Security=SSPI" : "");

                    }
                    catch (Exception)
                    {
                        // After any failure here the connection string stays empty, and CanNext
                        // will refuse to continue until the user supplies one.
                        MessageBox.Show("Не удалось распознать файл OFFICE.INI. Необходимо указать стрку соединения с SQL сервером вручную", "Ошибка!", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }

            edtConnectionString.Text = connectionString;
		}

		/// <summary>
		/// Сохранение сессионной информации
		/// </summary>
		public override void SaveSession()
		{
			base.SaveSession();
            // These keys match the ones read in LoadSession, so a later LoadSession restores what
            // was saved here.
            Session.SetValue("StorageDir", edtStorageDir.Text);
            Session.SetValue("HttpStorageDir", edtHttpStorageDir.Text);
            Session.SetValue("LogEnabled", chbProtocol.Checked ? "1" : "0");

            Session.SetValue("DBConnectionString", edtConnectionString.Text);
            Session.SetValue("WebDirectory", edtlWebDirectory.Text);
		}

		/// <summary>
		/// Переход на следующий шаг по кнопке Далее
		/// </summary>
		/// <returns>true - строка соединения рабочая и путь к директории указан
		/// false - иначе
		/// </returns>
		public override bool CanNext()
		{
            if (!FieldChecker.CheckField("Строка соединения с БД Дела", edtConnectionString.Text))
            {
                return false;
            }

            // This stays false unless the query returns at least one row; every exception, from
            // bad syntax to a failed login, is swallowed and ends in the warning below.
            bool isConnected = false;
            // Проверка соединения с базой данных на успешность
            try
            {
                using (SqlConnection conn = new SqlConnection(edtConnectionString.Text))
                {
                    conn.Open();
                    using (SqlCommand queryCommand = new SqlCommand("SELECT * FROM sys.Tables", conn))
                    using (SqlDataReader reader = queryCommand.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            isConnected = true;
                        }
                    }
                }
            }
            catch(Exception)
            {

            }

            if (!isConnected)
            {
                MessageBoxHelper.ShowWarning(Session.GetValue("DialogCaption"), "Некорректно указана строка соединения с БД Дела. Подлкючение завершилось неудачей.");
                return false;
            }

			// The directory is checked only after the database test passes, so a connection
			// problem is always reported first.
			return FieldChecker.CheckField("Рабочая директория", edtStorageDir.Text);
		}

		#endregion


        private void btnCreateConnectionString_Click(object sender, EventArgs e)
        {
            // The dialog offers several source kinds, with the unspecified source listing every
            // provider, but it always opens on SQL Server.
            DataConnectionDialog dcd = new DataConnectionDialog();
            dcd.DataSources.Add(DataSource.SqlDataSource);
            dcd.DataSources.Add(DataSource.SqlFileDataSource);
            dcd.DataSources.Add(DataSource.OracleDataSource);
            dcd.DataSources.Add(DataSource.AccessDataSource);
            dcd.DataSources.Add(DataSource.OdbcDataSource);

            dcd.UnspecifiedDataSource.Providers.Add(DataProvider.SqlDataProvider);
            dcd.UnspecifiedDataSource.Providers.Add(DataProvider.OracleDataProvider);
            dcd.UnspecifiedDataSource.Providers.Add(DataProvider.OleDBDataProvider);
            dcd.UnspecifiedDataSource.Providers.Add(DataProvider.OdbcDataProvider);
            dcd.DataSources.Add(dcd.UnspecifiedDataSource);

            // The constructor throws on text it cannot parse as an SQL Server connection string;
            // in that case the dialog starts with an empty connection string.
            SqlConnectionStringBuilder disp;
            try
            {
                disp = new SqlConnectionStringBuilder(edtConnectionString.Text);
            }
            catch (Exception)
            {
                disp = new SqlConnectionStringBuilder();
            }

            // Preselecting SQL Server before setting ConnectionString makes the dialog read the
            // string as a SQL Server one.
            dcd.SelectedDataSource = DataSource.SqlDataSource;
            dcd.SelectedDataProvider = DataProvider.SqlDataProvider;

            dcd.ConnectionString = disp.ConnectionString;

            // Only OK copies the new string into the box; cancelling leaves the current text
            // unchanged.
            if (DataConnectionDialog.Show(dcd) == DialogResult.OK)
            {
                edtConnectionString.Text = dcd.ConnectionString;
            }
        }

		#region Методы сгенерированные конструкотором дизайнера формы

        /// <summary>
        /// The designer default texts for the HTTP and web directories are replaced when
        /// LoadSession runs. Each SetChildIndex(…, 0) call brings a control to the front, so the
        /// last one called ends up topmost.
        /// </summary>
        private void InitializeComponent()
        {
            this.edtStorageDir = new System.Windows.Forms.TextBox();
            this.lblStorageDir = new System.Windows.Forms.Label();
            this.chbProtocol = new System.Windows.Forms.CheckBox();
            this.lblHttpStorageDir = new System.Windows.Forms.Label();
            this.edtHttpStorageDir = new System.Windows.Forms.TextBox();
            this.edtlWebDirectory = new System.Windows.Forms.TextBox();
            this.lblWebDirectory = new System.Windows.Forms.Label();
            this.lblConnectionString = new System.Windows.Forms.Label();
            this.edtConnectionString = new System.Windows.Forms.TextBox();
            this.btnCreateConnectionString = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.pbTopBanner)).BeginInit();
            this.SuspendLayout();
            // 
            // pbTopBanner
            // 
            this.pbTopBanner.Size = new System.Drawing.Size(524, 58);
            // 
            // edtStorageDir
            // 
            this.edtStorageDir.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.edtStorageDir.Location = new System.Drawing.Point(40, 91);
            this.edtStorageDir.Name = "edtStorageDir";
            this.edtStorageDir.Size = new System.Drawing.Size(365, 20);
            this.edtStorageDir.TabIndex = 1;
            // 
            // lblStorageDir
            // 
            this.lblStorageDir.AutoSize = true;
            this.lblStorageDir.Location = new System.Drawing.Point(37, 75);
            this.lblStorageDir.Name = "lblStorageDir";
            this.lblStorageDir.Size = new System.Drawing.Size(114, 13);
            this.lblStorageDir.TabIndex = 0;
            this.lblStorageDir.Text = "Рабочая директория:";
            // 
            // chbProtocol
            // 
            this.chbProtocol.AutoSize = true;
            this.chbProtocol.Location = new System.Drawing.Point(40, 121);
            this.chbProtocol.Name = "chbProtocol";
            this.chbProtocol.Size = new System.Drawing.Size(276, 17);
            this.chbProtocol.TabIndex = 2;
            this.chbProtocol.Text = "Вести протокол работы в директории хранилища";
            this.chbProtocol.UseVisualStyleBackColor = true;
            // 
            // lblHttpStorageDir
            // 
            this.lblHttpStorageDir.AutoSize = true;
            this.lblHttpStorageDir.Location = new System.Drawing.Point(40, 155);
            this.lblHttpStorageDir.Name = "lblHttpStorageDir";
            this.lblHttpStorageDir.Size = new System.Drawing.Size(327, 13);
            this.lblHttpStorageDir.TabIndex = 57;
            this.lblHttpStorageDir.Text = "Каталог обена для данных, пересылаемых по протоколу HTTP";
            // 
            // edtHttpStorageDir
            // 
            this.edtHttpStorageDir.Location = new System.Drawing.Point(40, 171);
            this.edtHttpStorageDir.Name = "edtHttpStorageDir";
            this.edtHttpStorageDir.Size = new System.Drawing.Size(368, 20);
            this.edtHttpStorageDir.TabIndex = 58;
            this.edtHttpStorageDir.Text = "c:\\BRIRARIA\\Briefcase\\BIT.Briefcase.HttpTransport\\Data";
            // 
            // edtlWebDirectory
            // 
            this.edtlWebDirectory.Location = new System.Drawing.Point(40, 224);
            this.edtlWebDirectory.Name = "edtlWebDirectory";
            this.edtlWebDirectory.Size = new System.Drawing.Size(371, 20);
            this.edtlWebDirectory.TabIndex = 60;
            this.edtlWebDirectory.Text = "C:\\inetpub\\wwwroot\\delo_exchange";
            // 
            // lblWebDirectory
            // 
            this.lblWebDirectory.AutoSize = true;
            this.lblWebDirectory.Location = new System.Drawing.Point(40, 208);
            this.lblWebDirectory.Name = "lblWebDirectory";
            this.lblWebDirectory.Size = new System.Drawing.Size(272, 13);
            this.lblWebDirectory.TabIndex = 59;
            this.lblWebDirectory.Text = "Каталог Web-прилжения (для сохранения настроек)";
            // 
            // lblConnectionString
            // 
            this.lblConnectionString.AutoSize = true;
            this.lblConnectionString.Location = new System.Drawing.Point(40, 261);
            this.lblConnectionString.Name = "lblConnectionString";
            this.lblConnectionString.Size = new System.Drawing.Size(353, 13);
            this.lblConnectionString.TabIndex = 61;
            this.lblConnectionString.Text = "Строка соединения с БД Дела (из настроек серверной части Дела)";
            // 
            // edtConnectionString
            // 
            this.edtConnectionString.Location = new System.Drawing.Point(40, 277);
            this.edtConnectionString.Name = "edtConnectionString";
            this.edtConnectionString.Size = new System.Drawing.Size(371, 20);
            this.edtConnectionString.TabIndex = 62;
            // 
            // btnCreateConnectionString
            // 
            this.btnCreateConnectionString.Location = new System.Drawing.Point(412, 276);
            this.btnCreateConnectionString.Name = "btnCreateConnectionString";
            this.btnCreateConnectionString.Size = new System.Drawing.Size(66, 23);
            this.btnCreateConnectionString.TabIndex = 63;
            this.btnCreateConnectionString.Text = "Создать";
            this.btnCreateConnectionString.UseVisualStyleBackColor = true;
            this.btnCreateConnectionString.Click += new System.EventHandler(this.btnCreateConnectionString_Click);
            // 
            // StorageDirPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.btnCreateConnectionString);
            this.Controls.Add(this.edtConnectionString);
            this.Controls.Add(this.lblConnectionString);
            this.Controls.Add(this.edtlWebDirectory);
            this.Controls.Add(this.lblWebDirectory);
            this.Controls.Add(this.edtHttpStorageDir);
            this.Controls.Add(this.lblHttpStorageDir);
            this.Controls.Add(this.chbProtocol);
            this.Controls.Add(this.edtStorageDir);
            this.Controls.Add(this.lblStorageDir);
            this.Name = "StorageDirPage";
            this.Controls.SetChildIndex(this.pbTopBanner, 0);
            this.Controls.SetChildIndex(this.btnPrev, 0);
            this.Controls.SetChildIndex(this.btnNext, 0);
            this.Controls.SetChildIndex(this.btnCancel, 0);
            this.Controls.SetChildIndex(this.lblTopHeader, 0);
            this.Controls.SetChildIndex(this.lblTopComment, 0);
            this.Controls.SetChildIndex(this.lblStorageDir, 0);
            this.Controls.SetChildIndex(this.edtStorageDir, 0);
            this.Controls.SetChildIndex(this.chbProtocol, 0);
            this.Controls.SetChildIndex(this.lblHttpStorageDir, 0);
            this.Controls.SetChildIndex(this.edtHttpStorageDir, 0);
            this.Controls.SetChildIndex(this.lblWebDirectory, 0);
            this.Controls.SetChildIndex(this.edtlWebDirectory, 0);
            this.Controls.SetChildIndex(this.lblConnectionString, 0);
            this.Controls.SetChildIndex(this.edtConnectionString, 0);
            this.Controls.SetChildIndex(this.btnCreateConnectionString, 0);
            ((System.ComponentModel.ISupportInitialize)(this.pbTopBanner)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        /// <summary>
        /// The components container is disposed only when disposing and only if it was created; the
        /// base class always runs its own cleanup.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if(disposing && components != null )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

		#endregion
	}
}
