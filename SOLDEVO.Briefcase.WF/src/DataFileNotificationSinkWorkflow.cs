/*
 * Polls a storage directory for incoming notification messages and hands each one to a separate
 * parser process, or moves it to a spam directory. The parser is chosen by a service key read from
 * the message. The workflow first subscribes to change events on its own WF_LIBRARY record and
 * loads settings in Init, then loops. Each pass reloads settings when the NeedReadConfig rule
 * allows, and on the IsNotError branch it checks for new data, journals any pending error, and
 * then either classifies the message or waits for a config change or ReceivePeriod. Steps share
 * state through public fields that are bound to activities. On the error branch the workflow
 * suspends with LastErrorText as the reason, and once resumed it clears the error and forces a
 * reload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Workflow.Activities;
using System.Workflow.Activities.Rules;
using System.Workflow.Runtime;
using System.Workflow.ComponentModel;
using System.Xml.Linq;
using System.Text.RegularExpressions;

using SOLDEVO.Briefcase.Common;
using log4net;
using Briraria.Delo.WF;
using SOLDEVO.Briefcase.WF.Helpers;
using Briraria.Delo.Common;
using SOLDEVO.Briefcase.WF.Activities;

namespace SOLDEVO.Briefcase.WF
{
    public sealed partial class DataFileNotificationSinkWorkflow : SequentialWorkflowActivity
    {
        /// <summary>
        /// Copy of CurrentIncomingDataSourcePath, set in ClassifEmail_ExecuteCode and used there to
        /// locate Email.qry.
        /// </summary>
        private string _tempPath;

        /// <summary>
        /// Set by Init, ClearError and ProcessChangeConfigEvent; the rule named "NeedReadConfig is
        /// true" guards RefreshConfig at the top of each loop pass.
        /// </summary>
        public bool NeedReadConfig;

        /// <summary>
        /// Replaced by every LoadSettings call, bound into checkDataActivity, and passed to every
        /// SettingsHelper log call.
        /// </summary>
        public EmailNotificationSinkSettings Settings;
        /// <summary>
        /// Bound to DelayPeriod's timeout; LoadSettings fills it in whole minutes, never less than
        /// one.
        /// </summary>
        public TimeSpan ReceivePeriod;
        /// <summary>
        /// Bound to checkDataActivity as StoragePath; LoadSettings creates the directory when it is
        /// missing.
        /// </summary>
        public string DataStoragePath;
        /// <summary>
        /// Filled through checkDataActivity's StoredFilesPath binding. ClassifEmail, GetXmlParams,
        /// MoveToSpam and WriteErrorToJournal read it as the directory of the current message.
        /// </summary>
        public string CurrentIncomingDataSourcePath;

        /// <summary>
        /// This class never assigns these four flags; GetXmlParams only reads them into the parser
        /// XML.
        /// </summary>
        public bool ReceivedEncrypted;
        public bool ReceivedSigned;
        public bool SignaturesValid;
        public bool Decrypted;

        /// <summary>
        /// Process type looked up by ClassifEmail_ExecuteCode, or "" when no entry matched; bound
        /// to StartEmailParser's ProcessTypeName.
        /// </summary>
        public string ParserProcessTypeName;
        /// <summary>
        /// XML text built by GetXmlParams_ExecuteCode and bound to StartEmailParser's
        /// ProcessParams.
        /// </summary>
        public string ParserProcessParams;
        /// <summary>
        /// Bound to StartEmailParser's Result.
        /// </summary>
        public bool StartEmailParser_Result;

        /// <summary>
        /// Bound to Suspend's Error, so it becomes the suspension reason; Init, ClearError and
        /// WriteErrorToJournal reset it to empty.
        /// </summary>
        public string LastErrorText;

        /// <summary>
        /// Library ISN from GetCurrentLibraryId, or 0 when none matches; it goes into the event
        /// filter and is bound to StartEmailParser's LibId.
        /// </summary>
        public int _libraryId;

        /// <summary>
        /// Not serialized with the workflow; OnActivityExecutionContextLoad sets it again from the
        /// service provider on every load.
        /// </summary>
        [NonSerialized]
        private IDeloApi _iDeloApi;
        [NonSerialized]
        private IDeloService _iDeloService;

        /// <summary>
        /// Activity tree members; InitializeComponent creates and nests them, and that nesting
        /// defines the control flow.
        /// </summary>
        private CheckNewDataInDirectoryActivity checkDataActivity;
        private IfElseBranchActivity IfNotExistsParser;
        private CodeActivity MoveToSpam;
        private CodeActivity ClearError;
        private CallExternalMethodActivity ConfirmChangeConfig;
        private HandleExternalEventActivity HandleChangeConfig;
        private EventDrivenActivity eventDrivenActivity2;
        private EventDrivenActivity eventDrivenActivity1;
        private ListenActivity listenActivity1;
        private CodeActivity ProcessChangeConfigEvent;
        private SuspendActivity Suspend;
        private IfElseBranchActivity IfNotError;
        private IfElseActivity CheckError;
        private IfElseBranchActivity IfError;
        private IfElseBranchActivity IfNeedReadConfig;
        private IfElseActivity CheckNeedReadConfig;
        private CodeActivity RefreshConfig;
        private CodeActivity Init;
        private CallExternalMethodActivity SubscribeChangeConfig;
        private IfElseBranchActivity IfDataIsNull;
        private IfElseBranchActivity IfDataIsNotNull;
        private IfElseActivity CheckDataExists;
        private CodeActivity WriteErrorToJournal;
        private StartEmailParserActivity StartEmailParser;
        private CodeActivity ClassifData;
        private IfElseBranchActivity IfExistsParser;
        private IfElseActivity CheckExistsParser;
        private CodeActivity GetXmlParams;
        private DelayActivity DelayPeriod;
        private SequenceActivity WhileTrueSequence;
        private WhileActivity WhileTrue;

        private static readonly ILog Logger = LogManager.GetLogger(typeof(DataFileNotificationSinkWorkflow));

        /// <summary>
        /// The match is not anchored, so the key may appear anywhere in the first line; exactly 36
        /// letters, digits or hyphens are taken, the length of a hyphenated GUID.
        /// </summary>
        private static readonly Regex ServiceIdReg = new Regex(@"(ServiceId:)(?<serviceId>[A-Za-z0-9-]{36})", RegexOptions.Compiled);
        /// <summary>
        /// The quantifier is greedy, so up to 10 characters are taken: "ServiceSubject:AB-12345XYZ"
        /// yields "AB-12345XY".
        /// </summary>
        private static readonly Regex ServiceSubjectReg = new Regex(@"(ServiceSubject:)(?<serviceSubject>[A-Za-z0-9-]{7,10})", RegexOptions.Compiled);

        public DataFileNotificationSinkWorkflow()
        {
            // Builds and wires the whole activity tree; it must run before the runtime executes
            // the instance.
            InitializeComponent();
        }

        /// <summary>
        /// Runs each time the workflow is loaded or reloaded; console output is sent to
        /// Stream.Null, and the Delo services are fetched again because both fields are
        /// [NonSerialized] and are null after a reload.
        /// </summary>
        protected override void OnActivityExecutionContextLoad(IServiceProvider provider)
        {
            Console.SetOut(new StreamWriter(Stream.Null));
            Console.SetError(new StreamWriter(Stream.Null));
            _iDeloApi = (IDeloApi)provider.GetService(typeof(IDeloApi));
            _iDeloService = (IDeloService)provider.GetService(typeof(IDeloService));

            // The base call comes after both services are fetched, so they are in place before
            // execution resumes.
            base.OnActivityExecutionContextLoad(provider);
        }

        /// <summary>
        /// Runs once after SubscribeChangeConfig. It does not return until LoadSettings completes
        /// without throwing, and it sets NeedReadConfig so the first loop pass reads the settings
        /// again.
        /// </summary>
        private void Init_ExecuteCode(object sender, EventArgs e)
        {
            LastErrorText = string.Empty;
            NeedReadConfig = true;
            var repeat = false;
            // Loops with no limit. Because LoadSettings catches its own exceptions, this loop
            // usually finishes on the first pass even when loading failed.
            while (!repeat)
            {
                try
                {
                    LoadSettings();
                    repeat = true;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message, ex);
                }
            }

            // Logged after the load loop, so the call receives the Settings just read.
            SettingsHelper.WriteInfoLog(Settings, this, Logger
                , new Dictionary<string, object> { { "Text", @"Запуск процесса ""Процесс приема писем-оповещений с почтового ящика""" }, { "WorkflowInstanceId", WorkflowInstanceId.ToString() } });
        }

        /// <summary>
        /// Reads the first line of Email.qry in the incoming message directory. It takes the parser
        /// key from "ServiceSubject:" followed by 7 to 10 characters, or, if that is absent, from
        /// "ServiceId:" followed by exactly 36 characters. Any failure is wrapped in a new
        /// exception and rethrown.
        /// </summary>
        private void ClassifEmail_ExecuteCode(object sender, EventArgs e)
        {
            var acceptLogParams = new Dictionary<string, object> { { "WorkflowInstanceId", WorkflowInstanceId.ToString() } };
            try
            {
                SettingsHelper.WriteInfoLog(Settings, this, Logger, acceptLogParams
                    , string.Format(@"Загрузка полученного сообщения-ответа из директории ""{0}"").", CurrentIncomingDataSourcePath));

                // The rest of this method builds paths from this copy, not from the bound field.
                _tempPath = CurrentIncomingDataSourcePath;

                SettingsHelper.WriteInfoLog(Settings, this, Logger, acceptLogParams
                    , string.Format(@"Извлечение идентификатора сервиса"));

                // The key is read only from the first line of Email.qry inside the message
                // directory.
                var qryFullName = Path.Combine(_tempPath, "Email.qry");
                if (!File.Exists(qryFullName))
                {
                    throw new Exception(@"Не найден файл запроса при анализе сообщения");
                }
                var subject = "";
                using (var sr = new StreamReader(qryFullName))
                {
                    // ReadLine returns null for an empty file; the regex Match then throws, and
                    // the message is reported through the catch below.
                    subject = sr.ReadLine();
                }

                var parserId = "";
                var matchSubject = true;
                // ServiceSubject takes precedence: when both patterns occur, the ServiceId is
                // ignored.
                var m = ServiceSubjectReg.Match(subject);
                if (m.Success)
                {
                    parserId = m.Groups["serviceSubject"].Value;
                }
                // The ServiceId pattern is tried only when no ServiceSubject is found;
                // matchSubject records which Settings field the key is compared with.
                if (string.IsNullOrEmpty(parserId))
                {
                    matchSubject = false;
                    m = ServiceIdReg.Match(subject);
                    if (m.Success)
                    {
                        parserId = m.Groups["serviceId"].Value;
                    }
                }
                // Comparison ignores case, so "ABC-1234" matches "abc-1234". When no key is found,
                // parserId is "" and no entry matches, because empty keys were removed in
                // LoadSettings.
                var parserWorkflow = Settings.WorkflowList.Find(w => (matchSubject ? w.ServiceSubject : w.ServiceId).ToUpper() == parserId.ToUpper());

                // Тип процесса, выполняющего парсинг
                ParserProcessTypeName = parserWorkflow == null ? "" : parserWorkflow.ProcessTypeName;
                // A missing key gives a warning. A key that is found but matches no entry is
                // logged as info with an empty type name, and the IsExistsParser rule then decides
                // the branch.
                if (string.IsNullOrEmpty(parserId))
                {
                    var warningText = string.Format(@"Ошибка анализа сообщения. Не удалось извлечь идентификатор сервиса из письма(Тема: {0}).", subject);
                    SettingsHelper.WriteWarningLog(Settings, this, Logger, acceptLogParams, warningText);
                }
                else
                {
                    SettingsHelper.WriteInfoLog(Settings, this, Logger, acceptLogParams
                        , string.Format(@"Параметры отдельного рабочего потока-парсера: идентификатор сервиса - ""{0}"", наименование типа процесса - ""{1}""", parserId, ParserProcessTypeName));
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);
                WFAppTrace.Err("Ошибка определения типа сообщения: {0}", ex);
                // The original exception is logged with its stack, and the rethrown one carries
                // only its message.
                throw new Exception(string.Format("Ошибка определения типа сообщения: {0}", ex.Message));
            }
        }
        /// <summary>
        /// Builds the XML passed to the parser through ParserProcessParams. Flags are written as
        /// "1" or "0", and HttpTransport is always "1".
        /// </summary>
        private void GetXmlParams_ExecuteCode(object sender, EventArgs e)
        {
            SettingsHelper.WriteInfoLog(Settings, this, Logger, new Dictionary<string, object> { { "Text", @"Создание файла параметров для рабочего потока-парсера" }, { "WorkflowInstanceId", WorkflowInstanceId.ToString() } });

            var xmlDoc = new XDocument();

            // Example output:
            // <Params><EmailFileSourcePath>path</EmailFileSourcePath><HttpTransport>1</HttpTransport><ReceivedSigned>0</ReceivedSigned>…
            // with one element per flag.
            var rootNode = new XElement("Params");
            rootNode.Add(new XElement("EmailFileSourcePath", this.CurrentIncomingDataSourcePath));
            rootNode.Add(new XElement("HttpTransport", "1"));
            rootNode.Add(new XElement("ReceivedSigned", this.ReceivedSigned ? "1" : "0"));
            rootNode.Add(new XElement("SignaturesValid", this.SignaturesValid ? "1" : "0"));
            rootNode.Add(new XElement("ReceivedEncrypted", this.ReceivedEncrypted ? "1" : "0"));
            rootNode.Add(new XElement("Decrypted", this.Decrypted ? "1" : "0"));

            xmlDoc.Add(rootNode);

            // XDocument.ToString writes the elements without an XML declaration.
            this.ParserProcessParams = xmlDoc.ToString();
            Logger.Debug(@"Parser params: " + this.ParserProcessParams);
        }
        /// <summary>
        /// Writes LastErrorText, if any, to both journals, then clears it so the same error is not
        /// reported on the next pass. The wording depends on whether a message directory was found.
        /// </summary>
        private void WriteErrorToJournal_ExecuteCode(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(LastErrorText))
            {
                if (string.IsNullOrEmpty(CurrentIncomingDataSourcePath))
                {
                    // Each error goes to two places: the Delo96 logger instance, and the
                    // SettingsHelper error log tagged with WorkflowInstanceId.
                    Briraria.Delo96.WF.Services.Logger.Instance.Error("Прием писем-оповещений завершился неудачей.\r\n" + this.LastErrorText);
                    SettingsHelper.WriteErrorLog(Settings, this, Logger
                        , new Dictionary<string, object> { { "Text", "Прием писем-оповещений завершился неудачей.\r\n" + this.LastErrorText }, { "WorkflowInstanceId", WorkflowInstanceId.ToString() } });
                }
                else
                {
                    Briraria.Delo96.WF.Services.Logger.Instance.Error("В ходе выполнения приема писеме-оповещений произошли следующие ошибки.\r\n" + this.LastErrorText);
                    SettingsHelper.WriteErrorLog(Settings, this, Logger
                        , new Dictionary<string, object> { { "Text", "Письмо получено, но произошли следующие ошибки:\r\n" + this.LastErrorText }, { "WorkflowInstanceId", WorkflowInstanceId.ToString() } });
                }
                // Cleared only after both writes, so a throw in either leaves the text for the
                // Suspend branch or the next pass.
                LastErrorText = string.Empty;
            }
        }
        /// <summary>
        /// Runs just before SubscribeForEvent. It stores the library id that is later bound to
        /// StartEmailParser and sets the filter so that only changes to this WF_LIBRARY object
        /// raise ObjectChanged.
        /// </summary>
        private void SubscribeChangeConfigMethodInvoking(object sender, EventArgs e)
        {
            // The ISN becomes the filter's ObjectId: library 42 gives "ISN#42", and no match gives
            // "ISN#0".
            _libraryId = GetCurrentLibraryId(_iDeloApi);
            
            //создаем фильтр событий
            var eventFilter = new Briraria.Delo96.Api.WF.DeloEventFilter
            {
                KindObject = "WF_LIBRARY",
                ObjectId = "ISN#" + _libraryId
            };

            // MethodInvoking fires just before SubscribeForEvent is called, so the value set here
            // is the one sent.
            var param = ((CallExternalMethodActivity)sender).ParameterBindings;
            if (param != null)
            {
                // Fills the eventFilter binding, which InitializeComponent adds with no value.
                param["eventFilter"].Value = eventFilter;
            }
        }

        private void RefreshConfig_ExecuteCode(object sender, EventArgs e)
        {
            // The refresh notice is written only when CheckSupport811 returns true; the reload
            // below runs either way.
            if (DeloApiHelper.CheckSupport811(_iDeloApi))
            {
                SettingsHelper.WriteInfoLog(Settings, this, Logger, new Dictionary<string, object> { { "Text", @"Обновление настроек процесса ""Процесс приема писем-оповещений с почтового ящика""" }, { "WorkflowInstanceId", WorkflowInstanceId.ToString() } });
            }

            // Same retry loop as Init; any back-off comes from LoadSettings itself.
            var repeat = false;
            while (!repeat)
            {
                try
                {
                    LoadSettings();
                    repeat = true;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Swallows every exception, logs it and sleeps 30 seconds, so the retry loops in Init and
        /// RefreshConfig get a 30-second back-off. On failure Settings may be left holding its
        /// earlier value or a partly loaded one.
        /// </summary>
        /// <summary>
        /// ISN библиотеки процессов (WF_LIBRARY), в которой зарегистрирована сборка этого процесса; 0, если её нет
        /// </summary>
        private static int GetCurrentLibraryId(IDeloApi iDeloApi)
        {
            // Lists all WF_LIBRARY records, then matches by simple assembly name parsed from each
            // STRONG_NAME, ignoring version and key.
            var sa = new SearchArguments { Result = "WF_LIBRARY" };
            var assemblyName = typeof(DataFileNotificationSinkWorkflow).Assembly.GetName().Name;
            foreach (Briraria.Delo96.Api.Entities.WF_LIBRARY_Entity library in iDeloApi.Search(ref sa))
            {
                // Records with an empty STRONG_NAME are skipped, and the first match wins.
                if (!string.IsNullOrEmpty(library.STRONG_NAME) && new System.Reflection.AssemblyName(library.STRONG_NAME).Name == assemblyName)
                    return library.ISN_LIBRARY;
            }
            return 0;
        }

        private void LoadSettings()
        {
            try
            {
                // Settings points to the object just fetched, so the RemoveAll below edits that
                // object's list.
                var ur = new UserRepository();
                Settings = ur.GetSettings().EmailNotificationSinkSettings;

                // Drops any entry with an empty ServiceId, ProcessTypeName or ServiceSubject, so
                // the lookup in ClassifEmail_ExecuteCode never calls ToUpper on a null key.
                Settings.WorkflowList.RemoveAll(w => string.IsNullOrEmpty(w.ServiceId) || string.IsNullOrEmpty(w.ProcessTypeName) || string.IsNullOrEmpty(w.ServiceSubject));

                // The HTTP incoming directory from settings becomes the scan root for
                // checkDataActivity.
                DataStoragePath = SettingsHelper.GetHttpInDir(Settings);

                if (!System.IO.Directory.Exists(DataStoragePath))
                {
                    System.IO.Directory.CreateDirectory(DataStoragePath);
                }

                // Values below one minute are raised to 1, so a ReceivePeriod of 0 or -5 still
                // gives a one-minute delay between polls.
                var receivePeriod = Settings.ReceivePeriod < 1 ? 1 : Settings.ReceivePeriod;
                // Example: a ReceivePeriod of 5 gives a TimeSpan of 00:05:00 for DelayPeriod.
                this.ReceivePeriod = new TimeSpan(0, receivePeriod, 0);

                // Logging is configured last, from the settings just loaded.
                SettingsHelper.ConfigureLog4Net(Settings, Logger, this);
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);
                System.Threading.Thread.Sleep(30000);
            }
        }

        /// <summary>
        /// Runs after Suspend is resumed. It clears the error and forces a settings reload before
        /// the next poll.
        /// </summary>
        private void ClearError_ExecuteCode(object sender, EventArgs e)
        {
            // Runs only after Suspend has been resumed; setting NeedReadConfig makes the next pass
            // reload settings first.
            LastErrorText = string.Empty;
            NeedReadConfig = true;
        }

        private void ProcessChangeConfigEvent_ExecuteCode(object sender, EventArgs e)
        {
            // Runs after ConfirmChangeConfig has acknowledged the ObjectChanged event; the reload
            // itself happens at the start of the next loop pass.
            NeedReadConfig = true;
        }

        /// <summary>
        /// If the move fails, the inner catch returns quietly and the directory is left in place.
        /// Only failures outside it, such as creating the spam directory, lead to the attempt to
        /// delete the source directory.
        /// </summary>
        private void MoveToSpam_ExecuteCode(object sender, EventArgs e)
        {
            // WorkflowInstanceId is stored as a Guid here, where the other handlers store its
            // string form.
            var acceptLogParams = new Dictionary<string, object> { { "WorkflowInstanceId", WorkflowInstanceId } };
            try
            {
                // GetSpamDir is called again on each use, so all three calls depend on the current
                // Settings.
                if (!System.IO.Directory.Exists(SettingsHelper.GetSpamDir(Settings)))
                {
                    System.IO.Directory.CreateDirectory(SettingsHelper.GetSpamDir(Settings));
                }

                try
                {
                    // Trailing separators are trimmed so GetFileName returns the last directory
                    // name and not "".
                    var spamPath = Path.Combine(SettingsHelper.GetSpamDir(Settings), Path.GetFileName(CurrentIncomingDataSourcePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
                    // The message directory keeps its own name under the spam directory:
                    // "C:\in\msg1\" moves to "<spam>\msg1". Directory.Move throws if that target
                    // already exists.
                    System.IO.Directory.Move(CurrentIncomingDataSourcePath, spamPath);
                }
                catch
                {
                    return;
                }
                // Reached only when the move succeeded.
                SettingsHelper.WriteInfoLog(Settings, this, Logger, acceptLogParams, @"Сообщение {0} перемещено в папку ""Спам""", CurrentIncomingDataSourcePath);
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);
                SettingsHelper.WriteWarningLog(Settings, this, Logger, acceptLogParams, @"Не удалось переместить сообщение {0} перемещено в папку ""Спам"": {1}", CurrentIncomingDataSourcePath, ex.Message);

                // Reached when creating the spam directory or logging fails; the source directory
                // is removed only if it is empty.
                if (System.IO.Directory.Exists(CurrentIncomingDataSourcePath))
                {
                    try
                    {
                        // Directory.Delete without recursion only removes an empty directory, and
                        // any failure is ignored.
                        System.IO.Directory.Delete(CurrentIncomingDataSourcePath);
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Order of the tree: SubscribeChangeConfig, then Init, then WhileTrue. Inside the loop,
        /// CheckNeedReadConfig runs before CheckError. IfNotError scans, journals, then branches on
        /// IsEmailNotNull. When there is no data, listenActivity1 completes on whichever comes
        /// first, an ObjectChanged event or DelayPeriod, and cancels the other branch. The same
        /// CorrelationToken, Token1, ties the subscribe, handle and confirm steps together, and the
        /// same subscriptionId, "SubscrChangeConfig", is passed to SubscribeForEvent and Confirm.
        /// </summary>
        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.CanModifyActivities = true;
            ActivityBind activitybind1 = new ActivityBind();
            CorrelationToken correlationtoken1 = new CorrelationToken();
            WorkflowParameterBinding workflowparameterbinding1 = new WorkflowParameterBinding();
            ActivityBind activitybind2 = new ActivityBind();
            ActivityBind activitybind3 = new ActivityBind();
            ActivityBind activitybind4 = new ActivityBind();
            ActivityBind activitybind5 = new ActivityBind();
            RuleConditionReference ruleconditionreference1 = new RuleConditionReference();
            RuleConditionReference ruleconditionreference2 = new RuleConditionReference();
            ActivityBind activitybind6 = new ActivityBind();
            ActivityBind activitybind7 = new ActivityBind();
            ActivityBind activitybind8 = new ActivityBind();
            ActivityBind activitybind9 = new ActivityBind();
            RuleConditionReference ruleconditionreference3 = new RuleConditionReference();
            RuleConditionReference ruleconditionreference4 = new RuleConditionReference();
            RuleConditionReference ruleconditionreference5 = new RuleConditionReference();
            WorkflowParameterBinding workflowparameterbinding2 = new WorkflowParameterBinding();
            WorkflowParameterBinding workflowparameterbinding3 = new WorkflowParameterBinding();
            this.DelayPeriod = new DelayActivity();
            this.ProcessChangeConfigEvent = new CodeActivity();
            this.ConfirmChangeConfig = new CallExternalMethodActivity();
            this.HandleChangeConfig = new HandleExternalEventActivity();
            this.MoveToSpam = new CodeActivity();
            this.StartEmailParser = new StartEmailParserActivity();
            this.GetXmlParams = new CodeActivity();
            this.eventDrivenActivity2 = new EventDrivenActivity();
            this.eventDrivenActivity1 = new EventDrivenActivity();
            this.IfNotExistsParser = new IfElseBranchActivity();
            this.IfExistsParser = new IfElseBranchActivity();
            this.listenActivity1 = new ListenActivity();
            this.CheckExistsParser = new IfElseActivity();
            this.ClassifData = new CodeActivity();
            this.IfDataIsNull = new IfElseBranchActivity();
            this.IfDataIsNotNull = new IfElseBranchActivity();
            this.ClearError = new CodeActivity();
            this.Suspend = new SuspendActivity();
            this.CheckDataExists = new IfElseActivity();
            this.WriteErrorToJournal = new CodeActivity();
            this.checkDataActivity = new CheckNewDataInDirectoryActivity();
            this.RefreshConfig = new CodeActivity();
            this.IfError = new IfElseBranchActivity();
            this.IfNotError = new IfElseBranchActivity();
            this.IfNeedReadConfig = new IfElseBranchActivity();
            this.CheckError = new IfElseActivity();
            this.CheckNeedReadConfig = new IfElseActivity();
            this.WhileTrueSequence = new SequenceActivity();
            this.WhileTrue = new WhileActivity();
            this.Init = new CodeActivity();
            this.SubscribeChangeConfig = new CallExternalMethodActivity();
            // 
            // DelayPeriod
            // 
            this.DelayPeriod.Name = "DelayPeriod";
            activitybind1.Name = "DataFileNotificationSinkWorkflow";
            activitybind1.Path = "ReceivePeriod";
            this.DelayPeriod.SetBinding(DelayActivity.TimeoutDurationProperty, activitybind1);
            // 
            // ProcessChangeConfigEvent
            // 
            this.ProcessChangeConfigEvent.Name = "ProcessChangeConfigEvent";
            this.ProcessChangeConfigEvent.ExecuteCode += new EventHandler(this.ProcessChangeConfigEvent_ExecuteCode);
            // 
            // ConfirmChangeConfig
            // 
            correlationtoken1.Name = "Token1";
            correlationtoken1.OwnerActivityName = "DataFileNotificationSinkWorkflow";
            this.ConfirmChangeConfig.CorrelationToken = correlationtoken1;
            this.ConfirmChangeConfig.InterfaceType = typeof(IDeloEvents);
            this.ConfirmChangeConfig.MethodName = "Confirm";
            this.ConfirmChangeConfig.Name = "ConfirmChangeConfig";
            workflowparameterbinding1.ParameterName = "subscriptionId";
            workflowparameterbinding1.Value = "SubscrChangeConfig";
            this.ConfirmChangeConfig.ParameterBindings.Add(workflowparameterbinding1);
            // 
            // HandleChangeConfig
            // 
            this.HandleChangeConfig.CorrelationToken = correlationtoken1;
            this.HandleChangeConfig.EventName = "ObjectChanged";
            this.HandleChangeConfig.InterfaceType = typeof(IDeloEvents);
            this.HandleChangeConfig.Name = "HandleChangeConfig";
            // 
            // MoveToSpam
            // 
            this.MoveToSpam.Name = "MoveToSpam";
            this.MoveToSpam.ExecuteCode += new EventHandler(this.MoveToSpam_ExecuteCode);
            // 
            // StartEmailParser
            // 
            activitybind2.Name = "DataFileNotificationSinkWorkflow";
            activitybind2.Path = "_libraryId";
            this.StartEmailParser.Name = "StartEmailParser";
            activitybind3.Name = "DataFileNotificationSinkWorkflow";
            activitybind3.Path = "ParserProcessParams";
            activitybind4.Name = "DataFileNotificationSinkWorkflow";
            activitybind4.Path = "ParserProcessTypeName";
            activitybind5.Name = "DataFileNotificationSinkWorkflow";
            activitybind5.Path = "StartEmailParser_Result";
            this.StartEmailParser.SetBinding(StartEmailParserActivity.ProcessTypeNameProperty, activitybind4);
            this.StartEmailParser.SetBinding(StartEmailParserActivity.ProcessParamsProperty, activitybind3);
            this.StartEmailParser.SetBinding(StartEmailParserActivity.ResultProperty, activitybind5);
            this.StartEmailParser.SetBinding(StartEmailParserActivity.LibIdProperty, activitybind2);
            // 
            // GetXmlParams
            // 
            this.GetXmlParams.Name = "GetXmlParams";
            this.GetXmlParams.ExecuteCode += new EventHandler(this.GetXmlParams_ExecuteCode);
            // 
            // eventDrivenActivity2
            // 
            this.eventDrivenActivity2.Activities.Add(this.DelayPeriod);
            this.eventDrivenActivity2.Name = "eventDrivenActivity2";
            // 
            // eventDrivenActivity1
            // 
            this.eventDrivenActivity1.Activities.Add(this.HandleChangeConfig);
            this.eventDrivenActivity1.Activities.Add(this.ConfirmChangeConfig);
            this.eventDrivenActivity1.Activities.Add(this.ProcessChangeConfigEvent);
            this.eventDrivenActivity1.Name = "eventDrivenActivity1";
            // 
            // IfNotExistsParser
            // 
            this.IfNotExistsParser.Activities.Add(this.MoveToSpam);
            this.IfNotExistsParser.Name = "IfNotExistsParser";
            // 
            // IfExistsParser
            // 
            this.IfExistsParser.Activities.Add(this.GetXmlParams);
            this.IfExistsParser.Activities.Add(this.StartEmailParser);
            ruleconditionreference1.ConditionName = "IsExistsParser";
            this.IfExistsParser.Condition = ruleconditionreference1;
            this.IfExistsParser.Name = "IfExistsParser";
            // 
            // listenActivity1
            // 
            this.listenActivity1.Activities.Add(this.eventDrivenActivity1);
            this.listenActivity1.Activities.Add(this.eventDrivenActivity2);
            this.listenActivity1.Name = "listenActivity1";
            // 
            // CheckExistsParser
            // 
            this.CheckExistsParser.Activities.Add(this.IfExistsParser);
            this.CheckExistsParser.Activities.Add(this.IfNotExistsParser);
            this.CheckExistsParser.Name = "CheckExistsParser";
            // 
            // ClassifData
            // 
            this.ClassifData.Name = "ClassifData";
            this.ClassifData.ExecuteCode += new EventHandler(this.ClassifEmail_ExecuteCode);
            // 
            // IfDataIsNull
            // 
            this.IfDataIsNull.Activities.Add(this.listenActivity1);
            this.IfDataIsNull.Name = "IfDataIsNull";
            // 
            // IfDataIsNotNull
            // 
            this.IfDataIsNotNull.Activities.Add(this.ClassifData);
            this.IfDataIsNotNull.Activities.Add(this.CheckExistsParser);
            ruleconditionreference2.ConditionName = "IsEmailNotNull";
            this.IfDataIsNotNull.Condition = ruleconditionreference2;
            this.IfDataIsNotNull.Name = "IfDataIsNotNull";
            // 
            // ClearError
            // 
            this.ClearError.Name = "ClearError";
            this.ClearError.ExecuteCode += new EventHandler(this.ClearError_ExecuteCode);
            // 
            // Suspend
            // 
            activitybind6.Name = "DataFileNotificationSinkWorkflow";
            activitybind6.Path = "LastErrorText";
            this.Suspend.Name = "Suspend";
            this.Suspend.SetBinding(SuspendActivity.ErrorProperty, activitybind6);
            // 
            // CheckDataExists
            // 
            this.CheckDataExists.Activities.Add(this.IfDataIsNotNull);
            this.CheckDataExists.Activities.Add(this.IfDataIsNull);
            this.CheckDataExists.Name = "CheckDataExists";
            // 
            // WriteErrorToJournal
            // 
            this.WriteErrorToJournal.Name = "WriteErrorToJournal";
            this.WriteErrorToJournal.ExecuteCode += new EventHandler(this.WriteErrorToJournal_ExecuteCode);
            // 
            // checkDataActivity
            // 
            this.checkDataActivity.Name = "checkDataActivity";
            activitybind7.Name = "DataFileNotificationSinkWorkflow";
            activitybind7.Path = "Settings";
            activitybind8.Name = "DataFileNotificationSinkWorkflow";
            activitybind8.Path = "DataStoragePath";
            activitybind9.Name = "DataFileNotificationSinkWorkflow";
            activitybind9.Path = "CurrentIncomingDataSourcePath";
            this.checkDataActivity.SetBinding(CheckNewDataInDirectoryActivity.SettingsProperty, activitybind7);
            this.checkDataActivity.SetBinding(CheckNewDataInDirectoryActivity.StoredFilesPathProperty, activitybind9);
            this.checkDataActivity.SetBinding(CheckNewDataInDirectoryActivity.StoragePathProperty, activitybind8);
            // 
            // RefreshConfig
            // 
            this.RefreshConfig.Name = "RefreshConfig";
            this.RefreshConfig.ExecuteCode += new EventHandler(this.RefreshConfig_ExecuteCode);
            // 
            // IfError
            // 
            this.IfError.Activities.Add(this.Suspend);
            this.IfError.Activities.Add(this.ClearError);
            this.IfError.Name = "IfError";
            // 
            // IfNotError
            // 
            this.IfNotError.Activities.Add(this.checkDataActivity);
            this.IfNotError.Activities.Add(this.WriteErrorToJournal);
            this.IfNotError.Activities.Add(this.CheckDataExists);
            ruleconditionreference3.ConditionName = "IsNotError";
            this.IfNotError.Condition = ruleconditionreference3;
            this.IfNotError.Name = "IfNotError";
            // 
            // IfNeedReadConfig
            // 
            this.IfNeedReadConfig.Activities.Add(this.RefreshConfig);
            ruleconditionreference4.ConditionName = "NeedReadConfig is true";
            this.IfNeedReadConfig.Condition = ruleconditionreference4;
            this.IfNeedReadConfig.Name = "IfNeedReadConfig";
            // 
            // CheckError
            // 
            this.CheckError.Activities.Add(this.IfNotError);
            this.CheckError.Activities.Add(this.IfError);
            this.CheckError.Name = "CheckError";
            // 
            // CheckNeedReadConfig
            // 
            this.CheckNeedReadConfig.Activities.Add(this.IfNeedReadConfig);
            this.CheckNeedReadConfig.Name = "CheckNeedReadConfig";
            // 
            // WhileTrueSequence
            // 
            this.WhileTrueSequence.Activities.Add(this.CheckNeedReadConfig);
            this.WhileTrueSequence.Activities.Add(this.CheckError);
            this.WhileTrueSequence.Name = "WhileTrueSequence";
            // 
            // WhileTrue
            // 
            this.WhileTrue.Activities.Add(this.WhileTrueSequence);
            ruleconditionreference5.ConditionName = "IsTrue";
            this.WhileTrue.Condition = ruleconditionreference5;
            this.WhileTrue.Name = "WhileTrue";
            // 
            // Init
            // 
            this.Init.Name = "Init";
            this.Init.ExecuteCode += new EventHandler(this.Init_ExecuteCode);
            // 
            // SubscribeChangeConfig
            // 
            this.SubscribeChangeConfig.CorrelationToken = correlationtoken1;
            this.SubscribeChangeConfig.InterfaceType = typeof(IDeloEvents);
            this.SubscribeChangeConfig.MethodName = "SubscribeForEvent";
            this.SubscribeChangeConfig.Name = "SubscribeChangeConfig";
            workflowparameterbinding2.ParameterName = "subscriptionId";
            workflowparameterbinding2.Value = "SubscrChangeConfig";
            workflowparameterbinding3.ParameterName = "eventFilter";
            this.SubscribeChangeConfig.ParameterBindings.Add(workflowparameterbinding2);
            this.SubscribeChangeConfig.ParameterBindings.Add(workflowparameterbinding3);
            this.SubscribeChangeConfig.MethodInvoking += new EventHandler(this.SubscribeChangeConfigMethodInvoking);
            // 
            // DataFileNotificationSinkWorkflow
            // 
            this.Activities.Add(this.SubscribeChangeConfig);
            this.Activities.Add(this.Init);
            this.Activities.Add(this.WhileTrue);
            this.Name = "DataFileNotificationSinkWorkflow";
            this.CanModifyActivities = false;
        }
    }

}


namespace SOLDEVO.Briefcase.WF.DeloExport
{
	/// <summary>
	/// XmlRoot makes the serialized list's root element "Dictionaries".
	/// </summary>
	[Serializable]
	[System.Xml.Serialization.XmlRoot("Dictionaries")]
	public class Dictionaries : System.Collections.Generic.List<Dictionary>
	{
		/// <summary>
		/// XmlSerializer needs a public parameterless constructor to create the list when reading.
		/// </summary>
		public Dictionaries() { }
	}
}
