/*
 * NUnit tests: one checks invariant-culture float parsing, and the other parses a sample client
 * command and runs it through the command processor with a fresh WebSocket session, expecting an
 * OK reply.
 */
using System;
using System.Globalization;
using SOLDEVO.Briefcase.Common;
using NUnit.Framework;
using System.Web;

namespace SOLDEVO.Briefcase.Service
{
    [TestFixture]
    internal class MessageFixture
    {
        [Test]
        public void TestNumberFormat()
        {
            // The invariant culture makes '.' the decimal separator whatever the machine's
            // culture.
            var pr = float.Parse("1.0", NumberFormatInfo.InvariantInfo);
            Console.Write(pr);
        }

        [Test]
        public void TestGDCommand()
        {
            var str = "CD[Download@Event@55c01c2e-a65c-4ca5-8dd8-1339275788b8@Message.xml]{C=WiFi" +
                      "|BS=Unknown|BL=100%|FR=38%|FS=9%}:GetFile?priority=1.0" +
                      "&key=55c01c2e-a65c-4ca5-8dd8-1339275788b8&filename=Message.xml";
            var cmd = Command.ParseString(str, "alpha.user@mail.example");
            var result = CommandProcessor.ProcessClientCommand(cmd, new SuperSocket.WebSocket.WebSocketSession());
            Assert.IsTrue(result != null && result.Type == "OK");
        }
    }
}
