// Stand-in for the document system's COM head "Eapi.Head" (ProgID), which the setup wizard's pickers
// reach by late binding. Mono can't activate COM, so the wizard falls back to this managed class.
// It serves the vocabularies from the document system stand-in's data file; Select "Many"/"One" shows a plain picker.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Briraria.Delo.Common;

namespace Eapi
{
	public class Head
	{
		private bool _opened;

		public string IniFile { get; private set; }

		public void LoadSettings(string iniFile)
		{
			if (!System.IO.File.Exists(iniFile))
				throw new System.IO.FileNotFoundException("Settings file not found", iniFile);
			IniFile = iniFile;
		}

		public void OpenWithParams(string login, string password)
		{
			// a user of the document system (USER_CL.ORACLE_ID); the stand-in's data holds no passwords
			var doc = Store.ForAlias("Eapi.Head").Committed();
			if (!Briraria.Delo.Common.Rows.Of(doc, "USER_CL").Any(u => u.Get("DELETED") != "1" && string.Equals(u.Get("ORACLE_ID"), login, StringComparison.OrdinalIgnoreCase)))
				throw new UnauthorizedAccessException(string.Format("Пользователь '{0}' не найден", login));
			_opened = true;
		}

		public void Close()
		{
			_opened = false;
		}

		public ResultSet GetResultSet()
		{
			CheckOpened();
			return new ResultSet();
		}

		public Criterion GetCriterion(string kind)
		{
			CheckOpened();
			return new Criterion { Kind = kind };
		}

		public Row GetRow(string vocabulary, int isn)
		{
			CheckOpened();
			return Data.Rows(vocabulary).FirstOrDefault(r => r.ISN == isn);
		}

		private void CheckOpened()
		{
			if (!_opened)
				throw new InvalidOperationException("Head is not opened");
		}
	}

	public class Criterion
	{
		public string Kind { get; set; }
		public string Vocabulary { get; set; }
		public string Select { get; set; }
		public string Deleted { get; set; }
		public string Base { get; set; }
		public string ItemType { get; set; }
	}

	public class ResultSet
	{
		private List<Row> _rows = new List<Row>();

		public object Source { get; set; }
		public bool Locked { get; set; }

		public int Count
		{
			get { return _rows.Count; }
		}

		public Row this[int index]
		{
			get { return _rows[index]; }
		}

		/// <summary>
		/// Loads the criterion's vocabulary; "Many"/"One" let the user pick from it (Cancel gives none).
		/// </summary>
		public void Fill()
		{
			var criterion = (Criterion)Source;
			var rows = Data.Rows(criterion.Vocabulary).Where(r => criterion.ItemType != "Node" || r.ISNODE).ToList();
			_rows = criterion.Select == "Many" || criterion.Select == "One" ? Pick(rows, criterion.Select == "Many") : rows;
		}

		private static List<Row> Pick(List<Row> rows, bool many)
		{
			using (var form = new Form { Text = "Выбор из справочника", ClientSize = new Size(360, 300), StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false, MinimizeBox = false, MaximizeBox = false })
			{
				var list = new ListBox { Name = "lstItems", Location = new Point(8, 8), Size = new Size(344, 250), SelectionMode = many ? SelectionMode.MultiExtended : SelectionMode.One };
				list.Items.AddRange(rows.Cast<object>().ToArray());
				var ok = new Button { Text = "OK", Location = new Point(196, 266), DialogResult = DialogResult.OK };
				var cancel = new Button { Text = "Отмена", Location = new Point(277, 266), DialogResult = DialogResult.Cancel };
				form.Controls.AddRange(new Control[] { list, ok, cancel });
				form.AcceptButton = ok;
				form.CancelButton = cancel;
				return form.ShowDialog() == DialogResult.OK ? list.SelectedItems.Cast<Row>().ToList() : new List<Row>();
			}
		}
	}

	public class Row
	{
		public int ISN { get; set; }
		public string DCODE { get; set; }
		public string NAME { get; set; }
		public string SURNAME { get; set; }
		public string POST { get; set; }
		public bool ISNODE { get; set; }
		public int RCKIND { get; set; }
		public Row PARENT { get; set; }
		public Row DEPDL { get; set; }

		public override string ToString()
		{
			return NAME;
		}
	}

	/// <summary>
	/// The vocabularies, read from the document system stand-in's data file (DeloWF.DataFile): officials
	/// (DEPARTMENT), doc groups, rubrics, users, visa kinds, link types and securities. Deleted rows are left out.
	/// </summary>
	internal static class Data
	{
		public static IEnumerable<Row> Rows(string vocabulary)
		{
			var doc = Store.ForAlias("Eapi.Head").Committed();
			switch (vocabulary.ToUpperInvariant())
			{
				case "DEPARTMENT": return Tree(doc, "DEPARTMENT");
				case "DOCGROUP": return Tree(doc, "DOCGROUP_CL");
				case "RUBRIC": return Tree(doc, "RUBRIC_CL");
				case "USER":
					var deps = Tree(doc, "DEPARTMENT");
					return Flat(doc, "USER_CL", "ISN_LCLASSIF", (r, e) => r.DEPDL = deps.FirstOrDefault(d => d.DCODE == e.Get("DUE_DEP")));
				case "VISAKIND": return Flat(doc, "VISA_TYPE_CL", "ISN_LCLASSIF", null);
				case "LINK": return Flat(doc, "LINK_CL", "ISN_LCLASSIF", null);
				case "SECURITY": return Flat(doc, "SECURITY_CL", "SECURLEVEL", null);
				default: throw new ArgumentException("Unknown vocabulary " + vocabulary);
			}
		}

		private static List<Row> Flat(XDocument doc, string table, string isn, Action<Row, XElement> fill)
		{
			var rows = new List<Row>();
			foreach (var e in Briraria.Delo.Common.Rows.Of(doc, table).Where(e => e.Get("DELETED") != "1"))
			{
				var row = new Row { ISN = e.Int(isn) ?? 0, DCODE = e.Get("DUE"), NAME = e.Get("CLASSIF_NAME"), SURNAME = e.Get("SURNAME"), POST = e.Get("DUTY"), RCKIND = e.Int("RC_TYPE") ?? 0 };
				if (fill != null)
					fill(row, e);
				rows.Add(row);
			}
			return rows;
		}

		/// <summary>
		/// A tree vocabulary: a row is a node (folder) when IS_NODE is 0, or, where IS_NODE is missing, when it has children.
		/// </summary>
		private static List<Row> Tree(XDocument doc, string table)
		{
			var elements = Briraria.Delo.Common.Rows.Of(doc, table).Where(e => e.Get("DELETED") != "1").ToList();
			var rows = Flat(doc, table, "ISN_NODE", null);
			for (int i = 0; i < rows.Count; i++)
			{
				var high = elements[i].Get("ISN_HIGH_NODE");
				rows[i].PARENT = high == null ? null : rows.FirstOrDefault(r => r.ISN.ToString() == high);
				var isNode = elements[i].Get("IS_NODE");
				rows[i].ISNODE = isNode == null ? elements.Any(e => e.Get("ISN_HIGH_NODE") == elements[i].Get("ISN_NODE")) : isNode == "0";
			}
			return rows;
		}
	}
}
