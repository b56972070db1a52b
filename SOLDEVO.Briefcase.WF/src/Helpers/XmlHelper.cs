/*
 * Runs the embedded XSLT stylesheets over XML given as a string or a file path and returns the
 * output as text; it also strips characters that are not allowed in XML. Each transform first
 * calls XsltHelper.CheckXsltDir, so the stylesheet file is on disk and not older than the update
 * date. It then compiles the stylesheet afresh from that directory, fills parameters from a
 * dictionary and writes the result into a string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;
using log4net;

namespace SOLDEVO.Briefcase.WF.Helpers
{
    public class XmlHelper
    {
        private readonly string _xlstDir;
        /// <summary>
        /// On every transform, files in the directory last written before this moment are rewritten
        /// from the embedded content.
        /// </summary>
        private readonly DateTime _updateDate;

        public XmlHelper(string xlstDir, DateTime updateDate)
        {
            _xlstDir = xlstDir;
            _updateDate = updateDate;
        }

        public string TransformContentToString(string xmlContent,
            XsltHelper.XsltItem xsltItem,
            IDictionary xsltArgs
            )
        {
            // Must run before Load below, which reads the stylesheet from disk.
            XsltHelper.CheckXsltDir(_xlstDir, _updateDate);
            // Null or empty input is replaced by an empty root element, so the stylesheet still
            // runs and produces its output for no data.
            xmlContent = string.IsNullOrEmpty(xmlContent) ? new XElement("root").ToString() : xmlContent;
            string resultXml;

            XsltArgumentList xsltArgsList = new XsltArgumentList();
            if (xsltArgs != null)
            {
                foreach (DictionaryEntry item in xsltArgs)
                {
                    // Each parameter is added in the empty namespace under its key's text; a null
                    // value is passed as an empty string.
                    xsltArgsList.AddParam(item.Key.ToString(), string.Empty, (item.Value) ?? string.Empty);
                }
            }

            XslCompiledTransform xslCompiledTransform = new XslCompiledTransform();
            xslCompiledTransform.Load(Path.Combine(_xlstDir, xsltItem.FileName));

            using (StringWriter textWriter = new StringWriter())
            {
                using (StringReader input = new StringReader(xmlContent))
                {
                    using (XmlReader reader = XmlReader.Create(input))
                    {
                        xslCompiledTransform.Transform(reader, xsltArgsList, textWriter);
                        resultXml = textWriter.ToString();
                    }
                }
            }

            return resultXml;
        }

        public string TransformFileToString(string docInfoXmlpath,
            XsltHelper.XsltItem xsltItem,
            IDictionary xsltArgs
            )
        {
            XsltHelper.CheckXsltDir(_xlstDir, _updateDate);
            string resultXml;

            XsltArgumentList xsltArgsList = new XsltArgumentList();
            if (xsltArgs != null)
            {
                foreach (DictionaryEntry item in xsltArgs)
                {
                    xsltArgsList.AddParam(item.Key.ToString(), string.Empty, (item.Value) ?? string.Empty);
                }
            }

            XslCompiledTransform xslCompiledTransform = new XslCompiledTransform();
            xslCompiledTransform.Load(Path.Combine(_xlstDir, xsltItem.FileName));

            using (StringWriter textWriter = new StringWriter())
            {
                // Here the transform opens the path itself; unlike the string variant, there is no
                // substitute for missing or empty input.
                xslCompiledTransform.Transform(docInfoXmlpath, xsltArgsList, textWriter);
                resultXml = textWriter.ToString();
            }

            return resultXml;
        }

        public static string RemoveControlCharacters(string inString)
        {
            if (inString == null) return null;

            StringBuilder newString = new StringBuilder();
            foreach (char ch in inString)
            {
                if ((ch >= '\u0020' && ch <= '\ud7ff') || (ch >= '\ue000' && ch <= '\ufffd') || ch == '\t' || ch == '\n' || ch == '\r')
                    newString.Append(ch);
            }

            return newString.ToString();
        }
    }
}
