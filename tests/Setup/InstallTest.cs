/*
 * Runs the wizard's progress page for install and unload against a management service hosted in
 * this process, then checks the outcome in setup-test.xml and the entity database. The one-time
 * setup must finish before any test, because Run points the shared Session at that service's port.
 * Run sets the address, the service and the operation, shows the progress page and pumps messages
 * until the page changes. TearDown clears the address and service so later tests start without
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using NUnit.Framework;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.Setup;
using SOLDEVO.Briefcase.Setup.Helpers;
using SOLDEVO.Briefcase.Setup.Wizard;

namespace SOLDEVO.Briefcase.Tests.Setup
{
	/// <summary>
	/// The install the progress page runs, against the management service stand-in (in this process, on the
	/// tests' document system data file) and the entity database.
	/// </summary>
	public class InstallTest : WizardTest
	{
		[OneTimeSetUp]
		public void StartManagementService()
		{
			// The thread is a background one, so the service's Main cannot keep the test process
			// alive once the fixture ends.
			new Thread(() => WFManageService.Program.Main(new[] { "http://localhost:8091/" })) { IsBackground = true }.Start();
			// Polls every 50 ms until the port accepts a connection; refusals are swallowed until
			// 10 seconds pass, after which the SocketException is rethrown and the whole fixture
			// fails.
			for (var end = DateTime.Now.AddSeconds(10); ; Thread.Sleep(50))
				try { new TcpClient("localhost", 8091).Close(); break; }
				catch (SocketException) { if (DateTime.Now > end) throw; }
		}

		[TearDown]
		public void ForgetAddress()
		{
			Session.SetValue("DeloNotificationAddress", "");
			Session.SetValue("InstallService", "");
		}

		private XElement[] Rows(string table)
		{
			// The file is loaded again on every call, so each query sees what the install wrote.
			return XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setup-test.xml")).Root.Elements(table).ToArray();
		}

		private void Run(OperationHelper.OperationId operation, string service)
		{
			Session.SetValue("DeloNotificationAddress", "localhost:8091");
			Session.SetValue("InstallService", service);
			OperationHelper.CurrentOperationId = operation;
			Show<ProgressWizardPage>();
			// DoEvents lets the page's queued UI work run; the loop ends when the wizard leaves
			// the progress page, or after one minute, so a hung install fails the next assertion
			// instead of blocking.
			for (var end = DateTime.Now.AddMinutes(1); Session.CurrentPage is ProgressWizardPage && DateTime.Now < end; Thread.Sleep(20))
				Application.DoEvents();
		}

		[Test]
		public void InstallSavesSettingsAndChiefsAndWritesWorkflowConfigurations()
		{
			var storage = Path.Combine(Path.GetTempPath(), "install-test-" + Guid.NewGuid().ToString("N"));
			Session.SetValue("StorageDir", storage);
			Session.SetValue("CleanPeriod", "4");
			Session.SetValue("ChiefSettings", Serializer.SerializeToXml(new List<Chief> { new Chief { Id = 4, Name = "Петров П.П.", Email = "petrov@localhost", Docgroup = "0.3." } }));
			Run(OperationHelper.OperationId.Install, "DeloWF.Local");
			// The fatal page's note is the assertion message, so a failed install reports its
			// cause.
			Assert.IsInstanceOf<ExitWizardPage>(Session.CurrentPage, Session.GetValue("FatalWizardPageNote"));

			var cleaning = Rows("WF_PROCESS_TYPE").Single(t => (string)t.Attribute("PROCESS_TYPE_NAME") == "SOLDEVO.Briefcase.WF.CleaningWorkflow");
			// Joins the two tables on ISN_PROCESS_TYPE; Single fails unless exactly one
			// configuration row belongs to the cleaning workflow type.
			var config = Rows("WF_PROCESS_CONFIG").Single(c => (string)c.Attribute("ISN_PROCESS_TYPE") == (string)cleaning.Attribute("ISN_PROCESS_TYPE"));
			StringAssert.Contains("<CleaningSettings", (string)config.Attribute("CONTENTS"));
			Assert.AreEqual("1", (string)Rows("WF_SERVICE").Single().Attribute("ENABLED"));
			using (var session = NHibernateHelper.OpenSession())
			{
				var repository = new UserRepository();
				Assert.AreEqual(storage, repository.GetSettings(session).StorageDir);
				Assert.AreEqual("0.3.", repository.GetChiefById(4, session).Docgroup);
			}
		}

		[Test]
		public void UnloadRemovesTheLibraryAndItsConfigurations()
		{
			Run(OperationHelper.OperationId.UnloadDll, "DeloWF.Local");
			Assert.IsInstanceOf<ExitWizardPage>(Session.CurrentPage, Session.GetValue("FatalWizardPageNote"));
			Assert.IsEmpty(Rows("WF_LIBRARY"));
			Assert.IsEmpty(Rows("WF_PROCESS_CONFIG"));
		}

		[Test]
		public void UnknownServiceEndsOnTheFatalPage()
		{
			Run(OperationHelper.OperationId.Install, "NoSuchService");
			Assert.IsInstanceOf<FatalWizardPage>(Session.CurrentPage);
			StringAssert.Contains("'NoSuchService' не найден", Session.GetValue("FatalWizardPageNote"));
		}
	}
}
