/*
 * Checks the collision notice texts produced by XmlHelper from the Collision and CollisionSubject
 * templates. The body is built from an export document plus parameters for the collision type,
 * chief name, wait period and error text. The subject is built from empty content using the type
 * and chief parameters only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NUnit.Framework;
using SOLDEVO.Briefcase.WF.Helpers;

namespace SOLDEVO.Briefcase.Tests.WF004
{
    /// <summary>The collision notice (subject and HTML body) as SendCollisionActivity builds it from the XSLT resources.</summary>
    [TestFixture]
    public class CollisionNoticeTests
    {
        [Test]
        public void CollisionNotice_NamesChiefKindAndDocument()
        {
            // A new GUID-named folder per run keeps runs from sharing XmlHelper's working
            // directory; finally deletes it even when an assertion fails.
            var dir = Path.Combine(Path.GetTempPath(), "xslt-" + Guid.NewGuid());
            try
            {
                var xml = new XmlHelper(dir, DateTime.Now);
                var body = xml.TransformContentToString("<ExportInfo><DocumentList><Document><RegistrationInfo><Number>12/3</Number><Date>2026-01-02</Date></RegistrationInfo></Document></DocumentList></ExportInfo>",
                    XsltHelper.Collision, new Dictionary<string, string> { { "CollisionType", "DeliveredTimeout" }, { "ChiefFio", "Иванов И.И." }, { "WaitDeliveredPeriod", "4" }, { "ErrorText", "нет ответа" } });
                StringAssert.Contains("Иванов И.И.", body);
                StringAssert.Contains("Не получено уведомление о доставке", body);
                StringAssert.Contains("№ 12/3 от 2026-01-02", body);
                StringAssert.Contains("нет ответа", body);

                var subject = xml.TransformContentToString(string.Empty, XsltHelper.CollisionSubject,
                    new Dictionary<string, string> { { "CollisionType", "BadInfo" }, { "ChiefFio", "Иванов И.И." } });
                // Trim drops any surrounding whitespace the transform emits, so only the text
                // itself is compared.
                Assert.AreEqual("Коллизия: Неверные входные данные (Иванов И.И.)", subject.Trim());
            }
            finally
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }
    }
}
