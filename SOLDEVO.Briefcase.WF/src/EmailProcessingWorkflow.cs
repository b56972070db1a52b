/*
 * Processes one reply message that a chief's briefcase client sent back, as a sequential Windows
 * Workflow run. Init loads settings and opens an NHibernate session. ParseReply reads the run
 * parameters from IDeloService and the subject line from Email.qry, then classifies the message
 * with MessageParser and finds the chief and parcel. Depending on the message type it advances
 * parcel states, writes protocol entries, builds notifications or fills a collision. The branch
 * activities then read the shared fields (Collision, Notifies, Chief and the request flags) to
 * send an init package, store delete info, replicate notifications or send a collision.
 * RemoveMessage cleans up the message directories last, and the Completed handler disposes the
 * session.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Linq;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.Runtime;
using System.Workflow.Activities.Rules;
using System.Workflow.Activities;
using SOLDEVO.Briefcase.WF.Activities;
using Briraria.Delo.Common;
using System.IO;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.Common.DAL;
using SOLDEVO.Briefcase.WF;
using log4net;
using Briraria.Delo96.WF.Services;
using System.Xml;
using System.CodeDom.Compiler;
using System.Data;
using System.Configuration;
using Briraria.Delo96.Api.Entities;
using NHibernate;
using Chilkat;
using SOLDEVO.Briefcase.WF.Helpers;
using SOLDEVO.Briefcase.WF.Types.Events;
using SOLDEVO.Briefcase.WF.Parser;
using Briraria.Delo.WF;
using SOLDEVO.Briefcase.WF.Types;
using SOLDEVO.Briefcase.Common.AdditionalTypes;

namespace SOLDEVO.Briefcase.WF
{
    /// <summary>
    /// The activity tree is built in InitializeComponent and runs Init, ParseReply,
    /// CheckInitRequest and RemoveMessage in that order. ParseReply leaves its results in public
    /// fields, which later activities read by ActivityBind, by the named rule conditions or by
    /// direct access from their handlers.
    /// </summary>
    public sealed class EmailProcessingWorkflow : SequentialWorkflowActivity
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(EmailProcessingWorkflow));
        /// <summary>
        /// Excluded from the serialized workflow state. It is filled in ParseReply only when
        /// notifications exist and Configure.cs has content, and it is handed to every replicated
        /// SendNotificationActivity in NotifyAdded_ChildInitialized.
        /// </summary>
        [NonSerialized]
        private CompilerResults _compilerResults;


        private string _tempPath;
        /// <summary>
        /// Becomes true once Email.qry has been read in ParseReply. The InvalidOperationException
        /// and SqlException handlers reset it to false because they move the message back to the
        /// HTTP inbox. It gates deletion of the message directory in RemoveMessage and of the
        /// request directory in RemoveRequest.
        /// </summary>
        private bool _removeDirectory = false;

        /// <summary>
        /// Reset to CollisionType.None at the start of ParseReply and then replaced or mutated when
        /// a problem is found. It is bound to SendCollision.Collision, so whatever ParseReply
        /// leaves here is what gets sent.
        /// </summary>
        public CollisionInfo Collision;

        /// <summary>
        /// Reloaded by LoadSettings whenever Init or an activity's refresh event asks for it. It is
        /// bound to SendCollision.Settings.
        /// </summary>
        public EmailProcessingSettings Settings;

        public string UnLoadAttachmentsPath;

        /// <summary>
        /// Read from /Params/EmailFileSourcePath. It may name either a file or the message
        /// directory itself, so every user first derives the directory with File.Exists.
        /// </summary>
        public System.String EmailPath;

        /// <summary>
        /// Set to true whenever request parameters for the message key cannot be found.
        /// </summary>
        public bool _stopProcessing = false;

        public System.String _emailSourcePath;
        /// <summary>
        /// Deleted recursively by RemoveMessage when non-empty. Deletion errors are only logged.
        /// </summary>
        public System.String EmailSourcePath;

        /// <summary>
        /// Bound to SendInitPackage.Chief. ParseReply sets it from the sender address, and it stays
        /// null when no chief has that mailbox.
        /// </summary>
        public Chief Chief
        {
            get;
            set;
        }

        /// <summary>
        /// Set twice: ParseReply sets subject, key and sender, and PrepareEmailAndInfo replaces it
        /// with a full message record before saving.
        /// </summary>
        public HttpInfo HttpInfo;

        /// <summary>
        /// _from and _fromAddress both hold the name of the directory that contains the message
        /// directory. That name is taken as the sender's mailbox.
        /// </summary>
        private string _from;
        private string _fromAddress;
        /// <summary>
        /// _subject is the first line of Email.qry and drives MessageParser. _body is always set to
        /// an empty string in ParseReply.
        /// </summary>
        private string _subject;
        private string _body;
        private Email _email;
        private bool _httpTransport;
        /// <summary>
        /// Opened in Init, shared by every repository call in ParseReply and its helpers, and
        /// disposed when the workflow completes.
        /// </summary>
        private ISession _session;
        /// <summary>
        /// Either the key parsed from the subject or, for Init and Dict requests, a freshly
        /// generated GUID.
        /// </summary>
        private string _messageKey;

        
        /// <summary>
        /// ParseReply sets InitRequest to false before its switch and to true for Init and Dict
        /// messages. DictRequest is set for Dict and is bound to SendInitPackage.DictionariesOnly.
        /// DeleteRequest is set for Delete and cleared again when the delete fails its security
        /// check.
        /// </summary>
        public bool InitRequest { get; set; }
        public bool DictRequest { get; set; }
        public bool DeleteRequest { get; set; }
        public bool ArchiveRequest { get; set; }

        /// <summary>
        /// Like _iDeloService below, it is not serialized with the workflow. It is looked up again
        /// from the service provider every time the execution context loads.
        /// </summary>
        [NonSerialized]
        private IDeloApi _iDeloApi;
        [NonSerialized]
        private IDeloService _iDeloService;

        /// <summary>
        /// The notifications to send. ParseReply fills it through ProcessReplyHelper, or
        /// ProcessDeleteOperation fills it for archive and delete replies. SendForwards replicates
        /// over the items not yet completed, and PrepareEmailAndInfo uses only the first item.
        /// </summary>
        public List<NotifyItem> Notifies;

        /// <summary>
        /// Child activities that InitializeComponent creates and wires into the tree. The handlers
        /// below are attached to their events.
        /// </summary>
        private SendNotificationActivity sendForward;
        private ReplicatorActivity SendForwards;
        private IfElseBranchActivity ifSendForwards;
        private IfElseActivity CheckSendForwards;
        private IfElseBranchActivity ifDeleteReguest;
        private CodeActivity PrepareEmailAndInfo;
        private CodeActivity PrepareSending;
        private SendInitPackageActivity SendInitPackage;
        private IfElseBranchActivity ifNotInitRequest;
        private IfElseBranchActivity ifInitRequest;
        private IfElseActivity CheckInitRequest;
        private CodeActivity PrepareCollisionUsers;
        private IfElseBranchActivity ifHaveCollisionUsers;
        private IfElseActivity CheckCollisionUsers;
        private CodeActivity RemoveRequest;
        private CodeActivity Init;
        private CodeActivity ParseReply;
        private IfElseBranchActivity ifCollision;
        private IfElseActivity CheckCollision;
        private CodeActivity RemoveMessage;
        private SendCollisionActivity SendCollision;

        /// <summary>
        /// Builds the full activity tree. Runtime services are not available yet; they arrive in
        /// OnActivityExecutionContextLoad.
        /// </summary>
        public EmailProcessingWorkflow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The Delo API and service references are non-serialized, so they are fetched from the
        /// runtime's service provider each time the context loads, including after the instance is
        /// reloaded from persistence. The base call comes last so the fields are set before the
        /// base load completes.
        /// </summary>
        protected override void OnActivityExecutionContextLoad(IServiceProvider provider)
        {
            _iDeloApi = (IDeloApi)provider.GetService(typeof(IDeloApi));
            _iDeloService = (IDeloService)provider.GetService(typeof(IDeloService));
            base.OnActivityExecutionContextLoad(provider);
        }

        /// <summary>
        /// Sends Console output and errors to a null stream, so anything written to the console
        /// afterwards is discarded. It then reads the email processing settings from the user
        /// repository and configures log4net from them. Exceptions propagate to the callers, which
        /// retry.
        /// </summary>
        private void LoadSettings()
        {
            Console.SetOut(new StreamWriter(Stream.Null));
            Console.SetError(new StreamWriter(Stream.Null));
            UserRepository repository = new UserRepository();
            Settings = repository.GetSettings().EmailProcessingSettings;
            SettingsHelper.ConfigureLog4Net(Settings, Logger, this);
        }

        /// <summary>
        /// Retries LoadSettings every 30 seconds with no limit, so this first activity does not
        /// finish until the settings load. Only then does it open the session that ParseReply and
        /// the later steps use.
        /// </summary>
        private void Init_ExecuteCode(object sender, EventArgs e)
        {
            bool status = false;
            while (!status)
            {
                try
                {
                    LoadSettings();
                    status = true;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message, ex);
                    System.Threading.Thread.Sleep(30000);
                }
            }
            _session = NHibernateHelper.OpenSession();
        }

        /// <summary>
        /// Deletes the whole message directory recursively. When EmailPath names a file, its
        /// containing directory is removed; otherwise EmailPath itself is removed.
        /// </summary>
        private void RemoveEmail()
        {
            if (!string.IsNullOrEmpty(EmailPath))
            {
                string emailDir;
                if (File.Exists(EmailPath))
                    emailDir = Path.GetDirectoryName(EmailPath);
                else
                    emailDir = EmailPath;
                Common.Utils.DeleteDirectory(emailDir, true);
            }
        }

        /// <summary>
        /// Moves the message directory back into the HTTP inbox so it is picked up again. Example:
        /// for EmailPath X/a@b/m1/mail.eml, emailDir is X/a@b/m1, addressDir is a@b and the target
        /// is &lt;httpIn&gt;/a@b/m1.
        /// </summary>
        private void ReturnEmail()
        {
            Logger.Debug("Returning data to processing: " + EmailPath);
            if (!string.IsNullOrEmpty(EmailPath))
            {
                string emailDir;
                if (File.Exists(EmailPath))
                    emailDir = Path.GetDirectoryName(EmailPath);
                else
                    emailDir = EmailPath;
                DirectoryInfo info = new DirectoryInfo(emailDir);
                // The parent directory's name is the sender's mailbox, and the inbox keeps one
                // subdirectory per mailbox.
                string addressDir = info.Parent.Name;
                string httpInDir = SettingsHelper.GetHttpInDir(Settings);
                httpInDir = Path.Combine(httpInDir, addressDir);
                if (!Directory.Exists(httpInDir))
                {
                    Directory.CreateDirectory(httpInDir);
                }
                httpInDir = Path.Combine(httpInDir, info.Name);
                // An existing target is removed first because Directory.Move throws when the
                // destination directory already exists.
                if (Directory.Exists(httpInDir))
                {
                    Directory.Delete(httpInDir, true);
                }
                Logger.Debug("Returning to: " + httpInDir);
                Directory.Move(emailDir, httpInDir);
            }
        }

        /// <summary>
        /// Final cleanup step of the sequence. The message directory is removed only when
        /// _removeDirectory is set. RemoveEmail is called outside any try block, so an error there
        /// ends the activity, while failures on the two later paths are only logged.
        /// </summary>
        private void RemoveMessage_ExecuteCode(object sender, EventArgs e)
        {
            if (_removeDirectory)
            {
                RemoveEmail();
            }

            if (!string.IsNullOrEmpty(_tempPath))
            {
                try
                {
                    Logger.Debug("Removing directory: (132) " + EmailSourcePath);
                    Common.Utils.DeleteDirectory(_tempPath, true);
                }
                catch (Exception error)
                {
                    Logger.Error(error.Message, error);
                }
            }

            if (!string.IsNullOrEmpty(EmailSourcePath))
            {
                try
                {
                    Logger.Debug("Removing directory: (142) " + EmailSourcePath);
                    Common.Utils.DeleteDirectory(EmailSourcePath,true);
                }
                catch (Exception error)
                {
                    Logger.Error(error.Message, error);
                }
            }
        }

        /// <summary>
        /// Classifies one reply and applies its effect. It loads the run parameters and the subject
        /// line, extracts the key, finds the outbound request directory, the chief and the parcel,
        /// then switches on the message type. Retryable InvalidOperationException and SqlException
        /// return the message to the inbox and record an ExecActionError collision. Any other
        /// exception is logged and rethrown, which faults the workflow before RemoveMessage runs.
        /// </summary>
        private void ParseReply_ExecuteCode(object sender, EventArgs e)
        {
            // A fresh None collision on every run. The retryable catch blocks and the
            // default-branch security catch set fields on this existing instance instead of
            // creating a new one.
            Collision = new CollisionInfo()
            {
                CollisionType = CollisionType.None
            };
            // Cleared so that a missing EmailFileSourcePath parameter leaves it empty rather than
            // holding an earlier value.
            EmailPath = string.Empty;
            
            Dictionary<string, object> logProperties = new Dictionary<string, object>()
            {
                { "WorkflowInstanceId", WorkflowInstanceId.ToString() }
            };
            SettingsHelper.WriteInfoLog(Settings, this, Logger, logProperties, "Запуск процесса \"Анализ сообщений-ответов\"");
            string requestDir = null;
            Parcel parcel = null;
            MessageParser process = null;
            try
            {
                // Each flag counts as true only when its node exists and its text is exactly "1";
                // a missing node or any other text gives false.
                XmlDocument xmlDoc = _iDeloService.GetParams();
                XmlNode node = xmlDoc.SelectSingleNode("/Params/EmailFileSourcePath");
                if (node != null)
                {
                    EmailPath = node.InnerText;
                }
                node = xmlDoc.SelectSingleNode("/Params/HttpTransport");
                _httpTransport = node != null && node.InnerText == "1";

                node = xmlDoc.SelectSingleNode("/Params/ReceivedSigned");
                bool Signed = node != null && node.InnerText == "1";
                node = xmlDoc.SelectSingleNode("/Params/SignaturesValid");
                bool SignaturesValid = node != null && node.InnerText == "1";
                node = xmlDoc.SelectSingleNode("/Params/ReceivedEncrypted");
                bool Encrypted = node != null && node.InnerText == "1";
                node = xmlDoc.SelectSingleNode("/Params/Decrypted");
                bool Decrypted = node != null && node.InnerText == "1";
                
                // The message directory holds Email.qry. A missing file makes StreamReader throw;
                // that error reaches the generic catch while _removeDirectory is still false.
                string addressDir = File.Exists(EmailPath) ? Path.GetDirectoryName(EmailPath) : EmailPath;
                string qryFile = Path.Combine(addressDir, "Email.qry");
                using (StreamReader qry = new StreamReader(qryFile))
                {
                    // The layout assumed is <root>/<mailbox>/<message>/Email.qry, so the sender is
                    // the parent directory's name and the subject is the first line of the file.
                    _fromAddress = new DirectoryInfo(addressDir).Parent.Name;
                    _from = _fromAddress;
                    _subject = qry.ReadLine();
                    _body = "";
                    _email = null;
                }
                Dictionary<string, object> logProperties1 = new Dictionary<string, object>()
                {
                    { "Text", string.Format("Загружено сообщение-ответ (имя файла \"{0}\")", EmailPath) },
                    { "Subject", _subject },
                    { "From", _fromAddress },
                    { "WorkflowInstanceId", WorkflowInstanceId.ToString() },
                };
                SettingsHelper.WriteInfoLog(Settings, this, Logger, logProperties1);
                // From here on the message directory is marked for removal by RemoveMessage,
                // unless a retryable exception resets this flag.
                _removeDirectory = true;

                // These validation failures throw a plain Exception. The generic catch turns it
                // into a rethrown error, so the message is neither deleted nor returned.
                if (string.IsNullOrEmpty(_from))
                {
                    throw new Exception("Неверный формат сообщения-ответа.\r\nНе указан автор сообщения.");
                }
                if (string.IsNullOrEmpty(_subject))
                {
                    throw new Exception("Неверный формат сообщения-ответа.\r\nПустая тема сообщения.");
                }
                process = new MessageParser(_subject, _body);

                
                // Init and Dict requests get a new GUID; every other type uses the key carried in
                // the subject, which may come back empty.
                _messageKey = ExtractMessageKey(process);

                HttpInfo = new HttpInfo() { Subject = _subject, Key = _messageKey, UserName = _from, UserAddress = _fromAddress };

                #region Не относятся ли дубликаты «сообщения-ответа» к данному Chief’у и не обработаны ли они ранее?

                string address = _fromAddress;
                string key = _messageKey;

                // The directory of the original outbound request with this key, or null when it
                // cannot be found. Its Email.qry path is used only in the checks for missing
                // request parameters.
                requestDir = GetRequestDir(address, key);
                string qryInFile = requestDir == null
                                       ? null
                                       : Path.Combine(requestDir, "Email.qry");
                // True only when both the parcel and the chief were found.
                bool initialized = false;

                lock (key)
                {
                    ParcelRepository pr = new ParcelRepository();
                    UserRepository ur = new UserRepository();
                    // Replies to an earlier parcel need both the chief, looked up by sender
                    // address, and the parcel, looked up by key and address. If the key matches no
                    // parcel, the lookup falls back to a parcel whose parent id is that key.
                    if (process.MessageType != MessageParser.MsgType.Dict &&
                        process.MessageType != MessageParser.MsgType.Init)
                    {
                        Chief = ur.GetChiefByEmail(address, _session);
                        parcel = pr.GetParcel(key, address, _session);
                        if (parcel == null)
                        {
                            parcel = pr.GetParcelsByParentId(_messageKey, address, _session);
                        }


                        initialized = parcel != null && Chief != null;

                        if (initialized)
                        {
                            SettingsHelper.WriteInfoLog(Settings, this, Logger, logProperties, "Загружен запрос принятого сообщения-ответа (имя файла \"{0}\")", qryInFile);

                            // With SingleChiefEmail on, the sender must match the chief's stored
                            // address, compared case-insensitively through ToUpper. A mismatch
                            // records a SecurityFailed collision and returns before the switch, so
                            // no parcel state changes.
                            if (Settings.SingleChiefEmail && address.ToUpper() != Chief.Email.ToUpper())
                            {
                                string errMsg1 = string.Format("Почтовый ящик ({0}), с которого получено сообщение-ответ, не совпадает с почтовым ящиком руководителя ({1}) ", address, Chief.Email);
                                SettingsHelper.WriteErrorLog(Settings, this, Logger, logProperties, "Ошибка обработки сообщения:\r\n{0}", null, errMsg1);
                                Collision = CreateCollision(CollisionType.SecurityFailed, "Ошибка обработки сообщения:\r\n{0}", errMsg1, requestDir, address, parcel);
                                return;
                            }
                        }
                        else if (Chief == null)
                        {
                            throw new Exception(string.Format("Руководитель с адресом {0} не найден", address));
                        }
                        else if (parcel == null)
                        {
                            throw new Exception(string.Format("Исходное сообщение с ключом {0} не найдено", key));
                        }
                    }
                    else
                    {
                        // For Init and Dict requests a missing chief is only logged. The request
                        // flags are still set, Chief stays null and PrepareSending then skips
                        // handing over the Delo services.
                        Chief = new UserRepository().GetChiefByEmail(address, _session);
                        if (Chief == null)
                        {
                            Logger.Error("Запрос на" + (process.MessageType == MessageParser.MsgType.Init ? " инициализацию " : " получение списков ") + "не обработан, т.к. не найден руководитель с адресом " + address);
                            string errMsg = string.Format("Для почтового ящика {0} не найден руководитель", address);
                            SettingsHelper.WriteInfoLog(Settings, this, Logger, logProperties, errMsg);
                        }
                    }

                    // Per-type results used after the switch. isOkMessage triggers the parcel
                    // state update to messageState. isFinished also pushes that state to the same
                    // key's parcels for other addressees. isLoadedFlag marks the parcel loaded
                    // without changing its state.
                    InitRequest = false;
                    ParcelState messageState = ParcelState.Sent;
                    bool isOkMessage = false;
                    bool isFinished = false;
                    bool isLoadedFlag = false;
                    switch (process.MessageType)
                    {
                        #region DeliveredOk

                        // Delivery confirmation. A delivered.ok marker file is created in the
                        // request directory and failures to create it are ignored. A protocol
                        // entry is written unless the parcel is a finished or withdrawn
                        // notification, and the state target is Received.
                        case MessageParser.MsgType.DeliveredOk:

                            if (initialized)
                            {
                                if (requestDir != null)
                                {
                                    try
                                    {
                                        using (File.Create(Path.Combine(requestDir, "delivered.ok"))) ;
                                    }
                                    catch (Exception) { }
                                }


                                if (Settings.WriteReceivedProtocol && !parcel.FinishedNotification && !parcel.WithdrawNotification)
                                {
                                    string comment = string.Format("МКР ({0}). ", Chief.Surname);
                                    // Resolution projects cite the sub-entity ISN in the comment;
                                    // every other event type cites the entity ISN.
                                    if (parcel.NotifyItem.EventType == EventType.ResProject)
                                    {
                                        comment += string.Format("проект резолюции доставлен ({0})", parcel.NotifyItem.Event.SubEntityIsn);
                                    }
                                    else if (parcel.NotifyItem.EventType == EventType.Visa || parcel.NotifyItem.EventType == EventType.Sign)
                                    {
                                        comment += string.Format("РКПД доставлена ({0})", parcel.NotifyItem.Event.EntityIsn);
                                    }
                                    else
                                    {
                                        comment += string.Format("РК доставлена ({0})", parcel.NotifyItem.Event.EntityIsn);
                                    }
                                    // Resolution projects are recorded with the D and DOC codes,
                                    // all other event types with P and PRJ. The entry is
                                    // attributed to the chief's user id.
                                    ProtocolHelper.WriteProt(_iDeloApi
                                                , parcel.NotifyItem.EventType == EventType.ResProject ? "D" : "P"
                                                , "V"
                                                , "V"
                                                , Chief.UserId
                                                , parcel.NotifyItem.EventType == EventType.ResProject ? "DOC" : "PRJ"
                                                , parcel.NotifyItem.Event.EntityIsn
                                                , comment
                                    );
                                }


                                Logger.Info("Успешно доставлено в Портфель руководителя " + Chief.Name + " (" + key + ")");
                            }
                            else if (!initialized && !File.Exists(qryInFile))
                            {
                                _stopProcessing = true;
                                string errMsg = string.Format("Не найдены параметры запроса (Ключ: {0}) для руководителя {1} (сообщение об успешной доставке не обработано)", _messageKey, Chief == null ? "n/a" : Chief.Surname);
                                Logger.Error(errMsg);
                                CollisionInfo collision = CreateCollision(CollisionType.NotFoundObject, "Ошибка обработки сообщения:\r\n{0}", errMsg, requestDir, address, parcel);
                                Collision = collision;
                            }

                            messageState = ParcelState.Received;
                            isOkMessage = true;
                            break;

                        #endregion

                        #region DeliveredFailed

                        // The client reported a processing failure. This records a DeliveredFailed
                        // collision carrying the client's body text. isOkMessage stays false, so
                        // the parcel state is not changed.
                        case MessageParser.MsgType.DeliveredFailed:

                            if (initialized)
                            {
                                string errMsg = string.Format("Клиентская часть \"Портфеля руководителя\" не смогла обработать полученное сообщение:\r\n{0}", process.Body);
                                SettingsHelper.WriteErrorLog(Settings, this, Logger, logProperties,
                                                        errMsg, null, process.Body);
                                CollisionInfo collision = CreateCollision(CollisionType.DeliveredFailed, "Ошибка обработки сообщения:\r\n{0}", errMsg, requestDir, address, parcel);
                                Collision = collision;
                                Logger.Info("Не доставлено в Портфель руководителя " + Chief.Name + " (" + key + ")");
                            }
                            else if (!initialized && !File.Exists(qryInFile))
                            {
                                _stopProcessing = true;
                                string errMsg = string.Format("Не найдены параметры запроса (Ключ: {0}) для руководителя {1} (сообщение об успешной доставке не обработано)", _messageKey, Chief == null ? "n/a" : Chief.Surname);
                                Logger.Error(errMsg);
                                CollisionInfo collision = CreateCollision(CollisionType.NotFoundObject, "Ошибка обработки сообщения:\r\n{0}", errMsg, requestDir, address, parcel);
                                Collision = collision;
                                Logger.Error(errMsg);
                            }
                            break;
                        #endregion

                        #region Read

                        // Read confirmation. It works like DeliveredOk but creates a
                        // delivered.read marker and attributes the protocol entry to the event
                        // author rather than the chief. The target state is Read.
                        case MessageParser.MsgType.Read:
                            if (initialized)
                            {
                                if (requestDir != null)
                                {
                                    try
                                    {
                                        using (File.Create(Path.Combine(requestDir, "delivered.read"))) ;
                                    }
                                    catch (Exception) { }
                                }
                                if (Settings.WriteReceivedProtocol && !parcel.FinishedNotification && !parcel.WithdrawNotification)
                                {
                                    string comment = string.Format("МКР ({0}). ", Chief.Surname);
                                    if (parcel.NotifyItem.EventType == EventType.ResProject)
                                    {
                                        comment += string.Format("проект резолюции прочтен ({0})", parcel.NotifyItem.Event.SubEntityIsn);
                                    }
                                    else if (parcel.NotifyItem.EventType == EventType.Visa || parcel.NotifyItem.EventType == EventType.Sign)
                                    {
                                        comment += string.Format("РКПД прочтена ({0})", parcel.NotifyItem.Event.EntityIsn);
                                    }
                                    else
                                    {
                                        comment += string.Format("РК прочтена ({0})", parcel.NotifyItem.Event.EntityIsn);
                                    }
                                    ProtocolHelper.WriteProt(_iDeloApi
                                                , parcel.NotifyItem.EventType == EventType.ResProject ? "D" : "P"
                                                , "V"
                                                , "V"
                                                , parcel.NotifyItem.Event.AuthorId
                                                , parcel.NotifyItem.EventType == EventType.ResProject ? "DOC" : "PRJ"
                                                , parcel.NotifyItem.Event.EntityIsn
                                                , comment
                                    );
                                }
                                Logger.Info("Открыто в Портфеле руководителя " + Chief.Name + " (" + key + ")");
                                // ParseReadReply runs only when the chief's stored address equals
                                // the sender string exactly; this comparison is case-sensitive,
                                // unlike the SingleChiefEmail check.
                                if (Chief.Email == _fromAddress)
                                {
                                    ProcessReplyHelper helper = new ProcessReplyHelper(_iDeloApi, parcel, Chief, Settings, WorkflowInstanceId, _subject);
                                    helper.ParseReadReply();
                                }

                            }
                            else if (!initialized && !File.Exists(qryInFile))
                            {
                                _stopProcessing = true;
                                string errMsg = string.Format("Не найдены параметры запроса (Ключ: {0}) для руководителя {1} (сообщение об успешной доставке не обработано)", _messageKey, Chief == null ? "n/a" : Chief.Surname);
                                Logger.Error(errMsg);
                                CollisionInfo collision = CreateCollision(CollisionType.NotFoundObject, "Ошибка обработки сообщения:\r\n{0}", errMsg, requestDir, address, parcel);
                                Collision = collision;
                                Logger.Error(errMsg);
                            }

                            messageState = ParcelState.Read;
                            isOkMessage = true;
                            break;

                        #endregion

                        #region Loaded

                        // Only logs and sets isLoadedFlag. Chief is non-null here because this
                        // message type passed the chief and parcel lookup above.
                        case MessageParser.MsgType.Loaded:

                            Logger.Info("Загружено в Портфеле руководителя " + Chief.Name + " (" + key + ")");
                            isLoadedFlag = true;
                            break;
                        #endregion

                        #region Archived

                        // The chief archived the item. The signature and encryption state must
                        // pass GetSecurityError, otherwise a SecurityFailed collision is recorded
                        // and the method returns. Protocol write errors are swallowed.
                        // ProcessDeleteOperation then puts a finished notification into Notifies.
                        case MessageParser.MsgType.Archived:
                            if (initialized)
                            {
                                string securityError = GetSecurityError(Signed, SignaturesValid, Encrypted, Decrypted);
                                if (securityError != null)
                                {
                                    SettingsHelper.WriteErrorLog(Settings, this, Logger, logProperties, "Ошибка обработки сообщения:\r\n{0}", null, securityError);
                                    Collision = CreateCollision(CollisionType.SecurityFailed, "Ошибка обработки сообщения:\r\n{0}", securityError, requestDir, address, parcel);
                                    return;
                                }
                                if (Settings.WriteReceivedProtocol && !parcel.FinishedNotification && !parcel.WithdrawNotification)
                                {
                                    try
                                    {
                                        ProtocolHelper.WriteProt(_iDeloApi
                                                    , "E"
                                                    , "E"
                                                    , null
                                                    , parcel.NotifyItem.Event.AuthorId
                                                    , parcel.NotifyItem.EventType == EventType.ResProject ? "DOC" : "PRJ"
                                                    , parcel.NotifyItem.Event.EntityIsn
                                                    , "МРК. В Портфеле руководителя " + Chief.Surname + " (" + parcel.NotifyItem.EventType.GetDisplayName() + "; " + parcel.NotifyItem.Event.SubEntityIsn + ") помещено в архив."
                                        );
                                    }
                                    catch { }
                                }
                                Logger.Info("В Портфеле руководителя " + Chief.Name + " помещено в архив (" + key + ")");
                                ProcessDeleteOperation(parcel, " Finished");
                            }
                            else if (!initialized && !File.Exists(qryInFile))
                            {
                                _stopProcessing = true;
                                string errMsg = string.Format("Не найдены параметры запроса (Ключ: {0}) для руководителя {1} (сообщение об успешной доставке не обработано)", _messageKey, Chief == null ? "n/a" : Chief.Surname);
                                Logger.Error(errMsg);
                                CollisionInfo collision = CreateCollision(CollisionType.NotFoundObject, "Ошибка обработки сообщения:\r\n{0}", errMsg, requestDir, address, parcel);
                                Collision = collision;
                                Logger.Error(errMsg);
                            }
                            // Archived is a finishing state, so the other addressees' parcels with
                            // this key are moved to it as well.
                            messageState = ParcelState.Archived;
                            isOkMessage = true;
                            isFinished = true;
                            break;

                        #endregion

                        #region Init

                        // Init requests a full init package. Dict also sets DictRequest, which
                        // SendInitPackage receives as DictionariesOnly.
                        case MessageParser.MsgType.Init:
                            InitRequest = true;
                            break;

                        #endregion

                        #region Dict

                        case MessageParser.MsgType.Dict:
                            InitRequest = true;
                            DictRequest = true;
                            break;
                        #endregion

                        #region Удаление

                        // The flag is set up front and cleared again on a security failure, so a
                        // rejected delete does not leave DeleteRequest set.
                        case MessageParser.MsgType.Delete:
                            DeleteRequest = true;
                            if (initialized)
                            {
                                string securityError = GetSecurityError(Signed, SignaturesValid, Encrypted, Decrypted);
                                if (securityError != null)
                                {
                                    DeleteRequest = false;
                                    SettingsHelper.WriteErrorLog(Settings, this, Logger, logProperties, "Ошибка обработки сообщения:\r\n{0}", null, securityError);
                                    Collision = CreateCollision(CollisionType.SecurityFailed, "Ошибка обработки сообщения:\r\n{0}", securityError, requestDir, address, parcel);
                                    return;
                                }
                                SettingsHelper.WriteInfoLog(Settings, this, Logger, new Dictionary<string, object>()
                                                             {
                                                                { "Text", "Удалено в Портфеле руководителя " + Chief.Name }
                                                                , { "WorkflowInstanceId", WorkflowInstanceId }
                                                             });
                                ProcessDeleteOperation(parcel, " Finished");
                            }
                            else if (!initialized && !File.Exists(qryInFile))
                            {
                                _stopProcessing = true;
                                string errMsg = string.Format("Не найдены параметры запроса (Ключ: {0}) для руководителя {1} (запрос на удаление данных не обработан)", _messageKey, Chief == null ? "n/a" : Chief.Surname);
                                Logger.Error(errMsg);
                                CollisionInfo collision = CreateCollision(CollisionType.NotFoundObject, "Ошибка обработки сообщения:\r\n{0}", errMsg, requestDir, address, parcel);
                                Collision = collision;
                                Logger.Error(errMsg);
                            }
                            messageState = ParcelState.Deleted;
                            isOkMessage = true;
                            isFinished = true;
                            break;
                        #endregion

                        #region default

                        // Every other message type is a task reply. Its security check is inline
                        // and differs from GetSecurityError in one case: an invalid signature with
                        // Settings.Sign off only logs a warning and processing continues.
                        default:
                            if (!initialized && !File.Exists(qryInFile))
                            {
                                if (Chief != null)
                                {
                                    string errMsg = string.Format("Не найдены параметры запроса (Ключ: {0}) для руководителя {1} (задача не обработана)", _messageKey, Chief == null ? "n/a" : Chief.Surname);
                                    Logger.Error(errMsg);
                                    CollisionInfo collision = CreateCollision(CollisionType.NotFoundObject, "Ошибка обработки сообщения:\r\n{0}", errMsg, requestDir, address, parcel);
                                    Collision = collision;
                                    Logger.Error(errMsg);
                                }
                                else
                                {
                                    throw new Exception(string.Format("Не найдены параметры запроса (Ключ: {0}) для руководителя {1}", _messageKey, Chief == null ? "n/a" : Chief.Surname));
                                }
                            }
                            else
                            {
                                try
                                {
                                    if (Encrypted && !Decrypted)
                                    {
                                        throw new Exception("Не удалось расшифровать сообщение");
                                    }
                                    if (Settings.Encrypt && !Encrypted)
                                    {
                                        throw new Exception("Сообщение не зашифровано");
                                    }
                                    if (Settings.Sign && !Signed)
                                    {
                                        throw new Exception("Сообщение не подписано");
                                    }
                                    if (Signed && !SignaturesValid)
                                    {
                                        SettingsHelper.WriteWarningLog(Settings, this, Logger, new Dictionary<string, object>()
                                                                     {
                                                                        { "Text", "Получено сообщение с неверной ЭЦП" }
                                                                        , { "WorkflowInstanceId", WorkflowInstanceId.ToString() }
                                                                     });
                                        if (Settings.Sign)
                                        {
                                            throw new Exception("Не удалось выполнить проверку цифровой подписи");
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    SettingsHelper.WriteErrorLog(Settings, this, Logger, logProperties, "Ошибка обработки сообщения:\r\n{0}", ex, ex);

                                    Collision.CollisionType = CollisionType.SecurityFailed;
                                    Collision.ErrorText = string.Format("Ошибка обработки сообщения:\r\n{0}", ex.Message);
                                    Collision.RequestDir = requestDir;
                                    Collision.ParentEmailPath = EmailPath;
                                    Collision.ParentEmailFrom = _fromAddress;
                                    Collision.HttpTransport = _httpTransport;
                                    Collision.EventType = parcel.NotifyItem.EventType;
                                    Collision.IsnSubEntity = parcel.NotifyItem.Event.SubEntityIsn;
                                    Collision.CollisionUsers = UserUtils.GetCollisionUsers(Chief);
                                    Collision.ChiefFio = Chief.Name;

                                    Logger.Error(ex.Message, ex);
                                    return;
                                }

                                // The helper turns the reply into notifications and its own
                                // collision. The parcel is then treated as finished and that state
                                // is applied to all parcels with this key.
                                ProcessReplyHelper helper = new ProcessReplyHelper(_iDeloApi, parcel, Chief, Settings, WorkflowInstanceId, _subject);
                                Notifies = helper.ParseReply(EmailPath, false);
                                messageState = ParcelState.Finished;
                                isOkMessage = true;
                                isFinished = true;

                                // Additional code is compiled only when there is something to
                                // send. Configure.cs in the storage directory is read with code
                                // page 1251 and compiled by EventsHelper with the dll subdirectory
                                // as its library directory.
                                if (Notifies != null && Notifies.Count > 0)
                                {
                                    string fileName = Path.Combine(Settings.StorageDir, "Configure.cs");
                                    string addDllDir = Path.Combine(Settings.StorageDir, "dll");
                                    string strCode = "";
                                    Logger.Debug("CODE file: " + fileName);
                                    if (File.Exists(fileName))
                                    {
                                        try
                                        {
                                            using (System.IO.StreamReader fs = new System.IO.StreamReader(fileName, System.Text.Encoding.GetEncoding(1251)))
                                            {
                                                strCode = fs.ReadToEnd();
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.Error(ex.Message, ex);
                                        }
                                    }
                                    // If the file is missing or cannot be read, strCode stays
                                    // empty and nothing is compiled, so the replicated senders get
                                    // whatever _compilerResults already held.
                                    if (!"".Equals(strCode))
                                    {
                                        _compilerResults = EventsHelper.CompileAdditionalLibrary(addDllDir, strCode);

                                    }
                                }
                                // The helper's collision replaces the workflow's. The request
                                // directory is deleted only when the reply produced no collision;
                                // otherwise it stays for the collision handling.
                                Collision = helper.Collision;
                                Collision.RequestDir = requestDir;
                                if (Collision.CollisionType == CollisionType.None && requestDir != null)
                                {
                                    Logger.Debug("Removing directory: (647) " + requestDir);
                                    Common.Utils.DeleteDirectory(requestDir, true);
                                }
                            }
                            break;
                            #endregion
                    };

                    // Applies messageState. This relies on ParcelState values being ordered by
                    // progress, so a state is only ever raised. Example: a parcel in Read that
                    // then gets a late DeliveredOk (Received) keeps Read, because Read is not less
                    // than Received.
                    if (isOkMessage || isLoadedFlag)
                    {
                        ParcelRepository pr1 = new ParcelRepository();
                        if (parcel != null && isOkMessage != false)
                        {
                            bool changed = false;
                            Parcel p = null;
                            if (parcel.State < messageState)
                            {
                                Logger.Debug("Setting parcel state to: " + messageState);
                                // The parcel is reloaded by key and addressee before it is
                                // changed, and the statistics record is written only when the
                                // state actually rises.
                                p = pr1.GetParcel(parcel.ParcelIdentifier.Key, parcel.ParcelIdentifier.Adressee, _session);
                                p.State = messageState;
                                changed = true;
                                StatisticsHelper.WriteStatisticsRecord(Settings, parcel, Chief, _session, pr1);
                            }
                            // A delivered finished or withdrawn notification does not raise the
                            // state further but is marked Loaded. This can happen together with a
                            // state change; only one save follows.
                            if (messageState == ParcelState.Received)
                            {
                                if (parcel.FinishedNotification || parcel.WithdrawNotification)
                                {
                                    Logger.Debug("Marking finished parcel with 'Loaded' flag");
                                    changed = true;
                                    p = pr1.GetParcel(parcel.ParcelIdentifier.Key, parcel.ParcelIdentifier.Adressee, _session);
                                    p.Loaded = true;
                                }
                            }
                            if (changed)
                            {
                                pr1.SaveParcel(p, _session);
                            }
                        }
                        else if (parcel!=null)
                        {
                            // A Loaded message only marks the parcel as loaded and leaves its
                            // state unchanged.
                            if (isLoadedFlag)
                            {
                                Logger.Debug("Marking parcel loaded");
                                Parcel p = pr1.GetParcel(parcel.ParcelIdentifier.Key, parcel.ParcelIdentifier.Adressee, _session);
                                p.Loaded = true;
                                pr1.SaveParcel(p, _session);
                            }
                        }

                        if (parcel != null)
                        {
                            // For finishing states (Archived, Deleted, Finished) every other
                            // addressee's parcel with the same key is set to the same state, even
                            // if it was further along or behind.
                            if (isFinished) // если в документ дошел до завершения
                            {
                                IEnumerable<Parcel> parcels = pr1.GetParcelsByKey(parcel.ParcelIdentifier.Key, _session)
                                                                .Where(p => p.ParcelIdentifier.Adressee != parcel.ParcelIdentifier.Adressee);
                                foreach (Parcel p in parcels)
                                {
                                    p.State = messageState;
                                    pr1.SaveParcel(p, _session);
                                }
                            }
                        }
                        // Once a finished notification has been delivered, the cached document may
                        // be removed; errors there are only logged.
                        if (parcel.FinishedNotification && messageState == ParcelState.Received)
                        {
                            try
                            {
                                CleanDataAndCache(parcel, pr1, ur);
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(ex.Message, ex);
                            }
                        }
                    }
                }
                #endregion
            }
            catch (InvalidOperationException err)
            {
                _removeDirectory = false;
                SettingsHelper.WriteErrorLog(Settings, this, Logger, logProperties, "Ошибка анализа сообщения:\r\n{0}", err);
                Logger.Error(err.Message, err);
                ReturnEmail();
                Collision.CollisionType = CollisionType.ExecActionError;
                Collision.ErrorText = string.Format("Серверная часть \"Портфеля руководителя\" не смогла обработать полученное сообщение {0} из-за ошибки:\r\n{1}. Будет предпринята попытка обработать сообщение повторно", process == null ? "" : process.Body, err.Message);
                Collision.RequestDir = requestDir;
                Collision.ParentEmailPath = EmailPath;
                Collision.ParentEmailFrom = _fromAddress;
                Collision.HttpTransport = _httpTransport;
                Collision.ParentEmailPath = EmailPath;
                Collision.ParentEmailFrom = _fromAddress;
                Collision.HttpTransport = _httpTransport;
                if (parcel != null)
                {
                    Collision.EventType = parcel.NotifyItem.EventType;
                    Collision.IsnSubEntity = parcel.NotifyItem.Event.SubEntityIsn;
                    Collision.ChiefFio = Chief.Name;
                    Collision.CollisionUsers = UserUtils.GetCollisionUsers(Chief);
                }
                else if (Chief != null)
                {
                    Collision.CollisionUsers = UserUtils.GetCollisionUsers(Chief);
                    Collision.ChiefFio = Chief.Name;
                }
            }
            catch (System.Data.SqlClient.SqlException err)
            {
                _removeDirectory = false;
                SettingsHelper.WriteErrorLog(Settings, this, Logger, logProperties, "Ошибка анализа сообщения:\r\n{0}", err);
                Logger.Error(err.Message, err);
                ReturnEmail();
                Collision.CollisionType = CollisionType.ExecActionError;
                Collision.ErrorText = string.Format("Серверная часть \"Портфеля руководителя\" не смогла обработать полученное сообщение {0} из-за ошибки:\r\n{1}. Будет предпринята попытка обработать сообщение повторно", process == null ? "" : process.Body, err.Message);
                Collision.RequestDir = requestDir;
                Collision.ParentEmailPath = EmailPath;
                Collision.ParentEmailFrom = _fromAddress;
                Collision.HttpTransport = _httpTransport;
                Collision.ParentEmailPath = EmailPath;
                Collision.ParentEmailFrom = _fromAddress;
                Collision.HttpTransport = _httpTransport;
                if (parcel != null)
                {
                    Collision.EventType = parcel.NotifyItem.EventType;
                    Collision.IsnSubEntity = parcel.NotifyItem.Event.SubEntityIsn;
                    Collision.ChiefFio = Chief.Name;
                    Collision.CollisionUsers = UserUtils.GetCollisionUsers(Chief);
                }
                else if (Chief != null)
                {
                    Collision.CollisionUsers = UserUtils.GetCollisionUsers(Chief);
                    Collision.ChiefFio = Chief.Name;
                }
            }
            catch (Exception err)
            {
                SettingsHelper.WriteErrorLog(Settings, this, Logger, logProperties,
                                        "Ошибка анализа сообщения:\r\n{0}", err);
                Logger.Error(err.Message, err);
                throw new Exception(string.Format("Ошибка анализа сообщения:\r\n{0}", err.Message));
            }
        }

        /// <summary>
        /// Builds the server-side finished notification for an archived or deleted item. Project,
        /// Visa and Sign events load the project card; the rest load the document card. Without a
        /// sub-entity it returns and leaves Notifies unchanged. Otherwise it uses a separate
        /// short-lived session to list all chiefs for EventsHelper, and finally removes a forward
        /// from the chief department's cabinet when the sub-entity is one.
        /// </summary>
        private void ProcessDeleteOperation(Parcel parcel, string title)
        {
            EntityBase document = parcel.NotifyItem.EventType == EventType.Project || parcel.NotifyItem.EventType == EventType.Visa || parcel.NotifyItem.EventType == EventType.Sign
                    ? _iDeloApi.Load(new PRJ_RC_Ref(parcel.NotifyItem.Event.EntityIsn))
                    : _iDeloApi.Load(new DOC_RC_Ref(parcel.NotifyItem.Event.EntityIsn));
            EntityBase subEntity = GetSubEntity(parcel);
            if (subEntity == null)
            {
                return;
            }

            // The chief's department is loaded by its due code and used both for the user event
            // and for the cabinet removal below.
            DEPARTMENT_Entity department = (DEPARTMENT_Entity)_iDeloApi.Load(new DEPARTMENT_Ref(Chief.Department.Due));
            using (ISession session = NHibernateHelper.OpenSession())
            {
                List<Chief> chiefs = new UserRepository().GetChiefs(null, null, null, null, false, session).ToList();
                EventsHelper h = new EventsHelper(_iDeloApi, Settings.InstallDate, Settings, chiefs, document, subEntity,
                    new Dictionary<string, object> { { "WorkflowInstanceId", WorkflowInstanceId.ToString() } });
                UserEvent m = h.CreateUserEvent(parcel.NotifyItem.EventType, subEntity, document, null
                                    , false, false, false
                                    , department
                                    , parcel.NotifyItem.Event.ForwardType == ForwardType.None
                                        ? ForwardType.None
                                        : parcel.NotifyItem.Event.ForwardType
                                    , false);
                // Example: a parcel with parent id G links the event to G; one with Guid.Empty
                // links to its own key.
                m.ParentKey = parcel.ParentId == Guid.Empty ? parcel.ParcelIdentifier.Key : parcel.ParentId.ToString();
                m.Read = parcel != null && parcel.Read;
                // The title is the reply's subject followed by " Server:Finished".
                m.Title = _subject + " Server:Finished";

                // Notifies is replaced by a single item marked Finished and not Completed, so the
                // replicator sends it.
                Notifies = new List<NotifyItem>() { new NotifyItem() 
                        { 
                            Chief = Chief
                            , ChiefUserId = Chief.UserId
                            , Completed = false
                            , Control = parcel.NotifyItem.Event.Control
                            , EventType = parcel.NotifyItem.EventType
                            , Finished = true
                            , Event = m
                            , CollisionUsers = UserUtils.GetCollisionUsers(Chief)
                        } 
                };
            }

            // Also true for the placeholder forward that GetSubEntity builds, so the cabinet
            // removal runs for any forward event that reaches this point.
            FORWARD_Entity forward = subEntity as FORWARD_Entity;
            if (forward != null)
            {
                DeloApiHelper.DeleteForwardFromCabinet(_iDeloApi, forward, department, Chief);
            }

        }
        /// <summary>
        /// Maps the parcel's event to the sub-entity it concerns. Resolution projects load a
        /// resolution. Forward events with a positive ISN load the record matching their forward
        /// type (forward, resolution, send or who). Other forward events get an in-memory forward
        /// entity holding only the ISN. Visa and Sign load the visa/sign record. Any other event
        /// type yields null.
        /// </summary>
        private EntityBase GetSubEntity(Parcel parcel)
        {
            EntityBase subEntity = null;
            int subEntityIsn = parcel.NotifyItem.Event.SubEntityIsn;
            if (parcel.NotifyItem.EventType == EventType.ResProject)
            {
                subEntity = _iDeloApi.Load(new RESOLUTION_Ref(subEntityIsn));
            }
            else if (parcel.NotifyItem.EventType == EventType.Forward && subEntityIsn > 0 && parcel.NotifyItem.Event.ForwardType == ForwardType.Forward)
            {
                subEntity = _iDeloApi.Load(new FORWARD_Ref(subEntityIsn));
            }
            else if (parcel.NotifyItem.EventType == EventType.Forward && subEntityIsn > 0 && parcel.NotifyItem.Event.ForwardType == ForwardType.Resolution)
            {
                subEntity = _iDeloApi.Load(new RESOLUTION_Ref(subEntityIsn));
            }
            else if (parcel.NotifyItem.EventType == EventType.Forward && subEntityIsn > 0 && parcel.NotifyItem.Event.ForwardType == ForwardType.Send)
            {
                subEntity = _iDeloApi.Load(new REF_SEND_Ref(subEntityIsn));
            }
            else if (parcel.NotifyItem.EventType == EventType.Forward && subEntityIsn > 0 && parcel.NotifyItem.Event.ForwardType == ForwardType.Who)
            {
                subEntity = _iDeloApi.Load(new DOC_WHO_Ref(subEntityIsn));
            }
            else if (parcel.NotifyItem.EventType == EventType.Forward)
            {
                subEntity = new FORWARD_Entity() { ISN_FORWARD = subEntityIsn };
            }
            else if (parcel.NotifyItem.EventType == EventType.Visa || parcel.NotifyItem.EventType == EventType.Sign)
            {
                subEntity = _iDeloApi.Load(new PRJ_VISA_SIGN_Ref(subEntityIsn));
            }

            Logger.Debug("Subentity: " + subEntity);
            return subEntity;
            }

        /// <summary>
        /// Builds a collision from the current run. errMsg is placed into errFormat's {0}. Parcel
        /// and Chief are dereferenced, so both must be non-null.
        /// </summary>
        private CollisionInfo CreateCollision(CollisionType collisionType, string errFormat, string errMsg, string requestDir, string address, Parcel parcel)
        {
            return new CollisionInfo()
            {
                CollisionType = collisionType
                ,
                ErrorText = string.Format(errFormat, errMsg)
                ,
                RequestDir = requestDir
                ,
                ParentEmailPath = EmailPath
                ,
                ParentEmailFrom = address
                ,
                HttpTransport = _httpTransport
                ,
                EventType = parcel.NotifyItem.EventType
                ,
                IsnSubEntity = parcel.NotifyItem.Event.SubEntityIsn
                ,
                CollisionUsers = UserUtils.GetCollisionUsers(Chief)
                ,
                ChiefFio = Chief.Name
            };
        }

        /// <summary>
        /// Returns the first failing check, or null when all pass. Example: an encrypted message
        /// that could not be decrypted reports the decryption error even when it is also unsigned.
        /// An invalid signature counts as an error only when Settings.Sign requires signing.
        /// </summary>
        private string GetSecurityError(bool signed, bool signaturesValid, bool encrypted, bool decrypted)
        {
            if (encrypted && !decrypted)
                return "Не удалось расшифровать сообщение";
            if (Settings.Encrypt && !encrypted)
                return "Сообщение не зашифровано";
            if (Settings.Sign && !signed)
                return "Сообщение не подписано";
            if (Settings.Sign && signed && !signaturesValid)
                return "Не удалось выполнить проверку цифровой подписи";
            return null;
        }

        /// <summary>
        /// Looks for a directory named exactly after the key: first anywhere below the HTTP out
        /// directory for this mailbox, then anywhere below the general out directory. It returns
        /// the first match, or null when neither search finds one or neither root exists.
        /// </summary>
        private string GetRequestDir(string adddress, string key)
        {
            string requestDir = null; ;
            string userHttpOutDir = Path.Combine(SettingsHelper.GetHttpOutDir(Settings), adddress);
            if (Directory.Exists(userHttpOutDir))
            {
                requestDir = Directory.GetDirectories(userHttpOutDir, key, SearchOption.AllDirectories).FirstOrDefault();
            }
            if (string.IsNullOrEmpty(requestDir))
            {
                if (Directory.Exists(SettingsHelper.GetOutDir(Settings)))
                {
                    requestDir = Directory.GetDirectories(SettingsHelper.GetOutDir(Settings), key, SearchOption.AllDirectories).FirstOrDefault();
                }
            }
            return requestDir;
        }

        /// <summary>
        /// Public so the key can be taken from an already parsed message. Init and Dict requests
        /// carry no key and get a new GUID. Other types use the subject key; an empty key is logged
        /// as a warning and returned unchanged.
        /// </summary>
        public string ExtractMessageKey(MessageParser process)
        {
            string messageKey;
            if (process.MessageType != MessageParser.MsgType.Dict &&
                process.MessageType != MessageParser.MsgType.Init)
            {
                messageKey = process.GetKeyString();
                if (string.IsNullOrEmpty(messageKey))
                {
                    Logger.Warn("Cообщение-ответ не содержит ключа запроса (Email: " + _fromAddress + ")");
                    return messageKey;
                }
                Logger.Info(string.Format("Cообщение-ответ содержит ключ запроса (Key:{0})", messageKey));
            }
            else
            {
                messageKey = Guid.NewGuid().ToString();
            }
            return messageKey;
        }

        /// <summary>
        /// Deletes the cached document only when nothing else still needs it. Example: for a
        /// delivered finished notification, if another addressee's parcel with the same key is
        /// still Read, or an ordinary parcel for the same entity is still below Finished, it
        /// returns without deleting.
        /// </summary>
        private void CleanDataAndCache(Parcel parcel, ParcelRepository repository, UserRepository userRepository)
        {
            if (!parcel.FinishedNotification)
                return;
            if (parcel.State < ParcelState.Received)
                return;
            IEnumerable<Parcel> receipts = repository.GetParcelsByKey(parcel.ParcelIdentifier.Key, _session).Where(p => p.ParcelIdentifier.Adressee != parcel.ParcelIdentifier.Adressee &&
                                                                                                                        p.State < ParcelState.Finished);
            if (receipts.Any())
                return;
            IEnumerable<Parcel> parcelsForEntity = repository.GetParcelsByEntityId(parcel.NotifyItem.Event.EntityIsn, _session).Where(p => p.ParcelIdentifier.Key != parcel.ParcelIdentifier.Key);

            if (parcelsForEntity.Any(p => p.FinishedNotification && p.State < ParcelState.Received))
                return;
            if (parcelsForEntity.Any(p => !p.FinishedNotification && p.State < ParcelState.Finished))
                return;
            // The cached document is identified by the entity ISN as a string.
            string lid = parcel.NotifyItem.Event.EntityIsn.ToString();
            DeleteDocument(repository, userRepository, lid);
        }

        /// <summary>
        /// Deletes one cached document and the documents linked from it. First, if any document
        /// linking to this one still has outstanding parcels, nothing is deleted. Otherwise links,
        /// files, tasks, visas and approvals go first, then the document row, then its cache
        /// directory. Finally each linked document whose parcels are all done is handled
        /// recursively. int.Parse throws on a non-numeric LID.
        /// </summary>
        private void DeleteDocument(ParcelRepository repository, UserRepository userRepository, string lid)
        {
            #region Проверить все связанные документы
            IEnumerable<Parcel> f;
            IEnumerable<Parcel> receipts;
            IEnumerable<Link> linksToDoc = userRepository.GetLinksToDocument(lid, _session)
                                        .Where(l => l.Document != null && !string.IsNullOrEmpty(l.Document.LID));
            foreach (var linkToDoc in linksToDoc)
            {
                f = repository.GetParcelsByEntityId(int.Parse(linkToDoc.Document.LID), _session);
                // Outstanding means a finished notification not yet Received, or an ordinary
                // parcel not yet Finished; the same rule is used in CleanDataAndCache.
                if (f.Any(p => p.FinishedNotification && p.State < ParcelState.Received))
                    return;
                if (f.Any(p => !p.FinishedNotification && p.State < ParcelState.Finished))
                    return;
            }
            #endregion
            SOLDEVO.Briefcase.Common.DAL.Document document = userRepository.GetDocument(lid, NHibernate.LockMode.Read, _session);
            if (document != null)
            {
                IEnumerable<Link> documentLinks = userRepository.GetDocumentLinks(document, _session);
                foreach (Link link in documentLinks)
                {
                    userRepository.DeleteObject(link, _session);
                }
                IEnumerable<DeloEntity> documentFiles = userRepository.GetDocumentFiles(document, _session);
                foreach (DeloEntity file in documentFiles)
                {
                    userRepository.DeleteObject(file, _session);
                }
                IEnumerable<DeloEntity> documentTasks = userRepository.GetDocumentTasks(document, _session);
                foreach (DeloEntity task in documentTasks)
                {
                    userRepository.DeleteObject(task, _session);
                }
                IEnumerable<DeloEntity> documentVisas = userRepository.GetDocumentVisas(document, _session);
                foreach (DeloEntity visa in documentVisas)
                {
                    userRepository.DeleteObject(visa, _session);
                }
                IEnumerable<DeloEntity> documentApprovals = userRepository.GetDocumentApprovals(document, _session);
                foreach (DeloEntity approval in documentApprovals)
                {
                    userRepository.DeleteObject(approval, _session);
                }
                // The cache folder is <cache>/prj/<LID> for projects and <cache>/doc/<LID>
                // otherwise.
                string documentDir = Path.Combine(SettingsHelper.GetCacheDir(Settings), document.docKind == SOLDEVO.Briefcase.Common.DAL.KIND_DOC.Project ? "prj" : "doc");
                documentDir = Path.Combine(documentDir, document.LID);
                // The document's collections are emptied and saved before the delete, so the
                // cleared associations are persisted first.
                document.Rubric.Clear();
                document.Author.Clear();
                document.Writer.Clear();
                document.Addressee.Clear();
                document.AdditionalField.Clear();
                document.Folder.Clear();
                userRepository.SaveObject(document, _session);
                userRepository.DeleteObject(document, _session);

                // Errors deleting the cache folder are only logged; the database records are
                // already gone at this point.
                if (Directory.Exists(documentDir))
                {
                    try
                    {
                        Directory.Delete(documentDir, true);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex.Message, ex);
                    }
                }
                // Recursion skips linked documents that still have outstanding parcels, using the
                // same rule as the checks at the top.
                IEnumerable<Link> links = userRepository.GetDocumentLinks(document, _session).Where(l => !string.IsNullOrEmpty(l.DocumentID));
                foreach (Link link in links)
                {
                    receipts = repository.GetParcelsByEntityId(int.Parse(link.DocumentID), _session);
                    if (receipts.Any(p => p.FinishedNotification && p.State < ParcelState.Received))
                        continue;
                    if (receipts.Any(p => !p.FinishedNotification && p.State < ParcelState.Finished))
                        continue;
                    DeleteDocument(repository, userRepository, link.DocumentID);
                }
            }
        }

        /// <summary>
        /// Raised by SendCollision when it wants fresh settings. LoadSettings is retried with no
        /// pause until it succeeds, and the result is pushed into the sending activity.
        /// </summary>
        private void SendCollision_OnRefreshConfigExecute(object sender, EventArgs e)
        {
            bool status = false;
            while (!status)
            {
                try
                {
                    LoadSettings();
                    status = true;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message, ex);
                }
            }
            ((SendCollisionActivity)sender).Settings = Settings;
        }

        /// <summary>
        /// Runs after SendCollision in the same branch and removes the request directory recorded
        /// in the collision, but only while the message is not being returned for another attempt.
        /// </summary>
        private void RemoveRequest_ExecuteCode(object sender, EventArgs e)
        {
            if (_removeDirectory)
            {
                Logger.Debug("Removing directory: (676) " + Collision.RequestDir);
                Common.Utils.DeleteDirectory(Collision.RequestDir, true);
            }
        }

        /// <summary>
        /// Keeps only collision users who are still valid in Delo. Users with Id 0 always stay;
        /// others stay only if DeloApiHelper returns their id. Example: users with Ids 0, 5 and 7
        /// where Delo returns only 5 keep 0 and 5, and 7's name is logged as removed or blocked. If
        /// nobody remains, the bounce address becomes the sole recipient.
        /// </summary>
        private void PrepareCollisionUsers_ExecuteCode(object sender, EventArgs e)
        {
            List<int> execInBdUsersIds = Collision.CollisionUsers == null ? new List<int>() : DeloApiHelper.GetCollisionUsers(_iDeloApi, Collision.CollisionUsers).Select(user => user.Id).ToList();
            List<string> errorLogins = Collision.CollisionUsers == null ? new List<string>() : Collision.CollisionUsers.Where(user => user.Id != 0 && !execInBdUsersIds.Contains(user.Id)).Select(user => user.Name).ToList();
            if (errorLogins.Any())
            {
                SettingsHelper.WriteWarningLog(Settings, this, Logger, new Dictionary<string, object>()
                                                    {
                                                       { "WorkflowInstanceId", WorkflowInstanceId }
                                                    }, "Пользователи, ассоциированные со следующими ДЛ помощников, были удалены или заблокированы в системе \"Дело\", коллизия им отправлена не будет:{0}.", string.Join(", ", errorLogins.ToArray()));

            }
            List<User> validCollisionUsers = Collision.CollisionUsers == null ? new List<User>() : Collision.CollisionUsers.Where(user => user.Id == 0 || execInBdUsersIds.Contains(user.Id)).ToList();
            if (!validCollisionUsers.Any())
            {
                SettingsHelper.WriteWarningLog(Settings, this, Logger, new Dictionary<string, object>()
                                                    {
                                                       { "WorkflowInstanceId", WorkflowInstanceId }
                                                    }, "Список помощников для отправки коллизии пуст, коллизия отправлена не будет.");
                // When the briefcase could not be identified, the failure is also written to the
                // Delo service log with the sender address.
                if (Collision.CollisionType == CollisionType.ArmIdentityFailed)
                {
                    string address;
                    // Over HTTP the stored sender is used. For email the address is read from the
                    // parent EML file, with a fixed placeholder text when the path is empty or the
                    // file fails to load.
                    if (Collision.HttpTransport)
                    {
                        address = Collision.ParentEmailFrom;
                    }
                    else
                    {
                        Email parentMessage = new Email();
                        address = !string.IsNullOrEmpty(Collision.ParentEmailPath) && parentMessage.LoadEml(Collision.ParentEmailPath) ? parentMessage.FromAddress : "e-mail адрес не определен";
                    }
                    Briraria.Delo96.WF.Services.Logger.Instance.Error(string.Format("Ошибка при обработке сообщения от Портфеля руководителя.\r\nОперация в «ДЕЛО» не выполнена.\r\nНе удалось идентифицировать Портфель руководителя ({0}).\r\n{1}\r\n", address, Collision.ErrorText));
                }
                validCollisionUsers.Add(new User()
                                        {
                                            Email = Settings.BounceAddress
                                            ,
                                            Name = Settings.BounceAddress
                                        });
            }
            Collision.CollisionUsers = validCollisionUsers;
        }

        /// <summary>
        /// SendInitPackage gets its chief by binding; the Delo services are handed over here only
        /// when a chief was found.
        /// </summary>
        private void PrepareSending_ExecuteCode(object sender, EventArgs e)
        {
            if (Chief != null)
            {
                SendInitPackage.DeloApi = _iDeloApi;
                SendInitPackage.DeloService = _iDeloService;
            }
        }

        /// <summary>
        /// Runs for delete requests. Nothing happens when there are no notifications. Otherwise the
        /// message key serves as both Id and Key, the record is written to the chief's web
        /// directory and parcels are saved for the first notification only.
        /// </summary>
        private void PrepareEmailAndInfo_ExecuteCode(object sender, EventArgs e)
        {
            if (Notifies == null || Notifies.Count == 0)
            {
                return;
            }
            HttpInfo = new HttpInfo()
            {
                Body = _body,
                Subject = _subject,
                UserName = _from,
                UserAddress = _fromAddress,
                Id = _messageKey,
                Key = _messageKey,
                Date = DateTime.Now,
                InfoType = InfoType.Message
            };
            HttpHelper.SaveToToWebDirectory(HttpInfo, Chief, Settings);
            HttpHelper.SaveParcels(HttpInfo, Notifies[0], Settings, _iDeloApi);
        }

        /// <summary>
        /// Only items not yet marked Completed are replicated, so notifications already sent are
        /// skipped when this runs again.
        /// </summary>
        private void SendForwards_Initialized(object sender, EventArgs e)
        {
            ((ReplicatorActivity)sender).InitialChildData = Notifies.Where(r => !r.Completed).ToArray();
        }

        /// <summary>
        /// Each replicated sender gets its own notification plus the shared settings and compiled
        /// code; sends run one after another, as set in InitializeComponent.
        /// </summary>
        private void NotifyAdded_ChildInitialized(object sender, ReplicatorChildEventArgs e)
        {
            NotifyItem notify = (NotifyItem)e.InstanceData;
            ((SendNotificationActivity)e.Activity).NotifyItem = notify;
            ((SendNotificationActivity)e.Activity).Settings = Settings;
            ((SendNotificationActivity)e.Activity).CompilerResults = _compilerResults;

            Logger.Debug("Sending forward: " + notify.EventType);
        }

        /// <summary>
        /// Marks the notification as sent, which the filter in SendForwards_Initialized relies on.
        /// </summary>
        private void NotifyAdded_ChildCompleted(object sender, ReplicatorChildEventArgs e)
        {
            NotifyItem notify = (NotifyItem)e.InstanceData;
            notify.Completed = true;
        }

        /// <summary>
        /// Same retrying settings reload as for SendCollision, for the notification sender.
        /// </summary>
        private void SendNotification_OnRefreshConfigExecute(object sender, EventArgs e)
        {
            bool status = false;
            while (!status)
            {
                try
                {
                    LoadSettings();
                    status = true;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message, ex);
                }
            }
            ((SendNotificationActivity)sender).Settings = Settings;
        }

        private void PrepareArchieveNotification_ExecuteCode(object sender, EventArgs e)
        {

        }

        private void EmailProcessingWorkflow_Initialized(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Releases the session that Init opened and the whole run shared.
        /// </summary>
        private void EmailProcessingWorkflow_Completed(object sender, EventArgs e)
        {
            _session.Dispose();
        }

        /// <summary>
        /// Top level: Init, ParseReply, CheckInitRequest, RemoveMessage. CheckInitRequest runs the
        /// first branch whose named rule condition holds: ifInitRequest (PrepareSending,
        /// SendInitPackage), ifDeleteReguest (PrepareEmailAndInfo) or ifNotInitRequest. The last
        /// branch runs CheckSendForwards, which holds the SendForwards replicator, and then
        /// CheckCollision: PrepareCollisionUsers, then SendCollision and RemoveRequest when its
        /// condition holds. Collision, Settings, Chief and DictRequest reach the activities through
        /// ActivityBind.
        /// </summary>
        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.CanModifyActivities = true;
            ActivityBind collisionBind = new ActivityBind();
            ActivityBind settingsBind = new ActivityBind();
            RuleConditionReference haveCollisionUsersCondition = new RuleConditionReference();
            RuleConditionReference collisionCondition = new RuleConditionReference();
            RuleConditionReference sendForwardsCondition = new RuleConditionReference();
            ActivityBind chiefBind = new ActivityBind();
            ActivityBind dictRequestBind = new ActivityBind();
            RuleConditionReference notInitRequestCondition = new RuleConditionReference();
            RuleConditionReference deleteRequestCondition = new RuleConditionReference();
            RuleConditionReference initRequestCondition = new RuleConditionReference();
            this.RemoveRequest = new CodeActivity();
            this.SendCollision = new SendCollisionActivity();
            this.ifHaveCollisionUsers = new IfElseBranchActivity();
            this.sendForward = new SendNotificationActivity();
            this.CheckCollisionUsers = new IfElseActivity();
            this.PrepareCollisionUsers = new CodeActivity();
            this.SendForwards = new ReplicatorActivity();
            this.ifCollision = new IfElseBranchActivity();
            this.ifSendForwards = new IfElseBranchActivity();
            this.CheckCollision = new IfElseActivity();
            this.CheckSendForwards = new IfElseActivity();
            this.PrepareEmailAndInfo = new CodeActivity();
            this.SendInitPackage = new SendInitPackageActivity();
            this.PrepareSending = new CodeActivity();
            this.ifNotInitRequest = new IfElseBranchActivity();
            this.ifDeleteReguest = new IfElseBranchActivity();
            this.ifInitRequest = new IfElseBranchActivity();
            this.RemoveMessage = new CodeActivity();
            this.CheckInitRequest = new IfElseActivity();
            this.ParseReply = new CodeActivity();
            this.Init = new CodeActivity();
            // 
            // RemoveRequest
            // 
            this.RemoveRequest.Name = "RemoveRequest";
            this.RemoveRequest.ExecuteCode += new EventHandler(this.RemoveRequest_ExecuteCode);
            // 
            // SendCollision
            // 
            collisionBind.Name = "EmailProcessingWorkflow";
            collisionBind.Path = "Collision";
            this.SendCollision.HttpTransport = false;
            this.SendCollision.Name = "SendCollision";
            settingsBind.Name = "EmailProcessingWorkflow";
            settingsBind.Path = "Settings";
            this.SendCollision.OnRefreshConfigExecute += new EventHandler<EventArgs>(this.SendCollision_OnRefreshConfigExecute);
            this.SendCollision.SetBinding(SendCollisionActivity.CollisionProperty, collisionBind);
            this.SendCollision.SetBinding(SendCollisionActivity.SettingsProperty, settingsBind);
            // 
            // ifHaveCollisionUsers
            // 
            this.ifHaveCollisionUsers.Activities.Add(this.SendCollision);
            this.ifHaveCollisionUsers.Activities.Add(this.RemoveRequest);
            haveCollisionUsersCondition.ConditionName = "isHaveCollisionUsers";
            this.ifHaveCollisionUsers.Condition = haveCollisionUsersCondition;
            this.ifHaveCollisionUsers.Name = "ifHaveCollisionUsers";
            // 
            // sendForward
            // 
            this.sendForward.DictionariesOnly = false;
            this.sendForward.Name = "sendForward";
            this.sendForward.NotifyItem = null;
            this.sendForward.SendNotificationEmail_LastErrorText1 = null;
            this.sendForward.SendNotificationEmail_SuspendOnError1 = false;
            this.sendForward.Settings = null;
            this.sendForward.OnRefreshConfigExecute += new EventHandler<EventArgs>(this.SendNotification_OnRefreshConfigExecute);
            // 
            // CheckCollisionUsers
            // 
            this.CheckCollisionUsers.Activities.Add(this.ifHaveCollisionUsers);
            this.CheckCollisionUsers.Name = "CheckCollisionUsers";
            // 
            // PrepareCollisionUsers
            // 
            this.PrepareCollisionUsers.Name = "PrepareCollisionUsers";
            this.PrepareCollisionUsers.ExecuteCode += new EventHandler(this.PrepareCollisionUsers_ExecuteCode);
            // 
            // SendForwards
            // 
            this.SendForwards.Activities.Add(this.sendForward);
            this.SendForwards.ExecutionType = ExecutionType.Sequence;
            this.SendForwards.Name = "SendForwards";
            this.SendForwards.ChildInitialized += new EventHandler<ReplicatorChildEventArgs>(this.NotifyAdded_ChildInitialized);
            this.SendForwards.ChildCompleted += new EventHandler<ReplicatorChildEventArgs>(this.NotifyAdded_ChildCompleted);
            this.SendForwards.Initialized += new EventHandler(this.SendForwards_Initialized);
            // 
            // ifCollision
            // 
            this.ifCollision.Activities.Add(this.PrepareCollisionUsers);
            this.ifCollision.Activities.Add(this.CheckCollisionUsers);
            collisionCondition.ConditionName = "IsCollision";
            this.ifCollision.Condition = collisionCondition;
            this.ifCollision.Name = "ifCollision";
            // 
            // ifSendForwards
            // 
            this.ifSendForwards.Activities.Add(this.SendForwards);
            sendForwardsCondition.ConditionName = "SendForwards";
            this.ifSendForwards.Condition = sendForwardsCondition;
            this.ifSendForwards.Name = "ifSendForwards";
            // 
            // CheckCollision
            // 
            this.CheckCollision.Activities.Add(this.ifCollision);
            this.CheckCollision.Name = "CheckCollision";
            // 
            // CheckSendForwards
            // 
            this.CheckSendForwards.Activities.Add(this.ifSendForwards);
            this.CheckSendForwards.Name = "CheckSendForwards";
            // 
            // PrepareEmailAndInfo
            // 
            this.PrepareEmailAndInfo.Name = "PrepareEmailAndInfo";
            this.PrepareEmailAndInfo.ExecuteCode += new EventHandler(this.PrepareEmailAndInfo_ExecuteCode);
            // 
            // SendInitPackage
            // 
            chiefBind.Name = "EmailProcessingWorkflow";
            chiefBind.Path = "Chief";
            this.SendInitPackage.DeloApi = null;
            this.SendInitPackage.DeloService = null;
            dictRequestBind.Name = "EmailProcessingWorkflow";
            dictRequestBind.Path = "DictRequest";
            this.SendInitPackage.Name = "SendInitPackage";
            this.SendInitPackage.SetBinding(SendInitPackageActivity.ChiefProperty, chiefBind);
            this.SendInitPackage.SetBinding(SendInitPackageActivity.DictionariesOnlyProperty, dictRequestBind);
            // 
            // PrepareSending
            // 
            this.PrepareSending.Name = "PrepareSending";
            this.PrepareSending.ExecuteCode += new EventHandler(this.PrepareSending_ExecuteCode);
            // 
            // ifNotInitRequest
            // 
            this.ifNotInitRequest.Activities.Add(this.CheckSendForwards);
            this.ifNotInitRequest.Activities.Add(this.CheckCollision);
            notInitRequestCondition.ConditionName = "NotInitRequest";
            this.ifNotInitRequest.Condition = notInitRequestCondition;
            this.ifNotInitRequest.Name = "ifNotInitRequest";
            // 
            // ifDeleteReguest
            // 
            this.ifDeleteReguest.Activities.Add(this.PrepareEmailAndInfo);
            deleteRequestCondition.ConditionName = "IsDeleteRequest";
            this.ifDeleteReguest.Condition = deleteRequestCondition;
            this.ifDeleteReguest.Name = "ifDeleteReguest";
            // 
            // ifInitRequest
            // 
            this.ifInitRequest.Activities.Add(this.PrepareSending);
            this.ifInitRequest.Activities.Add(this.SendInitPackage);
            initRequestCondition.ConditionName = "IsInitRequest";
            this.ifInitRequest.Condition = initRequestCondition;
            this.ifInitRequest.Name = "ifInitRequest";
            // 
            // RemoveMessage
            // 
            this.RemoveMessage.Name = "RemoveMessage";
            this.RemoveMessage.ExecuteCode += new EventHandler(this.RemoveMessage_ExecuteCode);
            // 
            // CheckInitRequest
            // 
            this.CheckInitRequest.Activities.Add(this.ifInitRequest);
            this.CheckInitRequest.Activities.Add(this.ifDeleteReguest);
            this.CheckInitRequest.Activities.Add(this.ifNotInitRequest);
            this.CheckInitRequest.Name = "CheckInitRequest";
            // 
            // ParseReply
            // 
            this.ParseReply.Name = "ParseReply";
            this.ParseReply.ExecuteCode += new EventHandler(this.ParseReply_ExecuteCode);
            // 
            // Init
            // 
            this.Init.Name = "Init";
            this.Init.ExecuteCode += new EventHandler(this.Init_ExecuteCode);
            // 
            // EmailProcessingWorkflow
            // 
            this.Activities.Add(this.Init);
            this.Activities.Add(this.ParseReply);
            this.Activities.Add(this.CheckInitRequest);
            this.Activities.Add(this.RemoveMessage);
            this.Name = "EmailProcessingWorkflow";
            this.Initialized += new EventHandler(this.EmailProcessingWorkflow_Initialized);
            this.Completed += new EventHandler(this.EmailProcessingWorkflow_Completed);
            this.CanModifyActivities = false;
        }
    }
}
