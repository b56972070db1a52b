/*
 * The test passes when MailAddress accepts the literal address without throwing.
 */
using NUnit.Framework;

namespace SOLDEVO.Briefcase.Common
{
    [TestFixture]
    public class Mail_fixture
    {
        [Test]
        public void test_addr()
        {
            new System.Net.Mail.MailAddress("test_user@mail.example");
        }
    }
}
