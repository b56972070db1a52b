/*
 * Lets the user choose between loading and unloading the subsystem libraries; Next is disabled, so
 * the wizard moves forward only through the two buttons. Each button sets
 * OperationHelper.CurrentOperationId and stores that operation's name in Session under
 * "OperationName". It then creates the page given by NextPageType() and advances
 * Session.PageIndex.
 */
using System;
using System.Windows.Forms;
using SOLDEVO.Briefcase.Setup.Helpers;

namespace SOLDEVO.Briefcase.Setup.Wizard
{
	public class ProcessTypePage : StepWizardPage
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button btnLoadDll;
		private System.Windows.Forms.Button btnUnloadDll;
		private System.Windows.Forms.Label lblUnloadDll;
		private System.Windows.Forms.Label lblLoadDll;

		public ProcessTypePage()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

        public override void LoadSession()
        {
            base.LoadSession();
            lblTopHeader.Text = Common.Properties.Resources.ProcessTypePage_LoadSession_Opetation_Select;
            lblTopComment.Text = Common.Properties.Resources.ProcessTypePage_LoadSession_Opetation_Select_Coment;
            btnNext.Enabled = false;

		    btnLoadDll.Enabled = true;
            // A session value "Installed" of "1" switches the load caption to the reload wording,
            // and it is the only case in which unloading is offered.
            lblLoadDll.Text = Session.GetValue("Installed") == "1" ? "Повторно загрузить библиотеки подсистемы \"Портфель руководителя\"" : "Загрузить библиотеки подсистемы \"Портфель руководителя\"";
		    btnUnloadDll.Enabled = Session.GetValue("Installed") == "1";
		}

		private void btnLoadDll_Click(object sender, EventArgs e)
		{
			// An existing installation turns the load action into Update instead of Install. The
			// stored name is what the progress page later shows as its top comment.
			OperationHelper.CurrentOperationId = Session.GetValue("Installed") == "1" ? OperationHelper.OperationId.Update : OperationHelper.OperationId.Install;
			Session.SetValue("OperationName", OperationHelper.Operations[OperationHelper.CurrentOperationId].Name);
			Session.CreatePage(NextPageType());
			Session.PageIndex++;
		}

		private void btnUnloadDll_Click(object sender, EventArgs e)
		{
			// Unloading repeats the loading steps, with the fixed UnloadDll operation.
			OperationHelper.CurrentOperationId = OperationHelper.OperationId.UnloadDll;
			Session.SetValue("OperationName", OperationHelper.Operations[OperationHelper.CurrentOperationId].Name);
			Session.CreatePage(NextPageType());
			Session.PageIndex++;
		}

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
			this.btnLoadDll = new System.Windows.Forms.Button();
			this.btnUnloadDll = new System.Windows.Forms.Button();
			this.lblUnloadDll = new System.Windows.Forms.Label();
			this.lblLoadDll = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.pbTopBanner)).BeginInit();
			this.SuspendLayout();
			// 
			// pbTopBanner
			// 
			this.pbTopBanner.Size = new System.Drawing.Size(524, 58);
			// 
			// btnLoadDll
			// 
			this.btnLoadDll.Image = global::SOLDEVO.Briefcase.Setup.Properties.Resources.LoadDll;
			this.btnLoadDll.Location = new System.Drawing.Point(50, 129);
			this.btnLoadDll.Name = "btnLoadDll";
			this.btnLoadDll.Size = new System.Drawing.Size(65, 45);
			this.btnLoadDll.TabIndex = 0;
			this.btnLoadDll.UseVisualStyleBackColor = true;
			this.btnLoadDll.Visible = false;
			this.btnLoadDll.Click += new System.EventHandler(this.btnLoadDll_Click);
			// 
			// btnUnloadDll
			// 
			this.btnUnloadDll.Image = global::SOLDEVO.Briefcase.Setup.Properties.Resources.UnloadDll;
			this.btnUnloadDll.Location = new System.Drawing.Point(50, 232);
			this.btnUnloadDll.Name = "btnUnloadDll";
			this.btnUnloadDll.Size = new System.Drawing.Size(65, 45);
			this.btnUnloadDll.TabIndex = 4;
			this.btnUnloadDll.UseVisualStyleBackColor = true;
			this.btnUnloadDll.Click += new System.EventHandler(this.btnUnloadDll_Click);
			// 
			// lblUnloadDll
			// 
			this.lblUnloadDll.Location = new System.Drawing.Point(121, 242);
			this.lblUnloadDll.Name = "lblUnloadDll";
			this.lblUnloadDll.Size = new System.Drawing.Size(350, 35);
			this.lblUnloadDll.TabIndex = 5;
			this.lblUnloadDll.Text = "Выгрузить библиотеки подсистемы \"Портфель руководителя\"";
			// 
			// lblLoadDll
			// 
			this.lblLoadDll.Location = new System.Drawing.Point(121, 139);
			this.lblLoadDll.Name = "lblLoadDll";
			this.lblLoadDll.Size = new System.Drawing.Size(350, 23);
			this.lblLoadDll.TabIndex = 1;
			this.lblLoadDll.Text = "Загрузить библиотеки подсистемы \"Портфель руководителя\"";
			this.lblLoadDll.Visible = false;
			// 
			// ProcessTypePage
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.lblLoadDll);
			this.Controls.Add(this.lblUnloadDll);
			this.Controls.Add(this.btnLoadDll);
			this.Controls.Add(this.btnUnloadDll);
			this.Name = "ProcessTypePage";
			this.Controls.SetChildIndex(this.pbTopBanner, 0);
			this.Controls.SetChildIndex(this.btnUnloadDll, 0);
			this.Controls.SetChildIndex(this.btnLoadDll, 0);
			this.Controls.SetChildIndex(this.lblTopHeader, 0);
			this.Controls.SetChildIndex(this.lblTopComment, 0);
			this.Controls.SetChildIndex(this.btnPrev, 0);
			this.Controls.SetChildIndex(this.btnNext, 0);
			this.Controls.SetChildIndex(this.btnCancel, 0);
			this.Controls.SetChildIndex(this.lblUnloadDll, 0);
			this.Controls.SetChildIndex(this.lblLoadDll, 0);
			((System.ComponentModel.ISupportInitialize)(this.pbTopBanner)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}
}
