/*
 * Reads a local operation XML file, prints its byte length and the sign date of the Operation
 * deserialized from it, then passes only when the length equals one fixed byte count.
 */
using System.IO;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.WF.Types;
using NUnit.Framework;

namespace SOLDEVO.Briefcase.WF
{
    [TestFixture]
    public class FileInfoFixture
    {
        [Test]
        public void File_Size()
        {
            var fileInfo = new FileInfo(@"C:\1\OPERATION.XML");
            System.Console.WriteLine(fileInfo.Length);
            var data = Serializer.DeserializeFromFile<Operation>(@"c:\1\OPERATION.XML");
            System.Console.WriteLine(data.Sign.SignDate);
            Assert.True(fileInfo.Length == 16468986);
        }
    }
}
