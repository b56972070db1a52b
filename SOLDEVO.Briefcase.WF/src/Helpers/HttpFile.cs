/*
 * Describes one attached file by size, name, title and checksum, each written as an XML attribute
 * by XmlSerializer.
 */
using System.Xml.Serialization;

namespace SOLDEVO.Briefcase.WF.Helpers
{
    [System.Serializable]
    public class HttpFile
    {   
        [XmlAttribute]
        public ulong Size { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Title { get; set; }

        /// <summary>
        /// Контрольная сумма файла 
        /// </summary>
        [XmlAttribute]
        public string Checksum { get; set; }
    }
}
