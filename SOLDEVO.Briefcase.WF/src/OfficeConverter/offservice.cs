namespace SOLDEVO.Briefcase.WF.OfficeConverter {
    using System;
    using System.ServiceModel;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://offconverter.example/", ConfigurationName="OfficeConverter.offservice")]
    public interface offservice {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://offconverter.example/offservice/finishSendingRequest", ReplyAction="http://offconverter.example/offservice/finishSendingResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        SOLDEVO.Briefcase.WF.OfficeConverter.finishSendingResponse finishSending(SOLDEVO.Briefcase.WF.OfficeConverter.finishSendingRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://offconverter.example/offservice/sendPartRequest", ReplyAction="http://offconverter.example/offservice/sendPartResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        SOLDEVO.Briefcase.WF.OfficeConverter.sendPartResponse sendPart(SOLDEVO.Briefcase.WF.OfficeConverter.sendPartRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://offconverter.example/offservice/getRequest", ReplyAction="http://offconverter.example/offservice/getResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(SOLDEVO.Briefcase.WF.OfficeConverter.ConversionException), Action="http://offconverter.example/offservice/get/Fault/ConversionException", Name="ConversionException")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        SOLDEVO.Briefcase.WF.OfficeConverter.getResponse get(SOLDEVO.Briefcase.WF.OfficeConverter.getRequest request);

        [System.ServiceModel.OperationContractAttribute(Action = "http://offconverter.example/offservice/canConvertRequest", ReplyAction = "http://offconverter.example/offservice/canConvertResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults = true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name = "return")]
        SOLDEVO.Briefcase.WF.OfficeConverter.canConvertResponse canConvert(SOLDEVO.Briefcase.WF.OfficeConverter.canConvertRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://offconverter.example/offservice/deleteRequest", ReplyAction="http://offconverter.example/offservice/deleteResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(SOLDEVO.Briefcase.WF.OfficeConverter.IOException), Action="http://offconverter.example/offservice/delete/Fault/IOException", Name="IOException")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        SOLDEVO.Briefcase.WF.OfficeConverter.deleteResponse delete(SOLDEVO.Briefcase.WF.OfficeConverter.deleteRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://offconverter.example/offservice/sendRequest", ReplyAction="http://offconverter.example/offservice/sendResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        SOLDEVO.Briefcase.WF.OfficeConverter.sendResponse send(SOLDEVO.Briefcase.WF.OfficeConverter.sendRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://offconverter.example/offservice/getPartRequest", ReplyAction="http://offconverter.example/offservice/getPartResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="return")]
        SOLDEVO.Briefcase.WF.OfficeConverter.getPartResponse getPart(SOLDEVO.Briefcase.WF.OfficeConverter.getPartRequest request);
    }
}
