namespace SOLDEVO.Briefcase.Service.OfficeConverter
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://offconverter.example/", ConfigurationName="OfficeConverter.offservice")]
    public interface offservice
    {   
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.OperationContractAttribute(Action="http://offconverter.example/offservice/sendPartRequest", ReplyAction="http://offconverter.example/offservice/sendPartResponse")]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        SOLDEVO.Briefcase.Service.OfficeConverter.sendPartResponse sendPart(SOLDEVO.Briefcase.Service.OfficeConverter.sendPartRequest request);
        
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.OperationContractAttribute(Action="http://offconverter.example/offservice/finishSendingRequest", ReplyAction="http://offconverter.example/offservice/finishSendingResponse")]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        SOLDEVO.Briefcase.Service.OfficeConverter.finishSendingResponse finishSending(SOLDEVO.Briefcase.Service.OfficeConverter.finishSendingRequest request);
        
        [System.ServiceModel.FaultContractAttribute(typeof(ConversionException), Action="http://offconverter.example/offservice/get/Fault/ConversionException", Name="ConversionException")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.OperationContractAttribute(Action="http://offconverter.example/offservice/getRequest", ReplyAction="http://offconverter.example/offservice/getResponse")]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        SOLDEVO.Briefcase.Service.OfficeConverter.getResponse get(SOLDEVO.Briefcase.Service.OfficeConverter.getRequest request);
        
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.OperationContractAttribute(Action="http://offconverter.example/offservice/canConvertRequest", ReplyAction="http://offconverter.example/offservice/canConvertResponse")]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        SOLDEVO.Briefcase.Service.OfficeConverter.canConvertResponse canConvert(SOLDEVO.Briefcase.Service.OfficeConverter.canConvertRequest request);
        
        [System.ServiceModel.FaultContractAttribute(typeof(IOException), Action="http://offconverter.example/offservice/delete/Fault/IOException", Name="IOException")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.OperationContractAttribute(Action="http://offconverter.example/offservice/deleteRequest", ReplyAction="http://offconverter.example/offservice/deleteResponse")]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        SOLDEVO.Briefcase.Service.OfficeConverter.deleteResponse delete(SOLDEVO.Briefcase.Service.OfficeConverter.deleteRequest request);
        
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.OperationContractAttribute(Action="http://offconverter.example/offservice/sendRequest", ReplyAction="http://offconverter.example/offservice/sendResponse")]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        SOLDEVO.Briefcase.Service.OfficeConverter.sendResponse send(SOLDEVO.Briefcase.Service.OfficeConverter.sendRequest request);
        
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [System.ServiceModel.OperationContractAttribute(Action="http://offconverter.example/offservice/getPartRequest", ReplyAction="http://offconverter.example/offservice/getPartResponse")]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        SOLDEVO.Briefcase.Service.OfficeConverter.getPartResponse getPart(SOLDEVO.Briefcase.Service.OfficeConverter.getPartRequest request);
    }
}
