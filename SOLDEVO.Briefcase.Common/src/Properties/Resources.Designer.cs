namespace SOLDEVO.Briefcase.Common.Properties {
    /// <summary>
    ///   Класс ресурса со строгой типизацией для поиска локализованных строк и пр.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Возвращает кэшированный экземпляр ResourceManager, использованный этим классом.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("SOLDEVO.Briefcase.Common.Properties.Resources", typeof(Resources).Assembly);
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
        
        public static string ChiefsPage_LoadSession_Chiefs_Comment {
            get {
                return ResourceManager.GetString("ChiefsPage_LoadSession_Chiefs_Comment", resourceCulture);
            }
        }
        
        public static string ChiefsPage_LoadSession_Chiefs_List {
            get {
                return ResourceManager.GetString("ChiefsPage_LoadSession_Chiefs_List", resourceCulture);
            }
        }
        
        public static string ChoiseServicePage_LoadSession_Service {
            get {
                return ResourceManager.GetString("ChoiseServicePage_LoadSession_Service", resourceCulture);
            }
        }
        
        public static string ChoiseServicePage_LoadSession_Service_Comment {
            get {
                return ResourceManager.GetString("ChoiseServicePage_LoadSession_Service_Comment", resourceCulture);
            }
        }
        
        public static string CleaningSettingsPage_LoadSession_Additional_Params {
            get {
                return ResourceManager.GetString("CleaningSettingsPage_LoadSession_Additional_Params", resourceCulture);
            }
        }
        
        public static string CleaningSettingsPage_LoadSession_Additional_Params_Comment {
            get {
                return ResourceManager.GetString("CleaningSettingsPage_LoadSession_Additional_Params_Comment", resourceCulture);
            }
        }
        
        public static string ConnectPage_CanNext_Connection_Check {
            get {
                return ResourceManager.GetString("ConnectPage_CanNext_Connection_Check", resourceCulture);
            }
        }
        
        public static string ConnectPage_LoadSession_Connection_Patams {
            get {
                return ResourceManager.GetString("ConnectPage_LoadSession_Connection_Patams", resourceCulture);
            }
        }
        
        public static string ConnectPage_LoadSession_Connection_Patams_Comment {
            get {
                return ResourceManager.GetString("ConnectPage_LoadSession_Connection_Patams_Comment", resourceCulture);
            }
        }
        
        public static string EntityDatabasConnection_Page {
            get {
                return ResourceManager.GetString("EntityDatabasConnection_Page", resourceCulture);
            }
        }
        
        public static string EntityDatabasConnection_Page_Comment {
            get {
                return ResourceManager.GetString("EntityDatabasConnection_Page_Comment", resourceCulture);
            }
        }
        
        public static string Pop3Page_LoadSession_Pop3_Params {
            get {
                return ResourceManager.GetString("Pop3Page_LoadSession_Pop3_Params", resourceCulture);
            }
        }
        
        public static string Pop3Page_LoadSession_Pop3_Params_Comment {
            get {
                return ResourceManager.GetString("Pop3Page_LoadSession_Pop3_Params_Comment", resourceCulture);
            }
        }
        
        public static string ProcessTypePage_LoadSession_Opetation_Select {
            get {
                return ResourceManager.GetString("ProcessTypePage_LoadSession_Opetation_Select", resourceCulture);
            }
        }
        
        public static string ProcessTypePage_LoadSession_Opetation_Select_Coment {
            get {
                return ResourceManager.GetString("ProcessTypePage_LoadSession_Opetation_Select_Coment", resourceCulture);
            }
        }
        
        public static string ProtocolPage_LoadSession {
            get {
                return ResourceManager.GetString("ProtocolPage_LoadSession", resourceCulture);
            }
        }
        
        public static string ProtocolPage_LoadSession_Comment {
            get {
                return ResourceManager.GetString("ProtocolPage_LoadSession_Comment", resourceCulture);
            }
        }
        
        public static string SendSettingsPage_LoadSession_0 {
            get {
                return ResourceManager.GetString("SendSettingsPage_LoadSession_0", resourceCulture);
            }
        }
        
        public static string SendSettingsPage_LoadSession_Default_Convertor_Address {
            get {
                return ResourceManager.GetString("SendSettingsPage_LoadSession_Default_Convertor_Address", resourceCulture);
            }
        }
        
        public static string SendSettingsPage_LoadSession_SMTP_Params {
            get {
                return ResourceManager.GetString("SendSettingsPage_LoadSession_SMTP_Params", resourceCulture);
            }
        }
        
        public static string SendSettingsPage_LoadSession_SMTP_Params_Comment {
            get {
                return ResourceManager.GetString("SendSettingsPage_LoadSession_SMTP_Params_Comment", resourceCulture);
            }
        }
        
        public static string SignKindsPage_LoadSession_Comment {
            get {
                return ResourceManager.GetString("SignKindsPage_LoadSession_Comment", resourceCulture);
            }
        }
        
        public static string SignKindsPage_LoadSession_List {
            get {
                return ResourceManager.GetString("SignKindsPage_LoadSession_List", resourceCulture);
            }
        }
        
        public static string SmtpPage_LoadSession_SMTP_Params {
            get {
                return ResourceManager.GetString("SmtpPage_LoadSession_SMTP_Params", resourceCulture);
            }
        }
        
        public static string SmtpPage_LoadSession_SMTP_Params_Comment {
            get {
                return ResourceManager.GetString("SmtpPage_LoadSession_SMTP_Params_Comment", resourceCulture);
            }
        }
        
        public static string StartServicePage_LoadSession_Start_Service {
            get {
                return ResourceManager.GetString("StartServicePage_LoadSession_Start_Service", resourceCulture);
            }
        }
        
        public static string StartServicePage_LoadSession_Start_Service_Comment {
            get {
                return ResourceManager.GetString("StartServicePage_LoadSession_Start_Service_Comment", resourceCulture);
            }
        }
        
        public static string StorageDirPage_LoadSession_Storage_Path {
            get {
                return ResourceManager.GetString("StorageDirPage_LoadSession_Storage_Path", resourceCulture);
            }
        }
        
        public static string StorageDirPage_LoadSession_Storage_Path_Comment {
            get {
                return ResourceManager.GetString("StorageDirPage_LoadSession_Storage_Path_Comment", resourceCulture);
            }
        }
    }
}
