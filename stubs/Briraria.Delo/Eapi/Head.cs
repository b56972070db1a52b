// Stand-in for the document system's COM head "Eapi.Head" (ProgID), which the setup wizard's pickers
// reach by late binding. Mono can't activate COM, so the wizard falls back to this managed class.
// It serves the vocabularies from a small in-memory set; Select "Many"/"One" shows a plain picker.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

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
			if (string.IsNullOrEmpty(login))
				throw new UnauthorizedAccessException("Login is empty");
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
	/// The vocabularies: departments (officials), doc groups, rubrics, users, visa kinds, link types, securities.
	/// </summary>
	internal static class Data
	{
		private static readonly Dictionary<string, List<Row>> Vocabularies = Build();

		public static IEnumerable<Row> Rows(string vocabulary)
		{
			List<Row> rows;
			return Vocabularies.TryGetValue(vocabulary.ToUpperInvariant(), out rows) ? rows : Enumerable.Empty<Row>();
		}

		private static Dictionary<string, List<Row>> Build()
		{
			var org = new Row { ISN = 1, DCODE = "0.", NAME = "Организация", ISNODE = true };
			var board = new Row { ISN = 2, DCODE = "0.1.", NAME = "Дирекция", ISNODE = true, PARENT = org };
			var deps = new List<Row>
			{
				org, board,
				new Row { ISN = 11, DCODE = "0.1.1", NAME = "Иванов И.И. - Генеральный директор", SURNAME = "Иванов И.И.", POST = "Генеральный директор", PARENT = board },
				new Row { ISN = 12, DCODE = "0.1.2", NAME = "Петров П.П. - Заместитель генерального директора", SURNAME = "Петров П.П.", POST = "Заместитель генерального директора", PARENT = board },
				new Row { ISN = 13, DCODE = "0.2", NAME = "Сидорова А.В. - Помощник руководителя", SURNAME = "Сидорова А.В.", POST = "Помощник руководителя", PARENT = org },
			};
			var groups = new Row { DCODE = "0.", NAME = "Группы документов", ISNODE = true };
			var docGroups = new List<Row>
			{
				groups,
				new Row { DCODE = "0.1", NAME = "Входящие", RCKIND = 1, PARENT = groups },
				new Row { DCODE = "0.2", NAME = "Исходящие", RCKIND = 3, PARENT = groups },
				new Row { DCODE = "0.3", NAME = "Письма граждан", RCKIND = 2, PARENT = groups },
			};
			var rubricRoot = new Row { DCODE = "0.", NAME = "Рубрикатор", ISNODE = true };
			var finance = new Row { DCODE = "0.1.", NAME = "Финансы", ISNODE = true, PARENT = rubricRoot };
			var rubrics = new List<Row>
			{
				rubricRoot, finance,
				new Row { DCODE = "0.1.1", NAME = "Бюджет", PARENT = finance },
				new Row { DCODE = "0.2", NAME = "Кадры", PARENT = rubricRoot },
			};
			var users = new List<Row>
			{
				new Row { ISN = 101, NAME = "ivanov", DEPDL = deps[2] },
				new Row { ISN = 102, NAME = "petrov", DEPDL = deps[3] },
				new Row { ISN = 103, NAME = "admin" },
			};
			return new Dictionary<string, List<Row>>
			{
				{ "DEPARTMENT", deps },
				{ "DOCGROUP", docGroups },
				{ "RUBRIC", rubrics },
				{ "USER", users },
				{ "VISAKIND", new List<Row> { new Row { ISN = 1, NAME = "Согласовано" }, new Row { ISN = 2, NAME = "Не согласовано" } } },
				{ "LINK", new List<Row> { new Row { ISN = 1, NAME = "Во исполнение" }, new Row { ISN = 2, NAME = "В ответ на" }, new Row { ISN = 3, NAME = "Связан" } } },
				{ "SECURITY", new List<Row> { new Row { ISN = 1, NAME = "Общий" }, new Row { ISN = 2, NAME = "ДСП" } } },
			};
		}
	}
}
