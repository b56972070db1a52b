/*
 * Drives the wizard pages one at a time through the shared Session: each test shows a page, fills
 * its controls by name, clicks buttons and then checks the message boxes, the page reached and the
 * values saved to Session. Several pages branch on earlier Session values, such as "Installed"
 * choosing the page after ConnectPage. The entity database test also starts a SQL Server protocol
 * server on port 1433 and writes the registry key under Key, which it deletes afterwards only if
 * the key did not exist beforehand. Clicks that open dialogs pass a lambda that works on the form
 * shown.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using NUnit.Framework;
using SOLDEVO.Briefcase.Setup;
using SOLDEVO.Briefcase.Setup.Helpers;
using SOLDEVO.Briefcase.Setup.Wizard;

namespace SOLDEVO.Briefcase.Tests.Setup
{
	public class PagesTest : WizardTest
	{
		/// <summary>
		/// Registry key under HKEY_LOCAL_MACHINE where the entity database page stores the
		/// HibernateCfg value.
		/// </summary>
		private const string Key = @"SOFTWARE\Business IT\Briefcase";

		[Test]
		public void ConnectRefusesMissingIniThenChecksConnection()
		{
			var page = Show<ConnectPage>();
			// A path with a suffix added cannot exist, so the first click must stop at the
			// missing-file message before any login check.
			Find<TextBox>(page, "edtIniPath").Text = Ini + ".missing";
			Find<TextBox>(page, "edtLogin").Text = "nobody";
			Click(page, "btnNext");
			StringAssert.Contains("не найден", Messages.Single());
			Find<TextBox>(page, "edtIniPath").Text = Ini;
			Click(page, "btnNext");
			// With a readable ini, the login is checked next, and an unknown user keeps the wizard
			// on this page.
			StringAssert.Contains("Пользователь 'nobody' не найден", Messages.Last());
			Find<TextBox>(page, "edtLogin").Text = "ivanov";
			Click(page, "btnNext");
			Assert.IsInstanceOf<ChooseServicePage>(Session.CurrentPage);
			Assert.AreEqual(Ini, Session.GetValue("DeloIniFile"));
		}

		[Test]
		public void ProcessTypeIsShownWhereInstalledAndOffersUnload()
		{
			// The page after ConnectPage depends on the "Installed" value: without it the service
			// choice comes next, with "1" the process type page does.
			Assert.AreEqual(typeof(ChooseServicePage), Show<ConnectPage>().NextPageType());
			Session.SetValue("Installed", "1");
			Assert.AreEqual(typeof(ProcessTypePage), Show<ConnectPage>().NextPageType());
			var page = Show<ProcessTypePage>();
			// Next starts disabled here; the only way forward tested is the unload button, which
			// sets the operation and routes to EndPage.
			Assert.IsFalse(Find<Button>(page, "btnNext").Enabled);
			Click(page, "btnUnloadDll");
			Assert.AreEqual(OperationHelper.OperationId.UnloadDll, OperationHelper.CurrentOperationId);
			Assert.AreEqual(typeof(EndPage), Session.CurrentPage.NextPageType());
		}

		[Test]
		public void ChooseServiceSavesTheChosenService()
		{
			// Services and their notes are parallel CRLF-separated lists; the combo shows notes
			// while Session stores the matching service name, so index 0 maps "Сервис A" to "A".
			Session.SetValue("Services", "A\r\nB");
			Session.SetValue("ServiceNotes", "Сервис A\r\nСервис B");
			Session.SetValue("InstallService", "B");
			var page = Show<ChooseServicePage>();
			Assert.AreEqual("Сервис B", Find<ComboBox>(page, "cbService").Text);
			Find<ComboBox>(page, "cbService").SelectedIndex = 0;
			Click(page, "btnNext");
			Assert.AreEqual("A", Session.GetValue("InstallService"));
			Click(Session.CurrentPage, "btnPrev");
			Assert.AreEqual("Сервис A", Find<ComboBox>(Session.CurrentPage, "cbService").Text);
		}

		[Test]
		public void EntityDatabaseConnectionLogsInThroughSqlServerStandIn()
		{
			// The stand-in on SQL Server's default port: the page's default string (hibernate.cfg.xml's) has no port
			new Thread(() => { try { SqlServer.Program.Main(new[] { "1433" }); } catch (SocketException) { } }) { IsBackground = true }.Start();
			// Waits up to 10 seconds, polling every 50 ms, for port 1433 to accept connections; on
			// timeout the SocketException is rethrown.
			for (var end = DateTime.Now.AddSeconds(10); ; Thread.Sleep(50))
				try { new TcpClient("127.0.0.1", 1433).Close(); break; }
				catch (SocketException) { if (DateTime.Now > end) throw; }
			var page = Show<EntityDatabaseConnectionPage>();
			var box = Find<TextBox>(page, "edtEntityConnectionString");
			var given = box.Text;
			// Inserting a character after "Password=" makes the login fail, and the page must stay
			// put and show the server's error.
			box.Text = given.Replace("Password=", "Password=x");
			Click(page, "btnNext");
			StringAssert.Contains("Login failed for user", Messages.Single());
			Assert.AreSame(page, Session.CurrentPage);
			// Records whether the key existed so the finally block removes only a key this test
			// created.
			var had = Registry.LocalMachine.OpenSubKey(Key) != null;
			try
			{
				// "Создать" gives SqlClient's own form; the stored string must still open an NHibernate (Npgsql) session
				box.Text = new System.Data.SqlClient.SqlConnectionStringBuilder(given).ConnectionString;
				StringAssert.StartsWith("Data Source=", box.Text);
				Click(page, "btnNext");
				Assert.IsInstanceOf<StorageDirPage>(Session.CurrentPage, string.Join(" ", Messages));
				var cfg = (string)Registry.LocalMachine.OpenSubKey(Key).GetValue("HibernateCfg");
				// Opens a session from the configuration file the page registered and runs SELECT
				// 1 to prove the stored string connects.
				using (var factory = new NHibernate.Cfg.Configuration().Configure(cfg).BuildSessionFactory())
				using (var session = factory.OpenSession())
					Assert.AreEqual(1, session.CreateSQLQuery("SELECT 1").UniqueResult<int>());
			}
			finally
			{
				if (!had)
					Registry.LocalMachine.DeleteSubKeyTree(Key, false);
			}
		}

		[Test]
		public void StorageDirBuildsConnectionStringFromOfficeIni()
		{
			var page = Show<StorageDirPage>();
			// The expected string is built from the server and database named in the office ini
			// that the base class prepares.
			Assert.AreEqual("Data Source=srv01;Initial Catalog=ARCH_DB;Pooling=False;Integrated Security=SSPI", Find<TextBox>(page, "edtConnectionString").Text);
		}

		[Test]
		public void Pop3RefusesEmptyHostAndReportsFailedCheck()
		{
			var page = Show<Pop3Page>();
			Click(page, "btnNext");
			Assert.AreEqual("Не задано поле 'POP3-сервер'", Messages.Single());
			Find<TextBox>(page, "edtPop3Host").Text = "127.0.0.1";
			// Port 1 takes no POP3 connection, so the check must report failure instead of hanging
			// or passing.
			Find<TextBox>(page, "edtPop3Port").Text = "1";
			Click(page, "btnCheck");
			StringAssert.StartsWith("Попытка проверить почту завершилась неудачей.", Messages.Last());
		}

		[Test]
		public void SmtpRefusesEmptyHostAndSavesSettings()
		{
			var page = Show<SmtpPage>();
			Find<TextBox>(page, "edtEmailAddress").Text = "briefcase@localhost";
			Click(page, "btnNext");
			Assert.AreEqual("Не задано поле 'SMTP-сервер'", Messages.Single());
			Find<TextBox>(page, "edtSmtpHost").Text = "127.0.0.1";
			// Choosing NONE as the authentication method lets Next pass without credentials.
			Find<ComboBox>(page, "cbxSmtpAuthMethod").Text = "NONE";
			Click(page, "btnNext");
			Assert.AreEqual("127.0.0.1", Session.GetValue("SmtpHost"));
			Assert.IsTrue(Find<TextBox>(Session.CurrentPage, "edtBounceAddress").Enabled);
		}

		[Test]
		public void SendSettingsTakesLinkTypesFromThePicker()
		{
			var page = Show<SendSettingsPage>();
			// The lambda adds the first entry offered by the picker and confirms; the saved value
			// keeps a leading comma before the single link type.
			Click(page, "btnLinkTypes", f => { Click(f, "btnAdd", Pick(0)); Click(f, "btnOk"); });
			Click(page, "btnNext");
			Assert.AreEqual(",Ответ на", Session.GetValue("AcceptedLinkTypes"));
			Assert.IsInstanceOf<ChiefsPage>(Session.CurrentPage);
		}

		[Test]
		public void ChiefsAddsAndEditsChiefWithWorker()
		{
			var page = Show<ChiefsPage>();
			// Adding a chief this way creates a list entry without an email, so Next must refuse
			// until the edit below supplies one.
			Click(page, "btnAdd", Pick(2));
			var list = Find<ListView>(page, "lstChiefs");
			Assert.AreEqual("Иванов И.И. - директор", list.Items.Cast<ListViewItem>().Single().Text);
			Click(page, "btnNext");
			StringAssert.Contains("не задан email адрес руководителя", Messages.Single());
			list.Items[0].Selected = true;
			Click(page, "btnEdit", f =>
			{
				Find<TextBox>(f, "edtEmail").Text = "ivanov@localhost";
				Click(f, "btnDocgroup", Pick(3));
				Click(f, "btnAdd", Pick(3));
				Find<ListView>(f, "lstWorkers").Items[0].Selected = true;
				// Editing the worker sets its email and turns on collision sending; both dialogs
				// must be confirmed with OK for the values to reach ChiefSettings.
				Click(f, "btnEdit", w => { Find<TextBox>(w, "edtEmail").Text = "petrov@localhost"; Find<CheckBox>(w, "chbSendCollision").Checked = true; Click(w, "btnOk"); });
				Click(f, "btnOk");
			});
			Click(page, "btnNext");
			Assert.IsInstanceOf<CleaningSettingsPage>(Session.CurrentPage);
			var chiefs = Session.GetValue("ChiefSettings");
			StringAssert.Contains("ivanov@localhost", chiefs);
			StringAssert.Contains("petrov@localhost", chiefs);
			StringAssert.Contains("0.3.", chiefs);
			// Splitting on "<int>3</int>" gives one more piece than there are occurrences, so a
			// result of 1 means the id appears exactly once.
			Assert.AreEqual(1, Session.GetValue("InitializingChiefs").Split(new[] { "<int>3</int>" }, StringSplitOptions.None).Length - 1);
		}

		[Test]
		public void CleaningSettingsChecksRangesAndSaves()
		{
			var page = Show<CleaningSettingsPage>();
			// Zero is below the lower bound of 1, so Next shows the range message; 12 passes.
			Find<Control>(page, "edtWaitDeliveredPeriod").Text = "0";
			Click(page, "btnNext");
			StringAssert.Contains("должно быть в пределах от 1", Messages.Single());
			Find<Control>(page, "edtWaitDeliveredPeriod").Text = "12";
			Click(page, "btnNext");
			Assert.AreEqual("12", Session.GetValue("WaitDeliveredPeriod"));
			// Fields left untouched are saved as well, with their shown values.
			Assert.AreEqual("4", Session.GetValue("CleanPeriod"));
		}

		[Test]
		public void ProtocolSavesFlags()
		{
			var page = Show<ProtocolPage>();
			Find<CheckBox>(page, "chbxWriteSentProtocol").Checked = true;
			Click(page, "btnNext");
			Assert.AreEqual("1", Session.GetValue("WriteSentProtocol"));
			// An unchecked box is saved as "0" and a checked one as "1".
			Assert.AreEqual("0", Session.GetValue("WriteDenialProtocol"));
		}

		[Test]
		public void EndShowsSummaryAndInstallEndsOnFatalPage()
		{
			var page = Show<EndPage>();
			StringAssert.Contains("Initial Catalog=ARCH_DB", Find<TextBox>(page, "edtOperInfo").Text);
			Assert.AreEqual("Выполнить", Find<Button>(page, "btnNext").Text);
			Click(page, "btnNext");
			// Waits up to 100 × 50 ms, about 5 seconds, for the run to reach the fatal page,
			// pumping messages so the run can advance.
			for (int i = 0; i < 100 && !(Session.CurrentPage is FatalWizardPage); i++)
			{
				Application.DoEvents();
				System.Threading.Thread.Sleep(50);
			}
			StringAssert.Contains("WFManageService", Find<Label>(Session.CurrentPage, "lblNote").Text);
			Click(Session.CurrentPage, "btnCancel");
			// Either disposal or hiding counts as the wizard having closed.
			Assert.IsTrue(Wizard.IsDisposed || !Wizard.Visible);
		}

		[Test]
		public void ExitClosesWithoutQuestion()
		{
			var page = Show<ExitWizardPage>();
			Assert.AreEqual("Готово", Find<Button>(page, "btnCancel").Text);
			Click(page, "btnCancel");
			// Closing from the exit page must raise no message box, such as a confirmation.
			Assert.IsEmpty(Messages);
			Assert.IsTrue(Wizard.IsDisposed || !Wizard.Visible);
		}
	}
}
