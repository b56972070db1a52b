namespace SOLDEVO.Briefcase.Setup.Dlg
{
    partial class ChiefEditForm
    {
        private System.ComponentModel.IContainer components = null;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ChiefEditForm));
            this.lblName = new System.Windows.Forms.Label();
            this.edtEmail = new System.Windows.Forms.TextBox();
            this.lblEmail = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.chbWorkerForwardsOnly = new System.Windows.Forms.CheckBox();
            this.chbSendControlResolutions = new System.Windows.Forms.CheckBox();
            this.chbActionForward = new System.Windows.Forms.CheckBox();
            this.chbActionSign = new System.Windows.Forms.CheckBox();
            this.chbActionVisa = new System.Windows.Forms.CheckBox();
            this.chbActionResProject = new System.Windows.Forms.CheckBox();
            this.chbHttpTransport = new System.Windows.Forms.CheckBox();
            this.chbDoNoteMoveSignedDocuments = new System.Windows.Forms.CheckBox();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOk = new System.Windows.Forms.Button();
            this.lblWorkers = new System.Windows.Forms.Label();
            this.btnAdd = new System.Windows.Forms.Button();
            this.btnEdit = new System.Windows.Forms.Button();
            this.btnRemove = new System.Windows.Forms.Button();
            this.lstWorkers = new System.Windows.Forms.ListView();
            this.clmnName = new System.Windows.Forms.ColumnHeader();
            this.clmn2 = new System.Windows.Forms.ColumnHeader();
            this.clmn3 = new System.Windows.Forms.ColumnHeader();
            this.lblSecurity = new System.Windows.Forms.Label();
            this.cmbSecurity = new System.Windows.Forms.ComboBox();
            this.lblDocgroup = new System.Windows.Forms.Label();
            this.edtDocgroup = new System.Windows.Forms.TextBox();
            this.btnDocgroup = new System.Windows.Forms.Button();
            this.lblPassword = new System.Windows.Forms.Label();
            this.edtPassword = new System.Windows.Forms.TextBox();
            this.lblEmailCopies = new System.Windows.Forms.Label();
            this.edtEmailCopies = new System.Windows.Forms.TextBox();
            this.chbDictionariesOrderByName = new System.Windows.Forms.CheckBox();
            this.groupBoxSettings = new System.Windows.Forms.GroupBox();
            this.btnSelectRubricsFolder = new System.Windows.Forms.Button();
            this.edtRubriksFolder = new System.Windows.Forms.TextBox();
            this.lblRubriksFolder = new System.Windows.Forms.Label();
            this.rbFoldersOnUserFolders = new System.Windows.Forms.RadioButton();
            this.lblFolderSelectr = new System.Windows.Forms.Label();
            this.rbFoldersOnRubricator = new System.Windows.Forms.RadioButton();
            this.chbUseFolders = new System.Windows.Forms.CheckBox();
            this.lblMirrorEmails = new System.Windows.Forms.Label();
            this.edtMirrorEmails = new System.Windows.Forms.TextBox();
            this.groupBox1.SuspendLayout();
            this.groupBoxSettings.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblName
            // 
            this.lblName.AutoSize = true;
            this.lblName.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.lblName.Location = new System.Drawing.Point(12, 9);
            this.lblName.Name = "lblName";
            this.lblName.Size = new System.Drawing.Size(41, 13);
            this.lblName.TabIndex = 0;
            this.lblName.Text = "label1";
            // 
            // edtEmail
            // 
            this.edtEmail.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.edtEmail.Location = new System.Drawing.Point(125, 37);
            this.edtEmail.Name = "edtEmail";
            this.edtEmail.Size = new System.Drawing.Size(626, 20);
            this.edtEmail.TabIndex = 2;
            // 
            // lblEmail
            // 
            this.lblEmail.AutoSize = true;
            this.lblEmail.Location = new System.Drawing.Point(12, 40);
            this.lblEmail.Name = "lblEmail";
            this.lblEmail.Size = new System.Drawing.Size(107, 13);
            this.lblEmail.TabIndex = 1;
            this.lblEmail.Text = "Электронная почта:";
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.chbWorkerForwardsOnly);
            this.groupBox1.Controls.Add(this.chbSendControlResolutions);
            this.groupBox1.Controls.Add(this.chbActionForward);
            this.groupBox1.Controls.Add(this.chbActionSign);
            this.groupBox1.Controls.Add(this.chbActionVisa);
            this.groupBox1.Controls.Add(this.chbActionResProject);
            this.groupBox1.Location = new System.Drawing.Point(12, 164);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(322, 161);
            this.groupBox1.TabIndex = 3;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "События";
            // 
            // chbWorkerForwardsOnly
            // 
            this.chbWorkerForwardsOnly.AutoSize = true;
            this.chbWorkerForwardsOnly.Location = new System.Drawing.Point(7, 110);
            this.chbWorkerForwardsOnly.Name = "chbWorkerForwardsOnly";
            this.chbWorkerForwardsOnly.Size = new System.Drawing.Size(309, 17);
            this.chbWorkerForwardsOnly.TabIndex = 7;
            this.chbWorkerForwardsOnly.Text = "На ознакомление может направлять только помощник";
            this.chbWorkerForwardsOnly.UseVisualStyleBackColor = true;
            // 
            // chbSendControlResolutions
            // 
            this.chbSendControlResolutions.AutoSize = true;
            this.chbSendControlResolutions.Location = new System.Drawing.Point(7, 134);
            this.chbSendControlResolutions.Name = "chbSendControlResolutions";
            this.chbSendControlResolutions.Size = new System.Drawing.Size(210, 17);
            this.chbSendControlResolutions.TabIndex = 6;
            this.chbSendControlResolutions.Text = "Отправлять резолюции на контроль";
            this.chbSendControlResolutions.UseVisualStyleBackColor = true;
            // 
            // chbActionForward
            // 
            this.chbActionForward.AutoSize = true;
            this.chbActionForward.Location = new System.Drawing.Point(7, 88);
            this.chbActionForward.Name = "chbActionForward";
            this.chbActionForward.Size = new System.Drawing.Size(186, 17);
            this.chbActionForward.TabIndex = 3;
            this.chbActionForward.Text = "Направление на ознакомление";
            this.chbActionForward.UseVisualStyleBackColor = true;
            // 
            // chbActionSign
            // 
            this.chbActionSign.AutoSize = true;
            this.chbActionSign.Location = new System.Drawing.Point(7, 65);
            this.chbActionSign.Name = "chbActionSign";
            this.chbActionSign.Size = new System.Drawing.Size(154, 17);
            this.chbActionSign.TabIndex = 2;
            this.chbActionSign.Text = "Направление на подпись";
            this.chbActionSign.UseVisualStyleBackColor = true;
            // 
            // chbActionVisa
            // 
            this.chbActionVisa.AutoSize = true;
            this.chbActionVisa.Location = new System.Drawing.Point(7, 42);
            this.chbActionVisa.Name = "chbActionVisa";
            this.chbActionVisa.Size = new System.Drawing.Size(178, 17);
            this.chbActionVisa.TabIndex = 1;
            this.chbActionVisa.Text = "Направление на визирование";
            this.chbActionVisa.UseVisualStyleBackColor = true;
            // 
            // chbActionResProject
            // 
            this.chbActionResProject.AutoSize = true;
            this.chbActionResProject.Location = new System.Drawing.Point(7, 19);
            this.chbActionResProject.Name = "chbActionResProject";
            this.chbActionResProject.Size = new System.Drawing.Size(154, 17);
            this.chbActionResProject.TabIndex = 0;
            this.chbActionResProject.Text = "Ввод проекта резолюции";
            this.chbActionResProject.UseVisualStyleBackColor = true;
            // 
            // chbHttpTransport
            // 
            this.chbHttpTransport.AutoSize = true;
            this.chbHttpTransport.Location = new System.Drawing.Point(6, 42);
            this.chbHttpTransport.Name = "chbHttpTransport";
            this.chbHttpTransport.Size = new System.Drawing.Size(292, 17);
            this.chbHttpTransport.TabIndex = 5;
            this.chbHttpTransport.Text = "Использовать протокол HTTP для обмена данными";
            this.chbHttpTransport.UseVisualStyleBackColor = true;
            this.chbHttpTransport.CheckedChanged += new System.EventHandler(this.chbHttpTransport_CheckedChanged);
            // 
            // chbDoNoteMoveSignedDocuments
            // 
            this.chbDoNoteMoveSignedDocuments.AutoSize = true;
            this.chbDoNoteMoveSignedDocuments.Location = new System.Drawing.Point(6, 19);
            this.chbDoNoteMoveSignedDocuments.Name = "chbDoNoteMoveSignedDocuments";
            this.chbDoNoteMoveSignedDocuments.Size = new System.Drawing.Size(285, 17);
            this.chbDoNoteMoveSignedDocuments.TabIndex = 4;
            this.chbDoNoteMoveSignedDocuments.Text = "Не перемещать подписанные документы из папки";
            this.chbDoNoteMoveSignedDocuments.UseVisualStyleBackColor = true;
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(676, 531);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 15;
            this.btnCancel.Text = "Отмена";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // btnOk
            // 
            this.btnOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOk.Location = new System.Drawing.Point(595, 531);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(75, 23);
            this.btnOk.TabIndex = 14;
            this.btnOk.Text = "OK";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // lblWorkers
            // 
            this.lblWorkers.AutoSize = true;
            this.lblWorkers.Location = new System.Drawing.Point(9, 328);
            this.lblWorkers.Name = "lblWorkers";
            this.lblWorkers.Size = new System.Drawing.Size(71, 13);
            this.lblWorkers.TabIndex = 4;
            this.lblWorkers.Text = "Помощники:";
            // 
            // btnAdd
            // 
            this.btnAdd.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnAdd.Location = new System.Drawing.Point(676, 344);
            this.btnAdd.Name = "btnAdd";
            this.btnAdd.Size = new System.Drawing.Size(75, 23);
            this.btnAdd.TabIndex = 6;
            this.btnAdd.Text = "Добавить";
            this.btnAdd.UseVisualStyleBackColor = true;
            this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
            // 
            // btnEdit
            // 
            this.btnEdit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnEdit.Location = new System.Drawing.Point(676, 373);
            this.btnEdit.Name = "btnEdit";
            this.btnEdit.Size = new System.Drawing.Size(75, 23);
            this.btnEdit.TabIndex = 7;
            this.btnEdit.Text = "Изменить";
            this.btnEdit.UseVisualStyleBackColor = true;
            this.btnEdit.Click += new System.EventHandler(this.btnEdit_Click);
            // 
            // btnRemove
            // 
            this.btnRemove.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnRemove.Location = new System.Drawing.Point(676, 402);
            this.btnRemove.Name = "btnRemove";
            this.btnRemove.Size = new System.Drawing.Size(75, 23);
            this.btnRemove.TabIndex = 8;
            this.btnRemove.Text = "Удалить";
            this.btnRemove.UseVisualStyleBackColor = true;
            this.btnRemove.Click += new System.EventHandler(this.btnRemove_Click);
            // 
            // lstWorkers
            // 
            this.lstWorkers.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.lstWorkers.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.clmnName,
            this.clmn2,
            this.clmn3});
            this.lstWorkers.FullRowSelect = true;
            this.lstWorkers.GridLines = true;
            this.lstWorkers.HideSelection = false;
            this.lstWorkers.Location = new System.Drawing.Point(12, 344);
            this.lstWorkers.Name = "lstWorkers";
            this.lstWorkers.Size = new System.Drawing.Size(658, 107);
            this.lstWorkers.TabIndex = 5;
            this.lstWorkers.UseCompatibleStateImageBehavior = false;
            this.lstWorkers.View = System.Windows.Forms.View.Details;
            this.lstWorkers.SelectedIndexChanged += new System.EventHandler(this.lstWorkers_SelectedIndexChanged);
            this.lstWorkers.DoubleClick += new System.EventHandler(this.lstWorkers_DoubleClick);
            // 
            // clmnName
            // 
            this.clmnName.Text = "ФИО";
            this.clmnName.Width = 453;
            // 
            // clmn2
            // 
            this.clmn2.Text = "Д";
            this.clmn2.Width = 22;
            // 
            // clmn3
            // 
            this.clmn3.Text = "С";
            this.clmn3.Width = 22;
            // 
            // lblSecurity
            // 
            this.lblSecurity.Location = new System.Drawing.Point(12, 495);
            this.lblSecurity.Name = "lblSecurity";
            this.lblSecurity.Size = new System.Drawing.Size(141, 37);
            this.lblSecurity.TabIndex = 12;
            this.lblSecurity.Text = "Гриф доступа на файлы проекта резолюции:";
            // 
            // cmbSecurity
            // 
            this.cmbSecurity.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbSecurity.FormattingEnabled = true;
            this.cmbSecurity.Location = new System.Drawing.Point(159, 501);
            this.cmbSecurity.Name = "cmbSecurity";
            this.cmbSecurity.Size = new System.Drawing.Size(207, 21);
            this.cmbSecurity.Sorted = true;
            this.cmbSecurity.TabIndex = 13;
            // 
            // lblDocgroup
            // 
            this.lblDocgroup.AutoSize = true;
            this.lblDocgroup.Location = new System.Drawing.Point(12, 458);
            this.lblDocgroup.Name = "lblDocgroup";
            this.lblDocgroup.Size = new System.Drawing.Size(255, 13);
            this.lblDocgroup.TabIndex = 9;
            this.lblDocgroup.Text = "Группа для создания инициативных документов:";
            // 
            // edtDocgroup
            // 
            this.edtDocgroup.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.edtDocgroup.Location = new System.Drawing.Point(12, 474);
            this.edtDocgroup.Name = "edtDocgroup";
            this.edtDocgroup.ReadOnly = true;
            this.edtDocgroup.Size = new System.Drawing.Size(658, 20);
            this.edtDocgroup.TabIndex = 10;
            this.edtDocgroup.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.edtDocgroup_KeyPress);
            // 
            // btnDocgroup
            // 
            this.btnDocgroup.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnDocgroup.Location = new System.Drawing.Point(676, 472);
            this.btnDocgroup.Name = "btnDocgroup";
            this.btnDocgroup.Size = new System.Drawing.Size(75, 23);
            this.btnDocgroup.TabIndex = 11;
            this.btnDocgroup.Text = "Выбрать";
            this.btnDocgroup.UseVisualStyleBackColor = true;
            this.btnDocgroup.Click += new System.EventHandler(this.btnDocgroup_Click);
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Location = new System.Drawing.Point(15, 66);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new System.Drawing.Size(48, 13);
            this.lblPassword.TabIndex = 16;
            this.lblPassword.Text = "Пароль:";
            // 
            // edtPassword
            // 
            this.edtPassword.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.edtPassword.Location = new System.Drawing.Point(125, 62);
            this.edtPassword.Name = "edtPassword";
            this.edtPassword.PasswordChar = '*';
            this.edtPassword.Size = new System.Drawing.Size(626, 20);
            this.edtPassword.TabIndex = 17;
            // 
            // lblEmailCopies
            // 
            this.lblEmailCopies.AutoSize = true;
            this.lblEmailCopies.Location = new System.Drawing.Point(12, 128);
            this.lblEmailCopies.Name = "lblEmailCopies";
            this.lblEmailCopies.Size = new System.Drawing.Size(251, 13);
            this.lblEmailCopies.TabIndex = 18;
            this.lblEmailCopies.Text = "Адреса эл. почты отправки копий (ч/з запятую):";
            // 
            // edtEmailCopies
            // 
            this.edtEmailCopies.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.edtEmailCopies.Location = new System.Drawing.Point(12, 144);
            this.edtEmailCopies.Name = "edtEmailCopies";
            this.edtEmailCopies.Size = new System.Drawing.Size(739, 20);
            this.edtEmailCopies.TabIndex = 19;
            // 
            // chbDictionariesOrderByName
            // 
            this.chbDictionariesOrderByName.AutoSize = true;
            this.chbDictionariesOrderByName.Location = new System.Drawing.Point(6, 65);
            this.chbDictionariesOrderByName.Name = "chbDictionariesOrderByName";
            this.chbDictionariesOrderByName.Size = new System.Drawing.Size(197, 17);
            this.chbDictionariesOrderByName.TabIndex = 20;
            this.chbDictionariesOrderByName.Text = "Сортировка списков по алфавиту";
            this.chbDictionariesOrderByName.UseVisualStyleBackColor = true;
            // 
            // groupBoxSettings
            // 
            this.groupBoxSettings.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBoxSettings.Controls.Add(this.btnSelectRubricsFolder);
            this.groupBoxSettings.Controls.Add(this.edtRubriksFolder);
            this.groupBoxSettings.Controls.Add(this.lblRubriksFolder);
            this.groupBoxSettings.Controls.Add(this.rbFoldersOnUserFolders);
            this.groupBoxSettings.Controls.Add(this.lblFolderSelectr);
            this.groupBoxSettings.Controls.Add(this.rbFoldersOnRubricator);
            this.groupBoxSettings.Controls.Add(this.chbUseFolders);
            this.groupBoxSettings.Controls.Add(this.chbDictionariesOrderByName);
            this.groupBoxSettings.Controls.Add(this.chbDoNoteMoveSignedDocuments);
            this.groupBoxSettings.Controls.Add(this.chbHttpTransport);
            this.groupBoxSettings.Location = new System.Drawing.Point(331, 164);
            this.groupBoxSettings.Name = "groupBoxSettings";
            this.groupBoxSettings.Size = new System.Drawing.Size(420, 161);
            this.groupBoxSettings.TabIndex = 21;
            this.groupBoxSettings.TabStop = false;
            this.groupBoxSettings.Text = "Настройки";
            // 
            // btnSelectRubricsFolder
            // 
            this.btnSelectRubricsFolder.Location = new System.Drawing.Point(343, 136);
            this.btnSelectRubricsFolder.Name = "btnSelectRubricsFolder";
            this.btnSelectRubricsFolder.Size = new System.Drawing.Size(75, 23);
            this.btnSelectRubricsFolder.TabIndex = 27;
            this.btnSelectRubricsFolder.Text = "Выбрать";
            this.btnSelectRubricsFolder.UseVisualStyleBackColor = true;
            this.btnSelectRubricsFolder.Click += new System.EventHandler(this.btnSelectRubricsFolder_Click);
            // 
            // edtRubriksFolder
            // 
            this.edtRubriksFolder.Location = new System.Drawing.Point(150, 136);
            this.edtRubriksFolder.Name = "edtRubriksFolder";
            this.edtRubriksFolder.ReadOnly = true;
            this.edtRubriksFolder.Size = new System.Drawing.Size(187, 20);
            this.edtRubriksFolder.TabIndex = 26;
            this.edtRubriksFolder.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.edtRubriksFolder_KeyPress);
            // 
            // lblRubriksFolder
            // 
            this.lblRubriksFolder.AutoSize = true;
            this.lblRubriksFolder.Location = new System.Drawing.Point(9, 138);
            this.lblRubriksFolder.Name = "lblRubriksFolder";
            this.lblRubriksFolder.Size = new System.Drawing.Size(126, 13);
            this.lblRubriksFolder.TabIndex = 25;
            this.lblRubriksFolder.Text = "Категории документов:";
            // 
            // rbFoldersOnUserFolders
            // 
            this.rbFoldersOnUserFolders.AutoSize = true;
            this.rbFoldersOnUserFolders.Location = new System.Drawing.Point(321, 112);
            this.rbFoldersOnUserFolders.Name = "rbFoldersOnUserFolders";
            this.rbFoldersOnUserFolders.Size = new System.Drawing.Size(97, 17);
            this.rbFoldersOnUserFolders.TabIndex = 24;
            this.rbFoldersOnUserFolders.TabStop = true;
            this.rbFoldersOnUserFolders.Text = "Личные папки";
            this.rbFoldersOnUserFolders.UseVisualStyleBackColor = true;
            // 
            // lblFolderSelectr
            // 
            this.lblFolderSelectr.AutoSize = true;
            this.lblFolderSelectr.Location = new System.Drawing.Point(6, 112);
            this.lblFolderSelectr.Name = "lblFolderSelectr";
            this.lblFolderSelectr.Size = new System.Drawing.Size(138, 13);
            this.lblFolderSelectr.TabIndex = 23;
            this.lblFolderSelectr.Text = "Для папок использвоать:";
            // 
            // rbFoldersOnRubricator
            // 
            this.rbFoldersOnRubricator.AutoSize = true;
            this.rbFoldersOnRubricator.Location = new System.Drawing.Point(150, 112);
            this.rbFoldersOnRubricator.Name = "rbFoldersOnRubricator";
            this.rbFoldersOnRubricator.Size = new System.Drawing.Size(84, 17);
            this.rbFoldersOnRubricator.TabIndex = 22;
            this.rbFoldersOnRubricator.TabStop = true;
            this.rbFoldersOnRubricator.Text = "Рубрикатор";
            this.rbFoldersOnRubricator.UseVisualStyleBackColor = true;
            // 
            // chbUseFolders
            // 
            this.chbUseFolders.AutoSize = true;
            this.chbUseFolders.Location = new System.Drawing.Point(6, 88);
            this.chbUseFolders.Name = "chbUseFolders";
            this.chbUseFolders.Size = new System.Drawing.Size(132, 17);
            this.chbUseFolders.TabIndex = 21;
            this.chbUseFolders.Text = "Использовать папки";
            this.chbUseFolders.UseVisualStyleBackColor = true;
            // 
            // lblMirrorEmails
            // 
            this.lblMirrorEmails.AutoSize = true;
            this.lblMirrorEmails.Location = new System.Drawing.Point(15, 86);
            this.lblMirrorEmails.Name = "lblMirrorEmails";
            this.lblMirrorEmails.Size = new System.Drawing.Size(311, 13);
            this.lblMirrorEmails.TabIndex = 22;
            this.lblMirrorEmails.Text = "Адреса эл. почты для дублирующих устройств (ч/з запятую)";
            // 
            // edtMirrorEmails
            // 
            this.edtMirrorEmails.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.edtMirrorEmails.Location = new System.Drawing.Point(15, 102);
            this.edtMirrorEmails.Name = "edtMirrorEmails";
            this.edtMirrorEmails.Size = new System.Drawing.Size(739, 20);
            this.edtMirrorEmails.TabIndex = 23;
            // 
            // ChiefEditForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(763, 560);
            this.Controls.Add(this.lblMirrorEmails);
            this.Controls.Add(this.edtMirrorEmails);
            this.Controls.Add(this.groupBoxSettings);
            this.Controls.Add(this.lblEmailCopies);
            this.Controls.Add(this.edtEmailCopies);
            this.Controls.Add(this.edtPassword);
            this.Controls.Add(this.lblPassword);
            this.Controls.Add(this.btnDocgroup);
            this.Controls.Add(this.edtDocgroup);
            this.Controls.Add(this.lblDocgroup);
            this.Controls.Add(this.cmbSecurity);
            this.Controls.Add(this.lblSecurity);
            this.Controls.Add(this.lstWorkers);
            this.Controls.Add(this.btnRemove);
            this.Controls.Add(this.btnEdit);
            this.Controls.Add(this.btnAdd);
            this.Controls.Add(this.lblWorkers);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.lblEmail);
            this.Controls.Add(this.edtEmail);
            this.Controls.Add(this.lblName);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ChiefEditForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Руководитель";
            this.Load += new System.EventHandler(this.ChiefEditForm_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBoxSettings.ResumeLayout(false);
            this.groupBoxSettings.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label lblName;
        private System.Windows.Forms.TextBox edtEmail;
        private System.Windows.Forms.Label lblEmail;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.CheckBox chbActionSign;
        private System.Windows.Forms.CheckBox chbActionVisa;
        private System.Windows.Forms.CheckBox chbActionResProject;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.Label lblWorkers;
        private System.Windows.Forms.Button btnAdd;
        private System.Windows.Forms.Button btnEdit;
        private System.Windows.Forms.Button btnRemove;
        private System.Windows.Forms.ListView lstWorkers;
        private System.Windows.Forms.ColumnHeader clmnName;
        private System.Windows.Forms.ColumnHeader clmn2;
        private System.Windows.Forms.ColumnHeader clmn3;
        private System.Windows.Forms.Label lblSecurity;
        private System.Windows.Forms.ComboBox cmbSecurity;
        private System.Windows.Forms.Label lblDocgroup;
        private System.Windows.Forms.TextBox edtDocgroup;
        private System.Windows.Forms.Button btnDocgroup;
        private System.Windows.Forms.CheckBox chbActionForward;
        private System.Windows.Forms.CheckBox chbDoNoteMoveSignedDocuments;
        private System.Windows.Forms.CheckBox chbHttpTransport;
        private System.Windows.Forms.Label lblPassword;
        private System.Windows.Forms.TextBox edtPassword;
        private System.Windows.Forms.Label lblEmailCopies;
        private System.Windows.Forms.TextBox edtEmailCopies;
        private System.Windows.Forms.CheckBox chbSendControlResolutions;
        private System.Windows.Forms.CheckBox chbDictionariesOrderByName;
        private System.Windows.Forms.GroupBox groupBoxSettings;
        private System.Windows.Forms.CheckBox chbUseFolders;
        private System.Windows.Forms.Label lblFolderSelectr;
        private System.Windows.Forms.RadioButton rbFoldersOnRubricator;
        private System.Windows.Forms.RadioButton rbFoldersOnUserFolders;
        private System.Windows.Forms.Label lblRubriksFolder;
        private System.Windows.Forms.Button btnSelectRubricsFolder;
        private System.Windows.Forms.TextBox edtRubriksFolder;
        private System.Windows.Forms.CheckBox chbWorkerForwardsOnly;
        private System.Windows.Forms.Label lblMirrorEmails;
        private System.Windows.Forms.TextBox edtMirrorEmails;
    }
}
