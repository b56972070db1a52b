using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SOLDEVO.Briefcase.Setup.Helpers;
using SOLDEVO.Briefcase.Setup.Wizard;
using SOLDEVO.Briefcase.Setup.Wizard.Types;

namespace SOLDEVO.Briefcase.Setup
{
	/// <summary>
	/// Сессия мастера: значения, которые страницы читают и пишут, и порядок страниц.
	/// </summary>
	public static class Session
	{
		private static readonly Dictionary<string, string> Values = new Dictionary<string, string>();

		/// <summary>
		/// Типы страниц по индексам: страница с индексом PageIndex показана.
		/// </summary>
		private static readonly List<Type> Pages = new List<Type>();

		private static int _pageIndex = -1;

		/// <summary>
		/// Порядок страниц мастера.
		/// </summary>
		private static readonly Type[] Order =
		{
			typeof(ConnectPage), typeof(ProcessTypePage), typeof(ChooseServicePage), typeof(EntityDatabaseConnectionPage),
			typeof(StorageDirPage), typeof(Pop3Page), typeof(SmtpPage), typeof(SendSettingsPage), typeof(ChiefsPage),
			typeof(CleaningSettingsPage), typeof(ProtocolPage), typeof(EndPage), typeof(ProgressWizardPage)
		};

		/// <summary>
		/// Форма мастера, в которой показываются страницы.
		/// </summary>
		public static Form WizardParent { get; set; }

		/// <summary>
		/// Текущая страница.
		/// </summary>
		public static PrevNextWizardPage CurrentPage { get; private set; }

		public static string GetValue(string key)
		{
			return GetValue(key, "");
		}

		/// <summary>
		/// Значение ключа; def, когда значение не задано или пусто.
		/// </summary>
		public static string GetValue(string key, string def)
		{
			lock (Values)
			{
				string value;
				return Values.TryGetValue(key, out value) && !string.IsNullOrEmpty(value) ? value : def;
			}
		}

		public static void SetValue(string key, string value)
		{
			lock (Values)
			{
				Values[key] = value;
			}
		}

		/// <summary>
		/// Создает страницу следующего шага: она будет показана, когда PageIndex станет на единицу больше.
		/// </summary>
		public static void CreatePage(Type pageType)
		{
			if (Pages.Count > _pageIndex + 1)
				Pages.RemoveRange(_pageIndex + 1, Pages.Count - _pageIndex - 1);
			Pages.Add(pageType);
		}

		/// <summary>
		/// Индекс показанной страницы; при смене страница создается заново и загружает сессию.
		/// </summary>
		public static int PageIndex
		{
			get { return _pageIndex; }
			set
			{
				var page = (PrevNextWizardPage)Activator.CreateInstance(Pages[value]);
				_pageIndex = value;
				var old = CurrentPage;
				CurrentPage = page;
				WizardParent.SuspendLayout();
				WizardParent.ClientSize = page.Size;
				WizardParent.Controls.Add(page);
				if (old != null)
				{
					WizardParent.Controls.Remove(old);
					old.Dispose();
				}
				WizardParent.ResumeLayout();
				page.LoadSession();
			}
		}

		/// <summary>
		/// Следующая страница после страницы данного типа; страница выбора операции показывается,
		/// только когда подсистема уже установлена, а при выгрузке настройки не нужны.
		/// </summary>
		public static Type NextPageType(Type pageType)
		{
			if (pageType == typeof(ConnectPage) && GetValue("Installed") != "1")
				return typeof(ChooseServicePage);
			if (pageType == typeof(ChooseServicePage) && OperationHelper.CurrentOperationId == OperationHelper.OperationId.UnloadDll)
				return typeof(EndPage);
			int i = Array.IndexOf(Order, pageType);
			return i >= 0 && i + 1 < Order.Length ? Order[i + 1] : null;
		}

		public static Type PrevPageType(Type pageType)
		{
			if (pageType == typeof(ChooseServicePage) && GetValue("Installed") != "1")
				return typeof(ConnectPage);
			if (pageType == typeof(EndPage) && OperationHelper.CurrentOperationId == OperationHelper.OperationId.UnloadDll)
				return typeof(ChooseServicePage);
			int i = Array.IndexOf(Order, pageType);
			return i > 0 ? Order[i - 1] : null;
		}

		/// <summary>
		/// Запускает выбранную операцию в отдельном потоке; о ходе и завершении сообщается через progress.
		/// </summary>
		public static void RunInstall(IProgress progress)
		{
			new Thread(() => InstallHelper.RunOperation(progress)) { IsBackground = true }.Start();
		}

		/// <summary>
		/// Сведения об операции для страницы подтверждения.
		/// </summary>
		public static string GetOperationInfo()
		{
			var keys = new[]
			{
				"Адрес подсистемы оповещений", "DeloNotificationAddress", "Пользователь", "DeloNotificationLogin",
				"Конфигурационный файл Дело", "DeloIniFile", "Сервис", "InstallService",
				"БД для хранения настроек", "EntityConnectionString", "Рабочая директория", "StorageDir",
				"Каталог обмена HTTP", "HttpStorageDir", "Каталог Web-приложения", "WebDirectory",
				"Строка соединения с БД Дела", "DBConnectionString", "POP3-сервер", "Pop3Host", "POP3-порт", "Pop3Port",
				"POP3-пользователь", "Pop3Login", "Период опроса почтовых ящиков, мин", "ReceivePeriod",
				"Адрес электронной почты", "EmailAddress", "SMTP-сервер", "SmtpHost", "SMTP-порт", "SmtpPort",
				"Авторизация SMTP", "SmtpAuthMethod", "SMTP-пользователь", "SmtpLogin",
				"Максимальный суммарный размер вложений, кбайт", "MaxAllAttachmentsLength",
				"Число попыток отправки", "SendingAttemptsCount", "Адрес возврата", "BounceAddress",
				"Срок хранения файлов, дней", "LivePeriod", "Период ожидания подтверждения доставки, ч", "WaitDeliveredPeriod"
			};
			var sb = new StringBuilder();
			sb.AppendLine("Операция: " + GetValue("OperationName"));
			bool unload = OperationHelper.CurrentOperationId == OperationHelper.OperationId.UnloadDll;
			for (int i = 0; i < (unload ? 8 : keys.Length); i += 2)
				sb.AppendLine(keys[i] + ": " + GetValue(keys[i + 1]));
			if (!unload)
				sb.AppendLine("Руководителей: " + System.Xml.Linq.XElement.Parse(GetValue("ChiefSettings")).Elements().Count());
			return sb.ToString();
		}
	}
}
