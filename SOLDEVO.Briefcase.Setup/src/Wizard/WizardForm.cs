using System.Drawing;
using System.Windows.Forms;

namespace SOLDEVO.Briefcase.Setup.Wizard
{
	/// <summary>
	/// Окно мастера: показывает одну страницу за раз (страницы меняет Session.PageIndex).
	/// </summary>
	public class WizardForm : Form
	{
		public WizardForm()
		{
			Text = Session.GetValue("DialogCaption");
			Icon = Icon.FromHandle(Properties.Resources.Config.GetHicon());
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(524, 420);
		}
	}
}
