using SOLDEVO.Briefcase.Common;

namespace SOLDEVO.Briefcase.Setup.Wizard
{
    partial class ProtocolPage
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
            this.chbxWriteSentProtocol = new System.Windows.Forms.CheckBox();
            this.chbxWriteReceivedProtocol = new System.Windows.Forms.CheckBox();
            this.chbxWriteTasksProtocol = new System.Windows.Forms.CheckBox();
            this.chbxWriteDenialProtocol = new System.Windows.Forms.CheckBox();
            ((System.ComponentModel.ISupportInitialize)(this.pbTopBanner)).BeginInit();
            this.SuspendLayout();
            // 
            // chbxWriteSentProtocol
            // 
            this.chbxWriteSentProtocol.AutoSize = true;
            this.chbxWriteSentProtocol.Location = new System.Drawing.Point(62, 121);
            this.chbxWriteSentProtocol.Name = "chbxWriteSentProtocol";
            this.chbxWriteSentProtocol.Size = new System.Drawing.Size(262, 17);
            this.chbxWriteSentProtocol.TabIndex = 58;
            this.chbxWriteSentProtocol.Text = "Протоколировать отправку документов/задач";
            this.chbxWriteSentProtocol.UseVisualStyleBackColor = true;
            // 
            // chbxWriteReceivedProtocol
            // 
            this.chbxWriteReceivedProtocol.AutoSize = true;
            this.chbxWriteReceivedProtocol.Location = new System.Drawing.Point(62, 162);
            this.chbxWriteReceivedProtocol.Name = "chbxWriteReceivedProtocol";
            this.chbxWriteReceivedProtocol.Size = new System.Drawing.Size(256, 30);
            this.chbxWriteReceivedProtocol.TabIndex = 59;
            this.chbxWriteReceivedProtocol.Text = "Протоколировать уведомления о получении\r\nдокументов/задач на мобильном устройств" +
    "е";
            this.chbxWriteReceivedProtocol.UseVisualStyleBackColor = true;
            // 
            // chbxWriteTasksProtocol
            // 
            this.chbxWriteTasksProtocol.AutoSize = true;
            this.chbxWriteTasksProtocol.Location = new System.Drawing.Point(62, 214);
            this.chbxWriteTasksProtocol.Name = "chbxWriteTasksProtocol";
            this.chbxWriteTasksProtocol.Size = new System.Drawing.Size(290, 30);
            this.chbxWriteTasksProtocol.TabIndex = 60;
            this.chbxWriteTasksProtocol.Text = "Протоколировать исполнение задач при получении \r\nданных с мобильных устройств";
            this.chbxWriteTasksProtocol.UseVisualStyleBackColor = true;
            // 
            // chbxWriteDenialProtocol
            // 
            this.chbxWriteDenialProtocol.AutoSize = true;
            this.chbxWriteDenialProtocol.Location = new System.Drawing.Point(62, 261);
            this.chbxWriteDenialProtocol.Name = "chbxWriteDenialProtocol";
            this.chbxWriteDenialProtocol.Size = new System.Drawing.Size(312, 17);
            this.chbxWriteDenialProtocol.TabIndex = 61;
            this.chbxWriteDenialProtocol.Text = "Протоколировать отказы в отправке документов/задач";
            this.chbxWriteDenialProtocol.UseVisualStyleBackColor = true;
            // 
            // ProtocolPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.Controls.Add(this.chbxWriteDenialProtocol);
            this.Controls.Add(this.chbxWriteTasksProtocol);
            this.Controls.Add(this.chbxWriteReceivedProtocol);
            this.Controls.Add(this.chbxWriteSentProtocol);
            this.Name = "ProtocolPage";
            this.Controls.SetChildIndex(this.btnPrev, 0);
            this.Controls.SetChildIndex(this.btnNext, 0);
            this.Controls.SetChildIndex(this.btnCancel, 0);
            this.Controls.SetChildIndex(this.pbTopBanner, 0);
            this.Controls.SetChildIndex(this.lblTopHeader, 0);
            this.Controls.SetChildIndex(this.lblTopComment, 0);
            this.Controls.SetChildIndex(this.chbxWriteSentProtocol, 0);
            this.Controls.SetChildIndex(this.chbxWriteReceivedProtocol, 0);
            this.Controls.SetChildIndex(this.chbxWriteTasksProtocol, 0);
            this.Controls.SetChildIndex(this.chbxWriteDenialProtocol, 0);
            ((System.ComponentModel.ISupportInitialize)(this.pbTopBanner)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.CheckBox chbxWriteSentProtocol;
        private System.Windows.Forms.CheckBox chbxWriteReceivedProtocol;
        private System.Windows.Forms.CheckBox chbxWriteTasksProtocol;
        private System.Windows.Forms.CheckBox chbxWriteDenialProtocol;
    }
}
