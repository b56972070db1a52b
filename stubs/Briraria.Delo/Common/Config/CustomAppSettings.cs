// Stand-in for the host document system's API (Briraria.Delo.*), which can't be had here:
// the "CustomAppSettings" configuration section, a list of <add key="..." value="..."/> lines.
// Declare it with <section name="CustomAppSettings" type="Briraria.Delo.Common.Config.CustomAppSettings, Briraria.Delo"/>.
using System.Collections.Generic;
using System.Configuration;
using System.Xml;

namespace Briraria.Delo.Common.Config
{
    public class CustomAppSettings : ConfigurationSection
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        protected override void DeserializeSection(XmlReader reader)
        {
            var doc = new XmlDocument();
            doc.Load(reader);
            foreach (XmlElement add in doc.DocumentElement.SelectNodes("add"))
                _values[add.GetAttribute("key")] = add.GetAttribute("value");
        }

        /// <summary>The value of a setting; a missing one is an error.</summary>
        public string GetConfigValue(string name)
        {
            string value;
            if (!_values.TryGetValue(name, out value))
                throw AppTrace.Err("В секции CustomAppSettings нет параметра {0}.", name);
            return value;
        }

        public string GetConfigValue(string name, string defaultValue)
        {
            string value;
            return _values.TryGetValue(name, out value) ? value : defaultValue;
        }

        /// <summary>The process's own CustomAppSettings section (null when its config has none).</summary>
        internal static CustomAppSettings Current
        {
            get { return ConfigurationManager.GetSection("CustomAppSettings") as CustomAppSettings; }
        }
    }
}
