using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using NUnit.Framework;
using SOLDEVO.Briefcase.Setup;
using SOLDEVO.Briefcase.Setup.Helpers;
using SOLDEVO.Briefcase.Setup.Wizard;

namespace SOLDEVO.Briefcase.Tests.Setup
{
	/// <summary>
	/// Shows the wizard's pages in a shown wizard form (needs X: run the tests under xvfb-run).
	/// Message boxes that a click opens are recorded in Messages and closed; other modal dialogs
	/// are handled by the answers given to Click, in the order they open.
	/// </summary>
	public abstract class WizardTest
	{
		protected Form Wizard;
		protected List<string> Messages;
		protected string Ini;
		private readonly Queue<Action<Form>> _answers = new Queue<Action<Form>>();
		private readonly HashSet<Form> _seen = new HashSet<Form>();

		[SetUp]
		public void OpenWizard()
		{
			Messages = new List<string>();
			Ini = Path.Combine(Path.GetTempPath(), "Office.ini");
			File.WriteAllText(Ini, "[Database]\nServerName=srv01\nOLEDBPooling=false\nLogId=\nOwner=ARCH\n");
			foreach (var key in new[] { "Installed", "DBConnectionString", "Pop3Host", "SmtpHost", "AcceptedLinkTypes", "InitializingChiefs" })
				Session.SetValue(key, "");
			Session.SetValue("DeloIniFile", Ini);
			// The pickers' data: the document system stand-in's seed and an outgoing doc group
			var data = XDocument.Load(typeof(Eapi.Head).Assembly.GetManifestResourceStream("Briraria.Delo.Seed.Delo.xml"));
			data.Root.Add(XElement.Parse("<DOCGROUP_CL DUE='0.3.' ISN_NODE='4' RC_TYPE='3' ISN_HIGH_NODE='1' CLASSIF_NAME='Исходящие' DELETED='0' />"));
			data.Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "setup-test.xml"));
			Session.SetValue("DeloNotificationLogin", "ivanov");
			Session.SetValue("DeloVersion", "8.10");
			Session.SetValue("ChiefSettings", "<ArrayOfChief />");
			OperationHelper.CurrentOperationId = OperationHelper.OperationId.Install;
			Wizard = new WizardForm();
			Session.WizardParent = Wizard;
			Wizard.Show();
		}

		[TearDown]
		public void CloseWizard()
		{
			Wizard.Dispose();
		}

		protected T Show<T>() where T : PrevNextWizardPage
		{
			Session.CreatePage(typeof(T));
			Session.PageIndex++;
			return (T)Session.CurrentPage;
		}

		protected static T Find<T>(Control root, string name) where T : Control
		{
			return (T)root.Controls.Find(name, true)[0];
		}

		/// <summary>
		/// Picks the item at index in the vocabulary picker and presses OK.
		/// </summary>
		protected static Action<Form> Pick(int index)
		{
			return f => { Find<ListBox>(f, "lstItems").SelectedIndex = index; ((Button)f.AcceptButton).PerformClick(); };
		}

		protected void Click(Control root, string button, params Action<Form>[] answers)
		{
			foreach (var a in answers)
				_answers.Enqueue(a);
			var timer = new Timer { Interval = 50 };
			timer.Tick += (s, e) =>
			{
				var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && !_seen.Contains(f));
				if (form == null)
					return;
				_seen.Add(form);
				var text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
				if (text != null)
				{
					Messages.Add((string)text.GetValue(form));
					form.Close();
				}
				else if (_answers.Count > 0)
					_answers.Dequeue()(form);
			};
			timer.Start();
			try
			{
				Find<Button>(root, button).PerformClick();
			}
			finally
			{
				timer.Dispose();
			}
		}
	}
}
