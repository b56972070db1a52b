using System.Windows.Forms;

namespace SOLDEVO.Briefcase.Setup.Wizard.Helpers
{
	/// <summary>
	/// Сообщения мастера пользователю.
	/// </summary>
	public static class MessageBoxHelper
	{
		public static void ShowWarning(string caption, string text)
		{
			MessageBox.Show(text, caption, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
		}

		public static void ShowInformation(string caption, string text)
		{
			MessageBox.Show(text, caption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
		}

		/// <summary>
		/// Сообщение об ошибке с дополнительными сведениями (например, текстом исключения).
		/// </summary>
		public static void ShowAdditionalMessage(string title, string text, string additionalText)
		{
			MessageBox.Show(text + "\r\n\r\n" + additionalText, title, MessageBoxButtons.OK, MessageBoxIcon.Hand);
		}
	}
}
