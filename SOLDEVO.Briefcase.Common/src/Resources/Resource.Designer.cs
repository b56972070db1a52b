namespace SOLDEVO.Briefcase.Common.Resources {
    /// <summary>
    ///   Класс ресурса со строгой типизацией для поиска локализованных строк и пр.
    /// </summary>
    // Этот класс создан автоматически классом StronglyTypedResourceBuilder
    // с помощью такого средства, как ResGen или Visual Studio.
    // Для добавления или удаления члена измените файл .ResX и снова запустите ResGen
    // с параметром /str или перестройте свой проект VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resource {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resource() {
        }
        
        /// <summary>
        ///   Возвращает кэшированный экземпляр ResourceManager, использованный этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("SOLDEVO.Briefcase.Common.Resources.Resource", typeof(Resource).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Переопределяет свойство CurrentUICulture текущего потока для всех
        ///   обращений к ресурсу с помощью этого класса ресурса со строгой типизацией.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на &lt;?xml version=&quot;1.0&quot; encoding=&quot;utf-8&quot;?&gt;
        ///&lt;xs:schema attributeFormDefault=&quot;unqualified&quot; elementFormDefault=&quot;qualified&quot; xmlns:xs=&quot;http://www.w3.org/2001/XMLSchema&quot;&gt;
        ///  &lt;xs:element name=&quot;Chief&quot;&gt;
        ///    &lt;xs:complexType&gt;
        ///      &lt;xs:sequence&gt;
        ///        &lt;xs:element name=&quot;Id&quot;                type=&quot;xs:int&quot; /&gt;
        ///        &lt;xs:element name=&quot;DisplayName&quot;       type=&quot;xs:string&quot; minOccurs=&quot;0&quot; /&gt;
        ///        &lt;xs:element name=&quot;Email&quot;             type=&quot;xs:string&quot; minOccurs=&quot;0&quot; /&gt;
        ///        &lt;xs:element name=&quot;BriefcaseSmtp&quot;     type=&quot;xs:string&quot; minOccurs=&quot;0&quot; /&gt;
        ///        &lt;xs:elemen [остаток строки не уместился]&quot;; .
        /// </summary>
        public static string Chiefs {
            get {
                return ResourceManager.GetString("Chiefs", resourceCulture);
            }
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на &lt;?xml version=&quot;1.0&quot; encoding=&quot;utf-8&quot;?&gt;
        ///&lt;xs:schema attributeFormDefault=&quot;unqualified&quot; elementFormDefault=&quot;qualified&quot; xmlns:xs=&quot;http://www.w3.org/2001/XMLSchema&quot;&gt;
        ///  &lt;xs:element name=&quot;MessageCleaner&quot;&gt;
        ///    &lt;xs:complexType&gt;
        ///      &lt;xs:sequence&gt;
        ///        &lt;xs:element name=&quot;PeriodToCleanMessages&quot;            type=&quot;xs:int&quot; /&gt;
        ///        &lt;xs:element name=&quot;PeriodToWaitReadMessages&quot;         type=&quot;xs:int&quot; /&gt;
        ///        &lt;xs:element name=&quot;PeriodToLiveMessages&quot;             type=&quot;xs:int&quot; /&gt;
        ///        &lt;xs:element name=&quot;PeriodToWaitDeliveredMessages&quot;    type=&quot;xs:int&quot; /&gt;
        ///        &lt;xs:element name=&quot;AppName&quot; type [остаток строки не уместился]&quot;; .
        /// </summary>
        public static string CleaningConfigSchema {
            get {
                return ResourceManager.GetString("CleaningConfigSchema", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на &lt;?xml version=&quot;1.0&quot; encoding=&quot;utf-8&quot;?&gt;
        ///&lt;xs:schema attributeFormDefault=&quot;unqualified&quot; elementFormDefault=&quot;qualified&quot; xmlns:xs=&quot;http://www.w3.org/2001/XMLSchema&quot;&gt;
        ///  &lt;xs:element name=&quot;Dictionaries&quot;&gt;
        ///    &lt;xs:complexType&gt;
        ///      &lt;xs:sequence&gt;
        ///        &lt;xs:element name=&quot;Entity&quot; /&gt;
        ///        &lt;xs:element name=&quot;Id&quot; type=&quot;xs:int&quot; /&gt;
        ///        &lt;xs:element minOccurs=&quot;0&quot; name=&quot;Name&quot; type=&quot;xs:string&quot; /&gt;
        ///        &lt;xs:element name=&quot;DeloId&quot; type=&quot;xs:int&quot; /&gt;
        ///      &lt;/xs:sequence&gt;
        ///    &lt;/xs:complexType&gt;
        ///  &lt;/xs:element&gt;
        ///&lt;/xs:schema&gt;.
        /// </summary>
        public static string Dictionaries {
            get {
                return ResourceManager.GetString("Dictionaries", resourceCulture);
            }
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на &lt;?xml version=&quot;1.0&quot; encoding=&quot;utf-8&quot;?&gt;
        ///&lt;xs:schema attributeFormDefault=&quot;unqualified&quot; elementFormDefault=&quot;qualified&quot; xmlns:xs=&quot;http://www.w3.org/2001/XMLSchema&quot;&gt;
        ///  &lt;xs:element name=&quot;EmailNotificationSink&quot;&gt;
        ///    &lt;xs:complexType&gt;
        ///      &lt;xs:sequence&gt;
        ///        &lt;xs:element name=&quot;Pop3Server&quot;                type=&quot;xsd:Pop3Server&quot; /&gt;
        ///        &lt;xs:element name=&quot;PeriodToProcess&quot;           type=&quot;xs:int&quot; /&gt;
        ///        &lt;xs:element minOccurs=&quot;1&quot; maxOccurs=&quot;Unbounded&quot; name=&quot;Workflow&quot; type=&quot;x [остаток строки не уместился]&quot;; .
        /// </summary>
        public static string EmailNotificationSinkConfig {
            get {
                return ResourceManager.GetString("EmailNotificationSinkConfig", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на &lt;?xml version=&quot;1.0&quot; encoding=&quot;utf-8&quot;?&gt;
        ///&lt;xs:schema attributeFormDefault=&quot;unqualified&quot; elementFormDefault=&quot;qualified&quot; xmlns:xs=&quot;http://www.w3.org/2001/XMLSchema&quot;&gt;
        ///  &lt;xs:element name=&quot;EmailRequestProcessor&quot;&gt;
        ///    &lt;xs:complexType&gt;
        ///      &lt;xs:sequence&gt;
        ///        &lt;xs:element name=&quot;Pop3Server&quot;                type=&quot;xsd:Pop3Server&quot; /&gt;
        ///        &lt;xs:element name=&quot;SmtpServer&quot;                type=&quot;xsd:SmtpServer&quot; /&gt;
        ///        &lt;xs:element name=&quot;PeriodToProcess&quot;           type [остаток строки не уместился]&quot;; .
        /// </summary>
        public static string EmailProcessingConfigSchema {
            get {
                return ResourceManager.GetString("EmailProcessingConfigSchema", resourceCulture);
            }
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на &lt;?xml version=&quot;1.0&quot; encoding=&quot;utf-8&quot;?&gt;
        ///&lt;xs:schema attributeFormDefault=&quot;unqualified&quot; elementFormDefault=&quot;qualified&quot; xmlns:xs=&quot;http://www.w3.org/2001/XMLSchema&quot;&gt;
        ///  &lt;xs:element name=&quot;ChiefEvents&quot;&gt;
        ///    &lt;xs:complexType&gt;
        ///      &lt;xs:sequence minOccurs=&quot;0&quot; maxOccurs=&quot;unbounded&quot;&gt;
        ///        &lt;xs:element name=&quot;Event&quot; type=&quot;xs:string&quot; /&gt;
        ///      &lt;/xs:sequence&gt;
        ///    &lt;/xs:complexType&gt;
        ///  &lt;/xs:element&gt;
        ///&lt;/xs:schema&gt;.
        /// </summary>
        public static string Event {
            get {
                return ResourceManager.GetString("Event", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на &lt;?xml version=&quot;1.0&quot; encoding=&quot;utf-8&quot;?&gt;
        ///&lt;xs:schema attributeFormDefault=&quot;unqualified&quot; elementFormDefault=&quot;qualified&quot; xmlns:xs=&quot;http://www.w3.org/2001/XMLSchema&quot;&gt;
        ///  &lt;xs:element name=&quot;InquiryProcessorOfChief&quot;&gt;
        ///    &lt;xs:complexType&gt;
        ///      &lt;xs:sequence&gt;
        ///        &lt;xs:element name=&quot;Pop3Server&quot;                type=&quot;xsd:Pop3Server&quot; /&gt;
        ///        &lt;xs:element name=&quot;PeriodToProcess&quot;           type=&quot;xs:int&quot; /&gt;
        ///        &lt;xs:element name=&quot;BounceAddress&quot;             type=&quot;xs:string&quot; /&gt;
        ///        &lt; [остаток строки не уместился]&quot;; .
        /// </summary>
        public static string InquiryProcessingOfChiefConfigSchema {
            get {
                return ResourceManager.GetString("InquiryProcessingOfChiefConfigSchema", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на &lt;?xml version=&quot;1.0&quot; encoding=&quot;utf-8&quot;?&gt;
        ///&lt;xs:schema attributeFormDefault=&quot;unqualified&quot; elementFormDefault=&quot;qualified&quot; xmlns:xs=&quot;http://www.w3.org/2001/XMLSchema&quot;&gt;
        ///  &lt;xs:element name=&quot;ListOfOperations&quot;&gt;
        ///    &lt;xs:complexType&gt;
        ///      &lt;xs:sequence minOccurs=&quot;0&quot; maxOccurs=&quot;unbounded&quot;&gt;
        ///        &lt;xs:element name=&quot;Operation&quot; type=&quot;xs:string&quot; /&gt;
        ///      &lt;/xs:sequence&gt;
        ///    &lt;/xs:complexType&gt;
        ///  &lt;/xs:element&gt;
        ///&lt;/xs:schema&gt;.
        /// </summary>
        public static string Operation {
            get {
                return ResourceManager.GetString("Operation", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на &lt;?xml version=&quot;1.0&quot; encoding=&quot;utf-8&quot;?&gt;
        ///&lt;xs:schema attributeFormDefault=&quot;unqualified&quot; elementFormDefault=&quot;qualified&quot; xmlns:xs=&quot;http://www.w3.org/2001/XMLSchema&quot;&gt;
        ///  &lt;xs:element name=&quot;SmtpServer&quot;&gt;
        ///    &lt;xs:complexType&gt;
        ///      &lt;xs:sequence&gt;
        ///        &lt;xs:element name=&quot;Host&quot; type=&quot;xs:string&quot; /&gt;
        ///        &lt;xs:element name=&quot;Port&quot;&gt;
        ///          &lt;xs:simpleType&gt;
        ///            &lt;xs:restriction base=&quot;xs:int&quot;&gt;
        ///              &lt;xs:minInclusive value=&quot;1&quot; /&gt;
        ///              &lt;xs:maxInclusive value=&quot;65535&quot; /&gt;
        ///            &lt;/xs:restriction&gt;
        ///     [остаток строки не уместился]&quot;; .
        /// </summary>
        public static string Pop3Server {
            get {
                return ResourceManager.GetString("Pop3Server", resourceCulture);
            }
        }

        /// <summary>
        ///   Ищет локализованную строку, похожую на &lt;?xml version=&quot;1.0&quot; encoding=&quot;utf-8&quot;?&gt;
        ///&lt;xs:schema attributeFormDefault=&quot;unqualified&quot; elementFormDefault=&quot;qualified&quot; xmlns:xs=&quot;http://www.w3.org/2001/XMLSchema&quot;&gt;
        ///  &lt;xs:element name=&quot;EmailRequestProcessor&quot;&gt;
        ///    &lt;xs:complexType&gt;
        ///      &lt;xs:sequence&gt;
        ///        &lt;xs:element name=&quot;Pop3Server&quot;            type=&quot;xsd:Pop3Server&quot; /&gt;
        ///        &lt;xs:element name=&quot;SmtpServer&quot;           type=&quot;xsd:SmtpServer&quot; /&gt;
        ///        &lt;xs:element name=&quot;PeriodToProcess&quot;      type=&quot;xs:int&quot; /&gt;
        ///        &lt;xs:element name=&quot;BounceAddress&quot;        type=&quot;xs:string&quot; /&gt;
        ///      [остаток строки не уместился]&quot;; .
        /// </summary>
        public static string RequestCreateConfigSchema {
            get {
                return ResourceManager.GetString("RequestCreateConfigSchema", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на &lt;?xml version=&quot;1.0&quot; encoding=&quot;utf-8&quot;?&gt;
        ///&lt;xs:schema attributeFormDefault=&quot;unqualified&quot; elementFormDefault=&quot;qualified&quot; xmlns:xs=&quot;http://www.w3.org/2001/XMLSchema&quot;&gt;
        ///  &lt;xs:complexType name=&quot;Pop3Server&quot;&gt;
        ///    &lt;xs:sequence&gt;
        ///      &lt;xs:element name=&quot;Host&quot; type=&quot;xs:string&quot; /&gt;
        ///      &lt;xs:element name=&quot;Port&quot;&gt;
        ///        &lt;xs:simpleType&gt;
        ///          &lt;xs:restriction base=&quot;xs:int&quot;&gt;
        ///            &lt;xs:minInclusive value=&quot;1&quot; /&gt;
        ///            &lt;xs:maxInclusive value=&quot;65535&quot; /&gt;
        ///          &lt;/xs:restriction&gt;
        ///        &lt;/xs:simpleType&gt;
        ///      &lt;/xs:element&gt;
        ///      &lt;xs:element nam [остаток строки не уместился]&quot;; .
        /// </summary>
        public static string SendingOfInitializingMessageConfigSchema {
            get {
                return ResourceManager.GetString("SendingOfInitializingMessageConfigSchema", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Ищет локализованную строку, похожую на &lt;?xml version=&quot;1.0&quot; encoding=&quot;utf-8&quot;?&gt;
        ///&lt;xs:schema attributeFormDefault=&quot;unqualified&quot; elementFormDefault=&quot;qualified&quot; xmlns:xs=&quot;http://www.w3.org/2001/XMLSchema&quot;&gt;
        ///  &lt;xs:element name=&quot;SmtpServer&quot;&gt;
        ///    &lt;xs:complexType&gt;
        ///      &lt;xs:sequence&gt;
        ///        &lt;xs:element name=&quot;Host&quot; type=&quot;xs:string&quot; /&gt;
        ///        &lt;xs:element name=&quot;Port&quot;&gt;
        ///          &lt;xs:simpleType&gt;
        ///            &lt;xs:restriction base=&quot;xs:int&quot;&gt;
        ///              &lt;xs:minInclusive value=&quot;1&quot; /&gt;
        ///              &lt;xs:maxInclusive value=&quot;65535&quot; /&gt;
        ///            &lt;/xs:restriction&gt;
        ///     [остаток строки не уместился]&quot;; .
        /// </summary>
        public static string SmtpServer {
            get {
                return ResourceManager.GetString("SmtpServer", resourceCulture);
            }
        }
    }
}
