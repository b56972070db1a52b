/*
 * Lets the user build the list of chiefs, each with action flags and a flag for sending an
 * initializing message, and writes that list back to the session. LoadSession deserializes the
 * "ChiefSettings" XML and the "InitializingChiefs" id list from the session, pairs them into
 * ChiefItem objects and adds one list row per item through AddChief. Each row keeps its ChiefItem
 * in Tag, and that Tag is the state the button handlers change and that SaveSession and CanNext
 * read back in row order. Sub-items 1 to 7 of a row show the flags as "V" or a space.
 */
namespace SOLDEVO.Briefcase.Setup.Wizard
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Forms;
    using System.Xml;
    using Common;
    using Common.Properties;
    using SOLDEVO.Briefcase.Setup.Dlg;
    using SOLDEVO.Briefcase.Setup.Helpers;
    using Wizard.Helpers;

    public partial class ChiefsPage : StepWizardPage
    {
        /// <summary>
        /// Pairs a chief with its initializing-message flag; the flag is stored in the session
        /// apart from the chief, as a list of chief ids.
        /// </summary>
        internal class ChiefItem
        {
            public Chief Chief { get; set; }
            public bool SendingOfInitializingMessage { get; set; }
        }

        public ChiefsPage()
        {
            this.InitializeComponent();
        }

        public override void LoadSession()
        {
            base.LoadSession();
            this.lblTopHeader.Text = Resources.ChiefsPage_LoadSession_Chiefs_List;
            this.lblTopComment.Text = Resources.ChiefsPage_LoadSession_Chiefs_Comment;
            var xmlDocument = new XmlDocument();
            // Setting the stored XML as the inner XML of a temporary element lets FirstChild hand
            // the serialized list root to the deserializer.
            var chiefSettingsNode = xmlDocument.CreateNode(XmlNodeType.Element, @"ChiefSettingsXml", "");
            chiefSettingsNode.InnerXml = Session.GetValue("ChiefSettings");
            var chiefSettingsXml = Serializer.DeserializeFromXmlNode<List<Chief>>(chiefSettingsNode.FirstChild);
            List<int> initializingChiefs;
            if (!string.IsNullOrEmpty(Session.GetValue("InitializingChiefs")))
            {
                var initializingChiefsXmlDocument = new XmlDocument();
                var initializingChiefsNode =
                    initializingChiefsXmlDocument.CreateNode(XmlNodeType.Element, @"InitializingChiefsXml", "");
                initializingChiefsNode.InnerXml = Session.GetValue("InitializingChiefs");
                initializingChiefs = Serializer.DeserializeFromXmlNode<List<int>>(initializingChiefsNode.FirstChild);
            }
            else
            {
                // With no saved id list, a LoadDll operation marks every loaded chief for the
                // initializing message; any other operation marks none.
                initializingChiefs = OperationHelper.CurrentOperationId ==
                                     OperationHelper.OperationId.LoadDll
                    ? chiefSettingsXml.Select(c => c.Id).ToList()
                    : new List<int>();
            }
            var items = chiefSettingsXml
                .Select(c => new ChiefItem {Chief = c, SendingOfInitializingMessage = initializingChiefs.Contains(c.Id)})
                .ToList();
            // AddChief skips ids already listed, so if the stored settings repeat an id, only the
            // first such chief gets a row.
            foreach (var chf in items)
            {
                this.AddChief(chf);
            }

            // Nothing is selected right after loading, so this disables edit, remove and the
            // message toggle.
            this.EnableButtons();
        }

        public override void SaveSession()
        {
            base.SaveSession();

            // Every Tag is cast to ChiefItem, which holds for rows added through AddChief.
            var list = this.lstChiefs.Items.Cast<ListViewItem>().Select(itm => (ChiefItem)itm.Tag).ToList();
            Session.SetValue("ChiefSettings", Serializer.SerializeToXml(list.Select(c => c.Chief).ToList()));
            // Only flagged chiefs go into the id list; for example, rows with ids 5 (flagged) and
            // 7 (not flagged) save chiefs 5 and 7 but ids [5] only.
            Session.SetValue("InitializingChiefs", Serializer.SerializeToXml(list.Where(c => c.SendingOfInitializingMessage).Select(c => c.Chief.Id).ToList()));
        }

        /// <summary>
        /// Validation errors arrive as exceptions; their message is shown as a warning under the
        /// session's dialog caption, and returning false keeps the wizard on this page.
        /// </summary>
        public override bool CanNext()
        {
            try
            {
                var list = this.lstChiefs.Items.Cast<ListViewItem>().Select(itm => ((ChiefItem)itm.Tag).Chief)
                            .ToList();
                ChiefListValidator.Validate(list);
                return true;
            }
            catch (Exception exception)
            {
                MessageBoxHelper.ShowWarning(Session.GetValue("DialogCaption"), exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Sub-items are added in the order Р, В, П, О, Н, Т, И, so they sit at indexes 1 to 7, the
        /// indexes btnEdit_Click and the message toggle write to.
        /// </summary>
        private void AddChief(ChiefItem chf)
        {
            // All returns true when no row holds this chief id, which includes an empty list, and
            // only then is a row added.
            var present =
                this.lstChiefs.Items.Cast<ListViewItem>().All(itm => ((ChiefItem)itm.Tag).Chief.Id != chf.Chief.Id);
            if (!present)
            {
                return;
            }
            var li = new ListViewItem(chf.Chief.Name) { Tag = chf };
            li.SubItems.Add(chf.Chief.ActionResProject ? "V" : " ");
            li.SubItems.Add(chf.Chief.ActionVisa ? "V" : " ");
            li.SubItems.Add(chf.Chief.ActionSign ? "V" : " ");
            li.SubItems.Add(chf.Chief.ActionForward ? "V" : " ");
            li.SubItems.Add(chf.Chief.DoNotMoveSignedDocuments ? "V" : " ");
            li.SubItems.Add(chf.Chief.HttpTransport ? "V" : " ");
            li.SubItems.Add(chf.SendingOfInitializingMessage ? "V" : " ");
            this.lstChiefs.Items.Add(li);
        }

        /// <summary>
        /// Edit needs exactly one selected row; remove and the message toggle work on any non-empty
        /// selection.
        /// </summary>
        private void EnableButtons()
        {
            this.btnEdit.Enabled = this.lstChiefs.SelectedItems.Count == 1;
            this.btnRemove.Enabled = this.lstChiefs.SelectedItems.Count > 0;
            this.btnSendingOfInitializingMessage.Enabled = this.lstChiefs.SelectedItems.Count > 0;
        }

        /// <summary>
        /// Each selected department becomes a chief whose id is the department key, with null name
        /// parts replaced by empty strings, three actions switched on and the initializing message
        /// marked; departments already listed are skipped by AddChief.
        /// </summary>
        private void btnAdd_Click(object sender, EventArgs e)
        {
            var deps = DeloComHelper.SelectDepartments();
            foreach (var d in deps)
            {
                var chf =
                    new ChiefItem
                    {
                        Chief =
                            new Chief
                            {
                                Id = d.Key,
                                ActionResProject = true,
                                ActionVisa = true,
                                ActionSign = true,
                                Name = d.Value.Key ?? "",
                                Surname = d.Value.Value ?? ""
                            },
                        SendingOfInitializingMessage = true
                    };
                this.AddChief(chf);
            }
        }

        /// <summary>
        /// The form gets the same Chief object the row's Tag holds, so after OK only the texts of
        /// flag columns 1 to 6 are redrawn from it.
        /// </summary>
        private void btnEdit_Click(object sender, EventArgs e)
        {
            if (this.lstChiefs.SelectedItems.Count != 1)
            {
                return;
            }
            var tg = this.lstChiefs.SelectedItems[0].Tag as ChiefItem;
            if (tg == null)
            {
                return;
            }
            Chief c = tg.Chief;
            using (var frm = new ChiefEditForm(c))
            {
                if (frm.ShowDialog() != DialogResult.OK)
                {
                    return;
                }
                this.lstChiefs.SelectedItems[0].SubItems[1].Text = c.ActionResProject ? "V" : " ";
                this.lstChiefs.SelectedItems[0].SubItems[2].Text = c.ActionVisa ? "V" : " ";
                this.lstChiefs.SelectedItems[0].SubItems[3].Text = c.ActionSign ? "V" : " ";
                this.lstChiefs.SelectedItems[0].SubItems[4].Text = c.ActionForward ? "V" : " ";
                this.lstChiefs.SelectedItems[0].SubItems[5].Text = c.DoNotMoveSignedDocuments ? "V" : " ";
                this.lstChiefs.SelectedItems[0].SubItems[6].Text = c.HttpTransport ? "V" : " ";
            }
        }

        /// <summary>
        /// Removing the first selected row shrinks SelectedItems, so the loop ends once every
        /// selected row is gone.
        /// </summary>
        private void btnRemove_Click(object sender, EventArgs e)
        {
            while (this.lstChiefs.SelectedItems.Count > 0)
            {
                this.lstChiefs.Items.Remove(this.lstChiefs.SelectedItems[0]);
            }
        }

        private void lstChiefs_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.EnableButtons();
        }

        /// <summary>
        /// Reuses the edit handler, which does nothing unless exactly one row is selected.
        /// </summary>
        private void lstChiefs_DoubleClick(object sender, EventArgs e)
        {
            this.btnEdit_Click(sender, e);
        }

        private void btnSendingOfInitializingMessage_Click(object sender, EventArgs e)
        {
            if (this.lstChiefs.SelectedItems.Count == 0)
            {
                return;
            }
            // The first selected row decides the new value, and every selected row gets it; for
            // example, if the first row is marked and the second is not, both end up unmarked.
            var newValue = !((ChiefItem)this.lstChiefs.SelectedItems[0].Tag).SendingOfInitializingMessage;
            foreach (ListViewItem item in this.lstChiefs.SelectedItems)
            {
                var tag = item.Tag as ChiefItem;
                if (tag != null)
                {
                    tag.SendingOfInitializingMessage = newValue;
                }
                item.SubItems[7].Text = newValue ? "V" : " ";
            }
        }
    }
}
