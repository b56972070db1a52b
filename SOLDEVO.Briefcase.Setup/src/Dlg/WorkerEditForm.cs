/*
 * Modal dialog that edits one Worker's settings. The constructor copies the worker's fields into
 * the controls. Clicking OK writes the email, the three flags and the password back into the same
 * worker and sets DialogResult.OK, while Cancel writes nothing. The HTTP checkbox switches the
 * email label's caption and enables or disables the password box.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using SOLDEVO.Briefcase.Common;

namespace SOLDEVO.Briefcase.Setup.Dlg
{
	public class WorkerEditForm : Form
	{
		private readonly Worker _worker;
		private IContainer components;
		private Label lblName;
		private Button btnCancel;
		private Button btnOk;
		private Label lblEmail;
		private TextBox edtEmail;
		private CheckBox chbSendCollision;
		private CheckBox chbExportLists;
		private CheckBox chbHttpTransport;
		private TextBox edtPassword;
		private Label lblPassword;

		public WorkerEditForm(Worker worker)
		{
			InitializeComponent();

			_worker = worker;

			// The name is only displayed; btnOk_Click never writes it back.
			lblName.Text = _worker.Name;
			edtEmail.Text = _worker.Email;

			chbSendCollision.Checked = _worker.SendCollision;
			chbExportLists.Checked = _worker.ExportLists;

			chbHttpTransport.Checked = _worker.HttpTransport;
			
			edtPassword.Text = _worker.Password;
		}

		private void btnOk_Click(object sender, EventArgs e)
		{
			_worker.Email = edtEmail.Text;

			_worker.SendCollision = chbSendCollision.Checked;

			_worker.ExportLists = chbExportLists.Checked;

			_worker.HttpTransport = chbHttpTransport.Checked;

			_worker.Password = edtPassword.Text;
			
			DialogResult = DialogResult.OK;
		}

		private void SetLblEmailText()
		{
			lblEmail.Text = chbHttpTransport.Checked ? "Имя пользователя:" : "Электронная почта:";
		}

		private void SetPasswordEnabled()
		{
			edtPassword.Enabled = chbHttpTransport.Checked;
		}

		private void chbHttpTransport_CheckedChanged(object sender, EventArgs e)
		{
			SetLblEmailText();
			SetPasswordEnabled();
		}

		/// <summary>
		/// Load is needed because when the constructor sets Checked to false, no CheckedChanged is
		/// raised, so the password box would stay enabled until this runs.
		/// </summary>
		private void WorkerEditForm_Load(object sender, EventArgs e)
		{
			SetLblEmailText();
			SetPasswordEnabled();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			ComponentResourceManager resources = new ComponentResourceManager(typeof(WorkerEditForm));
			lblName = new Label();
			btnCancel = new Button();
			btnOk = new Button();
			lblEmail = new Label();
			edtEmail = new TextBox();
			chbSendCollision = new CheckBox();
			chbExportLists = new CheckBox();
			chbHttpTransport = new CheckBox();
			edtPassword = new TextBox();
			lblPassword = new Label();
			SuspendLayout();

			lblName.AutoSize = true;
			lblName.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, (byte)204);
			lblName.Location = new Point(12, 9);
			lblName.Name = "lblName";
			lblName.Size = new Size(41, 13);
			lblName.TabIndex = 0;
			lblName.Text = "label1";

			btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			btnCancel.DialogResult = DialogResult.Cancel;
			btnCancel.Location = new Point(221, 168);
			btnCancel.Name = "btnCancel";
			btnCancel.Size = new Size(75, 23);
			btnCancel.TabIndex = 6;
			btnCancel.Text = "Отмена";
			btnCancel.UseVisualStyleBackColor = true;

			btnOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			btnOk.Location = new Point(140, 168);
			btnOk.Name = "btnOk";
			btnOk.Size = new Size(75, 23);
			btnOk.TabIndex = 5;
			btnOk.Text = "OK";
			btnOk.UseVisualStyleBackColor = true;
			btnOk.Click += btnOk_Click;

			lblEmail.AutoSize = true;
			lblEmail.Location = new Point(13, 37);
			lblEmail.Name = "lblEmail";
			lblEmail.Size = new Size(107, 13);
			lblEmail.TabIndex = 1;
			lblEmail.Text = "Электронная почта:";

			edtEmail.Location = new Point(126, 34);
			edtEmail.Name = "edtEmail";
			edtEmail.Size = new Size(167, 20);
			edtEmail.TabIndex = 2;

			chbSendCollision.AutoSize = true;
			chbSendCollision.Location = new Point(16, 94);
			chbSendCollision.Name = "chbSendCollision";
			chbSendCollision.Size = new Size(236, 17);
			chbSendCollision.TabIndex = 3;
			chbSendCollision.Text = "Пересылать необработанные документы";
			chbSendCollision.UseVisualStyleBackColor = true;

			chbExportLists.AutoSize = true;
			chbExportLists.Location = new Point(16, 117);
			chbExportLists.Name = "chbExportLists";
			chbExportLists.Size = new Size(121, 17);
			chbExportLists.TabIndex = 4;
			chbExportLists.Text = "Выгружать списки";
			chbExportLists.UseVisualStyleBackColor = true;

			chbHttpTransport.AutoSize = true;
			chbHttpTransport.Location = new Point(15, 140);
			chbHttpTransport.Name = "chbHttpTransport";
			chbHttpTransport.Size = new Size(292, 17);
			chbHttpTransport.TabIndex = 7;
			chbHttpTransport.Text = "Использовать протокол HTTP для обмена данными";
			chbHttpTransport.UseVisualStyleBackColor = true;
			chbHttpTransport.CheckedChanged += chbHttpTransport_CheckedChanged;

			edtPassword.Location = new Point(126, 65);
			edtPassword.Name = "edtPassword";
			edtPassword.PasswordChar = '*';
			edtPassword.Size = new Size(167, 20);
			edtPassword.TabIndex = 19;

			lblPassword.AutoSize = true;
			lblPassword.Location = new Point(13, 69);
			lblPassword.Name = "lblPassword";
			lblPassword.Size = new Size(48, 13);
			lblPassword.TabIndex = 18;
			lblPassword.Text = "Пароль:";

			AutoScaleDimensions = new SizeF(6f, 13f);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(308, 203);
			Controls.Add(edtPassword);
			Controls.Add(lblPassword);
			Controls.Add(chbHttpTransport);
			Controls.Add(chbExportLists);
			Controls.Add(chbSendCollision);
			Controls.Add(lblEmail);
			Controls.Add(edtEmail);
			Controls.Add(btnOk);
			Controls.Add(btnCancel);
			Controls.Add(lblName);
			FormBorderStyle = FormBorderStyle.FixedSingle;
			Icon = (Icon)resources.GetObject("$this.Icon");
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "WorkerEditForm";
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Помощник";
			Load += WorkerEditForm_Load;
			ResumeLayout(false);
			PerformLayout();
		}
	}
}
