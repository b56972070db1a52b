// Stand-in for the host document system's API (Briraria.Delo.*), which can't be had here:
// XmlValidator checks an XML text against XML schemas given as text.
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Schema;

namespace Briraria.Delo.Common
{
    public class XmlValidator
    {
        private readonly string _targetNamespace;
        private readonly StringBuilder _errors = new StringBuilder();

        public XmlValidator(string targetNamespace)
        {
            _targetNamespace = string.IsNullOrEmpty(targetNamespace) ? null : targetNamespace;
        }

        public string ErrorsText
        {
            get { return _errors.ToString(); }
        }

        public bool Validate(string xml, string[] schemas)
        {
            _errors.Length = 0;
            var settings = new XmlReaderSettings { ValidationType = ValidationType.Schema };
            foreach (var schema in schemas ?? new string[0])
                using (var reader = XmlReader.Create(new StringReader(schema)))
                    settings.Schemas.Add(_targetNamespace, reader);
            settings.ValidationEventHandler += (s, e) => _errors.AppendLine(e.Message);
            try
            {
                using (var reader = XmlReader.Create(new StringReader(xml), settings))
                    while (reader.Read()) { }
            }
            catch (XmlException ex)
            {
                _errors.AppendLine(ex.Message);
            }
            return _errors.Length == 0;
        }
    }
}
