/*
 * Wizard page that collects the connection string for the settings database. LoadSession fills the
 * text box from InstallHelper, and the button lets the user build a string in the data connection
 * dialog. CanNext checks the string by creating the target database on its server when it is
 * absent. SaveSession stores the text under the session key EntityConnectionString, writes it to
 * XML and to the registry, and then calls PrepareEntityDatabase; it does not check the text
 * itself.
 */
using System;
using System.Windows.Forms;
using SOLDEVO.Briefcase.Setup.Wizard.Helpers;
using System.Data.SqlClient;
using Microsoft.Data.ConnectionUI;

namespace SOLDEVO.Briefcase.Setup.Wizard
{
    public partial class EntityDatabaseConnectionPage : StepWizardPage
    {
        #region Constructor

        public EntityDatabaseConnectionPage()
        {
            InitializeComponent();
        }

        #endregion

        #region Properties

        #endregion

        #region Events handlers

        #endregion

        #region Implementation of IWizardPage

        /// <summary>
        /// Base loading runs first. Then the header texts come from the shared Common resources,
        /// and the text box is overwritten with whatever InstallHelper returns.
        /// </summary>
        public override void LoadSession()
        {
            base.LoadSession();
            lblTopHeader.Text = Common.Properties.Resources.EntityDatabasConnection_Page;
            lblTopComment.Text = Common.Properties.Resources.EntityDatabasConnection_Page_Comment;

            edtEntityConnectionString.Text = SOLDEVO.Briefcase.Setup.Helpers.InstallHelper.GetEntityConnectionString();
        }

        public override void SaveSession()
        {
            base.SaveSession();

            // The session value is set before the helper calls, so it is in place even if one of
            // them throws.
            Session.SetValue("EntityConnectionString", edtEntityConnectionString.Text);

            SOLDEVO.Briefcase.Setup.Helpers.InstallHelper.SaveConnectionStringToXml(edtEntityConnectionString.Text);

            SOLDEVO.Briefcase.Setup.Helpers.InstallHelper.SaveConnectionStringToRegistry(edtEntityConnectionString.Text);

            SOLDEVO.Briefcase.Setup.Helpers.InstallHelper.PrepareEntityDatabase();
        }

        public override bool CanNext()
        {
            bool result = false;
            try
            {
                // The catalog is read from the user's string and the builder is then pointed at
                // master, so the connection can open even when that database does not exist yet.
                // For example, with Initial Catalog=Docs the command below runs in master with
                // @name = Docs.
                SqlConnectionStringBuilder sqlBuilder = new SqlConnectionStringBuilder();
                sqlBuilder.ConnectionString = edtEntityConnectionString.Text;
                string entityDatabase = sqlBuilder.InitialCatalog;
                sqlBuilder.InitialCatalog = "master";
                using (SqlConnection connection = new SqlConnection(sqlBuilder.ConnectionString))
                {
                    connection.Open();
                    // The name goes in as a parameter, and QUOTENAME brackets it before the
                    // dynamic CREATE DATABASE runs. Nothing is done when sys.databases already
                    // lists a database of that name.
                    using (
                        var cmd =
                            new SqlCommand(
                                @"IF NOT EXISTS (SELECT * FROM sys.databases WHERE name = @name)
                            BEGIN
                                DECLARE @sql nvarchar(max)
                                SET @sql = N'CREATE DATABASE ' + QUOTENAME(@name)
                                EXEC (@sql)
                            END", connection))
                    {
                        cmd.Parameters.AddWithValue("@name", entityDatabase);
                        cmd.ExecuteNonQuery();
                        result = true;
                    }
                }


            }
            catch (Exception exception)
            {
                // Any failure lands here, whether from parsing the string, opening the connection
                // or running the command. The warning shows the exception message and stack trace,
                // and CanNext returns false.
                MessageBoxHelper.ShowWarning(Session.GetValue("DialogCaption"),
                    "Некорректно указана строка соединения с с БД для хранения настроек. Подлкючение завершилось неудачей.\n" + exception.Message + "\n" + exception.StackTrace + "\n");
                return false;
            }

            if (!result)
                MessageBoxHelper.ShowWarning(Session.GetValue("DialogCaption"),
                    "Некорректно указана строка соединения с с БД для хранения настроек. Подлкючение завершилось неудачей.");

            return result;
        }

        #endregion

        #region Overrides of StepWizardPage

        private void btnEntityConnectionString_Click(object sender, EventArgs e)
        {
            // The dialog offers SQL Server, SQL Server file, Oracle, Access and ODBC sources, plus
            // the unspecified source with four providers.
            var dialog = new DataConnectionDialog();
            dialog.DataSources.Add(DataSource.SqlDataSource);
            dialog.DataSources.Add(DataSource.SqlFileDataSource);
            dialog.DataSources.Add(DataSource.OracleDataSource);
            dialog.DataSources.Add(DataSource.AccessDataSource);
            dialog.DataSources.Add(DataSource.OdbcDataSource);
            dialog.UnspecifiedDataSource.Providers.Add(DataProvider.SqlDataProvider);
            dialog.UnspecifiedDataSource.Providers.Add(DataProvider.OracleDataProvider);
            dialog.UnspecifiedDataSource.Providers.Add(DataProvider.OleDBDataProvider);
            dialog.UnspecifiedDataSource.Providers.Add(DataProvider.OdbcDataProvider);
            dialog.DataSources.Add(dialog.UnspecifiedDataSource);

            // Malformed text cannot be parsed through SqlConnectionStringBuilder, so the dialog
            // then opens with an empty connection string.
            SqlConnectionStringBuilder sqlBuilder;
            try
            {
                sqlBuilder = new SqlConnectionStringBuilder(edtEntityConnectionString.Text);
            }
            catch (ArgumentException)
            {
                sqlBuilder = new SqlConnectionStringBuilder();
            }
            var dataSources = new System.Collections.Generic.Dictionary<string, DataSource>();
            dataSources.Add(DataSource.SqlDataSource.Name, DataSource.SqlDataSource);
            dataSources.Add(DataSource.SqlFileDataSource.Name, DataSource.SqlFileDataSource);
            dataSources.Add(DataSource.OracleDataSource.Name, DataSource.OracleDataSource);
            dataSources.Add(DataSource.AccessDataSource.Name, DataSource.AccessDataSource);
            dataSources.Add(DataSource.OdbcDataSource.Name, DataSource.OdbcDataSource);
            dataSources.Add(dialog.UnspecifiedDataSource.DisplayName, dialog.UnspecifiedDataSource);
            // The SQL Server source and provider are chosen before ConnectionString is assigned,
            // so the seeded string is read as a SQL Server one.
            dialog.SelectedDataSource = DataSource.SqlDataSource;
            dialog.SelectedDataProvider = DataProvider.SqlDataProvider;
            dialog.ConnectionString = sqlBuilder.ConnectionString;
            // Only an OK result replaces the text box; cancelling leaves the earlier text as it
            // was.
            if (DataConnectionDialog.Show(dialog) == DialogResult.OK)
            {
                edtEntityConnectionString.Text = dialog.ConnectionString;
            }

        }


        #endregion
    }
}
