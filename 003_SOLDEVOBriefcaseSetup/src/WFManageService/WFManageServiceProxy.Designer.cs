namespace SOLDEVO.Briefcase.Setup.WFManageService {
        using System.Web.Services;
        using System.ComponentModel;
        using System.Web.Services.Protocols;
        using System;
        using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum WF_SERVICE_STATE {
        
        /// <remarks/>
        Stopped,
        
        /// <remarks/>
        Starting,
        
        /// <remarks/>
        Started,
        
        /// <remarks/>
        Stopping,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum EntityStateEnum {
        
        /// <remarks/>
        Unchanged,
        
        /// <remarks/>
        Added,
        
        /// <remarks/>
        Modified,
        
        /// <remarks/>
        Deleted,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.33440")]
    public delegate void ExecuteUpgradeCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.33440")]
    public delegate void ServiceRunCompletedEventHandler(object sender, ServiceRunCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.33440")]
    public delegate void ServiceStopCompletedEventHandler(object sender, ServiceStopCompletedEventArgs e);

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.33440")]
    public delegate void GetServiceListCompletedEventHandler(object sender, GetServiceListCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.33440")]
    public delegate void GetBrirariaObjectListCompletedEventHandler(object sender, GetBrirariaObjectListCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.33440")]
    public delegate void GetLibraryListCompletedEventHandler(object sender, GetLibraryListCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.33440")]
    public delegate void LibraryLoadCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.33440")]
    public delegate void LibraryDeleteCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.33440")]
    public delegate void GetConfigListCompletedEventHandler(object sender, GetConfigListCompletedEventArgs e);
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.33440")]
    public delegate void ConfigUpdateCompletedEventHandler(object sender, ConfigUpdateCompletedEventArgs e);

    /// <summary>
    /// Клиент веб-сервиса управления процессами (SOAP 1.1, document/literal); адрес задается в Url.
    /// </summary>
    [System.Web.Services.WebServiceBindingAttribute(Name="WFManageServiceSoap", Namespace="http://tempuri.org/")]
    public partial class WFManageService : SoapHttpClientProtocol {

        private object[] Call(string method, params object[] args) { return this.Invoke(method, args); }

        [SoapDocumentMethod("http://tempuri.org/GetServiceList", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/")]
        public WF_SERVICE[] GetServiceList() { return (WF_SERVICE[])Call("GetServiceList")[0]; }

        [SoapDocumentMethod("http://tempuri.org/ServiceRun", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/")]
        public WF_SERVICE_STATE ServiceRun(int isnService) { return (WF_SERVICE_STATE)Call("ServiceRun", isnService)[0]; }

        [SoapDocumentMethod("http://tempuri.org/ServiceStop", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/")]
        public WF_SERVICE_STATE ServiceStop(int isnService) { return (WF_SERVICE_STATE)Call("ServiceStop", isnService)[0]; }

        [SoapDocumentMethod("http://tempuri.org/GetBrirariaObjectList", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/")]
        public BRIRARIA_OBJECTS[] GetBrirariaObjectList() { return (BRIRARIA_OBJECTS[])Call("GetBrirariaObjectList")[0]; }

        [SoapDocumentMethod("http://tempuri.org/GetLibraryList", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/")]
        public WF_LIBRARY[] GetLibraryList() { return (WF_LIBRARY[])Call("GetLibraryList")[0]; }

        [SoapDocumentMethod("http://tempuri.org/LibraryLoad", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/")]
        public void LibraryLoad([XmlElement(DataType="base64Binary")] byte[] library) { Call("LibraryLoad", library); }

        [SoapDocumentMethod("http://tempuri.org/LibraryDelete", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/")]
        public void LibraryDelete(int isnLibrary) { Call("LibraryDelete", isnLibrary); }

        [SoapDocumentMethod("http://tempuri.org/GetConfigList", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/")]
        public WF_PROCESS_CONFIG[] GetConfigList(int isnService) { return (WF_PROCESS_CONFIG[])Call("GetConfigList", isnService)[0]; }

        [SoapDocumentMethod("http://tempuri.org/ConfigUpdate", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/")]
        public WF_PROCESS_CONFIG[] ConfigUpdate(WF_PROCESS_CONFIG[] configs) { return (WF_PROCESS_CONFIG[])Call("ConfigUpdate", new object[] { configs })[0]; }

        [SoapDocumentMethod("http://tempuri.org/ExecuteUpgrade", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/")]
        public void ExecuteUpgrade(string typeName, string methodName) { Call("ExecuteUpgrade", typeName, methodName); }
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class WF_SERVICE {
        public int ISN_SERVICE;
        public string DISPLAY_NAME;
        public string SERVICE_HOST;
        public int? SERVICE_PORT;
        public bool ENABLED;
        public WF_SERVICE_STATE STATE;
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class BRIRARIA_OBJECTS {
        public int ISN_BRIRARIA_OBJECTS;
        public string OBJECT_NAME;
        public string KEY_NAME;
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class WF_LIBRARY {
        public int ISN_LIBRARY;
        public string STRONG_NAME;
        public WF_PROCESS_TYPE[] PROCESS_TYPES;
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class WF_PROCESS_TYPE {
        public int ISN_PROCESS_TYPE;
        public string PROCESS_TYPE_NAME;
        public string PROCESS_TYPE_DESCRIPTION;
        public bool DELETED;
    }

    /// <remarks/>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class WF_PROCESS_CONFIG {
        public int ISN_PROCESS_CONFIG;
        public int ISN_SERVICE;
        public int ISN_PROCESS_TYPE;
        public int? KIND_OBJECT;
        public string CONTENTS;
        public EntityStateEnum EntityState;
    }

    /// <remarks/>
    public partial class ServiceRunCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        private readonly object[] results;
        internal ServiceRunCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { this.results = results; }
        public WF_SERVICE_STATE Result { get { this.RaiseExceptionIfNecessary(); return ((WF_SERVICE_STATE)(this.results[0])); } }
    }

    /// <remarks/>
    public partial class ServiceStopCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        private readonly object[] results;
        internal ServiceStopCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { this.results = results; }
        public WF_SERVICE_STATE Result { get { this.RaiseExceptionIfNecessary(); return ((WF_SERVICE_STATE)(this.results[0])); } }
    }

    /// <remarks/>
    public partial class GetServiceListCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        private readonly object[] results;
        internal GetServiceListCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { this.results = results; }
        public WF_SERVICE[] Result { get { this.RaiseExceptionIfNecessary(); return ((WF_SERVICE[])(this.results[0])); } }
    }

    /// <remarks/>
    public partial class GetBrirariaObjectListCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        private readonly object[] results;
        internal GetBrirariaObjectListCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { this.results = results; }
        public BRIRARIA_OBJECTS[] Result { get { this.RaiseExceptionIfNecessary(); return ((BRIRARIA_OBJECTS[])(this.results[0])); } }
    }

    /// <remarks/>
    public partial class GetLibraryListCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        private readonly object[] results;
        internal GetLibraryListCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { this.results = results; }
        public WF_LIBRARY[] Result { get { this.RaiseExceptionIfNecessary(); return ((WF_LIBRARY[])(this.results[0])); } }
    }

    /// <remarks/>
    public partial class GetConfigListCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        private readonly object[] results;
        internal GetConfigListCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { this.results = results; }
        public WF_PROCESS_CONFIG[] Result { get { this.RaiseExceptionIfNecessary(); return ((WF_PROCESS_CONFIG[])(this.results[0])); } }
    }

    /// <remarks/>
    public partial class ConfigUpdateCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        private readonly object[] results;
        internal ConfigUpdateCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) { this.results = results; }
        public WF_PROCESS_CONFIG[] Result { get { this.RaiseExceptionIfNecessary(); return ((WF_PROCESS_CONFIG[])(this.results[0])); } }
    }
}
