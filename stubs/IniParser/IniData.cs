// Stand-in for the older ini-parser API in which IniData stood in the IniParser namespace (the setup
// wizard reads Office.ini through it). It wraps ini-parser-netstandard's IniParser.Model.IniData.
using IniParser.Model;

namespace IniParser
{
	public class IniData
	{
		private readonly Model.IniData _data;

		public IniData(Model.IniData data)
		{
			_data = data;
		}

		/// <summary>
		/// Keys of a section (null when there is no such section).
		/// </summary>
		public KeyDataCollection this[string sectionName]
		{
			get { return _data[sectionName]; }
		}

		public static implicit operator IniData(Model.IniData data)
		{
			return new IniData(data);
		}
	}
}
