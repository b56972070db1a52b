namespace SOLDEVO.Briefcase.Setup.Wizard
{
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;
    using Common.Properties;

    partial class ChiefsPage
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
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability",
            "CA1506:AvoidExcessiveClassCoupling", Justification = "Generated code.")]
        private void InitializeComponent()
        {
            this.lblChiefs = new Label();
            this.btnAdd = new Button();
            this.btnEdit = new Button();
            this.btnRemove = new Button();
            this.lstChiefs = new ListView();
            this.clmnName = new ColumnHeader();
            this.clmn2 = new ColumnHeader();
            this.clmn3 = new ColumnHeader();
            this.clmn4 = new ColumnHeader();
            this.clmn5 = new ColumnHeader();
            this.clmn6 = new ColumnHeader();
            this.clmn7 = new ColumnHeader();
            this.clmnSendInitEmail = new System.Windows.Forms.ColumnHeader();
            this.btnSendingOfInitializingMessage = new System.Windows.Forms.Button();
            ((ISupportInitialize) (this.pbTopBanner)).BeginInit();
            this.SuspendLayout();
            //
            // lblTopComment
            //
            this.lblTopComment.Location = new Point(30, 26);
            //
            // pbTopBanner
            //
            this.pbTopBanner.Size = new Size(524, 58);
            //
            // lblChiefs
            //
            this.lblChiefs.AutoSize = true;
            this.lblChiefs.Location = new Point(15, 71);
            this.lblChiefs.Name = "lblChiefs";
            this.lblChiefs.Size = new Size(81, 13);
            this.lblChiefs.TabIndex = 0;
            this.lblChiefs.Text = "Руководители:";
            //
            // btnAdd
            //
            this.btnAdd.Location = new Point(415, 87);
            this.btnAdd.Name = "btnAdd";
            this.btnAdd.Size = new Size(75, 23);
            this.btnAdd.TabIndex = 2;
            this.btnAdd.Text = "Добавить";
            this.btnAdd.UseVisualStyleBackColor = true;
            this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
            //
            // btnEdit
            //
            this.btnEdit.Location = new Point(415, 116);
            this.btnEdit.Name = "btnEdit";
            this.btnEdit.Size = new Size(75, 23);
            this.btnEdit.TabIndex = 3;
            this.btnEdit.Text = "Изменить";
            this.btnEdit.UseVisualStyleBackColor = true;
            this.btnEdit.Click += new System.EventHandler(this.btnEdit_Click);
            //
            // btnRemove
            //
            this.btnRemove.Location = new Point(415, 145);
            this.btnRemove.Name = "btnRemove";
            this.btnRemove.Size = new Size(75, 23);
            this.btnRemove.TabIndex = 4;
            this.btnRemove.Text = "Удалить";
            this.btnRemove.UseVisualStyleBackColor = true;
            this.btnRemove.Click += new System.EventHandler(this.btnRemove_Click);
            //
            // lstChiefs
            //
            this.lstChiefs.Columns.AddRange(new[] {
                                                      this.clmnName, this.clmn2, this.clmn3, this.clmn4, this.clmn5, this.clmn6, this.clmn7, this.clmnSendInitEmail
                                                  });
            this.lstChiefs.FullRowSelect = true;
            this.lstChiefs.GridLines = true;
            this.lstChiefs.HideSelection = false;
            this.lstChiefs.Location = new Point(18, 87);
            this.lstChiefs.Name = "lstChiefs";
            this.lstChiefs.Size = new Size(391, 286);
            this.lstChiefs.TabIndex = 1;
            this.lstChiefs.UseCompatibleStateImageBehavior = false;
            this.lstChiefs.View = System.Windows.Forms.View.Details;
            this.lstChiefs.SelectedIndexChanged += new System.EventHandler(this.lstChiefs_SelectedIndexChanged);
            this.lstChiefs.DoubleClick += new System.EventHandler(this.lstChiefs_DoubleClick);
            //
            // clmnName
            //
            this.clmnName.DisplayIndex = 1;
            this.clmnName.Text = "ФИО";
            this.clmnName.Width = 284;
            //
            // clmn2
            //
            this.clmn2.DisplayIndex = 2;
            this.clmn2.Text = "Р";
            this.clmn2.Width = 20;
            //
            // clmn3
            //
            this.clmn3.DisplayIndex = 3;
            this.clmn3.Text = "В";
            this.clmn3.Width = 20;
            //
            // clmn4
            //
            this.clmn4.DisplayIndex = 4;
            this.clmn4.Text = "П";
            this.clmn4.Width = 20;
            //
            // clmn5
            //
            this.clmn5.DisplayIndex = 5;
            this.clmn5.Text = "О";
            this.clmn5.Width = 20;
            //
            // clmn6, clmn7
            //
            this.clmn6.DisplayIndex = 6;
            this.clmn6.Text = "Н";
            this.clmn6.Width = 20;
            this.clmn7.DisplayIndex = 7;
            this.clmn7.Text = "Т";
            this.clmn7.Width = 20;
            //
            // clmnSendInitEmail
            //
            this.clmnSendInitEmail.DisplayIndex = 0;
            this.clmnSendInitEmail.Text = "И";
            this.clmnSendInitEmail.Width = 20;
            //
            // btnSendingOfInitializingMessage
            //
            this.btnSendingOfInitializingMessage.Location = new System.Drawing.Point(415, 185);
            this.btnSendingOfInitializingMessage.Name = "btnSendingOfInitializingMessage";
            this.btnSendingOfInitializingMessage.Size = new System.Drawing.Size(75, 46);
            this.btnSendingOfInitializingMessage.TabIndex = 57;
            this.btnSendingOfInitializingMessage.Text = "Пакет настроек";
            this.btnSendingOfInitializingMessage.UseVisualStyleBackColor = true;
            this.btnSendingOfInitializingMessage.Click += new System.EventHandler(this.btnSendingOfInitializingMessage_Click);
            //
            // ChiefsPage
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.lblChiefs);
            this.Controls.Add(this.btnAdd);
            this.Controls.Add(this.btnEdit);
            this.Controls.Add(this.btnRemove);
            this.Controls.Add(this.lstChiefs);
            this.Controls.Add(this.btnSendingOfInitializingMessage);
            this.Name = "ChiefsPage";
            this.Controls.SetChildIndex(this.pbTopBanner, 0);
            this.Controls.SetChildIndex(this.btnSendingOfInitializingMessage, 0);
            this.Controls.SetChildIndex(this.lstChiefs, 0);
            this.Controls.SetChildIndex(this.btnRemove, 0);
            this.Controls.SetChildIndex(this.btnEdit, 0);
            this.Controls.SetChildIndex(this.btnAdd, 0);
            this.Controls.SetChildIndex(this.lblChiefs, 0);
            this.Controls.SetChildIndex(this.btnPrev, 0);
            this.Controls.SetChildIndex(this.btnNext, 0);
            this.Controls.SetChildIndex(this.btnCancel, 0);
            this.Controls.SetChildIndex(this.lblTopHeader, 0);
            this.Controls.SetChildIndex(this.lblTopComment, 0);
            ((ISupportInitialize) (this.pbTopBanner)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private Label lblChiefs;
        private Button btnAdd;
        private Button btnEdit;
        private Button btnRemove;
        private ListView lstChiefs;
        private ColumnHeader clmnName;
        private ColumnHeader clmn2;
        private ColumnHeader clmn3;
        private ColumnHeader clmn4;
        private System.Windows.Forms.ColumnHeader clmnSendInitEmail;
        private System.Windows.Forms.Button btnSendingOfInitializingMessage;
        private ColumnHeader clmn5;
        private ColumnHeader clmn6;
        private ColumnHeader clmn7;
    }
}
