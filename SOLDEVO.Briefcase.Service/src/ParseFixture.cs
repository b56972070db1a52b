/*
 * NUnit tests for request and command parsing. They cover manual splitting of a decoded query,
 * parameter extraction and data lookup through CommandProcessor, and Command.ParseString. A last
 * test saves a SocketMessage, so it needs a database reachable through NHibernateHelper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SOLDEVO.Briefcase.Common;
using NUnit.Framework;
using System.Web;

namespace SOLDEVO.Briefcase.Service
{
    [TestFixture]
    public class ParseFixture
    {
        [Test]
        public void TestParse()
        {
            string str =
                System.Web.HttpUtility.UrlDecode(
                    "GetNews%3Fpriority%3D0.5%26startDate%3D2015-02-10T09%3A14%3A40.201Z%26endDate%3D2015-02-17T09%3A14%3A40.201Z");
            Dictionary<string, string> parsedStdParameters = new Dictionary<string, string>();

            var ind = str.IndexOf('?');
            var parameters = "";
            // Splits only when '?' comes after the first character; otherwise the whole string
            // stays the command name and no parameters are read.
            if (ind > 0)
            {
                parameters = str.Substring(ind + 1);
                str = str.Substring(0, ind);
            }
            if (!String.IsNullOrEmpty(parameters))
            {
                var stdParameters = parameters.Split(new[] { '&' });
                foreach (var stdParameter in stdParameters)
                {
                    var nameValuePair = stdParameter.Split(new[] { '=' });

                    // Pairs without exactly one '=' are dropped, and a repeated name would make
                    // Add throw.
                    if (nameValuePair.Length == 2)
                    {
                        parsedStdParameters.Add(nameValuePair[0], nameValuePair[1]);
                    }
                }
            }
            // The test passes as long as the decoded ISO date parses; nothing is asserted.
            DateTime dt = DateTime.Parse(parsedStdParameters["startDate"]);

        }

        [Test]
        public void TestUrlProcess()
        {
            string str = "id=Download@Meetings@Meetings&request=GetMeetings%3Fpriority%3D0.5%26endDate%3D2015-03-19T13:51:58.575Z%26startDate%3D2015-02-10T13:51:58.575Z";
            var parameters = CommandProcessor.ExtractParameters(str);
            string src = parameters["request"];
            string dec = HttpUtility.UrlDecode(src);
            string id = parameters["id"];
            string key =
                dec;

            object state = new object();
            var email = "alpha.user@mail.example";
            string host = "localhost";

            string filePath = "C:\\Briefcase\\Storage\\OUT";
            filePath = Path.Combine(filePath, email);
            filePath = Path.Combine(filePath, Guid.NewGuid().ToString());

            // The output path is a storage root, then the e-mail, then a fresh Guid folder; the
            // test expects no command back for this request.
            var newCommand = CommandProcessor.ExtractData(id, key, str, filePath, email, state, null, host);

            Assert.IsNull(newCommand);
        }

        [Test]
        public void ParseCommand()
        {
            var str = "CONNECT[0E9CDE99-83A8-4D18-90E7-F2F97E1FFB49]{C=WiFi|BS=Charging|BL=99%|FR=28%|FS=16%}:beta.user@mail.example:1234";
            var cmd = Command.ParseString(str, "beta.user@mail.example");
            // Expects Value to hold everything after the colon that follows the status block.
            Assert.AreEqual(cmd.Value, "beta.user@mail.example:1234");
        }

        [Test]
        public void SaveSocketMessage()
        {
            using (var session = NHibernateHelper.OpenSession())
            {

                var message = new SocketMessage()
                {
                    Receiver = "beta.user@mail.example",
                    Type = "NL",
                    Priority = 0.5f
                };
                var r = new UserRepository();
                r.SaveMessage(message, session);
                // A non-empty Id shows that the save assigned an identifier.
                Assert.AreNotEqual(message.Id, Guid.Empty);
            }
        }
    }
}
