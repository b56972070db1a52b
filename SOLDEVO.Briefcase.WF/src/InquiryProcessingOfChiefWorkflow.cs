/*
 * Handles one incoming message from a chief's portfolio. It loads settings, parses the message,
 * then either records a resolution and sends notifications or reports a collision, and finally
 * cleans up the message. The activities run in the fixed order Init, ParseReply, CheckCollision,
 * RemoveMessage, as built in InitializeComponent. ParseReply fills the shared fields Collision,
 * Notifies, the entity fields and _compilerResults that the later branches read. A message is
 * either an .eml file or, for HTTP transport, a directory holding Email.qry, and the two forms are
 * handled separately throughout.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Workflow.Activities;
using System.Workflow.Activities.Rules;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.Runtime;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.WF.Activities;
using SOLDEVO.Briefcase.WF.Helpers;
using SOLDEVO.Briefcase.WF.Parser;
using SOLDEVO.Briefcase.WF.Types;
using SOLDEVO.Briefcase.WF.Types.Events;
using Chilkat;
using Briraria.Delo.Common;
using Briraria.Delo.WF;
using Briraria.Delo96.Api;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo96.WF;
using log4net;
using NHibernate;
using SOLDEVO.Briefcase.Common.AdditionalTypes;
using User = SOLDEVO.Briefcase.Common.User;

namespace SOLDEVO.Briefcase.WF
{
    /// <summary>
    /// Sequential workflow whose child activity tree and handler wiring are created by
    /// InitializeComponent from the constructor.
    /// </summary>
    public sealed class InquiryProcessingOfChiefWorkflow : SequentialWorkflowActivity
    {
        /// <summary>
        /// One logger shared by all instances; SettingsHelper.ConfigureLog4Net reconfigures it each
        /// time settings are loaded.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof (InquiryProcessingOfChiefWorkflow));

        /// <summary>
        /// Folder holding a temporary copy of an .eml message; set only for non-HTTP messages in
        /// ParseReply and deleted at the end of WriteToLog.
        /// </summary>
        private string _tempPath;

        /// <summary>
        /// Compiled form of Configure.cs, handed to each notification child; marked NonSerialized,
        /// so it is not kept when the instance is persisted.
        /// </summary>
        [NonSerialized]
        private System.CodeDom.Compiler.CompilerResults _compilerResults;

        /// <summary>
        /// Read by the collision branch and bound by the path "Collision" to SendCollision;
        /// ParseReply replaces it on every run, starting from CollisionType.None.
        /// </summary>
        public CollisionInfo Collision;

        /// <summary>
        /// Public so SendCollision can bind to it by the path "Settings"; reassigned on every
        /// LoadSettings call.
        /// </summary>
        public InquiryProcessingOfChiefSettings Settings;

        // Properties

        /// <summary>
        ///     ДЛ МКР
        /// </summary>
        public Chief Chief { get; set; }

        /// <summary>
        /// Path of the message being processed: an .eml file, or a message directory when HTTP
        /// transport is used; taken from the /Params/EmailFileSourcePath start parameter.
        /// </summary>
        public String EmailPath;

        public String EmailFileSourcePath;

        /// <summary>
        /// Set by ParseReply from the parser; only Answer messages go on to create a resolution.
        /// </summary>
        public MessageParser.MsgType MessageType;
        /// <summary>
        /// Chief and user records resolved by InquiryProcessingHelper; WriteToLog reads both, so it
        /// depends on ParseReply having reached the helper.
        /// </summary>
        private Chief _chief;
        private USER_CL_Entity _сhiefUser;

        // Private fields 
        private EntityBase _entity;

        private EntityBase _subEntity;

        private Int32 _entityIsn;

        private Int32 _subEntityIsn;

        /// <summary>
        /// True when the helper registered a new document; WriteToLog then writes a document record
        /// instead of a resolution record.
        /// </summary>
        private Boolean _entityCreated;

        /// <summary>
        /// Log context holding the WorkflowInstanceId, passed to the error logs written from
        /// ParseReply.
        /// </summary>
        private Dictionary<String, Object> _logDic;

        private String _subject;

        /// <summary>
        /// Sender address; for HTTP transport it is the name of the message directory's parent
        /// folder.
        /// </summary>
        private String _emailFromAddress;

        public List<String> EmailPaths;

        private HttpInfo httpInfo;

        private String messagePath;

        private String _customStorageId;

        /// <summary>
        /// Kept after ParseReply so WriteToLog can read its makeResolution flag.
        /// </summary>
        private InquiryProcessingHelper _inquiryProcessingHelper;

        /// <summary>
        /// Host services are NonSerialized, so OnActivityExecutionContextLoad fetches them again
        /// each time the instance is loaded.
        /// </summary>
        [NonSerialized]
        private IDeloApi _iDeloApi;

        [NonSerialized]
        private IDeloService _iDeloService;

        /// <summary>
        /// Notifications produced by CreateResolution; the replicator sends each and marks it
        /// Completed, and items already marked are skipped when SendForwards initializes again.
        /// </summary>
        public List<NotifyItem> Notifies;

        private SendNotificationActivity sendForward;

        private ReplicatorActivity SendForwards;

        private IfElseBranchActivity ifSendForwards;

        private IfElseActivity CheckSendForwards;

        private CodeActivity GenerateMessage;

        private IfElseBranchActivity ifHaveCollisionUsers;

        private IfElseActivity CheckCollisionUsers;

        private CodeActivity PrepareCollisionUsers;

        private IfElseBranchActivity ifIsNotCollisionAndAnswerMessageType;

        private CodeActivity WriteToLog;

        private CodeActivity RemoveMessage;

        private CodeActivity Init;

        private CodeActivity ParseReply;

        private SendCollisionActivity SendCollision;

        private IfElseBranchActivity ifCollision;

        private IfElseActivity CheckCollision;

        // Handlers
        [Category("Handlers")]
        public event EventHandler<EventArgs> OnRefreshConfigExecute;

        /// <summary>
        /// Only builds the activity tree; no message state is set until Init and ParseReply run.
        /// </summary>
        public InquiryProcessingOfChiefWorkflow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs whenever the runtime loads this instance's execution context, so the service fields
        /// are refreshed before any activity uses them.
        /// </summary>
        protected override void OnActivityExecutionContextLoad(IServiceProvider provider)
        {
            // Output and error are sent to a null stream, discarding anything written to the
            // console by the whole process.
            Console.SetOut(new System.IO.StreamWriter(System.IO.Stream.Null));

            Console.SetError(new System.IO.StreamWriter(System.IO.Stream.Null));

            // IServiceProvider.GetService returns null when the host has not registered the
            // service, and the cast then leaves the field null.
            _iDeloApi = (IDeloApi) provider.GetService(typeof (IDeloApi));

            _iDeloService = (IDeloService) provider.GetService(typeof (IDeloService));

            base.OnActivityExecutionContextLoad(provider);
        }

        /// <summary>
        /// Reads settings through UserRepository and reconfigures logging from them; callers retry
        /// it in a loop because it may throw.
        /// </summary>
        private void LoadSettings()
        {
            var userRepository = new UserRepository();

            Settings = userRepository.GetSettings().InquiryProcessingOfChiefSettings;

            SettingsHelper.ConfigureLog4Net(Settings, Logger, this);
        }

        private void Init_ExecuteCode(Object sender, EventArgs e)
        {
            var initialized = false;
            // Retries with no limit or delay until LoadSettings succeeds, logging each failure, so
            // the workflow does not pass Init until settings exist.
            while (!initialized)
            {
                try
                {
                    LoadSettings();
                    initialized = true;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Deletes the message from disk, recursively: for a file path, its whole containing
        /// folder; for a directory path, the directory itself. An empty path does nothing.
        /// </summary>
        private void RemoveEmail()
        {
            if (!string.IsNullOrEmpty(EmailPath))
            {
                string dir = File.Exists(EmailPath) ? Path.GetDirectoryName(EmailPath) : EmailPath;
                Common.Utils.DeleteDirectory(dir, true);
            }
        }

        /// <summary>
        /// Moves the message back into the HTTP inbound folder so it is picked up again, keeping
        /// the two-level layout: a message at "...\A\B" ends up at "&lt;in&gt;\A\B".
        /// </summary>
        private void ReturnEmail()
        {
            if (!string.IsNullOrEmpty(EmailPath))
            {
                string dir = File.Exists(EmailPath) ? Path.GetDirectoryName(EmailPath) : EmailPath;

                var di = new DirectoryInfo(dir);
                // The parent folder name is the grouping key, which for HTTP messages is the
                // sender address.
                var groupKey = di.Parent.Name;

                string inDir = SettingsHelper.GetHttpInDir(Settings);

                inDir = Path.Combine(inDir, groupKey);

                if (!Directory.Exists(inDir))
                {
                    Directory.CreateDirectory(inDir);
                }

                inDir = Path.Combine(inDir, di.Name);

                // An existing folder with the same name is removed first, because Directory.Move
                // fails when the destination exists.
                if (Directory.Exists(inDir))
                {
                    Directory.Delete(inDir, true);
                }

                Directory.Move(dir, inDir);
            }
        }

        /// <summary>
        /// Final activity; it runs after either branch of CheckCollision, or after neither.
        /// </summary>
        private void RemoveMessage_ExecuteCode(Object sender, EventArgs e)
        {
            // The message folder is deleted before any marker is written.
            RemoveEmail();

            // When httpInfo is set, only messagePath is computed and the method returns before
            // writing a marker.
            if (httpInfo != null)
            {
                string httpOutDir = SettingsHelper.GetHttpOutDir(Settings);

                messagePath = Path.Combine(httpOutDir, Chief.Email);

                messagePath = Path.Combine(messagePath, httpInfo.Key);

                foreach (string mailBox in Chief.EmailCopies.Split(','))
                {
                    messagePath = Path.Combine(httpOutDir, mailBox);

                    messagePath = Path.Combine(messagePath, httpInfo.Key);
                }

                foreach (string mailBox in Chief.MirrorEmails.Split(','))
                {
                    messagePath = Path.Combine(httpOutDir, mailBox);

                    messagePath = Path.Combine(messagePath, httpInfo.Key);
                }

                return;
            }

            if (!string.IsNullOrEmpty(messagePath))
            {
                // The empty using block only creates and closes a zero-length marker file:
                // ".prepare" when ConvertExternally is on, otherwise ".processed".
                using (File.Create(Path.Combine(messagePath, ((EmailBaseSettings) Settings).ConvertExternally ? ".prepare" : ".processed")))
                {
                }
            }
        }

        /// <summary>
        /// Reads the start parameters, loads the message, classifies it and, for answers, creates
        /// the resolution and prepares notifications. Database and invalid-operation errors become
        /// a collision and the message is returned for retry; any other error deletes the message
        /// and is rethrown.
        /// </summary>
        private void ParseReply_ExecuteCode(Object sender, EventArgs e)
        {
            // Reset so a collision from an earlier run cannot carry over; None lets the
            // non-collision branch run.
            Collision = new CollisionInfo
                            {
                                CollisionType = CollisionType.None
                            };

            _logDic = new Dictionary<String, Object>
            {
                {"WorkflowInstanceId", WorkflowInstanceId.ToString()}
            };

            // Cleared so the error handlers do not act on a stale path when the parameter is
            // missing.
            EmailPath = string.Empty;

            SettingsHelper.WriteInfoLog(Settings, this, Logger, _logDic, "Запуск процесса \"Анализ сообщений от руководителя\"");

            var from = string.Empty;

            string bodyText;

            MessageParser process = null;

            try
            {
                // Each flag is an XML node whose text must be exactly "1"; a missing node or any
                // other text counts as false.
                var parsedParams = _iDeloService.GetParams();
                var nodeList = parsedParams.SelectSingleNode("/Params/EmailFileSourcePath");
                if (nodeList != null)
                {
                    EmailPath = nodeList.InnerText;
                }

                nodeList = parsedParams.SelectSingleNode("/Params/HttpTransport");
                bool httpTransport = nodeList != null && nodeList.InnerText == "1";

                nodeList = parsedParams.SelectSingleNode("/Params/ReceivedSigned");
                bool signed = nodeList != null && nodeList.InnerText == "1";

                nodeList = parsedParams.SelectSingleNode("/Params/SignaturesValid");
                bool signatureValid = nodeList != null && nodeList.InnerText == "1";

                nodeList = parsedParams.SelectSingleNode("/Params/ReceivedEncrypted");
                bool encrypted = nodeList != null && nodeList.InnerText == "1";

                nodeList = parsedParams.SelectSingleNode("/Params/Decrypted");
                bool decrypted = nodeList != null && nodeList.InnerText == "1";

                // Without a path the generic handler deletes nothing, because RemoveEmail ignores
                // an empty path, and rethrows.
                if (string.IsNullOrEmpty(EmailPath))
                {
                    throw new Exception("Параметры запуска не содержат файл сообщения");
                }

                // HTTP messages are directories and mail messages are files, so existence is
                // checked against the matching kind.
                if (httpTransport)
                {
                    if (!Directory.Exists(EmailPath))
                    {
                        throw new Exception(string.Format("Сообщение не найдено ('{0}')", EmailPath));
                    }
                }
                else
                {
                    if (!File.Exists(EmailPath))
                    {
                        throw new Exception(string.Format("Сообщение не найдено ('{0}')", EmailPath));
                    }

                    // The temporary copy is best effort: a failure is logged and processing
                    // continues without it.
                    try
                    {
                        _tempPath = Path.Combine(SettingsHelper.GetTmpLettersDir(Settings), Guid.NewGuid().ToString());
                        Directory.CreateDirectory(_tempPath);
                        Logger.Debug("Saving temporary copy of e-mail to " + _tempPath);
                        File.Copy(EmailPath, Path.Combine(_tempPath, "Email.eml"));
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex.Message, ex);
                    }
                }

                Email eml;
                // HTTP messages have no email object: the subject is the first line of Email.qry,
                // the body is empty and the sender is the parent folder name, so "...\A\B" gives
                // sender A.
                if (httpTransport)
                {
                    var qryFilePath = Path.Combine(EmailPath, "Email.qry");

                    using (var reader = new StreamReader(qryFilePath))
                    {
                        // EmailPath is a directory here, so dir equals EmailPath.
                        var dir = File.Exists(EmailPath) ? Path.GetDirectoryName(EmailPath) : EmailPath;
                        var di = new DirectoryInfo(dir);
                        _emailFromAddress = di.Parent.Name;

                        from = _emailFromAddress;

                        _subject = reader.ReadLine();

                        eml = null;

                        bodyText = "";
                    }
                }
                else
                {
                    eml = new Email();

                    // LoadEml returns false on failure; its LastErrorText becomes the message of
                    // the exception that the generic handler catches.
                    if (!eml.LoadEml(EmailPath))
                    {
                        throw new Exception(eml.LastErrorText);
                    }

                    from = eml.From;
                    _emailFromAddress = eml.FromAddress;
                    _subject = eml.Subject;
                    bodyText = eml.GetPlainTextBody();
                }

                SettingsHelper.WriteInfoLog(Settings, this, Logger, new Dictionary<String, Object>
                {
                    {
                        "Text", string.Format(@"Загружено сообщение (имя файла ""{0}"")", EmailPath)
                    },
                    {
                        "Subject", _subject
                    },
                    {
                        "From", _emailFromAddress
                    },
                    {
                        "WorkflowInstanceId", WorkflowInstanceId.ToString()
                    }
                });

                // A missing sender or subject goes to the generic handler, which deletes the
                // message instead of retrying it.
                if (string.IsNullOrEmpty(from))
                {
                    throw new Exception("Неверный формат сообщения.\r\nНе указан автор сообщения.");
                }

                if (string.IsNullOrEmpty(_subject))
                {
                    throw new Exception("Неверный формат сообщения.\r\nПустая тема сообщения.");
                }

                // The parser is built from subject and body for HTTP messages, and from the loaded
                // email otherwise.
                process = httpTransport ? new MessageParser(_subject, bodyText) : new MessageParser(eml);

                Logger.Debug("Process: " + process);

                MessageType = process.MessageType;

                Logger.Debug("MessageType: " + MessageType);

                // Non-answer messages skip everything below, so Collision stays None and nothing
                // is created.
                if (MessageType == MessageParser.MsgType.Answer)
                {
                    /* Check encrypted message */
                    if (encrypted && !decrypted)
                    {
                        // An encrypted message that was not decrypted becomes an ArmIdentityFailed
                        // collision addressed only to the sender, with Id 0, and no resolution is
                        // attempted.
                        SettingsHelper.WriteErrorLog(Settings, this, Logger, _logDic, "Не удалось расшифровать сообщение.", null);

                        Collision.CollisionType = CollisionType.ArmIdentityFailed;
                        Collision.ErrorText = "Не удалось расшифровать сообщение.";
                        Collision.ParentEmailPath = EmailPath;
                        Collision.ParentEmailFrom = _emailFromAddress;
                        // This is the only path that records HttpTransport on the collision;
                        // PrepareCollisionUsers uses it to choose where to read the sender from.
                        Collision.HttpTransport = httpTransport;
                        Collision.EventType = EventType.InitiativeResolutionDocument;
                        Collision.CollisionUsers = new List<User>
                        {
                            new User
                            {
                                Email = from,
                                Id = 0
                            }
                        };
                        Collision.ChiefFio = string.Empty;
                        
                        return;
                    }

                    // The session lives only while the resolution is created, so the helper's
                    // results are copied into fields for the later activities.
                    using (var session = NHibernateHelper.OpenSession())
                    {
                        _inquiryProcessingHelper = new InquiryProcessingHelper(_iDeloApi, Settings, WorkflowInstanceId, httpTransport, session);
                        Logger.Debug("Creating resolution");

                        Notifies = _inquiryProcessingHelper.CreateResolution(EmailPath, encrypted, signed, signatureValid, _emailFromAddress);
                        _entity = _inquiryProcessingHelper.Entity;
                        _entityCreated = _inquiryProcessingHelper.EntityCreated;
                        _subEntity = _inquiryProcessingHelper.SubEntity;
                        _entityIsn = _inquiryProcessingHelper.EntityIsn;
                        _subEntityIsn = _inquiryProcessingHelper.SubEntityIsn;
                        _chief = _inquiryProcessingHelper.Chief;
                        _сhiefUser = _inquiryProcessingHelper.ChiefUser;
                        // The helper's Collision replaces the one built above and decides which
                        // branch CheckCollision takes.
                        Collision = _inquiryProcessingHelper.Collision;

                        // Configure.cs in StorageDir is compiled, with StorageDir\dll as the
                        // library folder, only when there are notifications to send; a missing,
                        // unreadable or empty file leaves _compilerResults unset.
                        if (Notifies != null && Notifies.Count > 0)
                        {
                            var codeFileName = Path.Combine(Settings.StorageDir, "Configure.cs");
                            var libPath = Path.Combine(Settings.StorageDir, "dll");
                            string code = "";

                            Logger.Debug("CODE file: " + codeFileName);
                            if (File.Exists(codeFileName))
                            {
                                try
                                {
                                    using (var reader = new StreamReader(codeFileName, Encoding.GetEncoding(1251)))
                                    {
                                        code = reader.ReadToEnd();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error(ex.Message, ex);
                                }
                            }

                            if (!"".Equals(code))
                            {
                                _compilerResults = EventsHelper.CompileAdditionalLibrary(libPath, code);
                            }
                        }
                    }
                }
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                // Database errors count as temporary: the message goes back to the inbound folder,
                // and an ArmIdentityFailed collision tells the recipients that a retry will
                // follow.
                Logger.Error(ex.Message, ex);
                SettingsHelper.WriteErrorLog(Settings, this, Logger, _logDic, "Ошибка анализа сообщения:\r\n{0}", ex);
                ReturnEmail();

                // process is still null when the failure came before parsing, so the body part of
                // the text is then empty.
                Collision = new CollisionInfo
                                {
                                    CollisionType = CollisionType.ArmIdentityFailed,
                                    ErrorText =
                                        string.Format("Серверная часть \"Портфеля руководителя\" не смогла обработать " +
                                                      "полученное сообщение {0} из-за ошибки:\r\n{1}. Будет предпринята " +
                                                      "попытка обработать сообщение повторно", process == null ? "" : process.Body, ex.Message),
                                    ParentEmailPath = EmailPath,
                                    ParentEmailFrom = _emailFromAddress,
                                    EventType = EventType.InitiativeResolutionDocument
                                };

                // With no sender known, the only collision user is an address-only entry with Id
                // 0. Otherwise the sender is looked up as a chief, and a found record is used so
                // that its name fills ChiefFio.
                if (string.IsNullOrEmpty(from))
                {
                    Collision.CollisionUsers = new List<User>
                    {
                        new User
                        {
                            Email = from,
                            Id = 0,
                            Name = from
                        }
                    };
                    Collision.ChiefFio = string.Empty;
                }
                else
                {
                    using (var session = NHibernateHelper.OpenSession())
                    {
                        var chiefUser = new UserRepository().GetChiefByEmail(from, session);
                        if (chiefUser == null)
                        {
                            Collision.CollisionUsers = new List<User>
                            {
                                new User
                                {
                                    Email = from,
                                    Id = 0,
                                    Name = from
                                }
                            };
                            Collision.ChiefFio = string.Empty;
                        }
                        else
                        {
                            Collision.CollisionUsers = new List<User>
                            {
                                chiefUser
                            };

                            Collision.ChiefFio = chiefUser.Name;
                        }
                    }
                }
            }
            catch (InvalidOperationException ex)
            {
                // Handled the same way as a database error: the message is returned for retry and
                // an ArmIdentityFailed collision is built.
                Logger.Error(ex.Message, ex);
                SettingsHelper.WriteErrorLog(Settings, this, Logger, _logDic, "Ошибка анализа сообщения:\r\n{0}", ex);
                ReturnEmail();
                
                Collision = new CollisionInfo
                {
                    CollisionType = CollisionType.ArmIdentityFailed,
                    ErrorText = String.Format("Серверная часть \"Портфеля руководителя\" не смогла обработать " +
                                    "полученное сообщение {0} из-за ошибки:\r\n{1}. Будет предпринята " +
                                    "попытка обработать сообщение повторно", process == null ? "" : process.Body, ex.Message),
                        ParentEmailPath = EmailPath,
                        ParentEmailFrom = _emailFromAddress,
                        EventType = EventType.InitiativeResolutionDocument
                };

                if (string.IsNullOrEmpty(from))
                {
                    Collision.CollisionUsers = new List<User>
                    {
                        new User
                        {
                            Email = from,
                            Id = 0,
                            Name = from
                        }
                    };
                    Collision.ChiefFio = string.Empty;
                }
                else
                {
                    using (var session = NHibernateHelper.OpenSession())
                    {
                        var chiefUser = new UserRepository().GetChiefByEmail(from, session);
                        if (chiefUser == null)
                        {
                            Collision.CollisionUsers = new List<User>
                            {
                                new User
                                {
                                    Email = from,
                                    Id = 0,
                                    Name = from
                                }
                            };
                            Collision.ChiefFio = string.Empty;
                        }
                        else
                        {
                            Collision.CollisionUsers = new List<User>
                            {
                                chiefUser
                            };

                            Collision.ChiefFio = chiefUser.Name;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other error is final: the message is deleted and a wrapped exception leaves
                // the activity, so the activities after ParseReply do not run.
                Logger.Error(ex.Message, ex);
                SettingsHelper.WriteErrorLog(Settings, this, Logger, _logDic, "Ошибка анализа сообщения:\r\n{0}", ex);
                RemoveEmail();

                throw new Exception(string.Format("Ошибка анализа сообщения:\r\n{0}", ex.Message));
            }
        }

        /// <summary>
        /// Reloads settings with the same unbounded retry as Init, then gives the fresh values to
        /// the SendCollision activity that raised the event.
        /// </summary>
        private void SendCollision_OnRefreshConfigExecute(Object sender, EventArgs e)
        {
            var initialized = false;
            while (!initialized)
            {
                try
                {
                    LoadSettings();
                    initialized = true;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message, ex);
                }
            }

            var sendCollision = (SendCollisionActivity) sender;
            sendCollision.Settings = Settings;
        }

        private void GenerateMessage_ExecuteCode(Object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Runs in the answer branch. Protocol records are written only when WriteSentProtocol is
        /// on and the entity is a DOC_RC_Entity: a "D" record on a newly registered document,
        /// otherwise an "R" record on the resolution, marked "BAS" or "PRJ" according to the
        /// helper's makeResolution flag.
        /// </summary>
        private void WriteToLog_ExecuteCode(Object sender, EventArgs e)
        {
            if (Settings.WriteSentProtocol)
            {
                var deloDocRcEntity = _entity as DOC_RC_Entity;
                if (deloDocRcEntity != null)
                {
                    if (_entityCreated)
                    {
                        ProtocolHelper.WriteProt(_iDeloApi, "D", "I", "I", _сhiefUser.ISN_LCLASSIF, "BAS", deloDocRcEntity.ISN_DOC,
                                                 string.Format("МКР ({0}). РК зарегистрирована ({1})", _chief.Name,
                                                               deloDocRcEntity.ISN_DOC));
                    }
                    else
                    {
                        ProtocolHelper.WriteProt(_iDeloApi, "R", "I", "I", _сhiefUser.ISN_LCLASSIF,
                                                 _inquiryProcessingHelper.makeResolution ? "BAS" : "PRJ", _subEntityIsn,
                                                 string.Format("МКР ({0}). Введена резолюция ({1})", _chief.Name,
                                                               _subEntityIsn));
                    }
                }
            }

            // Logged whether or not a protocol record was written; it reads _chief, so it depends
            // on the helper having resolved the chief.
            SettingsHelper.WriteInfoLog(Settings, this, Logger, new Dictionary<String, Object>
            {
                {
                    "Text", "Уведомление отправлено " + _chief.Name
                },
                {
                    "WorkflowInstanceId", WorkflowInstanceId
                }
            });

            // Removes the temporary .eml copy made in ParseReply; a failure is only logged.
            if (!string.IsNullOrEmpty(_tempPath))
            {
                try
                {
                    Common.Utils.DeleteDirectory(_tempPath, true);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Runs in the collision branch before CheckCollisionUsers. It logs identity failures to
        /// the shared log, then narrows Collision.CollisionUsers to the users who can still receive
        /// the collision.
        /// </summary>
        private void PrepareCollisionUsers_ExecuteCode(Object sender, EventArgs e)
        {
            if (Collision.CollisionType == CollisionType.ArmIdentityFailed)
            {
                string email;
                // For HTTP messages the sender comes from the collision; otherwise the original
                // .eml is reloaded, with a fixed text if loading fails.
                if (Collision.HttpTransport)
                {
                    email = Collision.ParentEmailFrom;
                }
                else
                {
                    var email1 = new Email();
                    email = email1.LoadEml(Collision.ParentEmailPath) ? email1.FromAddress : "e-mail адрес не определен";
                }

                Briraria.Delo96.WF.Services.Logger.Instance.Error(string.Format("Ошибка при обработке сообщения от Портфеля руководителя." +
                                                 "\r\n" + "Операция в «ДЕЛО» не выполнена.\r\n" +
                                                 "Не удалось идентифицировать Портфель руководителя ({0})." +
                                                 "\r\n{1}\r\n",
                                                 email,
                                                 Collision.ErrorText));
            }

            // Id 0 marks address-only users with no database record, and they are always kept;
            // other users stay only if GetCollisionUsers returns them. With ids {0, 5, 7} and {5}
            // returned, users 0 and 5 are kept and user 7 is named in the warning.
            var execInBdUsersIds = DeloApiHelper.GetCollisionUsers(_iDeloApi, Collision.CollisionUsers).Select(user => user.Id).ToList();

            var notExecInBdUser = Collision.CollisionUsers.Where(user => user.Id != 0 && !execInBdUsersIds.Contains(user.Id)).Select(user => user.Name).ToList();

            if (notExecInBdUser.Any())
            {
                SettingsHelper.WriteWarningLog(Settings, this, Logger,
                                               new Dictionary<String, Object>
                                                   {
                                                       {
                                                           "WorkflowInstanceId", WorkflowInstanceId
                                                       }
                                                   },
                                               "Пользователи, ассоциированные со следующими ДЛ помощников, были " +
                                               "удалены или заблокированы в системе \"Дело\", коллизия им отправлена не " +
                                               "будет:{0}.", string.Join(", ", notExecInBdUser.ToArray()));
            }

            var setCollisionUsers = Collision.CollisionUsers.Where(user => user.Id == 0 || execInBdUsersIds.Contains(user.Id)).ToList();

            // An empty list falls back to the bounce address from settings, so the list is never
            // empty when this method ends.
            if (setCollisionUsers.Any() == false)
            {
                SettingsHelper.WriteWarningLog(Settings, this, Logger, new Dictionary<String, Object>
                {
                    {
                        "WorkflowInstanceId", WorkflowInstanceId
                    }
                }, "Список помощников для отправки коллизии пуст, коллизия отправлена не будет.");

                setCollisionUsers.Add(new User
                {
                    Email = Settings.BounceAddress,
                    Name = "Технолог Портфеля"
                });
            }

            Collision.CollisionUsers = setCollisionUsers;
        }

        /// <summary>
        /// Fires when the replicator starts; it builds one child per notification not yet marked
        /// Completed.
        /// </summary>
        private void SendForwards_Initialized(object sender, EventArgs e)
        {
            var replicatorActivity = ((ReplicatorActivity) sender);

            // Пропускаем те ДЛ, которые уже были отправлены
            replicatorActivity.InitialChildData =
                    Notifies.Where((r) => r.Completed == false).ToArray();
        }

        /// <summary>
        /// Each child instance gets its own item plus the current settings and the compiled code.
        /// </summary>
        private void NotifyAdded_ChildInitialized(object sender, ReplicatorChildEventArgs e)
        {
            var notifyItem = (NotifyItem) e.InstanceData;
            var sendNotificationActivity = (SendNotificationActivity) e.Activity;
            sendNotificationActivity.NotifyItem = notifyItem;
            sendNotificationActivity.Settings = Settings;
            sendNotificationActivity.CompilerResults = _compilerResults;
        }

        /// <summary>
        /// Marking the shared item keeps it out of InitialChildData if SendForwards initializes
        /// again.
        /// </summary>
        private void NotifyAdded_ChildCompleted(object sender, ReplicatorChildEventArgs e)
        {
            var notify = (NotifyItem) e.InstanceData;

            notify.Completed = true;
        }



        /// <summary>
        /// Same unbounded settings reload as Init, applied to the notification activity that raised
        /// the event.
        /// </summary>
        private void SendNotification_OnRefreshConfigExecute(Object sender, EventArgs e)
        {
            var initialized = false;
            while (!initialized)
            {
                try
                {
                    LoadSettings();
                    initialized = true;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message, ex);
                }
            }

            var sendForward = (SendNotificationActivity) sender;
            sendForward.Settings = Settings;
        }

        /// <summary>
        /// Runs Init, ParseReply, CheckCollision and RemoveMessage in sequence. CheckCollision runs
        /// the first branch whose rule condition holds: IsCollision prepares users, then sends the
        /// collision when isHaveCollisionUsers holds. IsNotCollisionAndAnswerMessageType runs
        /// GenerateMessage and WriteToLog, then, under the SendForwards condition, a replicator
        /// that sends notifications one at a time. SendCollision reads the workflow fields Settings
        /// and Collision through bindings.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent()
        {
            CanModifyActivities = true;
            var collisionBind = new ActivityBind();
            var settingsBind = new ActivityBind();
            var sendForwardsCondition = new RuleConditionReference();
            var haveCollisionUsersCondition = new RuleConditionReference();
            var answerCondition = new RuleConditionReference();
            var collisionCondition = new RuleConditionReference();
            sendForward = new SendNotificationActivity();
            SendForwards = new ReplicatorActivity();
            SendCollision = new SendCollisionActivity();
            ifSendForwards = new IfElseBranchActivity();
            ifHaveCollisionUsers = new IfElseBranchActivity();
            CheckSendForwards = new IfElseActivity();
            WriteToLog = new CodeActivity();
            GenerateMessage = new CodeActivity();
            CheckCollisionUsers = new IfElseActivity();
            PrepareCollisionUsers = new CodeActivity();
            ifIsNotCollisionAndAnswerMessageType = new IfElseBranchActivity();
            ifCollision = new IfElseBranchActivity();
            RemoveMessage = new CodeActivity();
            CheckCollision = new IfElseActivity();
            ParseReply = new CodeActivity();
            Init = new CodeActivity();
            // 
            // sendForward
            // 
            sendForward.DictionariesOnly = false;
            sendForward.Name = "sendForward";
            sendForward.NotifyItem = null;
            sendForward.SendNotificationEmail_LastErrorText1 = null;
            sendForward.SendNotificationEmail_SuspendOnError1 = false;
            sendForward.Settings = null;
            sendForward.OnRefreshConfigExecute += new EventHandler<EventArgs>(SendNotification_OnRefreshConfigExecute);
            // 
            // SendForwards
            // 
            SendForwards.Activities.Add(sendForward);
            SendForwards.ExecutionType = ExecutionType.Sequence;
            SendForwards.Name = "SendForwards";
            SendForwards.ChildInitialized += new EventHandler<ReplicatorChildEventArgs>(NotifyAdded_ChildInitialized);
            SendForwards.ChildCompleted += new EventHandler<ReplicatorChildEventArgs>(NotifyAdded_ChildCompleted);
            SendForwards.Initialized += new EventHandler(SendForwards_Initialized);
            // 
            // SendCollision
            // 
            collisionBind.Name = "InquiryProcessingOfChiefWorkflow";
            collisionBind.Path = "Collision";
            SendCollision.HttpTransport = false;
            SendCollision.Name = "SendCollision";
            settingsBind.Name = "InquiryProcessingOfChiefWorkflow";
            settingsBind.Path = "Settings";
            SendCollision.OnRefreshConfigExecute += new EventHandler<EventArgs>(SendCollision_OnRefreshConfigExecute);
            SendCollision.SetBinding(SendCollisionActivity.SettingsProperty, settingsBind);
            SendCollision.SetBinding(SendCollisionActivity.CollisionProperty, collisionBind);
            // 
            // ifSendForwards
            // 
            ifSendForwards.Activities.Add(SendForwards);
            sendForwardsCondition.ConditionName = "SendForwards";
            ifSendForwards.Condition = sendForwardsCondition;
            ifSendForwards.Name = "ifSendForwards";
            // 
            // ifHaveCollisionUsers
            // 
            ifHaveCollisionUsers.Activities.Add(SendCollision);
            haveCollisionUsersCondition.ConditionName = "isHaveCollisionUsers";
            ifHaveCollisionUsers.Condition = haveCollisionUsersCondition;
            ifHaveCollisionUsers.Name = "ifHaveCollisionUsers";
            // 
            // CheckSendForwards
            // 
            CheckSendForwards.Activities.Add(ifSendForwards);
            CheckSendForwards.Name = "CheckSendForwards";
            // 
            // WriteToLog
            // 
            WriteToLog.Name = "WriteToLog";
            WriteToLog.ExecuteCode += new EventHandler(WriteToLog_ExecuteCode);
            // 
            // GenerateMessage
            // 
            GenerateMessage.Name = "GenerateMessage";
            GenerateMessage.ExecuteCode += new EventHandler(GenerateMessage_ExecuteCode);
            // 
            // CheckCollisionUsers
            // 
            CheckCollisionUsers.Activities.Add(ifHaveCollisionUsers);
            CheckCollisionUsers.Name = "CheckCollisionUsers";
            // 
            // PrepareCollisionUsers
            // 
            PrepareCollisionUsers.Name = "PrepareCollisionUsers";
            PrepareCollisionUsers.ExecuteCode += new EventHandler(PrepareCollisionUsers_ExecuteCode);
            // 
            // ifIsNotCollisionAndAnswerMessageType
            // 
            ifIsNotCollisionAndAnswerMessageType.Activities.Add(GenerateMessage);
            ifIsNotCollisionAndAnswerMessageType.Activities.Add(WriteToLog);
            ifIsNotCollisionAndAnswerMessageType.Activities.Add(CheckSendForwards);
            answerCondition.ConditionName = "IsNotCollisionAndAnswerMessageType";
            ifIsNotCollisionAndAnswerMessageType.Condition = answerCondition;
            ifIsNotCollisionAndAnswerMessageType.Name = "ifIsNotCollisionAndAnswerMessageType";
            // 
            // ifCollision
            // 
            ifCollision.Activities.Add(PrepareCollisionUsers);
            ifCollision.Activities.Add(CheckCollisionUsers);
            collisionCondition.ConditionName = "IsCollision";
            ifCollision.Condition = collisionCondition;
            ifCollision.Name = "ifCollision";
            // 
            // RemoveMessage
            // 
            RemoveMessage.Name = "RemoveMessage";
            RemoveMessage.ExecuteCode += new EventHandler(RemoveMessage_ExecuteCode);
            // 
            // CheckCollision
            // 
            CheckCollision.Activities.Add(ifCollision);
            CheckCollision.Activities.Add(ifIsNotCollisionAndAnswerMessageType);
            CheckCollision.Name = "CheckCollision";
            // 
            // ParseReply
            // 
            ParseReply.Name = "ParseReply";
            ParseReply.ExecuteCode += new EventHandler(ParseReply_ExecuteCode);
            // 
            // Init
            // 
            Init.Name = "Init";
            Init.ExecuteCode += new EventHandler(Init_ExecuteCode);
            // 
            // InquiryProcessingOfChiefWorkflow
            // 
            Activities.Add(Init);
            Activities.Add(ParseReply);
            Activities.Add(CheckCollision);
            Activities.Add(RemoveMessage);
            Name = "InquiryProcessingOfChiefWorkflow";
            CanModifyActivities = false;
        }
    }
}
