/*
 * Extension and static helpers turn objects into XML with XmlSerializer, writing to a file, a
 * string or an XmlNode, and read them back from a string, a file or a node. In-memory paths write
 * into a MemoryStream, rewind it, then read or load from the start. Only SerializeToFile builds
 * its serializer from the object's runtime type; the generic methods use typeof(T). Deserializing
 * from a file or a node goes through an XmlTextReader with no resolver.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using log4net;

namespace SOLDEVO.Briefcase.Common
{
    /// <summary>
    /// Сериализатор/десериализатор объектов в/из XML.
    /// </summary>
    public static class Serializer
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(Serializer));

        /// <summary>
        /// Сериализует сообщение в XML.
        /// </summary>
        /// <param name="o">сообщение для сериализации в XML.</param>
        public static void SerializeToFile(this object o, string filename)
        {
            try
            {
                using (var writer = XmlWriter.Create(filename))
                {
                    // The serializer is built for the runtime type; a null o makes GetType throw
                    // here, and the catch below handles that case.
                    var serializer = new XmlSerializer(o.GetType());
                    serializer.Serialize(writer, o);
                }
            }
            catch (Exception ex)
            {
                // Logs the failure and the offending type name (or "null"), then rethrows with the
                // stack intact.
                Logger.Error(ex.Message, ex);
                Logger.Debug(o != null ? o.GetType().FullName : "null");
                throw;
            }
        }

        /// <summary>
        /// Сериализует сообщение в строку XML.
        /// </summary>
        /// <param name="t">объект для сериализации</param>
        public static string SerializeToXml<T>(this T t)
        {
            // Reuses SerializeToXmlNode, so the result is the root element's markup without the
            // XML declaration.
            return SerializeToXmlNode(t).OuterXml;
        }

        public static void SerializeToXml<T>(this T t, string path)
        {
            var serializer = new XmlSerializer(typeof(T));
            using (TextWriter writer = new StreamWriter(path))
                serializer.Serialize(writer, t);
        }

        /// <summary>
        /// Сериализует сообщение в XML.
        /// </summary>
        /// <param name="t">объект для сериализации.</param>
        public static string Serialize<T>(this T t)
        {
            // Built for the static type T, not the runtime type of t.
            var xmlSerializer = new XmlSerializer(typeof(T));

            using (Stream ms = new MemoryStream())
            using (TextWriter writer = new StreamWriter(ms))
            {
                xmlSerializer.Serialize(writer, t);
                // Rewinds so the reader below sees everything the serializer wrote.
                ms.Seek(0, SeekOrigin.Begin);

                using (TextReader reader = new StreamReader(ms))
                    return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Сериализует сообщение в XML.
        /// </summary>
        /// <param name="t">объект для сериализации.</param>
        public static XmlNode SerializeToXmlNode<T>(this T t)
        {
            var doc = new XmlDocument();
            var xmlSerializer = new XmlSerializer(typeof(T));

            using (var ms = new MemoryStream())
            using (var writer = new StreamWriter(ms))
            {
                xmlSerializer.Serialize(writer, t);
                ms.Seek(0, SeekOrigin.Begin);
                doc.Load(ms);
                // Index 0 is the XML declaration that serialization to a TextWriter writes, so
                // index 1 is the root element.
                return doc.ChildNodes[1];
            }
        }

        /// <summary>
        /// Десериализует сообщение из XML.
        /// </summary>
        /// <param name="xml">XML.</param>
        public static T Deserialize<T>(string xml)
        {
            T ret;
            var xmlSerializer = new XmlSerializer(typeof(T));

            using (Stream ms = new MemoryStream())
            using (var writer = new StreamWriter(ms))
            {
                writer.Write(xml);
                // Flushing pushes the buffered text into the stream before the rewind; without it
                // the deserializer could read an empty or partial stream.
                writer.Flush();
                ms.Seek(0, SeekOrigin.Begin);

                ret = (T)xmlSerializer.Deserialize(ms);
            }

            return ret;
        }

        /// <summary>
        /// Десериализует сообщение из XML.
        /// </summary>
        /// <param name="path">путь к .xml</param>
        public static T DeserializeFromFile<T>(string path)
        {
            // A missing file is reported as a plain Exception with this message before any reader
            // is opened.
            if (!File.Exists(path))
                throw new Exception("Xml file to deserialize does not exist");

            T ret;
            var xmlSerializer = new XmlSerializer(typeof (T));

            using (var reader = new XmlTextReader(path))
            {
                // With no resolver, external DTDs and entities referenced by the file are not
                // fetched.
                reader.XmlResolver = null;
                reader.Normalization = false;
                ret = (T) xmlSerializer.Deserialize(reader);
            }
            return ret;
        }

        /// <summary>
        /// Десериализует сообщение из XML.
        /// </summary>
        /// <param name="node">Xml узел</param>
        public static T DeserializeFromXmlNode<T>(XmlNode node)
        {
            T ret;
            using (var ms = new MemoryStream())
            {
                // Disposing the XmlWriter flushes the node into ms before the rewind; its default
                // settings leave ms open for reading.
                using (var writer = XmlWriter.Create(ms))
                    node.WriteTo(writer);
                ms.Seek(0, SeekOrigin.Begin);
                var xmlSerializer = new XmlSerializer(typeof(T));
                using (var reader = new XmlTextReader(ms))
                {
                    reader.XmlResolver = null;
                    reader.Normalization = false;
                    ret = (T)xmlSerializer.Deserialize(reader);
                }
            }

            return ret;
        }
    }
}
