/*
 * Edits a single Chief in a modal dialog. The constructor copies the Chief's values into the
 * controls and looks up display names for its stored docgroup and rubrics-folder keys. The OK
 * handler writes the control state back into the same Chief instance and sets DialogResult.OK. The
 * docgroup and rubrics-folder text boxes keep their selected key in Tag and show the name as text,
 * so OK saves the Tag, not the visible text. Workers are kept as ListViewItems whose Tag holds the
 * Worker object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.Setup.Helpers;

namespace SOLDEVO.Briefcase.Setup.Dlg
{
    public partial class ChiefEditForm : Form
    {
        /// <summary>
        /// Combo box entry for an access level; ToString returns Name so the combo shows it, and
        /// the blank entry uses a null Id to mean no level.
        /// </summary>
        public class SecurityItem
        {
            public int? Id { get; set; }
            public string Name { get; set; }

            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// The instance passed to the constructor, edited in place by btnOk_Click rather than
        /// copied.
        /// </summary>
        private readonly Chief _chief;

        public ChiefEditForm(Chief chief)
        {
            InitializeComponent();

            _chief = chief;

            lblName.Text = _chief.Name;
            edtEmail.Text = _chief.Email;
            chbActionResProject.Checked = _chief.ActionResProject;
            chbActionSign.Checked = _chief.ActionSign;
            chbActionVisa.Checked = _chief.ActionVisa;
            chbActionForward.Checked = _chief.ActionForward;
            chbWorkerForwardsOnly.Checked = _chief.WorkerForwardsOnly;
            chbDoNoteMoveSignedDocuments.Checked = _chief.DoNotMoveSignedDocuments;
            chbSendControlResolutions.Checked = _chief.SendControlResolutions;
            chbDictionariesOrderByName.Checked = _chief.DictionariesOrderByName;
            chbUseFolders.Checked = _chief.UseFolders;
            rbFoldersOnRubricator.Checked = _chief.FolderBase == FolderBase.Rubricator;
            // When FolderBase is neither value, both buttons stay clear; OK then saves UserFolders.
            rbFoldersOnUserFolders.Checked = _chief.FolderBase == FolderBase.UserFolders;

            // A stored key missing from the current docgroup list is shown as empty with a null
            // Tag, so pressing OK saves Docgroup as null.
            var alldocgroups = DeloComHelper.GetAllDocgroups();
            if (!string.IsNullOrEmpty(_chief.Docgroup) && alldocgroups.ContainsKey(_chief.Docgroup))
            {
                edtDocgroup.Tag = _chief.Docgroup;
                edtDocgroup.Text = alldocgroups[_chief.Docgroup];
            }
            else
            {
                edtDocgroup.Tag = null;
                edtDocgroup.Text = "";
            }


            // Same lookup rule as the docgroup: a rubrics-folder key not found in the list is
            // cleared and saved as null on OK.
            var allRubrics = DeloComHelper.GetAllRubricFolders();
            if (!string.IsNullOrEmpty(_chief.RubricsFolder) && allRubrics.ContainsKey(_chief.RubricsFolder))
            {
                edtRubriksFolder.Tag = _chief.RubricsFolder;
                edtRubriksFolder.Text = allRubrics[_chief.RubricsFolder];
            }
            else
            {
                edtRubriksFolder.Tag = null;
                edtRubriksFolder.Text = "";
            }


            chbHttpTransport.Checked = _chief.HttpTransport;
            edtPassword.Text = _chief.Password;
            // The blank item comes first, so a null SequrityId matches it in FindIndex below (null
            // == null for int?).
            cmbSecurity.Items.Add(new SecurityItem { Id = null, Name = "" });
            if (!DeloVersionHelper.CheckSupport811(Session.GetValue("DeloVersion")))
            {
                cmbSecurity.Items.AddRange(
                    DeloComHelper.GetAllSecuritys().Select(s => new SecurityItem { Id = s.Key, Name = s.Value })
                        .ToArray());
                // FindIndex gives -1 when no item has the Chief's id; SelectedIndex -1 leaves
                // nothing selected, and btnOk_Click then keeps the old SequrityId.
                cmbSecurity.SelectedIndex = cmbSecurity.Items.Cast<SecurityItem>().ToList().FindIndex(s => s.Id == _chief.SequrityId);
            }
            else
            {
                // In this branch the blank item stays selected, so pressing OK stores a null
                // SequrityId.
                cmbSecurity.SelectedIndex = 0;
                cmbSecurity.Visible = false;
                lblSecurity.Visible = false;
                // Shrinks the form by the gap between the OK row and the hidden combo; with the
                // designer values (531 and 501) that is 30 pixels, and both buttons move up to the
                // combo's row.
                Height -= btnOk.Top - cmbSecurity.Top;
                btnOk.Top = cmbSecurity.Top;
                btnCancel.Top = cmbSecurity.Top;
            }

            // Replaces a null list on the Chief itself, so this happens even if the dialog is
            // cancelled.
            if (_chief.Workers == null)
                _chief.Workers = new List<Worker>();
            foreach (Worker wrk in _chief.Workers)
            {
                AddWorker(wrk);
            }

            edtEmailCopies.Text = _chief.EmailCopies;
            edtMirrorEmails.Text = _chief.MirrorEmails;

            // Disable buttons
            EnableButtons();
        }

        /// <summary>
        /// Skips a worker whose Id is already listed; the subitem order (name, then three flags)
        /// must match the indexes 1 to 3 that btnEdit_Click updates.
        /// </summary>
        private void AddWorker(Worker wrk)
        {
            if (lstWorkers.Items.Cast<ListViewItem>().All(itm => ((Worker)itm.Tag).Id != wrk.Id))
            {
                var li = new ListViewItem(wrk.Name) {Tag = wrk};
                li.SubItems.Add(wrk.SendCollision ? "V" : " ");
                li.SubItems.Add(wrk.ExportLists ? "V" : " ");
                li.SubItems.Add(wrk.HttpTransport ? "V" : " ");
                lstWorkers.Items.Add(li);
            }
        }

        /// <summary>
        /// Edit works on exactly one selected worker, while Remove accepts any non-empty selection.
        /// </summary>
        private void EnableButtons()
        {
            btnEdit.Enabled = lstWorkers.SelectedItems.Count == 1;
            btnRemove.Enabled = lstWorkers.SelectedItems.Count > 0;
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            _chief.Email = edtEmail.Text;
            _chief.ActionResProject = chbActionResProject.Checked;
            _chief.ActionSign = chbActionSign.Checked;
            _chief.ActionVisa = chbActionVisa.Checked;
            _chief.ActionForward = chbActionForward.Checked;
            _chief.WorkerForwardsOnly = chbWorkerForwardsOnly.Checked;
            _chief.DoNotMoveSignedDocuments = chbDoNoteMoveSignedDocuments.Checked;
            _chief.SendControlResolutions = chbSendControlResolutions.Checked;
            _chief.Docgroup = edtDocgroup.Tag as string;
            _chief.HttpTransport = chbHttpTransport.Checked;
            _chief.Password = edtPassword.Text;
            // With no combo selection the previous id is kept rather than cleared.
            _chief.SequrityId = cmbSecurity.SelectedItem != null ? ((SecurityItem)cmbSecurity.SelectedItem).Id : _chief.SequrityId;
            // The worker list is rebuilt in ListView order from each item's Tag.
            _chief.Workers = lstWorkers.Items.Cast<ListViewItem>().Select(itm => (Worker) itm.Tag).ToList();
            // Setting DialogResult does not stop this handler, so the assignments below still run
            // before the dialog closes.
            DialogResult = DialogResult.OK;
            _chief.EmailCopies = edtEmailCopies.Text;
            _chief.MirrorEmails = edtMirrorEmails.Text;
            _chief.DictionariesOrderByName = chbDictionariesOrderByName.Checked;
            _chief.UseFolders = chbUseFolders.Checked;
            // Anything other than the Rubricator button, including neither button checked, is
            // saved as UserFolders.
            _chief.FolderBase = rbFoldersOnRubricator.Checked ? FolderBase.Rubricator : FolderBase.UserFolders;
            _chief.RubricsFolder = edtRubriksFolder.Tag as string;
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
            // The returned map is keyed by department id, with a name/surname pair as the value;
            // null parts become empty strings, and ids already in the list are dropped by
            // AddWorker.
            Dictionary<int, KeyValuePair<string, string>> selectedDepartments = DeloComHelper.SelectDepartments();
            foreach (KeyValuePair<int, KeyValuePair<string, string>> curdep in selectedDepartments)
            {
                var wrk = new Worker {Id = curdep.Key, Name = curdep.Value.Key ?? "", Surname = curdep.Value.Value ?? ""};
                AddWorker(wrk);
            }
        }

        private void btnEdit_Click(object sender, EventArgs e)
        {
            if (lstWorkers.SelectedItems.Count != 1)
                return;

            // After the edit dialog returns OK, the three flag columns are redrawn from the Worker
            // object held in the item's Tag.
            var wrk = lstWorkers.SelectedItems[0].Tag as Worker;
            using (var dlg = new WorkerEditForm(wrk))
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    lstWorkers.SelectedItems[0].SubItems[1].Text = wrk != null && wrk.SendCollision ? "V" : " ";
                    lstWorkers.SelectedItems[0].SubItems[2].Text = wrk != null && wrk.ExportLists ? "V" : " ";
                    lstWorkers.SelectedItems[0].SubItems[3].Text = wrk != null && wrk.HttpTransport ? "V" : " ";
                }
            }
        }

        private void btnRemove_Click(object sender, EventArgs e)
        {
            // Always removes the first selected item, because each removal shrinks SelectedItems.
            while (lstWorkers.SelectedItems.Count > 0)
                lstWorkers.Items.Remove(lstWorkers.SelectedItems[0]);
        }

        private void lstWorkers_SelectedIndexChanged(object sender, EventArgs e)
        {
            EnableButtons();
        }

        private void lstWorkers_DoubleClick(object sender, EventArgs e)
        {
            // Double-click reuses the edit path, whose guard ignores clicks when the selection is
            // not exactly one item.
            btnEdit_Click(sender, e);
        }

        private void btnDocgroup_Click(object sender, EventArgs e)
        {
            // An empty key means nothing was picked, so the current docgroup is kept.
            KeyValuePair<string, string> selectedDocRub = DeloComHelper.SelectDocgroup();
            if (!string.IsNullOrEmpty(selectedDocRub.Key))
            {
                edtDocgroup.Tag = selectedDocRub.Key;
                edtDocgroup.Text = selectedDocRub.Value;
            }
        }

        private void edtDocgroup_KeyPress(object sender, KeyPressEventArgs e)
        {
            // KeyChar 8 is Backspace. The box is read-only, so Backspace or '.' is the only way to
            // clear the choice from the keyboard.
            if (e.KeyChar == 8 || e.KeyChar == '.')
            {
                edtDocgroup.Tag = null;
                edtDocgroup.Text = "";
            }
        }

        private void SetLblEmailText()
        {
            // With HTTP transport the email box holds a user name, so its label changes to match.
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
        /// CheckedChanged fires only when the value changes; a Chief saved without HTTP leaves the
        /// box unchecked and raises no event, so Load applies the label and password state here.
        /// </summary>
        private void ChiefEditForm_Load(object sender, EventArgs e)
        {
            SetLblEmailText();
            SetPasswordEnabled();
        }

        private void btnSelectRubricsFolder_Click(object sender, EventArgs e)
        {
            // Same rule as the docgroup picker: an empty key leaves the current folder unchanged.
            var selectedDocRub = DeloComHelper.SelectRubricsFolder();
            if (!string.IsNullOrEmpty(selectedDocRub.Key))
            {
                edtRubriksFolder.Tag = selectedDocRub.Key;
                edtRubriksFolder.Text = selectedDocRub.Value;
            }
        }

        private void edtRubriksFolder_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Backspace (8) or '.' clears the folder, which is then saved as null on OK.
            if (e.KeyChar == 8 || e.KeyChar == '.')
            {
                edtRubriksFolder.Tag = null;
                edtRubriksFolder.Text = "";
            }
        }
    }
}
