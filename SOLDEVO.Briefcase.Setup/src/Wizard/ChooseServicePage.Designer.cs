namespace SOLDEVO.Briefcase.Setup.Wizard
{
    using System.ComponentModel;
    using System.Windows.Forms;

    partial class ChooseServicePage
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Generated code.")]
        private void InitializeComponent()
        {this.cbService = new System.Windows.Forms.ComboBox();
            this.lblService = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pbTopBanner)).BeginInit();
            this.SuspendLayout();
            // 
            // pbTopBanner
            // 
            this.pbTopBanner.Size = new System.Drawing.Size(524, 58);
            // 
            // cbService
            // 
            this.cbService.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbService.FormattingEnabled = true;
            this.cbService.Location = new System.Drawing.Point(97, 164);
            this.cbService.Name = "cbService";
            this.cbService.Size = new System.Drawing.Size(300, 21);
            this.cbService.TabIndex = 1;
            // 
            // lblService
            // 
            this.lblService.AutoSize = true;
            this.lblService.Location = new System.Drawing.Point(94, 148);
            this.lblService.Name = "lblService";
            this.lblService.Size = new System.Drawing.Size(47, 13);
            this.lblService.TabIndex = 0;
            this.lblService.Text = "Сервис:";
            // 
            // ChoiseServicePage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.cbService);
            this.Controls.Add(this.lblService);
            this.Name = "ChoiseServicePage";
            this.Controls.SetChildIndex(this.pbTopBanner, 0);
            this.Controls.SetChildIndex(this.lblService, 0);
            this.Controls.SetChildIndex(this.cbService, 0);
            this.Controls.SetChildIndex(this.btnPrev, 0);
            this.Controls.SetChildIndex(this.btnNext, 0);
            this.Controls.SetChildIndex(this.btnCancel, 0);
            this.Controls.SetChildIndex(this.lblTopHeader, 0);
            this.Controls.SetChildIndex(this.lblTopComment, 0);
            ((System.ComponentModel.ISupportInitialize)(this.pbTopBanner)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ComboBox cbService;
        private System.Windows.Forms.Label lblService;
    }
}
