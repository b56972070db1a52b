/*
 * A wizard page for the mail-sending settings. LoadSession copies string values from the shared
 * Session into the controls, SaveSession writes the control states back, and CanNext validates the
 * numeric and address fields before the wizard moves on. On/off options travel as "1" or "0". The
 * list of accepted link types is built in LoadSession, edited through the link-types dialog and
 * serialized in SaveSession, so LoadSession has to run before either of the other two.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using SOLDEVO.Briefcase.Common.Properties;
using SOLDEVO.Briefcase.Setup.Dlg;
using SOLDEVO.Briefcase.Setup.Helpers;

namespace SOLDEVO.Briefcase.Setup.Wizard
{
  /// <summary>
  /// Окно с параметрами SMTP-сервера
  /// </summary>
  public class SendSettingsPage : StepWizardPage
  {
    /// <summary>
    /// Конструктор формы
    /// </summary>
    public SendSettingsPage()
    {
      // Builds the controls and wires the two event handlers, so every control exists before
      // LoadSession touches it.
      InitializeComponent();
    }
    /// <summary>
    /// Загрузить данные из файла инициализации
    /// </summary>
    public override void LoadSession()
    {
      base.LoadSession();

      // The shared header labels are set on every load, because the base page holds no text
      // specific to this step.
      lblTopHeader.Text = Resources.SendSettingsPage_LoadSession_SMTP_Params;
      lblTopComment.Text = Resources.SendSettingsPage_LoadSession_SMTP_Params_Comment;

      //Если нет авторизации, то адрес возврата нельзя отредактировать
      bool enableBounceEdit = Session.GetValue("SmtpAuthMethod") == "NONE";
      // Only the exact stored text "NONE" enables editing. Any other method, such as "LOGIN", and
      // a missing value both lock the field.
      edtBounceAddress.Enabled = enableBounceEdit;
      // This must run before the bounce field is filled below. When any authentication method is
      // set, the stored bounce address is replaced by the account e-mail, and the field cannot be
      // edited.
      if (!enableBounceEdit)
        Session.SetValue("BounceAddress", Session.GetValue("EmailAddress"));

      // Falls back to 10000 kilobytes when no limit is stored yet.
      edtMaxAllAttachmentsLength.Text = Session.GetValue("MaxAllAttachmentsLength", "10000");
      // "No limit" is derived by comparing the stored text with a resource string. SaveSession
      // writes "0" when the box is checked.
      chbMaxAllAttachmentsLength.Checked = edtMaxAllAttachmentsLength.Text == Resources.SendSettingsPage_LoadSession_0;

      // The designer sets Minimum to 1 for this NumericUpDown, matching the lower bound in
      // CanNext.
      edtSendingAttemptsCount.Text = Session.GetValue("SendingAttemptsCount", "1");
      // This is read after the possible overwrite above, so a locked field shows the account
      // e-mail address.
      edtBounceAddress.Text = Session.GetValue("BounceAddress");
      // Only the exact text "1" counts as checked. Any other stored value reads as unchecked and
      // is rewritten as "0" on save.
      chbSign.Checked = (Session.GetValue("Sign", "0") == "1");
      chbEncrypt.Checked = (Session.GetValue("Encrypt", "0") == "1");
      chbSendNotificationsWithNoAttachments.Checked = (Session.GetValue("SendNotificationsWithNoAttachments", "0") == "1");
      chbUseConvertorService.Checked = (Session.GetValue("UseConvertionService", "0") == "1");
      chbConvertExternally.Checked = (Session.GetValue("ConvertExternally", "0") == "1");
      txtbxConversionServiceAddress.Text = Session.GetValue("ConversionServiceAddress");
      // An empty stored address is replaced by the default converter address, so saving writes
      // that default back.
      if (txtbxConversionServiceAddress.Text == null || "".Equals(txtbxConversionServiceAddress.Text))
      {
        txtbxConversionServiceAddress.Text = Resources.SendSettingsPage_LoadSession_Default_Convertor_Address;
      }
      chbSendLinkedDocuments.Checked = (Session.GetValue("SendLinkedDocuments", "0") == "1");
      string typesLinked = Session.GetValue("AcceptedLinkTypes", String.Empty);
      // Empty entries are filtered out so that the leading comma written by SaveSession, and any
      // doubled commas, do not become empty link types.
      _acceptedLinkTypes = String.IsNullOrEmpty(typesLinked)
                             ? new List<string>()
                             : typesLinked.Split(',').Where(val => !String.IsNullOrEmpty(val)).ToList();

      // No default is given here, but a missing value still fails the comparison with "1" and
      // leaves the box unchecked.
      chbReplaceControlCharacters.Checked = Session.GetValue("ReplaceControlCharacters") == "1";
    }
    /// <summary>
    /// Записать данные в файл инициализации
    /// </summary>
    public override void SaveSession()
    {
      base.SaveSession();

      // When "no limit" is checked, the typed number is discarded and "0" is stored. Otherwise the
      // text is stored as typed; CanNext is what checks its range.
      Session.SetValue("MaxAllAttachmentsLength", chbMaxAllAttachmentsLength.Checked ? "0" : edtMaxAllAttachmentsLength.Text);
      // The spinner's displayed text is stored, so the value is always within the spinner's own
      // range.
      Session.SetValue("SendingAttemptsCount", edtSendingAttemptsCount.Text);
      // When authentication is in use, the field is locked and holds the e-mail address copied in
      // during LoadSession, so that address is what gets written here.
      Session.SetValue("BounceAddress", edtBounceAddress.Text);
      Session.SetValue("Sign", chbSign.Checked ? "1" : "0");
      Session.SetValue("Encrypt", chbEncrypt.Checked ? "1" : "0");
      Session.SetValue("SendNotificationsWithNoAttachments", chbSendNotificationsWithNoAttachments.Checked ? "1" : "0");
      Session.SetValue("UseConvertionService", chbUseConvertorService.Checked ? "1" : "0");
      Session.SetValue("ConvertExternally", chbConvertExternally.Checked ? "1" : "0");
      Session.SetValue("ConversionServiceAddress", txtbxConversionServiceAddress.Text);
      Session.SetValue("SendLinkedDocuments", chbSendLinkedDocuments.Checked ? "1" : "0");
      // Joining with a leading separator stores ",A,B" for ["A","B"]. LoadSession drops empty
      // entries after splitting, so the value reads back as the same list.
      Session.SetValue("AcceptedLinkTypes", _acceptedLinkTypes == null || _acceptedLinkTypes.Count == 0 ? "" :
        _acceptedLinkTypes.Aggregate("", (res, next) => res + "," + next));
      Session.SetValue("ReplaceControlCharacters", chbReplaceControlCharacters.Checked ? "1" : "0");
    }
    /// <summary>
    /// Определить, можно ли активизировать следующую страницу
    /// </summary>
    public override bool CanNext()
    {
      // The size limit is in kilobytes, from 0 to 2*1024*1024-1 = 2097151, and is checked only
      // when "no limit" is off. Attempts must be 1..100. An empty bounce address is accepted
      // without an e-mail check.
      return (chbMaxAllAttachmentsLength.Checked ||
        FieldChecker.CheckIntField("Максимальный суммарный размер вложений", edtMaxAllAttachmentsLength.Text, 0, 2*1024*1024 - 1)) &&
        FieldChecker.CheckIntField("Число попыток отправки", edtSendingAttemptsCount.Text, 1, 100) &&
        (String.IsNullOrEmpty(edtBounceAddress.Text) || FieldChecker.CheckEmailField("Почтовый адрес технолога", "", edtBounceAddress.Text));
    }
    /// <summary>
    /// Событие на изменение состояния чекбокса "Нет ограничения"
    /// </summary>
    private void chbMaxAllAttachmentsLength_CheckedChanged(object sender, EventArgs e)
    {
      // The limit field is focused only when it becomes editable, so that unchecking "no limit"
      // takes the user straight to the value.
      edtMaxAllAttachmentsLength.Enabled = !chbMaxAllAttachmentsLength.Checked;
      // Loading a stored "0" in LoadSession checks the box, which fires this handler and disables
      // the field before the user sees it.
      if (edtMaxAllAttachmentsLength.Enabled)
        edtMaxAllAttachmentsLength.Focus();
    }

    private void btnLinkTypes_Click(object sender, EventArgs e)
    {
      // The dialog edits a copy, so Cancel leaves the current selection untouched. On OK the same
      // list instance is refilled rather than replaced.
      List<string> copy = new List<string>();
      // AddRange throws ArgumentNullException if _acceptedLinkTypes is still null, so the button
      // only works after LoadSession has run.
      copy.AddRange(_acceptedLinkTypes);

      using (LinkTypesChooseForm dlg = new LinkTypesChooseForm(copy))
      {
        // Any result other than OK, including closing the dialog, discards the edits made to the
        // copy.
        if (dlg.ShowDialog() != DialogResult.OK)
          return;
        _acceptedLinkTypes.Clear();
        _acceptedLinkTypes.AddRange(copy);
      }
    }

    #region /* --- Designer code --- */

    /// <summary>
    /// This stays null until LoadSession runs. btnLinkTypes_Click and SaveSession use the list
    /// filled there.
    /// </summary>
    private List<string> _acceptedLinkTypes;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
      // Only the designer container is released here. The child controls are added to Controls and
      // are handled by base.Dispose.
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
      this.edtMaxAllAttachmentsLength = new System.Windows.Forms.TextBox();
      this.lblMaxAllAttachmentsLength = new System.Windows.Forms.Label();
      this.lblSendingAttemptsCount = new System.Windows.Forms.Label();
      this.chbMaxAllAttachmentsLength = new System.Windows.Forms.CheckBox();
      this.edtSendingAttemptsCount = new System.Windows.Forms.NumericUpDown();
      this.lblBounceAddress = new System.Windows.Forms.Label();
      this.edtBounceAddress = new System.Windows.Forms.TextBox();
      this.chbSign = new System.Windows.Forms.CheckBox();
      this.chbEncrypt = new System.Windows.Forms.CheckBox();
      this.chbUseConvertorService = new System.Windows.Forms.CheckBox();
      this.lblConversionServiceAddress = new System.Windows.Forms.Label();
      this.txtbxConversionServiceAddress = new System.Windows.Forms.TextBox();
      this.chbSendNotificationsWithNoAttachments = new System.Windows.Forms.CheckBox();
      this.chbSendLinkedDocuments = new System.Windows.Forms.CheckBox();
      this.btnLinkTypes = new System.Windows.Forms.Button();
      this.chbReplaceControlCharacters = new System.Windows.Forms.CheckBox();
      this.chbConvertExternally = new System.Windows.Forms.CheckBox();
      ((System.ComponentModel.ISupportInitialize)(this.pbTopBanner)).BeginInit();
      ((System.ComponentModel.ISupportInitialize)(this.edtSendingAttemptsCount)).BeginInit();
      this.SuspendLayout();
      // 
      // pbTopBanner
      // 
      this.pbTopBanner.Size = new System.Drawing.Size(524, 58);
      // 
      // edtMaxAllAttachmentsLength
      // 
      this.edtMaxAllAttachmentsLength.Location = new System.Drawing.Point(179, 76);
      this.edtMaxAllAttachmentsLength.Name = "edtMaxAllAttachmentsLength";
      this.edtMaxAllAttachmentsLength.Size = new System.Drawing.Size(129, 20);
      this.edtMaxAllAttachmentsLength.TabIndex = 4;
      // 
      // lblMaxAllAttachmentsLength
      // 
      this.lblMaxAllAttachmentsLength.Location = new System.Drawing.Point(22, 76);
      this.lblMaxAllAttachmentsLength.Name = "lblMaxAllAttachmentsLength";
      this.lblMaxAllAttachmentsLength.Size = new System.Drawing.Size(151, 42);
      this.lblMaxAllAttachmentsLength.TabIndex = 3;
      this.lblMaxAllAttachmentsLength.Text = "Максимальный суммарный размер вложений, кбайт:";
      // 
      // lblSendingAttemptsCount
      // 
      this.lblSendingAttemptsCount.Location = new System.Drawing.Point(22, 165);
      this.lblSendingAttemptsCount.Name = "lblSendingAttemptsCount";
      this.lblSendingAttemptsCount.Size = new System.Drawing.Size(151, 18);
      this.lblSendingAttemptsCount.TabIndex = 6;
      this.lblSendingAttemptsCount.Text = "Число попыток отправки:";
      // 
      // chbMaxAllAttachmentsLength
      // 
      this.chbMaxAllAttachmentsLength.AutoSize = true;
      this.chbMaxAllAttachmentsLength.Location = new System.Drawing.Point(314, 78);
      this.chbMaxAllAttachmentsLength.Name = "chbMaxAllAttachmentsLength";
      this.chbMaxAllAttachmentsLength.Size = new System.Drawing.Size(110, 17);
      this.chbMaxAllAttachmentsLength.TabIndex = 5;
      this.chbMaxAllAttachmentsLength.Text = "нет ограничения";
      this.chbMaxAllAttachmentsLength.UseVisualStyleBackColor = true;
      this.chbMaxAllAttachmentsLength.CheckedChanged += new System.EventHandler(this.chbMaxAllAttachmentsLength_CheckedChanged);
      // 
      // edtSendingAttemptsCount
      // 
      this.edtSendingAttemptsCount.Location = new System.Drawing.Point(179, 166);
      this.edtSendingAttemptsCount.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
      this.edtSendingAttemptsCount.Name = "edtSendingAttemptsCount";
      this.edtSendingAttemptsCount.Size = new System.Drawing.Size(78, 20);
      this.edtSendingAttemptsCount.TabIndex = 7;
      this.edtSendingAttemptsCount.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
      // 
      // lblBounceAddress
      // 
      this.lblBounceAddress.Location = new System.Drawing.Point(22, 195);
      this.lblBounceAddress.Name = "lblBounceAddress";
      this.lblBounceAddress.Size = new System.Drawing.Size(147, 31);
      this.lblBounceAddress.TabIndex = 8;
      this.lblBounceAddress.Text = "Адрес возврата не отправленных писем:";
      // 
      // edtBounceAddress
      // 
      this.edtBounceAddress.Location = new System.Drawing.Point(179, 198);
      this.edtBounceAddress.Name = "edtBounceAddress";
      this.edtBounceAddress.Size = new System.Drawing.Size(168, 20);
      this.edtBounceAddress.TabIndex = 9;
      // 
      // chbSign
      // 
      this.chbSign.AutoSize = true;
      this.chbSign.Location = new System.Drawing.Point(179, 230);
      this.chbSign.Name = "chbSign";
      this.chbSign.Size = new System.Drawing.Size(105, 17);
      this.chbSign.TabIndex = 10;
      this.chbSign.Text = "Требуется ЭЦП";
      this.chbSign.UseVisualStyleBackColor = true;
      // 
      // chbEncrypt
      // 
      this.chbEncrypt.AutoSize = true;
      this.chbEncrypt.Location = new System.Drawing.Point(179, 259);
      this.chbEncrypt.Name = "chbEncrypt";
      this.chbEncrypt.Size = new System.Drawing.Size(146, 17);
      this.chbEncrypt.TabIndex = 11;
      this.chbEncrypt.Text = "Требуется шифрование";
      this.chbEncrypt.UseVisualStyleBackColor = true;
      // 
      // chbUseConvertorService
      // 
      this.chbUseConvertorService.AutoSize = true;
      this.chbUseConvertorService.Location = new System.Drawing.Point(179, 317);
      this.chbUseConvertorService.Name = "chbUseConvertorService";
      this.chbUseConvertorService.Size = new System.Drawing.Size(269, 17);
      this.chbUseConvertorService.TabIndex = 57;
      this.chbUseConvertorService.Text = "Использовать сервис конвертации документов";
      this.chbUseConvertorService.UseVisualStyleBackColor = true;
      // 
      // lblConversionServiceAddress
      // 
      this.lblConversionServiceAddress.Location = new System.Drawing.Point(26, 335);
      this.lblConversionServiceAddress.Name = "lblConversionServiceAddress";
      this.lblConversionServiceAddress.Size = new System.Drawing.Size(147, 31);
      this.lblConversionServiceAddress.TabIndex = 58;
      this.lblConversionServiceAddress.Text = "Адрес сервиса конвертации документов";
      // 
      // txtbxConversionServiceAddress
      // 
      this.txtbxConversionServiceAddress.Location = new System.Drawing.Point(179, 346);
      this.txtbxConversionServiceAddress.Name = "txtbxConversionServiceAddress";
      this.txtbxConversionServiceAddress.Size = new System.Drawing.Size(168, 20);
      this.txtbxConversionServiceAddress.TabIndex = 59;
      // 
      // chbSendNotificationsWithNoAttachments
      // 
      this.chbSendNotificationsWithNoAttachments.AutoSize = true;
      this.chbSendNotificationsWithNoAttachments.Location = new System.Drawing.Point(179, 108);
      this.chbSendNotificationsWithNoAttachments.Name = "chbSendNotificationsWithNoAttachments";
      this.chbSendNotificationsWithNoAttachments.Size = new System.Drawing.Size(198, 17);
      this.chbSendNotificationsWithNoAttachments.TabIndex = 60;
      this.chbSendNotificationsWithNoAttachments.Text = "Отправлять задачи без вложений";
      this.chbSendNotificationsWithNoAttachments.UseVisualStyleBackColor = true;
      // 
      // chbSendLinkedDocuments
      // 
      this.chbSendLinkedDocuments.AutoSize = true;
      this.chbSendLinkedDocuments.Location = new System.Drawing.Point(179, 137);
      this.chbSendLinkedDocuments.Name = "chbSendLinkedDocuments";
      this.chbSendLinkedDocuments.Size = new System.Drawing.Size(268, 17);
      this.chbSendLinkedDocuments.TabIndex = 61;
      this.chbSendLinkedDocuments.Text = "Отправлять связанные документы по ссылкам";
      this.chbSendLinkedDocuments.UseVisualStyleBackColor = true;
      // 
      // btnLinkTypes
      // 
      this.btnLinkTypes.Location = new System.Drawing.Point(25, 131);
      this.btnLinkTypes.Name = "btnLinkTypes";
      this.btnLinkTypes.Size = new System.Drawing.Size(144, 23);
      this.btnLinkTypes.TabIndex = 62;
      this.btnLinkTypes.Text = "Типы ссылок";
      this.btnLinkTypes.UseVisualStyleBackColor = true;
      this.btnLinkTypes.Click += new System.EventHandler(this.btnLinkTypes_Click);
      // 
      // chbReplaceControlCharacters
      // 
      this.chbReplaceControlCharacters.AutoSize = true;
      this.chbReplaceControlCharacters.Location = new System.Drawing.Point(179, 288);
      this.chbReplaceControlCharacters.Name = "chbReplaceControlCharacters";
      this.chbReplaceControlCharacters.Size = new System.Drawing.Size(278, 17);
      this.chbReplaceControlCharacters.TabIndex = 63;
      this.chbReplaceControlCharacters.Text = "Заменять некорректные символы XML в строках";
      this.chbReplaceControlCharacters.UseVisualStyleBackColor = true;
      // 
      // chbConvertExternally
      // 
      this.chbConvertExternally.AutoSize = true;
      this.chbConvertExternally.Location = new System.Drawing.Point(353, 348);
      this.chbConvertExternally.Name = "chbConvertExternally";
      this.chbConvertExternally.Size = new System.Drawing.Size(127, 17);
      this.chbConvertExternally.TabIndex = 64;
      this.chbConvertExternally.Text = "Внешний конвертер";
      this.chbConvertExternally.UseVisualStyleBackColor = true;
      // 
      // SendSettingsPage
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.Controls.Add(this.chbConvertExternally);
      this.Controls.Add(this.chbReplaceControlCharacters);
      this.Controls.Add(this.btnLinkTypes);
      this.Controls.Add(this.chbSendLinkedDocuments);
      this.Controls.Add(this.chbSendNotificationsWithNoAttachments);
      this.Controls.Add(this.txtbxConversionServiceAddress);
      this.Controls.Add(this.lblConversionServiceAddress);
      this.Controls.Add(this.chbUseConvertorService);
      this.Controls.Add(this.chbEncrypt);
      this.Controls.Add(this.chbSign);
      this.Controls.Add(this.edtBounceAddress);
      this.Controls.Add(this.lblBounceAddress);
      this.Controls.Add(this.edtSendingAttemptsCount);
      this.Controls.Add(this.chbMaxAllAttachmentsLength);
      this.Controls.Add(this.lblSendingAttemptsCount);
      this.Controls.Add(this.edtMaxAllAttachmentsLength);
      this.Controls.Add(this.lblMaxAllAttachmentsLength);
      this.Name = "SendSettingsPage";
      this.Controls.SetChildIndex(this.pbTopBanner, 0);
      this.Controls.SetChildIndex(this.btnPrev, 0);
      this.Controls.SetChildIndex(this.btnNext, 0);
      this.Controls.SetChildIndex(this.btnCancel, 0);
      this.Controls.SetChildIndex(this.lblTopHeader, 0);
      this.Controls.SetChildIndex(this.lblTopComment, 0);
      this.Controls.SetChildIndex(this.lblMaxAllAttachmentsLength, 0);
      this.Controls.SetChildIndex(this.edtMaxAllAttachmentsLength, 0);
      this.Controls.SetChildIndex(this.lblSendingAttemptsCount, 0);
      this.Controls.SetChildIndex(this.chbMaxAllAttachmentsLength, 0);
      this.Controls.SetChildIndex(this.edtSendingAttemptsCount, 0);
      this.Controls.SetChildIndex(this.lblBounceAddress, 0);
      this.Controls.SetChildIndex(this.edtBounceAddress, 0);
      this.Controls.SetChildIndex(this.chbSign, 0);
      this.Controls.SetChildIndex(this.chbEncrypt, 0);
      this.Controls.SetChildIndex(this.chbUseConvertorService, 0);
      this.Controls.SetChildIndex(this.lblConversionServiceAddress, 0);
      this.Controls.SetChildIndex(this.txtbxConversionServiceAddress, 0);
      this.Controls.SetChildIndex(this.chbSendNotificationsWithNoAttachments, 0);
      this.Controls.SetChildIndex(this.chbSendLinkedDocuments, 0);
      this.Controls.SetChildIndex(this.btnLinkTypes, 0);
      this.Controls.SetChildIndex(this.chbReplaceControlCharacters, 0);
      this.Controls.SetChildIndex(this.chbConvertExternally, 0);
      ((System.ComponentModel.ISupportInitialize)(this.pbTopBanner)).EndInit();
      ((System.ComponentModel.ISupportInitialize)(this.edtSendingAttemptsCount)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    #endregion

    private System.ComponentModel.IContainer components;
    /// <summary>
    /// Holds the limit in kilobytes, as text, so non-numeric input is only caught by CanNext.
    /// </summary>
    private TextBox edtMaxAllAttachmentsLength;
    private Label lblMaxAllAttachmentsLength;
    private Label lblSendingAttemptsCount;
    private CheckBox chbMaxAllAttachmentsLength;
    /// <summary>
    /// Minimum is set to 1 in the designer and Maximum keeps the WinForms default of 100, which
    /// matches the 1..100 range checked in CanNext.
    /// </summary>
    private NumericUpDown edtSendingAttemptsCount;
    private Label lblBounceAddress;
    /// <summary>
    /// Editable only when the stored authentication method is "NONE".
    /// </summary>
    private TextBox edtBounceAddress;
    private CheckBox chbSign;
    private CheckBox chbEncrypt;
    private CheckBox chbUseConvertorService;
    private Label lblConversionServiceAddress;
    /// <summary>
    /// Holds the converter address, pre-filled with the default when the stored value is empty.
    /// </summary>
    private TextBox txtbxConversionServiceAddress;
    private CheckBox chbSendNotificationsWithNoAttachments;
    private CheckBox chbSendLinkedDocuments;
    private Button btnLinkTypes;
    private CheckBox chbReplaceControlCharacters;
    /// <summary>
    /// Saved under "ConvertExternally", independently of the conversion-service checkbox.
    /// </summary>
    private CheckBox chbConvertExternally;

    #endregion
  }
}
