/*
 * Modal dialog that edits the caller's list of link type names in a list box: Add merges names
 * picked through DeloComHelper.SelectLinkTypes, and Remove drops the selected ones. Only OK copies
 * the list box back into the caller's list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SOLDEVO.Briefcase.Setup.Helpers;

namespace SOLDEVO.Briefcase.Setup.Dlg
{
	/// <summary>
	/// Выбор типов ссылок, по которым отправляются связанные документы. Переданный список
	/// изменяется только по OK.
	/// </summary>
	public class LinkTypesChooseForm : Form
	{
		private readonly List<string> _linkTypes;
		private readonly ListBox lstLinkTypes;
		private readonly Button btnAdd;
		private readonly Button btnRemove;
		private readonly Button btnOk;
		private readonly Button btnCancel;

		public LinkTypesChooseForm(List<string> linkTypes)
		{
			_linkTypes = linkTypes;
			lstLinkTypes = new ListBox { Name = "lstLinkTypes", Location = new Point(12, 12), Size = new Size(230, 160), SelectionMode = SelectionMode.MultiExtended };
			btnAdd = new Button { Name = "btnAdd", Location = new Point(250, 12), Size = new Size(75, 23), Text = "Добавить" };
			btnRemove = new Button { Name = "btnRemove", Location = new Point(250, 41), Size = new Size(75, 23), Text = "Удалить" };
			// With DialogResult set on these buttons, either click closes the dialog with that
			// result.
			btnOk = new Button { Name = "btnOk", Location = new Point(169, 182), Size = new Size(75, 23), Text = "OK", DialogResult = DialogResult.OK };
			btnCancel = new Button { Name = "btnCancel", Location = new Point(250, 182), Size = new Size(75, 23), Text = "Отмена", DialogResult = DialogResult.Cancel };
			btnAdd.Click += btnAdd_Click;
			btnRemove.Click += btnRemove_Click;
			btnOk.Click += btnOk_Click;
			Controls.AddRange(new Control[] { lstLinkTypes, btnAdd, btnRemove, btnOk, btnCancel });
			// The items are copied, so edits stay in the list box until OK.
			lstLinkTypes.Items.AddRange(linkTypes.Cast<object>().ToArray());
			AcceptButton = btnOk;
			CancelButton = btnCancel;
			ClientSize = new Size(337, 217);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Типы ссылок";
		}

		private void btnAdd_Click(object sender, EventArgs e)
		{
			// Only the dictionary values are used; empty names and names already listed are
			// skipped, so Add never creates a duplicate.
			foreach (var name in DeloComHelper.SelectLinkTypes().Values)
			{
				if (!string.IsNullOrEmpty(name) && !lstLinkTypes.Items.Contains(name))
					lstLinkTypes.Items.Add(name);
			}
		}

		private void btnRemove_Click(object sender, EventArgs e)
		{
			// Always removes the first selected item, because each removal changes SelectedItems
			// and a foreach over it would fail.
			while (lstLinkTypes.SelectedItems.Count > 0)
				lstLinkTypes.Items.Remove(lstLinkTypes.SelectedItems[0]);
		}

		private void btnOk_Click(object sender, EventArgs e)
		{
			// Cleared and refilled in place so the caller's own reference sees the new contents;
			// Cast<string> holds because only strings are ever added.
			_linkTypes.Clear();
			_linkTypes.AddRange(lstLinkTypes.Items.Cast<string>());
		}
	}
}
