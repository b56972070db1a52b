namespace SOLDEVO.Briefcase.Setup.WFManageService {
        using System.Web.Services;
        using System.ComponentModel;
        using System.Web.Services.Protocols;
        using System;
        using System.Xml.Serialization;
        using System.Linq;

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
    /// Клиент веб-сервиса управления процессами: SOAP 1.1 (document/literal, пространство имен
    /// http://tempuri.org/) по HTTP на адрес Url.
    /// </summary>
    public partial class WFManageService {

        private const string Ns = "http://tempuri.org/";

        private static readonly System.Xml.Linq.XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";

        public string Url { get; set; }

        /// <summary>
        /// Вызывает операцию с параметрами (имя, значение, ...) и возвращает ее результат типа resultType (или null).
        /// </summary>
        private object Invoke(string method, System.Type resultType, params object[] parameters) {
            var call = new System.Xml.Linq.XElement(System.Xml.Linq.XName.Get(method, Ns));
            for (int i = 0; i < parameters.Length; i += 2) {
                var text = new System.IO.StringWriter();
                new XmlSerializer(parameters[i + 1].GetType(), new XmlRootAttribute((string)parameters[i]) { Namespace = Ns }).Serialize(text, parameters[i + 1]);
                call.Add(System.Xml.Linq.XElement.Parse(text.ToString()));
            }
            var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(this.Url);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Headers.Add("SOAPAction", "\"" + Ns + method + "\"");
            System.Net.WebResponse response;
            try {
                using (var stream = request.GetRequestStream())
                    new System.Xml.Linq.XDocument(new System.Xml.Linq.XElement(Soap + "Envelope", new System.Xml.Linq.XElement(Soap + "Body", call))).Save(stream);
                response = request.GetResponse();
            }
            catch (System.Net.WebException e) {
                if (e.Response == null)
                    throw new System.Net.WebException(string.Format("Сервис управления процессами (WFManageService) по адресу '{0}' недоступен: {1}", this.Url, e.Message), e);
                response = e.Response;
            }
            System.Xml.Linq.XElement answer;
            using (response)
                answer = System.Xml.Linq.XDocument.Load(response.GetResponseStream()).Root.Element(Soap + "Body").Elements().First();
            if (answer.Name == Soap + "Fault")
                throw new SoapException((string)answer.Element("faultstring"), SoapException.ServerFaultCode);
            var result = answer.Element(System.Xml.Linq.XName.Get(method + "Result", Ns));
            return resultType == null || result == null ? null
                : new XmlSerializer(resultType, new XmlRootAttribute(method + "Result") { Namespace = Ns }).Deserialize(result.CreateReader());
        }

        public WF_SERVICE[] GetServiceList() { return (WF_SERVICE[])Invoke("GetServiceList", typeof(WF_SERVICE[])); }

        public WF_SERVICE_STATE ServiceRun(int isnService) { return (WF_SERVICE_STATE)Invoke("ServiceRun", typeof(WF_SERVICE_STATE), "isnService", isnService); }

        public WF_SERVICE_STATE ServiceStop(int isnService) { return (WF_SERVICE_STATE)Invoke("ServiceStop", typeof(WF_SERVICE_STATE), "isnService", isnService); }

        public BRIRARIA_OBJECTS[] GetBrirariaObjectList() { return (BRIRARIA_OBJECTS[])Invoke("GetBrirariaObjectList", typeof(BRIRARIA_OBJECTS[])); }

        public WF_LIBRARY[] GetLibraryList() { return (WF_LIBRARY[])Invoke("GetLibraryList", typeof(WF_LIBRARY[])); }

        public void LibraryLoad(byte[] library) { Invoke("LibraryLoad", null, "library", library); }

        public void LibraryDelete(int isnLibrary) { Invoke("LibraryDelete", null, "isnLibrary", isnLibrary); }

        public WF_PROCESS_CONFIG[] GetConfigList(int isnService) { return (WF_PROCESS_CONFIG[])Invoke("GetConfigList", typeof(WF_PROCESS_CONFIG[]), "isnService", isnService); }

        public WF_PROCESS_CONFIG[] ConfigUpdate(WF_PROCESS_CONFIG[] configs) { return (WF_PROCESS_CONFIG[])Invoke("ConfigUpdate", typeof(WF_PROCESS_CONFIG[]), "configs", configs); }

        public void ExecuteUpgrade(string typeName, string methodName) { Invoke("ExecuteUpgrade", null, "typeName", typeName, "methodName", methodName); }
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
