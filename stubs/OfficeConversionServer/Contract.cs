// Stands in for the office conversion server's side of the `offservice` contract that 002's
// ConversionHelper calls (002 src/OfficeConverter/offservice.cs): server-side copies of its wire shape
// (contract namespace, operation names and actions, wrapped message contracts with unqualified
// arg0.. elements and a "return" element, the ConversionException/IOException fault details).
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace OfficeConversionServer
{
    static class Ns
    {
        public const string Value = "http://offconverter.example/", Op = Value + "offservice/";
        public const string Fault = "http://schemas.datacontract.org/2004/07/SOLDEVO.Briefcase.Service.OfficeConverter";
        public const XmlSchemaForm U = XmlSchemaForm.Unqualified;
    }

    [ServiceContract(Namespace = Ns.Value)]
    public interface offservice
    {
        [OperationContract(Action = Ns.Op + "sendPartRequest", ReplyAction = Ns.Op + "sendPartResponse"), XmlSerializerFormat(SupportFaults = true)]
        sendPartResponse sendPart(sendPartRequest request);

        [OperationContract(Action = Ns.Op + "finishSendingRequest", ReplyAction = Ns.Op + "finishSendingResponse"), XmlSerializerFormat(SupportFaults = true)]
        finishSendingResponse finishSending(finishSendingRequest request);

        [OperationContract(Action = Ns.Op + "getRequest", ReplyAction = Ns.Op + "getResponse"), XmlSerializerFormat(SupportFaults = true)]
        [FaultContract(typeof(ConversionException), Action = Ns.Op + "get/Fault/ConversionException", Name = "ConversionException")]
        getResponse get(getRequest request);

        [OperationContract(Action = Ns.Op + "canConvertRequest", ReplyAction = Ns.Op + "canConvertResponse"), XmlSerializerFormat(SupportFaults = true)]
        canConvertResponse canConvert(canConvertRequest request);

        [OperationContract(Action = Ns.Op + "deleteRequest", ReplyAction = Ns.Op + "deleteResponse"), XmlSerializerFormat(SupportFaults = true)]
        [FaultContract(typeof(IOException), Action = Ns.Op + "delete/Fault/IOException", Name = "IOException")]
        deleteResponse delete(deleteRequest request);

        [OperationContract(Action = Ns.Op + "sendRequest", ReplyAction = Ns.Op + "sendResponse"), XmlSerializerFormat(SupportFaults = true)]
        sendResponse send(sendRequest request);

        [OperationContract(Action = Ns.Op + "getPartRequest", ReplyAction = Ns.Op + "getPartResponse"), XmlSerializerFormat(SupportFaults = true)]
        getPartResponse getPart(getPartRequest request);
    }

    // Mono's WCF writes and reads fault details with the DataContractSerializer, whatever
    // XmlSerializerFormat(SupportFaults) says, so these details take the shape in which the 002 proxy's
    // [Serializable] ConversionException/IOException (fields PropertyChanged, messageField) are read there.
    [DataContract(Namespace = Ns.Fault)]
    public class ConversionException { [DataMember] object PropertyChanged; [DataMember] public string messageField; }

    [DataContract(Namespace = Ns.Fault)]
    public class IOException { [DataMember] object PropertyChanged; [DataMember] public string messageField; }

    /// <summary>A part of an upload: arg0 the bytes, arg1 the upload's id (empty for the first part).</summary>
    [MessageContract(WrapperName = "sendPart", WrapperNamespace = Ns.Value, IsWrapped = true)]
    public class sendPartRequest
    {
        [MessageBodyMember(Namespace = Ns.Value, Order = 0), XmlElement(Form = Ns.U, DataType = "base64Binary", IsNullable = true)] public byte[] arg0;
        [MessageBodyMember(Namespace = Ns.Value, Order = 1), XmlElement(Form = Ns.U)] public string arg1;
    }
    [MessageContract(WrapperName = "sendPartResponse", WrapperNamespace = Ns.Value, IsWrapped = true)]
    public class sendPartResponse { [MessageBodyMember(Namespace = Ns.Value, Order = 0), XmlElement(Form = Ns.U)] public string @return; }

    /// <summary>Ends an upload: arg0 its id, arg1 the document's file name.</summary>
    [MessageContract(WrapperName = "finishSending", WrapperNamespace = Ns.Value, IsWrapped = true)]
    public class finishSendingRequest
    {
        [MessageBodyMember(Namespace = Ns.Value, Order = 0), XmlElement(Form = Ns.U)] public string arg0;
        [MessageBodyMember(Namespace = Ns.Value, Order = 1), XmlElement(Form = Ns.U)] public string arg1;
    }
    [MessageContract(WrapperName = "finishSendingResponse", WrapperNamespace = Ns.Value, IsWrapped = true)]
    public class finishSendingResponse { [MessageBodyMember(Namespace = Ns.Value, Order = 0), XmlElement(Form = Ns.U)] public string @return; }

    /// <summary>A whole document at once: arg0 the bytes, arg1 its file name.</summary>
    [MessageContract(WrapperName = "send", WrapperNamespace = Ns.Value, IsWrapped = true)]
    public class sendRequest
    {
        [MessageBodyMember(Namespace = Ns.Value, Order = 0), XmlElement(Form = Ns.U, DataType = "base64Binary", IsNullable = true)] public byte[] arg0;
        [MessageBodyMember(Namespace = Ns.Value, Order = 1), XmlElement(Form = Ns.U)] public string arg1;
    }
    [MessageContract(WrapperName = "sendResponse", WrapperNamespace = Ns.Value, IsWrapped = true)]
    public class sendResponse { [MessageBodyMember(Namespace = Ns.Value, Order = 0), XmlElement(Form = Ns.U)] public string @return; }

    /// <summary>arg0: a file name (or path).</summary>
    [MessageContract(WrapperName = "canConvert", WrapperNamespace = Ns.Value, IsWrapped = true)]
    public class canConvertRequest { [MessageBodyMember(Namespace = Ns.Value, Order = 0), XmlElement(Form = Ns.U)] public string arg0; }
    [MessageContract(WrapperName = "canConvertResponse", WrapperNamespace = Ns.Value, IsWrapped = true)]
    public class canConvertResponse { [MessageBodyMember(Namespace = Ns.Value, Order = 0), XmlElement(Form = Ns.U)] public bool @return; }

    /// <summary>arg0: a document id; the answer is the whole PDF.</summary>
    [MessageContract(WrapperName = "get", WrapperNamespace = Ns.Value, IsWrapped = true)]
    public class getRequest { [MessageBodyMember(Namespace = Ns.Value, Order = 0), XmlElement(Form = Ns.U)] public string arg0; }
    [MessageContract(WrapperName = "getResponse", WrapperNamespace = Ns.Value, IsWrapped = true)]
    public class getResponse { [MessageBodyMember(Namespace = Ns.Value, Order = 0), XmlElement(Form = Ns.U, DataType = "base64Binary", IsNullable = true)] public byte[] @return; }

    /// <summary>arg0: a document id, arg1: offset in its PDF, arg2: most bytes wanted; an empty answer past the end.</summary>
    [MessageContract(WrapperName = "getPart", WrapperNamespace = Ns.Value, IsWrapped = true)]
    public class getPartRequest
    {
        [MessageBodyMember(Namespace = Ns.Value, Order = 0), XmlElement(Form = Ns.U)] public string arg0;
        [MessageBodyMember(Namespace = Ns.Value, Order = 1), XmlElement(Form = Ns.U)] public long arg1;
        [MessageBodyMember(Namespace = Ns.Value, Order = 2), XmlElement(Form = Ns.U)] public int arg2;
    }
    [MessageContract(WrapperName = "getPartResponse", WrapperNamespace = Ns.Value, IsWrapped = true)]
    public class getPartResponse { [MessageBodyMember(Namespace = Ns.Value, Order = 0), XmlElement(Form = Ns.U, DataType = "base64Binary", IsNullable = true)] public byte[] @return; }

    /// <summary>arg0: a document id; its upload and PDF are removed.</summary>
    [MessageContract(WrapperName = "delete", WrapperNamespace = Ns.Value, IsWrapped = true)]
    public class deleteRequest { [MessageBodyMember(Namespace = Ns.Value, Order = 0), XmlElement(Form = Ns.U)] public string arg0; }
    [MessageContract(WrapperName = "deleteResponse", WrapperNamespace = Ns.Value, IsWrapped = true)]
    public class deleteResponse { [MessageBodyMember(Namespace = Ns.Value, Order = 0), XmlElement(Form = Ns.U)] public bool @return; }
}
