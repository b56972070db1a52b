/*
 * Adds Back, Next and Cancel buttons to a wizard page. Subclasses override LoadSession,
 * SaveSession and the Can* checks. Page order comes from Session, which creates pages and shows
 * the one at PageIndex.
 */
using System;
using System.Windows.Forms;
using SOLDEVO.Briefcase.Setup.Wizard.Types;

namespace SOLDEVO.Briefcase.Setup.Wizard
{
	/// <summary>
	/// Страница мастера с кнопками "Назад", "Далее" и "Отмена". Далее сохраняет сессию и
	/// показывает следующую страницу, Назад возвращается без сохранения.
	/// </summary>
	public class PrevNextWizardPage : UserControl, IWizard
	{
		protected Button btnPrev;
		protected Button btnNext;
		protected Button btnCancel;

		public PrevNextWizardPage()
		{
			btnPrev = new Button { Name = "btnPrev", Text = "< Назад", Size = new System.Drawing.Size(75, 23), Location = new System.Drawing.Point(270, 389), TabIndex = 100 };
			btnNext = new Button { Name = "btnNext", Text = "Далее >", Size = new System.Drawing.Size(75, 23), Location = new System.Drawing.Point(351, 389), TabIndex = 101 };
			btnCancel = new Button { Name = "btnCancel", Text = "Отмена", Size = new System.Drawing.Size(75, 23), Location = new System.Drawing.Point(444, 389), TabIndex = 102 };
			btnPrev.Click += btnPrev_Click;
			btnNext.Click += btnNext_Click;
			btnCancel.Click += btnCancel_Click;
			Controls.Add(btnPrev);
			Controls.Add(btnNext);
			Controls.Add(btnCancel);
			Size = new System.Drawing.Size(524, 420);
		}

		public virtual void LoadSession()
		{
			// Back is enabled only when this is not the first page and Session knows a previous
			// type; Next is disabled on the last page.
			btnPrev.Enabled = Session.PageIndex > 0 && PrevPageType() != null;
			btnNext.Enabled = NextPageType() != null;
		}

		public virtual void SaveSession()
		{
		}

		public virtual bool CanNext()
		{
			return true;
		}

		public virtual bool CanPrev()
		{
			return true;
		}

		/// <summary>
		/// Спрашивает подтверждение выхода из мастера.
		/// </summary>
		public virtual bool CanCancel()
		{
			// Returns true only for Yes.
			return MessageBox.Show("Прервать работу мастера?", Session.GetValue("DialogCaption"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
		}

		public virtual Type NextPageType()
		{
			return Session.NextPageType(GetType());
		}

		public virtual Type PrevPageType()
		{
			return Session.PrevPageType(GetType());
		}

		private void btnNext_Click(object sender, EventArgs e)
		{
			if (!CanNext())
				return;
			// The session is saved before the next page is created, so its LoadSession sees these
			// values. Next always creates a fresh page.
			SaveSession();
			Session.CreatePage(NextPageType());
			Session.PageIndex++;
		}

		private void btnPrev_Click(object sender, EventArgs e)
		{
			if (!CanPrev())
				return;
			// Back only moves the index without SaveSession, so edits on the current page are
			// discarded.
			Session.PageIndex--;
		}

		private void btnCancel_Click(object sender, EventArgs e)
		{
			// Closing the main form ends Application.Run and the program.
			if (CanCancel())
				Session.WizardParent.Close();
		}
	}
}
