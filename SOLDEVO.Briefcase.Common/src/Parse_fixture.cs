/*
 * Checks that Utils.Parse pulls the timestamp, down to milliseconds, out of a pipe-delimited log
 * line, once for a received entry and once for a sent one.
 */
using NUnit.Framework;

namespace SOLDEVO.Briefcase.Common
{
    [TestFixture]
    public class Parse_fixture
    {
        [Test]
        public void Parse() {

            string mess = @"<|2.1.4||I||2015/01/23 00:28:28:942||websocketDidReceiveMessage||[Service] Recive: STATUS[1c93e448-8ba7-4fa5-8b68-cae3910758ed]|>";

            string mess1 = @"<|2.1.4||I||2015/01/23 00:28:28:954||send()||[Service] Send: RCVD[1c93e448-8ba7-4fa5-8b68-cae3910758ed]|>";

            var received = Utils.Parse(mess,new User(), "user@mail.example");
            var sent = Utils.Parse(mess1, new User(), "user@mail.example");

            // The FFF specifier drops trailing zeros, so the expected text must match exactly,
            // with 942 ms staying ".942".
            Assert.True(received.DateAndTime.ToString("dd-MM-yyyy HH:mm:ss.FFF") == "23-01-2015 00:28:28.942");
            Assert.True(sent.DateAndTime.ToString("dd-MM-yyyy HH:mm:ss.FFF") == "23-01-2015 00:28:28.954");
        }
    }
}
