/*
 * Holds the shared constants: version strings, service IDs and subjects, workflow type names,
 * fixed file names for the inbox and the on-disk message store, dictionary names, and the log4net
 * config file name. UserUtils.SaveRecievedMessage writes the subject into RequestFileName and
 * never moves HttpMessageFileName. The extension arrays hold upper-case entries with a leading
 * dot, the form an upper-cased Path.GetExtension result takes. .PNG appears in both
 * PossibleFilesExtensions and MultimediaFilesExtensions. The arrays are static fields rather than
 * const, so their contents can change at run time.
 */
namespace SOLDEVO.Briefcase.Common
{
    /// <remarks>
    /// При изменении версии брифа сменить версию
    /// в файле Main/BIT.Briefcase.wixproj
    /// </remarks>
    public static class Constants
    {
        #region версии
        /// <summary>
        /// Версия APM
        /// </summary>
        public const string ArmVersion = "1.5";
        #endregion
        #region ID сервиса

        /// <summary>ID сервиса РПГУ -> Briraria</summary>
        public const string ServiceId = "MOBILE1C-HIEF-SUBS-BIT1-M1FOR1DELO96";

        /// <summary>ID сервиса Briraria -> РПГУ</summary>
        public const string ServiceSubject = "REQUEST";

        /// <summary>ID сервиса Briraria -> Почта</summary>
        public const string ChiefServiceId = "MOBILE2C-HIEF-SUBS-BIT1-M2FOR2DELO96";
        
        /// <summary>Subject сервиса Briraria -> Почта</summary>
        public const string ChiefServiceSubject = "INITIATIVE";
        #endregion

        #region Имена файлов

        #region DELO
        /// <summary>имя типа воркфлоу</summary>
        public const string ProcessTypeName = "BIT.Briefcase.WF.EmailProcessingWorkflow";
        /// <summary>имя типа воркфлоу для руководителей</summary>
        public const string ChiefProcessTypeName = "BIT.Briefcase.WF.InquiryProcessingOfChiefWorkflow";
        #endregion

        #region Имена файлов во Входящих

        /// <summary>Метаданные обращения</summary>
        public const string RequestFileName = "Email.qry";

        /// <summary>Сообщение доставлено</summary>
        public const string DeliveredOkFileName = "delivered.ok";

        /// <summary>Сообщение прочитано пользователем</summary>
        public const string DeliveredReadFileName = "delivered.read";

        /// <summary>Сообщение отправлено в архив</summary>
        public const string DeliveredArchivedFileName = "delivered.arch";

        /// <summary>Сообщение удалено</summary>
        public const string DeliveredDeletedFileName = "delivered.deleted";

        /// <summary>Сообщение не доставлено</summary>
        public const string DeliveredFailedFileName = "delivered.failed";
        #endregion

        #region Имена файлов на жестком диске/сетевом хранилище

        /// <summary>Имя файла для хранения истории операций над сообщением</summary>
        public const string TimestampFileName = "timestamp";

        /// <summary>Имя файла содержащего письмо в формате EML</summary>
        public const string EmailFileName = "Email.eml";

        /// <summary>Имя файла разобранного пользовательского запроса</summary>
        public const string HttpMessageFileName = "Message.zip";

        /// <summary>Имя файла метаданных пользовательского запроса</summary>
        public const string HttpMessageInfoFileName = "HttpInfo.xml";
        
        /// <summary>Имя файла с дополнительными сведениями о разделе Документы</summary>
        public const string DocInfoFileName = "Message.xml";
        /// <summary>
        /// This is a separate name from DocInfoFileName, and the two differ only by the 11 before
        /// the extension. Each therefore names its own file in the same folder.
        /// </summary>
        public const string DocInfoFileNameV11 = "Message11.xml";

        /// <summary>Имя файла события</summary>
        public const string EventFileName = "Event.xml";

        /// <summary>Файл со списком пользователей</summary>
        public const string UserListFileName = "Dictionaries.xml";

        /// <summary>Файл с историей операций над сообщением</summary>
        public const string OperationFileName = "Operation.xml";

        /// <summary>Файл с информацией о сообщении</summary>
        public const string InfoFileName = "Info.xml";

        #endregion

        #region Имена словарей из Дело

        /// <summary>Настройка сервера</summary>
        public const string DicServerOptions = "ServerOptions";

        /// <summary>Имя словаря ссылочных типов контрагентов в Дело</summary>
        public const string DeloListsName = "ММР";

        /// <summary>Имя словаря ссылочных типов контрагентов в Дело</summary>
        public const string DicVisa = "VISA_TYPE";

        /// <summary>Имя словаря ссылочных типов контрагентов в Дело</summary>
        public const string DicResCat = "RESOLUTION_CATEGORY";

        /// <summary>Имя словаря статусов ответа в Дело</summary>
        public const string DicStatReply = "STATUS_REPLY";

        /// <summary>Имя словаря комитетов в Дело</summary>
        public const string DicDep = "DEPARTMENT_LIST";

        /// <summary>Имя словаря типов ответов в Дело</summary>
        public const string DicStText = "STTEXT_LIST";

        #endregion

        /// <summary>
        /// Служебное поле
        /// </summary>
        public const string Users = "USERS";

        /// <summary>Конфигурационный файл log4net</summary>
        public const string Log4NetConfigurationFileName = "log4net.xml";

        /// <summary>
        /// Суффикс аннотированного файла присоединенного вложения.
        /// </summary>
        public const string AnnotatedPdfSuffix = "-Comments";
        #endregion

        /// <summary>
        /// Допустимые расширения файлов Briraria
        /// </summary>
        public static string[] PossibleFilesExtensions =
        {
            ".DOCX", ".DOC", ".RTF", ".PDF",
            ".TIF", ".TIFF", ".JPEG", ".JPG", ".XLS", ".XLSX", ".TXT",".ODT", ".WPD",
            ".ODS", ".SXC", ".CSV",  ".TSV", ".ODP", ".PPT", ".PPTX", ".PPTM",
            ".PNG", ".BMP",".BMPF", ".ICO", ".CUR", ".XBM", ".GIF", ".LOG"
        };

        /// <summary>
        /// Допустимые расширения мультимедиа
        /// </summary>
        public static string[] MultimediaFilesExtensions =
        {
            ".DELOX", ".WAV", ".PNG", ".MP4", ".AVI", ".MPG", ".MPEG", ".M4V"
        };

        /// <summary>
        /// Допустимые расширения файлов ЭЦП
        /// </summary>
        public static string[] FilesEdsExtensions =
        {
            ".SIG"
        };

        /// <summary>
        /// Версия продукта.
        /// </summary>
        public const string ProductVersion = "2.1.40.10";

    }
}
