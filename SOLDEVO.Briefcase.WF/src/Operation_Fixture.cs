/*
 * Checks that an Operation deserialized from a fixed local XML file has a resolution project
 * deadline.
 */
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.WF.Types;
using NUnit.Framework;

namespace SOLDEVO.Briefcase.WF
{
    [TestFixture]
    public class Operation_Fixture
    {
        [Test]
        public void DeserializeOperation()
        {
            Operation operation = Serializer.DeserializeFromFile<Operation>(@"c:\1\OPERATION.XML");
            Assert.IsNotNull(operation.InitiativeResolution.ResProject.Deadline);
        }
    }
}
