using SOLDEVO.Briefcase.Setup.Wizard.Helpers;
using SOLDEVO.Briefcase.Setup.Helpers;

namespace SOLDEVO.Briefcase.Setup.Wizard
{
    partial class EntityDatabaseConnectionPage
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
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
            this.btnEntityConnectionString = new System.Windows.Forms.Button();
            this.edtEntityConnectionString = new System.Windows.Forms.TextBox();
            this.lblEntityConnectionString = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pbTopBanner)).BeginInit();
            this.SuspendLayout();
            // 
            // pbTopBanner
            // 
            this.pbTopBanner.Size = new System.Drawing.Size(524, 58);
            // 
            // btnEntityConnectionString
            // 
            this.btnEntityConnectionString.Location = new System.Drawing.Point(416, 188);
            this.btnEntityConnectionString.Name = "btnEntityConnectionString";
            this.btnEntityConnectionString.Size = new System.Drawing.Size(66, 23);
            this.btnEntityConnectionString.TabIndex = 66;
            this.btnEntityConnectionString.Text = "Создать";
            this.btnEntityConnectionString.UseVisualStyleBackColor = true;
            this.btnEntityConnectionString.Click += new System.EventHandler(this.btnEntityConnectionString_Click);
            // 
            // edtEntityConnectionString
            // 
            this.edtEntityConnectionString.Location = new System.Drawing.Point(44, 189);
            this.edtEntityConnectionString.Name = "edtEntityConnectionString";
            this.edtEntityConnectionString.Size = new System.Drawing.Size(371, 20);
            this.edtEntityConnectionString.TabIndex = 65;
            // 
            // lblEntityConnectionString
            // 
            this.lblEntityConnectionString.AutoSize = true;
            this.lblEntityConnectionString.Location = new System.Drawing.Point(44, 173);
            this.lblEntityConnectionString.Name = "lblEntityConnectionString";
            this.lblEntityConnectionString.Size = new System.Drawing.Size(267, 13);
            this.lblEntityConnectionString.TabIndex = 64;
            this.lblEntityConnectionString.Text = "Строка соединения с БД для сохранения настроек";
            // 
            // EntityDatabaseConnectionPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.btnEntityConnectionString);
            this.Controls.Add(this.edtEntityConnectionString);
            this.Controls.Add(this.lblEntityConnectionString);
            this.Name = "EntityDatabaseConnectionPage";
            this.Controls.SetChildIndex(this.pbTopBanner, 0);
            this.Controls.SetChildIndex(this.btnPrev, 0);
            this.Controls.SetChildIndex(this.btnNext, 0);
            this.Controls.SetChildIndex(this.btnCancel, 0);
            this.Controls.SetChildIndex(this.lblTopHeader, 0);
            this.Controls.SetChildIndex(this.lblTopComment, 0);
            this.Controls.SetChildIndex(this.lblEntityConnectionString, 0);
            this.Controls.SetChildIndex(this.edtEntityConnectionString, 0);
            this.Controls.SetChildIndex(this.btnEntityConnectionString, 0);
            ((System.ComponentModel.ISupportInitialize)(this.pbTopBanner)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private string _entityDatabaseName;

        private System.Windows.Forms.Button btnEntityConnectionString;
        private System.Windows.Forms.TextBox edtEntityConnectionString;
        private System.Windows.Forms.Label lblEntityConnectionString;

    }
}
