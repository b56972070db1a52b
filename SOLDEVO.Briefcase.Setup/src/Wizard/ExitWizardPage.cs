/*
 * Closing page for a completed run. It disables Back and Next, shows text from session keys or
 * built-in defaults, and relabels Cancel as the finish button.
 */
using System.ComponentModel;
using System.Windows.Forms;
using SOLDEVO.Briefcase.Common.Properties;

namespace SOLDEVO.Briefcase.Setup.Wizard
{
	public class ExitWizardPage : PrevNextWizardPage
	{
	    private IContainer components;
		private Label lblExit;
		private Label lblNote;
		public PictureBox SplashPicture;

		public ExitWizardPage()
		{
			InitializeComponent();
		}

		public override void LoadSession()
		{
			base.LoadSession();
			btnPrev.Enabled = false;
			btnNext.Enabled = false;
			lblExit.Text = Session.GetValue("ExitWizardPageText", "Работа программы установки и настройки завершена");
			lblNote.Text = Session.GetValue("ExitWizardPageNote", "Нажмите на кнопку Готово для выхода");
			btnCancel.Text = "Готово";
		}

		/// <summary>
		/// Always allows cancel, since the relabelled Cancel button is the only enabled way to
		/// leave this page.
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
			SplashPicture = new PictureBox();
			lblExit = new Label();
			lblNote = new Label();
			((ISupportInitialize)(SplashPicture)).BeginInit();
			SuspendLayout();
			// 
			// SplashPicture
			// 
			SplashPicture.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
			SplashPicture.Image = Properties.Resources.Briefcase;
			SplashPicture.Location = new System.Drawing.Point(0, 0);
			SplashPicture.Name = "SplashPicture";
			SplashPicture.Size = new System.Drawing.Size(524, 379);
			SplashPicture.SizeMode = PictureBoxSizeMode.StretchImage;
			SplashPicture.TabIndex = 5;
			SplashPicture.TabStop = false;
			// 
			// lblExit
			// 
			lblExit.BackColor = System.Drawing.Color.White;
			lblExit.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			lblExit.Location = new System.Drawing.Point(179, 22);
			lblExit.Name = "lblExit";
			lblExit.Size = new System.Drawing.Size(300, 77);
			lblExit.TabIndex = 0;
			lblExit.Text = "Работа программы установки и настройки подсистемы Мобильный кабинет завершена";
			// 
			// lblNote
			// 
			lblNote.BackColor = System.Drawing.Color.White;
			lblNote.Location = new System.Drawing.Point(180, 100);
			lblNote.Name = "lblNote";
			lblNote.Size = new System.Drawing.Size(299, 93);
			lblNote.TabIndex = 1;
			lblNote.Text = "Нажмите на кнопку Готово для выхода";
			// 
			// ExitWizardPage
			// 
			AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			Controls.Add(lblNote);
			Controls.Add(lblExit);
			Controls.Add(SplashPicture);
			Name = "ExitWizardPage";
			Controls.SetChildIndex(btnPrev, 0);
			Controls.SetChildIndex(btnNext, 0);
			Controls.SetChildIndex(btnCancel, 0);
			Controls.SetChildIndex(SplashPicture, 0);
			Controls.SetChildIndex(lblExit, 0);
			Controls.SetChildIndex(lblNote, 0);
			((ISupportInitialize)(SplashPicture)).EndInit();
			ResumeLayout(false);
		}

		#endregion
	}
}
