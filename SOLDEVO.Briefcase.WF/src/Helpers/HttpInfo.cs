/*
 * Holds one HTTP message as an XML-serializable object: entity details, user and mail text, a
 * message type and attached files. Date is kept in local time and reaches XML through a round-trip
 * string surrogate. Binary payloads, the request and full file paths are XmlIgnore and never
 * serialized. AddFilesFromDirectory fills Files and FilesFullNames from a folder, keeping only
 * files the export passport lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.WF.DeloExport;
using SOLDEVO.Briefcase.WF.Types;
using SOLDEVO.Briefcase.WF.Types.Events;
using SOLDEVO.Briefcase.Common.AdditionalTypes;

namespace SOLDEVO.Briefcase.WF.Helpers
{
    [Serializable]
    public class HttpInfo
    {
        private DateTime _date;

        public HttpInfo() { }

        /// <summary>
        /// InfoType is derived from the name through HttpHelper, while Files and FilesFullNames
        /// stay null.
        /// </summary>
        public HttpInfo(string infoName)
        {
            InfoType = HttpHelper.InfoTypeFromString(infoName);
        }

        #region Xml surrogates

        [XmlIgnore]
        public DateTime Date
        {
            get { return _date; }
            // A UTC value is converted to local time; any other value is marked Local as it is.
            set { _date = value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : DateTime.SpecifyKind(value, DateTimeKind.Local); }
        }

        [XmlAttribute("Date")]
        public string _xmlSurrogateDate
        {
            // Once Date has been set it is Local, so ToLocalTime leaves it unchanged, and the "O"
            // format writes it with its offset so it can be read back.
            get { return Date.ToLocalTime().ToString("O"); }
            // A string with an offset parses to local time, while one without an offset comes back
            // Unspecified and the Date setter marks it Local without changing its clock value.
            set { Date = DateTime.Parse(value); }
        }

        #endregion

        [XmlAttribute]
        public string Id { get; set; }

        #region Fields

        [XmlAttribute]
        public string Key { get; set; }

        #endregion

        [XmlAttribute]
        public string EntityNum { get; set; }

        [XmlAttribute]
        public DateTime EntityDate { get; set; }

        [XmlAttribute]
        public string Annotation { get; set; }

        [XmlAttribute]
        public string EventType { get; set; }

        [XmlIgnore]
        public IList<byte[]> Data { get; set; }

        [XmlIgnore]
        public IList<string> DataFileName { get; set; }

        [XmlIgnore]
        public Request Request { get; set; }

        public string UserName { get; set; }

        public string UserAddress { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        /// <summary>
        /// Определяет типом сообщения
        /// </summary>
        public InfoType InfoType { get; set; }

        /// <summary>
        /// Список файлов. Ссылки на файлы передаются в Request
        /// </summary>
        public List<HttpFile> Files { get; set; }

        [XmlIgnore]
        public List<string> FilesFullNames { get; set; }

        [XmlElement("HttpInfo")]
        public string InfoData { get; set; }

        /// <summary>
        /// Files and FilesFullNames must already be non-null. Only top-level files are scanned,
        /// each kept file adds one entry to both lists at the same index, and Title and Checksum
        /// are left unset.
        /// </summary>
        public void AddFilesFromDirectory(string[] reservedFileNames, IEnumerable<string> possibleExtensions, string directory, ExportInfo passport)
        {
            var files = System.IO.Directory.GetFiles(directory);
            foreach (var file in files)
            {
                var fInfo = new System.IO.FileInfo(file);

                // Skips PDFs whose lower-cased name ends in "]-comments.pdf".
                if (fInfo.Extension.ToLower() == ".pdf" && fInfo.Name.ToLower().EndsWith("]-comments.pdf"))
                {
                    continue;
                }

                // If the passport or any level down to its resources is missing, every file is
                // skipped; otherwise a file is kept only when some resource's UniqueName matches
                // its name, ignoring case.
                if (passport == null || passport.Header == null || passport.Header.ResourceList == null
                    ||            passport.Header.ResourceList.Resource == null ||
                    passport.Header.ResourceList.Resource.All(r => !string.Equals(r.UniqueName, fInfo.Name, StringComparison.CurrentCultureIgnoreCase)))
                {
                    continue;
                }

                Files.Add(new HttpFile { Name = fInfo.Name, Size = (ulong)fInfo.Length });
                FilesFullNames.Add(file);
            }
        }
    }
}
