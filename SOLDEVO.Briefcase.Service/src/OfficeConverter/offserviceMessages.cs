// The offservice contract's request/response messages (wrapped; arg0.. and "return" unqualified, in
// http://offconverter.example/) and its IOException fault detail; offservice.cs is the contract.
// sendPart(bytes, id or empty for the first part) -> id; finishSending(id, file name) -> id;
// send(bytes, file name) -> id; canConvert(file name) -> bool; get(id) -> the PDF;
// getPart(id, offset, most bytes) -> part of the PDF (empty past its end); delete(id) -> bool.
namespace SOLDEVO.Briefcase.Service.OfficeConverter
{
    using System.ServiceModel;
    using System.Xml.Schema;
    using System.Xml.Serialization;
    using B = System.ServiceModel.MessageBodyMemberAttribute;
    using Q = System.Xml.Serialization.XmlElementAttribute;

    [System.Serializable]
    [XmlType(Namespace = "http://offconverter.example/")]
    public partial class IOException
    {
        /// <summary>
        /// Fault message text, written as an unqualified message element in the service namespace.
        /// </summary>
        private string messageField;
        [Q(Form = XmlSchemaForm.Unqualified, Order = 0)] public string message { get { return messageField; } set { messageField = value; } }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// Shared namespace and unqualified form for every wrapper and member below; B and Q alias the
    /// message-body and XML element attributes so each member fits on one line.
    /// </summary>
    static class Ns { public const string N = "http://offconverter.example/"; public const XmlSchemaForm U = XmlSchemaForm.Unqualified; }

    [MessageContract(WrapperName = "sendPart", WrapperNamespace = Ns.N, IsWrapped = true)]
    public partial class sendPartRequest
    {
        /// <summary>
        /// Order 0 and 1 fix the element order inside the sendPart wrapper; the bytes travel
        /// base64-encoded and may be nil.
        /// </summary>
        [B(Namespace = Ns.N, Order = 0), Q(Form = Ns.U, DataType = "base64Binary", IsNullable = true)] public byte[] arg0;
        [B(Namespace = Ns.N, Order = 1), Q(Form = Ns.U)] public string arg1;
    }
    [MessageContract(WrapperName = "sendPartResponse", WrapperNamespace = Ns.N, IsWrapped = true)]
    public partial class sendPartResponse { [B(Namespace = Ns.N, Order = 0), Q(Form = Ns.U)] public string @return; }

    [MessageContract(WrapperName = "finishSending", WrapperNamespace = Ns.N, IsWrapped = true)]
    public partial class finishSendingRequest
    {
        [B(Namespace = Ns.N, Order = 0), Q(Form = Ns.U)] public string arg0;
        /// <summary>
        /// ConversionHelper passes Path.GetFileName(file) here, so no directory part reaches the
        /// service.
        /// </summary>
        [B(Namespace = Ns.N, Order = 1), Q(Form = Ns.U)] public string arg1;
    }
    [MessageContract(WrapperName = "finishSendingResponse", WrapperNamespace = Ns.N, IsWrapped = true)]
    public partial class finishSendingResponse { [B(Namespace = Ns.N, Order = 0), Q(Form = Ns.U)] public string @return; }

    [MessageContract(WrapperName = "send", WrapperNamespace = Ns.N, IsWrapped = true)]
    public partial class sendRequest
    {
        /// <summary>
        /// Whole file bytes and the file name in one message, base64-encoded like a sendPart part.
        /// </summary>
        [B(Namespace = Ns.N, Order = 0), Q(Form = Ns.U, DataType = "base64Binary", IsNullable = true)] public byte[] arg0;
        [B(Namespace = Ns.N, Order = 1), Q(Form = Ns.U)] public string arg1;
    }
    [MessageContract(WrapperName = "sendResponse", WrapperNamespace = Ns.N, IsWrapped = true)]
    public partial class sendResponse { [B(Namespace = Ns.N, Order = 0), Q(Form = Ns.U)] public string @return; }

    [MessageContract(WrapperName = "canConvert", WrapperNamespace = Ns.N, IsWrapped = true)]
    public partial class canConvertRequest { [B(Namespace = Ns.N, Order = 0), Q(Form = Ns.U)] public string arg0; }
    [MessageContract(WrapperName = "canConvertResponse", WrapperNamespace = Ns.N, IsWrapped = true)]
    public partial class canConvertResponse { [B(Namespace = Ns.N, Order = 0), Q(Form = Ns.U)] public bool @return; }

    [MessageContract(WrapperName = "get", WrapperNamespace = Ns.N, IsWrapped = true)]
    public partial class getRequest { [B(Namespace = Ns.N, Order = 0), Q(Form = Ns.U)] public string arg0; }
    [MessageContract(WrapperName = "getResponse", WrapperNamespace = Ns.N, IsWrapped = true)]
    public partial class getResponse { [B(Namespace = Ns.N, Order = 0), Q(Form = Ns.U, DataType = "base64Binary", IsNullable = true)] public byte[] @return; }

    [MessageContract(WrapperName = "getPart", WrapperNamespace = Ns.N, IsWrapped = true)]
    public partial class getPartRequest
    {
        /// <summary>
        /// Result id as returned by finishSending.
        /// </summary>
        [B(Namespace = Ns.N, Order = 0), Q(Form = Ns.U)] public string arg0;
        /// <summary>
        /// The offset is a long while the size is an int; e.g. reading in 512 KB steps asks at 0,
        /// 524288, 1048576 until an empty array comes back.
        /// </summary>
        [B(Namespace = Ns.N, Order = 1), Q(Form = Ns.U)] public long arg1;
        [B(Namespace = Ns.N, Order = 2), Q(Form = Ns.U)] public int arg2;
    }
    [MessageContract(WrapperName = "getPartResponse", WrapperNamespace = Ns.N, IsWrapped = true)]
    public partial class getPartResponse { [B(Namespace = Ns.N, Order = 0), Q(Form = Ns.U, DataType = "base64Binary", IsNullable = true)] public byte[] @return; }

    [MessageContract(WrapperName = "delete", WrapperNamespace = Ns.N, IsWrapped = true)]
    public partial class deleteRequest { [B(Namespace = Ns.N, Order = 0), Q(Form = Ns.U)] public string arg0; }
    [MessageContract(WrapperName = "deleteResponse", WrapperNamespace = Ns.N, IsWrapped = true)]
    public partial class deleteResponse { [B(Namespace = Ns.N, Order = 0), Q(Form = Ns.U)] public bool @return; }
}
