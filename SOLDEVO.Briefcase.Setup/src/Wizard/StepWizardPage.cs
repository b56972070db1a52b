/*
 * Base class for the setup wizard's step pages. It adds a top area above the Prev, Next and Cancel
 * buttons of PrevNextWizardPage: a stretched banner picture, a bold header label, a comment label
 * and a thin border line. Derived pages fill the header and comment labels in LoadSession.
 */
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using SOLDEVO.Briefcase.Setup.Wizard.Helpers;

namespace SOLDEVO.Briefcase.Setup.Wizard
{
    #region Implementation of WizardPage

    public class StepWizardPage : PrevNextWizardPage
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// One pixel high at y=58, it draws the line under the banner.
        /// </summary>
        private System.Windows.Forms.Panel pnlTopBanner;
        protected System.Windows.Forms.Label lblTopHeader;

        protected System.Windows.Forms.Label lblTopComment;
        /// <summary>
        /// Derived pages' designer code adjusts it, as EntityDatabaseConnectionPage sets it to 524
        /// by 58.
        /// </summary>
        public System.Windows.Forms.PictureBox pbTopBanner;

        public StepWizardPage()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.pnlTopBanner = new System.Windows.Forms.Panel();
            this.lblTopHeader = new System.Windows.Forms.Label();
            this.lblTopComment = new System.Windows.Forms.Label();
            this.pbTopBanner = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pbTopBanner)).BeginInit();
            this.SuspendLayout();
            // 
            // btnPrev
            // 
            this.btnPrev.Location = new System.Drawing.Point(270, 389);
            // 
            // btnNext
            // 
            this.btnNext.Location = new System.Drawing.Point(351, 389);
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(444, 389);
            // 
            // pnlTopBanner
            // 
            this.pnlTopBanner.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pnlTopBanner.Location = new System.Drawing.Point(0, 58);
            this.pnlTopBanner.Name = "pnlTopBanner";
            this.pnlTopBanner.Size = new System.Drawing.Size(524, 1);
            this.pnlTopBanner.TabIndex = 56;
            // 
            // lblTopHeader
            // 
            this.lblTopHeader.AutoSize = true;
            this.lblTopHeader.BackColor = System.Drawing.Color.White;
            this.lblTopHeader.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.lblTopHeader.Location = new System.Drawing.Point(15, 8);
            this.lblTopHeader.Name = "lblTopHeader";
            this.lblTopHeader.Size = new System.Drawing.Size(70, 13);
            this.lblTopHeader.TabIndex = 54;
            this.lblTopHeader.Text = "TopHeader";
            // 
            // lblTopComment
            // 
            this.lblTopComment.AutoSize = true;
            this.lblTopComment.BackColor = System.Drawing.Color.White;
            this.lblTopComment.Location = new System.Drawing.Point(29, 26);
            this.lblTopComment.Name = "lblTopComment";
            this.lblTopComment.Size = new System.Drawing.Size(10, 13);
            this.lblTopComment.TabIndex = 55;
            this.lblTopComment.Text = " ";
            // 
            // pbTopBanner
            // 
            this.pbTopBanner.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.pbTopBanner.Image = global::SOLDEVO.Briefcase.Setup.Properties.Resources.TopBanner;
            this.pbTopBanner.Location = new System.Drawing.Point(0, 0);
            this.pbTopBanner.Name = "pbTopBanner";
            this.pbTopBanner.Size = new System.Drawing.Size(524, 59);
            this.pbTopBanner.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pbTopBanner.TabIndex = 4;
            this.pbTopBanner.TabStop = false;
            // 
            // StepWizardPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.lblTopComment);
            this.Controls.Add(this.lblTopHeader);
            this.Controls.Add(this.pnlTopBanner);
            this.Controls.Add(this.pbTopBanner);
            this.Name = "StepWizardPage";
            this.Controls.SetChildIndex(this.btnPrev, 0);
            this.Controls.SetChildIndex(this.btnNext, 0);
            this.Controls.SetChildIndex(this.btnCancel, 0);
            this.Controls.SetChildIndex(this.pbTopBanner, 0);
            this.Controls.SetChildIndex(this.pnlTopBanner, 0);
            this.Controls.SetChildIndex(this.lblTopHeader, 0);
            this.Controls.SetChildIndex(this.lblTopComment, 0);
            ((System.ComponentModel.ISupportInitialize)(this.pbTopBanner)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }

    #endregion
}
