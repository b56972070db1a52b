/*
 * Starts the wizard. It seeds the session with defaults, lets command-line arguments override
 * them, selects the Install operation and opens the connection page in the main form.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.Setup.Helpers;
using SOLDEVO.Briefcase.Setup.Wizard;

namespace SOLDEVO.Briefcase.Setup
{
	internal static class Program
	{
		/// <summary>
		/// Запуск мастера установки и настройки. Параметры вида КЛЮЧ=ЗНАЧЕНИЕ задают значения сессии
		/// (например, Installed=1 для уже установленной подсистемы, SILENT=1).
		/// </summary>
		[STAThread]
		private static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			Session.SetValue("DialogCaption", "Портфель руководителя - установка и настройка");
			Session.SetValue("Services", "DeloWF.Local");
			Session.SetValue("ServiceNotes", "Сервис процессов Дело (DeloWF.Local)");
			Session.SetValue("Installed", "0");
			Session.SetValue("DoNotUseMail", "0");
			Session.SetValue("SILENT", "0");
			Session.SetValue("DeloPasswordUpper", "0");
			Session.SetValue("DeloVersion", "8.10");
			Session.SetValue("EmailAddress", "");
			// An empty serialized list lets SaveSettings deserialize ChiefSettings even if no
			// chief page saved anything.
			Session.SetValue("ChiefSettings", Serializer.SerializeToXml(new List<Chief>()));
			Session.SetValue("ExitWizardPageText", "Работа программы установки и настройки подсистемы \"Портфель руководителя\" завершена");
			Session.SetValue("ExitWizardPageNote", "Нажмите на кнопку Готово для выхода");
			Session.SetValue("FatalWizardPageText", "Работа программы установки и настройки подсистемы \"Портфель руководителя\" завершилась преждевременно");
			foreach (var arg in args)
			{
				// Splits at the first '=', so the value may contain more '=' signs. Arguments
				// without '=' or starting with it (i == 0) are ignored. These run after the
				// defaults, so "SILENT=1" overrides the "0" above.
				int i = arg.IndexOf('=');
				if (i > 0)
					Session.SetValue(arg.Substring(0, i), arg.Substring(i + 1));
			}
			// Установка, пока подсистема не установлена; иначе операцию выбирают на странице выбора операции.
			OperationHelper.CurrentOperationId = OperationHelper.OperationId.Install;
			// RunOperation writes this name to the log on success.
			Session.SetValue("OperationName", OperationHelper.Operations[OperationHelper.CurrentOperationId].Name);

			var form = new WizardForm();
			// The parent must be set before the first page is created; dialogs and Cancel use it.
			Session.WizardParent = form;
			Session.CreatePage(typeof(ConnectPage));
			// Raising the index shows the created page, the same steps btnNext_Click takes.
			Session.PageIndex++;
			Application.Run(form);
		}
	}
}
