// The offservice contract's request/response messages (wrapped, arg0.. and "return" unqualified,
// namespace http://offconverter.example/) and its IOException fault; offservice.cs is the contract.
// send(name) -> id; sendPart(bytes, id); finishSending(id); canConvert(name) -> bool;
// get(id) -> id of the converted (PDF) file; getPart(id, index) -> bytes (empty after the last part); delete(id).
namespace SOLDEVO.Briefcase.Service.OfficeConverter
{
    using System.ServiceModel;
    using System.Xml.Serialization;
    using Q = System.Xml.Serialization.XmlElementAttribute;
    using B = System.ServiceModel.MessageBodyMemberAttribute;

    [XmlType(Namespace = "http://offconverter.example/")]
    public partial class IOException
    {
        [Q(Form = System.Xml.Schema.XmlSchemaForm.Unqualified, Order = 0)] public string message { get; set; }
    }

    static class Ns { public const string N = "http://offconverter.example/"; }

    [MessageContract(WrapperName = "send", WrapperNamespace = Ns.N, IsWrapped = true)]
    public partial class sendRequest { [B(Namespace = Ns.N, Order = 0)] [Q(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)] public string arg0; }
    [MessageContract(WrapperName = "sendResponse", WrapperNamespace = Ns.N, IsWrapped = true)]
    public partial class sendResponse { [B(Namespace = Ns.N, Order = 0)] [Q(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)] public string @return; }

    [MessageContract(WrapperName = "sendPart", WrapperNamespace = Ns.N, IsWrapped = true)]
    public partial class sendPartRequest
    {
        [B(Namespace = Ns.N, Order = 0)] [Q(Form = System.Xml.Schema.XmlSchemaForm.Unqualified, DataType = "base64Binary", IsNullable = true)] public byte[] arg0;
        [B(Namespace = Ns.N, Order = 1)] [Q(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)] public string arg1;
    }
    [MessageContract(WrapperName = "sendPartResponse", WrapperNamespace = Ns.N, IsWrapped = true)]
    public partial class sendPartResponse { }

    [MessageContract(WrapperName = "finishSending", WrapperNamespace = Ns.N, IsWrapped = true)]
    public partial class finishSendingRequest { [B(Namespace = Ns.N, Order = 0)] [Q(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)] public string arg0; }
    [MessageContract(WrapperName = "finishSendingResponse", WrapperNamespace = Ns.N, IsWrapped = true)]
    public partial class finishSendingResponse { }

    [MessageContract(WrapperName = "canConvert", WrapperNamespace = Ns.N, IsWrapped = true)]
    public partial class canConvertRequest { [B(Namespace = Ns.N, Order = 0)] [Q(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)] public string arg0; }
    [MessageContract(WrapperName = "canConvertResponse", WrapperNamespace = Ns.N, IsWrapped = true)]
    public partial class canConvertResponse { [B(Namespace = Ns.N, Order = 0)] [Q(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)] public bool @return; }

    [MessageContract(WrapperName = "get", WrapperNamespace = Ns.N, IsWrapped = true)]
    public partial class getRequest { [B(Namespace = Ns.N, Order = 0)] [Q(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)] public string arg0; }
    [MessageContract(WrapperName = "getResponse", WrapperNamespace = Ns.N, IsWrapped = true)]
    public partial class getResponse { [B(Namespace = Ns.N, Order = 0)] [Q(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)] public string @return; }

    [MessageContract(WrapperName = "getPart", WrapperNamespace = Ns.N, IsWrapped = true)]
    public partial class getPartRequest
    {
        [B(Namespace = Ns.N, Order = 0)] [Q(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)] public string arg0;
        [B(Namespace = Ns.N, Order = 1)] [Q(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)] public int arg1;
    }
    [MessageContract(WrapperName = "getPartResponse", WrapperNamespace = Ns.N, IsWrapped = true)]
    public partial class getPartResponse { [B(Namespace = Ns.N, Order = 0)] [Q(Form = System.Xml.Schema.XmlSchemaForm.Unqualified, DataType = "base64Binary", IsNullable = true)] public byte[] @return; }

    [MessageContract(WrapperName = "delete", WrapperNamespace = Ns.N, IsWrapped = true)]
    public partial class deleteRequest { [B(Namespace = Ns.N, Order = 0)] [Q(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)] public string arg0; }
    [MessageContract(WrapperName = "deleteResponse", WrapperNamespace = Ns.N, IsWrapped = true)]
    public partial class deleteResponse { }
}
