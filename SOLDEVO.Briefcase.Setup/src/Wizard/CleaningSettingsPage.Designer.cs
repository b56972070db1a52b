namespace SOLDEVO.Briefcase.Setup.Wizard
{
    using System.ComponentModel;
    using System.Windows.Forms;

    partial class CleaningSettingsPage
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        private System.Windows.Forms.NumericUpDown edtLivePeriod;
        private System.Windows.Forms.NumericUpDown edtWaitDeliveredPeriod;
        private System.Windows.Forms.Label lblLivePeriod;
        private System.Windows.Forms.Label lblWaitDeliveredPeriod;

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
        {
            this.edtLivePeriod = new System.Windows.Forms.NumericUpDown();
            this.edtWaitDeliveredPeriod = new System.Windows.Forms.NumericUpDown();
            this.lblLivePeriod = new System.Windows.Forms.Label();
            this.lblWaitDeliveredPeriod = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pbTopBanner)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.edtLivePeriod)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.edtWaitDeliveredPeriod)).BeginInit();
            this.SuspendLayout();
            // 
            // pbTopBanner
            // 
            this.pbTopBanner.Size = new System.Drawing.Size(524, 58);
            // 
            // edtLivePeriod
            // 
            this.edtLivePeriod.Location = new System.Drawing.Point(277, 127);
            this.edtLivePeriod.Maximum = new decimal(new int[] {
            1000,
            0,
            0,
            0});
            this.edtLivePeriod.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.edtLivePeriod.Name = "edtLivePeriod";
            this.edtLivePeriod.Size = new System.Drawing.Size(101, 20);
            this.edtLivePeriod.TabIndex = 57;
            this.edtLivePeriod.Value = new decimal(new int[] {
            30,
            0,
            0,
            0});
            // 
            // edtWaitDeliveredPeriod
            // 
            this.edtWaitDeliveredPeriod.Location = new System.Drawing.Point(277, 212);
            this.edtWaitDeliveredPeriod.Maximum = new decimal(new int[] {
            1000,
            0,
            0,
            0});
            this.edtWaitDeliveredPeriod.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.edtWaitDeliveredPeriod.Name = "edtWaitDeliveredPeriod";
            this.edtWaitDeliveredPeriod.Size = new System.Drawing.Size(101, 20);
            this.edtWaitDeliveredPeriod.TabIndex = 58;
            this.edtWaitDeliveredPeriod.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // lblLivePeriod
            // 
            this.lblLivePeriod.AutoSize = true;
            this.lblLivePeriod.Location = new System.Drawing.Point(30, 129);
            this.lblLivePeriod.Name = "lblLivePeriod";
            this.lblLivePeriod.Size = new System.Drawing.Size(230, 13);
            this.lblLivePeriod.TabIndex = 59;
            this.lblLivePeriod.Text = "Срок хранения файлов в хранилище, [дней]:";
            // 
            // lblWaitDeliveredPeriod
            // 
            this.lblWaitDeliveredPeriod.Location = new System.Drawing.Point(30, 206);
            this.lblWaitDeliveredPeriod.Name = "lblWaitDeliveredPeriod";
            this.lblWaitDeliveredPeriod.Size = new System.Drawing.Size(223, 34);
            this.lblWaitDeliveredPeriod.TabIndex = 60;
            this.lblWaitDeliveredPeriod.Text = "Период ожидания подтверждения доставки уведомлений, [час]:";
            // 
            // CleaningSettingsPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.lblLivePeriod);
            this.Controls.Add(this.edtLivePeriod);
            this.Controls.Add(this.lblWaitDeliveredPeriod);
            this.Controls.Add(this.edtWaitDeliveredPeriod);
            this.Name = "CleaningSettingsPage";
            this.Controls.SetChildIndex(this.edtWaitDeliveredPeriod, 0);
            this.Controls.SetChildIndex(this.pbTopBanner, 0);
            this.Controls.SetChildIndex(this.lblWaitDeliveredPeriod, 0);
            this.Controls.SetChildIndex(this.edtLivePeriod, 0);
            this.Controls.SetChildIndex(this.lblLivePeriod, 0);
            this.Controls.SetChildIndex(this.lblTopHeader, 0);
            this.Controls.SetChildIndex(this.btnPrev, 0);
            this.Controls.SetChildIndex(this.btnNext, 0);
            this.Controls.SetChildIndex(this.btnCancel, 0);
            this.Controls.SetChildIndex(this.lblTopComment, 0);
            ((System.ComponentModel.ISupportInitialize)(this.pbTopBanner)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.edtLivePeriod)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.edtWaitDeliveredPeriod)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
