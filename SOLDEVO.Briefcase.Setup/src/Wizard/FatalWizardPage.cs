/*
 * Closing page for a run that stopped early. It matches the exit page's layout, but its message
 * comes from its own session keys, so whatever set those keys can replace the default error text.
 */
using System.ComponentModel;
using System.Windows.Forms;
using SOLDEVO.Briefcase.Common.Properties;

namespace SOLDEVO.Briefcase.Setup.Wizard
{
	public class FatalWizardPage : PrevNextWizardPage
	{
		#region Переменные

	    private IContainer components;
	    private Label lblExit;
		private Label lblNote;
		public PictureBox SplashPicture;

		#endregion

		public FatalWizardPage()
		{
			InitializeComponent();
		}

		public override void LoadSession()
		{
			base.LoadSession();
			// With both navigation buttons disabled, the cancel button, always allowed by
			// CanCancel, is the only way out.
			btnPrev.Enabled = false;
			btnNext.Enabled = false;
			lblExit.Text = Session.GetValue("FatalWizardPageText", "Работа программы установки и настройки завершилась преждевременно");
			// The default note separates its two sentences with a blank line by joining two CRLF
			// pairs.
			lblNote.Text = Session.GetValue("FatalWizardPageNote", "Работа программы установки и настройки завершилась преждевременно из-за ошибки." + "\r\n" + "\r\n" +
																   "Нажмите на кнопку Готово для выхода.");
			btnCancel.Text = "Готово";
		}

		/// <summary>
		/// Unconditionally true so finishing never asks the base page for a condition.
		/// </summary>
		public override bool CanCancel()
		{
			return true;
		}

		#region Дизайнер

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			lblExit = new Label();
			lblNote = new Label();
			SplashPicture = new PictureBox();
			((ISupportInitialize)(SplashPicture)).BeginInit();
			SuspendLayout();
			// 
			// lblExit
			// 
			lblExit.BackColor = System.Drawing.Color.White;
			lblExit.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			lblExit.Location = new System.Drawing.Point(179, 22);
			lblExit.Name = "lblExit";
			lblExit.Size = new System.Drawing.Size(300, 95);
			lblExit.TabIndex = 0;
			lblExit.Text = "Работа программы установки и настройки подсистемы Мобильный кабинет завершилась преждевременно";
			// 
			// lblNote
			// 
			lblNote.BackColor = System.Drawing.Color.White;
			lblNote.Location = new System.Drawing.Point(181, 120);
			lblNote.Name = "lblNote";
			lblNote.Size = new System.Drawing.Size(299, 91);
			lblNote.TabIndex = 1;
			lblNote.Text = "Работа программы установки и настройки подсистемы Мобильный кабинет завершилась преждевременно из-за ошибки." + "\r\n" + "\r\n" +
						   "Нажмите на кнопку Готово для выхода.";
			// 
			// SplashPicture
			// 
			SplashPicture.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
			SplashPicture.Image = Properties.Resources.Briefcase;
			SplashPicture.Location = new System.Drawing.Point(0, 0);
			SplashPicture.Name = "SplashPicture";
			SplashPicture.Size = new System.Drawing.Size(524, 379);
			SplashPicture.SizeMode = PictureBoxSizeMode.StretchImage;
			SplashPicture.TabIndex = 6;
			SplashPicture.TabStop = false;
			// 
			// FatalWizardPage
			// 
			AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			Controls.Add(lblNote);
			Controls.Add(lblExit);
			Controls.Add(SplashPicture);
			Name = "FatalWizardPage";
			Controls.SetChildIndex(SplashPicture, 0);
			Controls.SetChildIndex(lblExit, 0);
			Controls.SetChildIndex(lblNote, 0);
			Controls.SetChildIndex(btnPrev, 0);
			Controls.SetChildIndex(btnNext, 0);
			Controls.SetChildIndex(btnCancel, 0);
			((ISupportInitialize)(SplashPicture)).EndInit();
			ResumeLayout(false);
		}

		#endregion
	}
}
