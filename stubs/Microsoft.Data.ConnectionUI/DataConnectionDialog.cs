// Stand-in for Microsoft.Data.ConnectionUI (Visual Studio's data connection dialog), used by the setup
// wizard to edit connection strings. A plain dialog: the data source's name and a connection-string box.
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.Data.ConnectionUI
{
	public class DataProvider
	{
		public static readonly DataProvider SqlDataProvider = new DataProvider("MicrosoftSqlServer", ".NET Framework Data Provider for SQL Server");
		public static readonly DataProvider OracleDataProvider = new DataProvider("MicrosoftOracle", ".NET Framework Data Provider for Oracle");
		public static readonly DataProvider OleDBDataProvider = new DataProvider("OleDB", ".NET Framework Data Provider for OLE DB");
		public static readonly DataProvider OdbcDataProvider = new DataProvider("Odbc", ".NET Framework Data Provider for ODBC");

		public DataProvider(string name, string displayName)
		{
			Name = name;
			DisplayName = displayName;
		}

		public string Name { get; private set; }
		public string DisplayName { get; private set; }
	}

	public class DataSource
	{
		public static readonly DataSource SqlDataSource = new DataSource("MicrosoftSqlServer", "Microsoft SQL Server");
		public static readonly DataSource SqlFileDataSource = new DataSource("MicrosoftSqlServerFile", "Microsoft SQL Server Database File");
		public static readonly DataSource OracleDataSource = new DataSource("Oracle", "Oracle Database");
		public static readonly DataSource AccessDataSource = new DataSource("MicrosoftAccess", "Microsoft Access Database File");
		public static readonly DataSource OdbcDataSource = new DataSource("OdbcDsn", "Microsoft ODBC Data Source");

		public DataSource(string name, string displayName)
		{
			Name = name;
			DisplayName = displayName;
			Providers = new List<DataProvider>();
		}

		public string Name { get; private set; }
		public string DisplayName { get; private set; }
		public ICollection<DataProvider> Providers { get; private set; }
	}

	public class DataConnectionDialog : Form
	{
		private readonly Label lblSource;
		private readonly TextBox edtConnectionString;

		public DataConnectionDialog()
		{
			DataSources = new List<DataSource>();
			UnspecifiedDataSource = new DataSource("", "<other>");
			lblSource = new Label { Location = new Point(12, 12), Size = new Size(420, 20) };
			var lbl = new Label { Location = new Point(12, 38), Size = new Size(420, 16), Text = "Connection string:" };
			edtConnectionString = new TextBox { Name = "edtConnectionString", Location = new Point(12, 56), Size = new Size(420, 60), Multiline = true };
			var ok = new Button { Text = "OK", Location = new Point(276, 126), DialogResult = DialogResult.OK };
			var cancel = new Button { Text = "Cancel", Location = new Point(357, 126), DialogResult = DialogResult.Cancel };
			Controls.AddRange(new Control[] { lblSource, lbl, edtConnectionString, ok, cancel });
			AcceptButton = ok;
			CancelButton = cancel;
			ClientSize = new Size(444, 161);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Connection Properties";
		}

		public ICollection<DataSource> DataSources { get; private set; }
		public DataSource UnspecifiedDataSource { get; private set; }
		public DataSource SelectedDataSource { get; set; }
		public DataProvider SelectedDataProvider { get; set; }

		/// <summary>
		/// Here this is just the text box, never parsed or checked, while the real dialog builds it
		/// from the selected provider's connection properties.
		/// </summary>
		public string ConnectionString
		{
			get { return edtConnectionString.Text; }
			set { edtConnectionString.Text = value; }
		}

		/// <summary>
		/// Only shows the selected source and provider names over a free text box; the real dialog
		/// lets the user choose among DataSources and edit the provider's connection properties.
		/// </summary>
		public static DialogResult Show(DataConnectionDialog dialog)
		{
			dialog.lblSource.Text = "Data source: " + (dialog.SelectedDataSource == null ? "" : dialog.SelectedDataSource.DisplayName)
				+ (dialog.SelectedDataProvider == null ? "" : " (" + dialog.SelectedDataProvider.DisplayName + ")");
			return dialog.ShowDialog();
		}
	}
}
