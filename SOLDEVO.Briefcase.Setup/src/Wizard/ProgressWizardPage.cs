/*
 * Shows the progress of the selected operation: LoadSession locks both navigation buttons and
 * passes the page, as an IProgress, to Session.RunInstall. Its callbacks for description,
 * position, message boxes and completion check InvokeRequired. When called from another thread,
 * each one re-enters itself on the UI thread through Invoke. Complete ends the step either by
 * closing the wizard in silent mode or by moving to a result page.
 */
using System;
using System.Windows.Forms;
using SOLDEVO.Briefcase.Setup.Wizard.Helpers;
using SOLDEVO.Briefcase.Setup.Wizard.Types;

namespace SOLDEVO.Briefcase.Setup.Wizard
{
	public class ProgressWizardPage : StepWizardPage, IProgress
	{
		#region Designer's

		private System.ComponentModel.IContainer components;

		private System.Windows.Forms.Label lblDescription;
		private System.Windows.Forms.ProgressBar pbProgress;

		#endregion Designer's

		public ProgressWizardPage()
		{
			InitializeComponent();
		}

        public override void LoadSession()
        {
            base.LoadSession();

		    btnPrev.Enabled = false;
		    btnNext.Enabled = false;

            lblTopHeader.Text = "Выполнение операции";
            lblTopComment.Text = Session.GetValue("OperationName");

		    Session.RunInstall(this);
		}

		public void SetProgressDescription(string desc)
		{
			// Wraps the text in StringEventArgs so that the same private handler can be handed to
			// Invoke as a StringEventHandler.
			SetProgressDescription(this, new StringEventArgs { Value = desc });
		}

        private void SetProgressDescription(object sender, StringEventArgs e)
		{
			if (InvokeRequired)
			{
				Invoke(new StringEventHandler(SetProgressDescription), new object[] { sender, e });
				return;
			}
			lblDescription.Text = e.Value;
		}

		private void SetPosition(object sender, IntEventArgs e)
		{
			if (InvokeRequired)
			{
				Invoke(new IntEventHandler(SetPosition), new object[] { sender, e });
				return;
			}
			if (pbProgress.Value != e.Value)
				pbProgress.Value = e.Value < pbProgress.Minimum ? pbProgress.Minimum : e.Value > pbProgress.Maximum ? pbProgress.Maximum : e.Value;
		}

		public void SetPosition(int pos)
		{
			SetPosition(this, new IntEventArgs { Value = pos });
		}
		public DialogResult MessageBox(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
		{
			if (InvokeRequired) 
				return (DialogResult)Invoke(new MessageBoxHandler(MessageBox), new object[] { text, caption, buttons, icon });
			return System.Windows.Forms.MessageBox.Show(text, caption, buttons, icon);
		}

		public void ShowAdditionalMessage(string title, string text, string additionalText)
		{
			if (InvokeRequired)
			{
				Invoke(new ShowAdditionalMessageHandler(ShowAdditionalMessage), new object[] { title, text, additionalText });
				return;
			}
			MessageBoxHelper.ShowAdditionalMessage(title, text, additionalText);
		}

		public void Complete(InstallResult cause)
		{
			if (InvokeRequired)
			{
				Invoke(new CompliteHandler((cause1) => Complete(cause1)), new object[] { cause });
				return;
			}
			// With SILENT set to "1", no result page is shown and the wizard's parent window
			// closes.
			if (Session.GetValue("SILENT") == "1")
			{
				Session.WizardParent.Close();
				return;
			}
			// Failed and Canceled both lead to FatalWizardPage. Any other value creates no page
			// but still advances PageIndex.
			switch (cause)
			{
				case InstallResult.Success:
					Session.CreatePage(typeof(ExitWizardPage));
					break;
				case InstallResult.Failed:
					Session.CreatePage(typeof(FatalWizardPage));
					break;
				case InstallResult.Canceled:
					Session.CreatePage(typeof(FatalWizardPage));
					break;
			}
			Session.PageIndex++;
		}

		/// <summary>
		/// The getter is a constant false, so this page never reports a cancellation request.
		/// </summary>
		public bool Canceled { get { return false; } }

		#region Component Designer generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.lblDescription = new System.Windows.Forms.Label();
			this.pbProgress = new System.Windows.Forms.ProgressBar();
			this.SuspendLayout();
			// 
			// lblDescription
			// 
			this.lblDescription.Location = new System.Drawing.Point (33, 80);
			this.lblDescription.Name = "lblDescription";
			this.lblDescription.Size = new System.Drawing.Size(431, 58);
			this.lblDescription.TabIndex = 0;
			this.lblDescription.Text = " ";
			// 
			// pbProgress
			// 
			this.pbProgress.Location = new System.Drawing.Point(33, 149);
			this.pbProgress.Name = "pbProgress";
			this.pbProgress.Size = new System.Drawing.Size(431, 23);
			this.pbProgress.TabIndex = 1;
			// 
			// ProgressPage
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.lblDescription);
			this.Controls.Add(this.pbProgress);
			this.Name = "ProgressPage";
			this.Controls.SetChildIndex(this.lblTopHeader, 0);
			this.Controls.SetChildIndex(this.lblTopComment, 0);
			this.Controls.SetChildIndex(this.pbProgress, 0);
			this.Controls.SetChildIndex(this.lblDescription, 0);
			this.Controls.SetChildIndex(this.btnPrev, 0);
			this.Controls.SetChildIndex(this.btnNext, 0);
			this.Controls.SetChildIndex(this.btnCancel, 0);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion Component Designer generated code

	}
}
