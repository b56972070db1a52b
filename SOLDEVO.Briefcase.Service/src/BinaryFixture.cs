/*
 * NUnit tests for two ways of parsing a message. One splits a UTF-8 byte buffer at the first "###"
 * marker into a header string and a raw data block. The other URL-decodes a string and splits it
 * into key/value pairs with a private helper.
 */
using System;
using System.Collections.Generic;
using System.Text;
using NUnit.Framework;
using System.Web;

namespace SOLDEVO.Briefcase.Service
{
    [TestFixture]
    public class BinaryFixture
    {
        [Test]
        public void TestStringConversion()
        {
            string source = "SD[id=guid&part=0&parts=10&size=2345]{FS=12%|BS=Charging}###_ДАННЫЕ_";
            byte[] sourceBuffer = Encoding.UTF8.GetBytes(source);

            byte[] destBuffer = null;
            string destString = null;
            // Decoding ever-longer byte prefixes finds the marker in text while the payload after
            // it stays raw bytes.
            for (int i = 0; i < sourceBuffer.Length; i++)
            {
                byte[] testBuffer = new byte[i + 1];
                Array.Copy(sourceBuffer, testBuffer, testBuffer.Length);
                string testString = Encoding.UTF8.GetString(testBuffer);
                if (testString.EndsWith("###"))
                {
                    // Выделяем данные Директивы
                    destString = testString.Substring(0, testString.Length - 3);
                    // Выделяем блок данных
                    destBuffer = new byte[sourceBuffer.Length - i - 1];
                    // Index i is the last '#' byte, so the data starts at i + 1 and has total
                    // length minus i minus 1 bytes.
                    Array.Copy(sourceBuffer, i + 1, destBuffer, 0, destBuffer.Length);
                    break;
                }
            }

            Assert.NotNull(destBuffer);
            Assert.Greater(destBuffer.Length, 0);

            Assert.AreEqual(destString, "SD[id=guid&part=0&parts=10&size=2345]{FS=12%|BS=Charging}");
        }

        /// <summary>
        /// Splits on '&amp;' and then on '='. A pair without exactly one '=' is dropped, and a
        /// repeated key makes Add throw.
        /// </summary>
        private static Dictionary<string, string> ExtractParameters(string source)
        {
            string[] pairs = source.Split(new char[] { '&' });
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            foreach (string pair in pairs)
            {
                var parts = pair.Split(new char[] { '=' });
                if (parts.Length == 2)
                {
                    parameters.Add(parts[0], parts[1]);
                }
            }
            return parameters;
        }

        [Test]
        public void TestUrlConversion()
        {
            string dataBefore = "GetFile%3Fpriority%3D1.0%26key%3D185b730b-4c18-403a-966b-b78d8e97f13c%26filename%3DMessage.xml";
            string dataAfter = HttpUtility.UrlDecode(dataBefore);
            Dictionary<string, string> parameters = ExtractParameters(dataAfter);
            Assert.IsTrue(parameters.ContainsKey("id"));
        }
    }
}
