/*
 * Handles an emailed request from a chief to create an initiative resolution. It unpacks the
 * message, or reads an already unpacked directory, and extracts zip attachments after checking
 * every entry path. It then reads Operation.xml and checks the sender chief, the chief's
 * department and user, the security flags and the server capabilities. If these pass, one
 * impersonated database transaction creates or reuses a registration card, adds a resolution or
 * resolution project, and loads the attachments. CreateResolution is the only public entry point.
 * It fills the public result properties that PrepareForwards and the caller read afterwards, and
 * sets Collision before every validation throws so the outer handlers keep the specific failure
 * type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.WF.DeloExport;
using SOLDEVO.Briefcase.WF.Parser;
using SOLDEVO.Briefcase.WF.Types;
using SOLDEVO.Briefcase.WF.Types.Events;
using Chilkat;
using Briraria.Delo.Common;
using Briraria.Delo.WF;
using Briraria.Delo96.Api.Entities;
using log4net;
using NHibernate;
using SOLDEVO.Briefcase.Common.AdditionalTypes;
using FolderType = SOLDEVO.Briefcase.Common.DAL.FolderType;
using Executor = SOLDEVO.Briefcase.WF.Types.Executor;

namespace SOLDEVO.Briefcase.WF.Helpers
{
    /// <summary>
    /// The public properties are written during CreateResolution and describe its last run. A
    /// second call on the same instance resets Collision and overwrites the rest.
    /// </summary>
    public class InquiryProcessingHelper
    {
        private static readonly ILog Logger =
            LogManager.GetLogger(typeof (InquiryProcessingHelper));

        /// <summary>
        /// Session used for the chief lookups in CreateResolution. PrepareForwards opens its own
        /// NHibernate session instead of using this one.
        /// </summary>
        private ISession _session; //NHibernateSession
        private readonly IDeloApi _iDeloApi;
        private readonly InquiryProcessingOfChiefSettings _settings;
        /// <summary>
        /// Copied into the warning log entry that the catch handlers of CreateResolution write when
        /// a collision is reported.
        /// </summary>
        private Guid _workflowInstanceId;
        /// <summary>
        /// Shared log context passed to every settings log call, so each entry carries the workflow
        /// instance id set in the constructor.
        /// </summary>
        private readonly Dictionary<string, object> _logDic;
        /// <summary>
        /// When true, emailPath is a directory whose files are already unpacked and which holds
        /// Email.qry. When false, emailPath is an .eml file whose attachments are saved into a
        /// fresh temporary directory that is removed afterwards.
        /// </summary>
        private bool _httpDir;

        public InquiryProcessingHelper(IDeloApi iDeloApi, InquiryProcessingOfChiefSettings settings, Guid workflowInstanceId, bool httpDir, ISession session)
        {
            _iDeloApi = iDeloApi;
            _settings = settings;
            _workflowInstanceId = workflowInstanceId;
            _logDic = new Dictionary<string, object> {{"WorkflowInstanceId", workflowInstanceId.ToString()}};
            _httpDir = httpDir;
            _session = session;
        }

        /// <summary>
        /// True when the resolution is sent at once: ADD_RESOLUTION gets an_is_project 0 and a send
        /// date. False when it stays a project for the chief's assistants. PrepareForwards builds
        /// forwards only when this is true.
        /// </summary>
        public bool makeResolution { get; set; }
        /// <summary>
        /// Reset to CollisionType.None at the start of every CreateResolution call. Each check sets
        /// the type and text before throwing, so the catch handlers overwrite them only while the
        /// type is still None.
        /// </summary>
        public CollisionInfo Collision { get; private set; }
        /// <summary>
        /// Registration card loaded inside the transaction, either the card that was just created
        /// or the one named by DocumentId. It stays null if the load finds nothing.
        /// </summary>
        public EntityBase Entity { get; private set; }
        /// <summary>
        /// True only when DocumentId was empty and CreateRc created a new card.
        /// </summary>
        public bool EntityCreated { get; private set; }
        /// <summary>
        /// ISN of the card that the resolution was added to. PrepareForwards also uses it for the
        /// folder rows.
        /// </summary>
        public int EntityIsn { get; private set; }
        /// <summary>
        /// Resolution loaded back by the ISN that ADD_RESOLUTION returned.
        /// </summary>
        public EntityBase SubEntity { get; private set; }
        public int SubEntityIsn { get; private set; }

        /// <summary>
        /// Chief found by the sender's email address. It is null only until the lookup runs,
        /// because a failed lookup throws.
        /// </summary>
        public Chief Chief { get; private set; }
        /// <summary>
        /// First user of the chief's department. Its ISN_LCLASSIF is the identity the transaction
        /// script runs under and the author of the forwards.
        /// </summary>
        public USER_CL_Entity ChiefUser { get; private set; }

        /// <summary>
        /// Reads Operation.xml from the unpacked attachment directory. A missing file is logged and
        /// raised as a plain Exception. A deserialization error is logged and rethrown as a new
        /// plain Exception whose message carries the original text, so it reaches the generic
        /// handler in CreateResolution and not the InvalidOperationException handler.
        /// </summary>
        private Operation GetOperation(string unLoadAttachmentsPath)
        {
            string path = Path.Combine(unLoadAttachmentsPath, "Operation.xml");
            if (!File.Exists(path))
            {
                _settings.WriteErrorLog(this, Logger, _logDic, "Не найден файл \"{0}\".", null, path);
                throw new Exception(string.Format("Cлужебный файл \"{0}\" не найден.", "Operation.xml"));
            }
            try
            {
                return Serializer.DeserializeFromFile<Operation>(path);
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);
                throw new Exception(string.Format("Возможно файл \"{0}\" устарел.\r\n{1}", "Operation.xml", ex.Message));
            }
        }

        /// <summary>
        /// Resolves relativePath against baseDir and checks that the result still lies under
        /// baseDir, ignoring case. Example: base C:\tmp\a with entry ..\b.txt resolves to
        /// C:\tmp\b.txt, which does not start with C:\tmp\a\, so the result is false. A null entry
        /// resolves to the base itself and is accepted.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string relativePath)
        {
            // A single trailing separator is forced onto the base so that a sibling such as
            // C:\tmp\ab does not pass the prefix test for C:\tmp\a.
            string basePath = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // If relativePath is rooted, Path.Combine returns it unchanged, so absolute entry
            // names are checked as well.
            string fullPath = Path.GetFullPath(Path.Combine(basePath, relativePath ?? string.Empty));
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs the action through the impersonated ExecuteScript command, passing it under the
        /// "$script" key and running it as userId.
        /// </summary>
        private void ExecuteScript(Action script, int userId)
        {
            var cmdArgs = new CmdArguments
                              {
                                  {"$script", script}
                              };
            // Up to ten attempts with no delay between them. Only SqlException leads to another
            // attempt; any other exception leaves at once. Each retry runs the whole action again
            // from the start.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                try
                {
                    _iDeloApi.ExecuteImpersonated("ExecuteScript", ref cmdArgs, userId);
                    break;
                }
                catch (SqlException ex)
                {
                    // On the tenth failed attempt (attempt 9) the error is logged and the
                    // SqlException is rethrown to the caller.
                    if (attempt == 9)
                    {
                        Logger.Error(ex.Message, ex);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the notify items for forwards and for the inquiry answer, or null when
        /// processing failed in the generic handler or the action was not
        /// CREATE_INITIATIVE_RESOLUTION. The chief is found by emailFromAddress. The sender read
        /// from the message or its directory is used only for collision reporting.
        /// </summary>
        public List<NotifyItem> CreateResolution(string emailPath, bool receivedEncrypted, bool receivedSigned, bool signaturesValid, string emailFromAddress)
        {
            Collision = new CollisionInfo{ CollisionType = CollisionType.None };
            string unLoadAttachmentsPath;
            if (_httpDir)
            {
                unLoadAttachmentsPath = emailPath;
            }
            else
            {
                // Each call gets its own directory named by a new Guid under the settings temp
                // directory, so concurrent runs do not mix attachments.
                unLoadAttachmentsPath = Path.Combine(_settings.GetTmpDir(), Guid.NewGuid().ToString());
                Directory.CreateDirectory(unLoadAttachmentsPath);
            }

            // Stays null unless the resolution action completes.
            List<NotifyItem> result = null;
            string subject = "";
            // Cleared by the two rethrowing handlers so the unpacked files remain after those
            // failures. The generic handler leaves it set, so the finally block deletes the
            // directory.
            bool deleteDir = true;
            try
            {
                var fileFrom = "";
                if (_httpDir)
                {
                    string emailQry = Path.Combine(emailPath, "Email.qry");
                    // emailPath may name a file or a directory. In both cases the sender is taken
                    // as the name of the parent of the directory that holds the message.
                    string emailDir = File.Exists(emailPath) ? Path.GetDirectoryName(emailPath) : emailPath;
                    fileFrom = new DirectoryInfo(emailDir).Parent.Name;
                    using (var sr = new StreamReader(emailQry))
                    {
                        // Only the first line of Email.qry is read, as the subject. The key for
                        // the inquiry answer is later parsed from it.
                        subject = sr.ReadLine();
                    }
                }
                else
                {
                    // Loads the .eml with the Chilkat Email component and saves all its
                    // attachments into the temporary directory. A failed load or save throws
                    // LastErrorText, which reaches the generic handler.
                    var eml = new Email();
                    if (!eml.LoadEml(emailPath))
                    {
                        throw new Exception(eml.LastErrorText);
                    }

                    subject = eml.Subject;
                    _settings.WriteInfoLog(this, Logger, _logDic, "Загружен \"{0}\", количество аттачей: {1}", emailPath, eml.NumAttachments);
                    fileFrom = eml.FromAddress;
                    if (!eml.SaveAllAttachments(unLoadAttachmentsPath))
                    {
                        throw new Exception(eml.LastErrorText);
                    }
                }

                // GetFiles returns a snapshot taken before any extraction, so files unpacked from
                // an archive are not enumerated again and nested archives stay packed.
                foreach (FileInfo file in new DirectoryInfo(unLoadAttachmentsPath).GetFiles())
                {
                    if (file.Extension.ToUpper() == ".ZIP")
                    {
                        // Failures of a single archive are only logged, so processing goes on. A
                        // missing Operation.xml then surfaces in GetOperation.
                        try
                        {
                            using (var zip = new Zip())
                            {
                                zip.UnlockComponent("ZIP_UNLOCK_CODE");
                                // Sets the OEM code page used to decode entry names before they
                                // are inspected below.
                                zip.OemCodePage = 65001;
                                zip.OpenZip(file.FullName);
                                for (int i = 0; i < zip.NumEntries; i++)
                                {
                                    ZipEntry entry = zip.GetEntryByIndex(i);
                                    // Every entry is checked before Extract runs, so if any name
                                    // resolves outside the directory, nothing from that archive is
                                    // written.
                                    if (entry != null && !IsInsideFolder(unLoadAttachmentsPath, entry.FileName))
                                    {
                                        throw new Exception(string.Format("Недопустимый путь \"{0}\" в архиве \"{1}\".", entry.FileName, file.FullName));
                                    }
                                }
                                zip.Extract(unLoadAttachmentsPath);
                                zip.CloseZip();
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex.Message, ex);
                        }
                    }
                    _settings.WriteInfoLog(this, Logger, _logDic, "Выгружен файл: {0}", file.FullName);
                }

                try
                {
                    // Until the chief is identified, a failure notice can go only to the sender,
                    // who is entered as a single user with Id 0.
                    Collision.CollisionUsers = new List<User> {new User {Email = fileFrom, Id = 0}};
                    Collision.ChiefFio = string.Empty;

                    Operation operation = GetOperation(unLoadAttachmentsPath);

                    // Only actions that map to EventType.InitiativeResolutionDocument are
                    // accepted. Any other action is reported as BadInfo.
                    if (EventHelper.ActionTypeToEventType(operation.Action) != EventType.InitiativeResolutionDocument)
                    {
                        var errorMessage = string.Format("В запросе на создание проекта резолюции указан недопустимый тип события: \"{0}\".", operation.Action.GetDisplayName());
                        Collision.CollisionType = CollisionType.BadInfo;
                        Collision.ErrorText = errorMessage;
                        throw new Exception(errorMessage);
                    }

                    // Looks up the chief by the address the caller supplied, using the
                    // constructor's session. If no chief is found, the error is reported as
                    // ArmIdentityFailed.
                    Chief = new UserRepository().GetChiefByEmail(emailFromAddress, _session);
                    Logger.Debug("Chief: " + Chief);
                    if (Chief == null)
                    {
                        string errorMessage = string.Format("Должностное лицо \"{0}\" отсутствует в настройках серверной части \"Портфеля руководителя\".", emailFromAddress);
                        Collision.CollisionType = CollisionType.ArmIdentityFailed;
                        Collision.ErrorText = errorMessage;
                        throw new Exception(errorMessage);
                    }

                    Logger.Debug("Chief workers: " + Chief.Workers);
                    // Counts only workers other than the chief, so a chief listed among their own
                    // workers still counts as having no assistants.
                    var hasWorkers = Chief.Workers.Count(w => w.Id != Chief.Id) > 0;
                    Logger.Debug("hasWorkers: " + hasWorkers);
                    Logger.Debug("operation.InitiativeResolution.ResProject: " + operation.InitiativeResolution.ResProject);
                    // Executors with a non-empty Id name real departments. Executors without an Id
                    // are free-text entries that someone must clarify.
                    var executorsCount = operation.InitiativeResolution.ResProject.Executor.Count(e => !String.IsNullOrEmpty(e.Id));
                    Logger.Debug("executorsCount: " + executorsCount);
                    // With no assistants and no concrete executor, nobody could complete the
                    // project, so the request is rejected.
                    if (!hasWorkers && executorsCount == 0)
                    {
                        Collision.CollisionType = CollisionType.BadInfo;
                        Collision.ErrorText = "Руководитель работает без помощников. В резолюции должен быть указан хотя бы один исполнитель.";
                        throw new Exception(Collision.ErrorText);
                    }

                    // The chief's department is needed as the resolution author and for finding
                    // the user to impersonate.
                    var сhiefDepartment = Chief.GetDepartment(_iDeloApi);
                    Logger.Debug("сhiefDepartment: " + сhiefDepartment);
                    if (сhiefDepartment == null)
                    {
                        string errorMessage = string.Format("Отсутствует должностное лицо, ассоциированное с пользователем \"{0}\".", Chief.Name);
                        Collision.CollisionType = CollisionType.ArmIdentityFailed;
                        Collision.ErrorText = errorMessage;
                        throw new Exception(errorMessage);
                    }

                    var users = _iDeloApi.GetUsers(сhiefDepartment);
                    // The first user of the department is taken. A null or empty list leaves
                    // ChiefUser null and leads to ArmIdentityFailed.
                    ChiefUser = users == null || users.Count == 0 ? null : users[0];
                    Logger.Debug("ChiefUser: " + ChiefUser);
                    if (ChiefUser == null)
                    {
                        string errorMessage = string.Format("Пользователь с DUE \"{0}\" был удален из системы \"Дело\".", сhiefDepartment.DUE);
                        Collision.CollisionType = CollisionType.ArmIdentityFailed;
                        Collision.ErrorText = errorMessage;
                        throw new Exception(errorMessage);
                    }
                    // DELETED equal to 1 marks a blocked user, and the request is rejected rather
                    // than run under that account.
                    if (ChiefUser.DELETED == 1)
                    {
                        string errorMessage = string.Format("Пользователь \"{0}\" был заблокирован в системе \"Дело\".", ChiefUser.SURNAME_PATRON);
                        Collision.CollisionType = CollisionType.ArmIdentityFailed;
                        Collision.ErrorText = errorMessage;
                        throw new Exception(errorMessage);
                    }

                    // Once the chief is confirmed, failure notices go to the chief's collision
                    // users, and the document group name is added for display.
                    Collision.CollisionUsers = Chief.GetCollisionUsers();
                    Collision.ChiefFio = Chief.Name;
                    Collision.DocumentGroup = GetDocumentGroupDisplayName(Chief.Docgroup);

                    // The security checks run in their own try block so that any failure among
                    // them is labelled SecurityFailed with a common message prefix.
                    try
                    {
                        if (_settings.Encrypt && !receivedEncrypted)
                        {
                            throw new Exception("Сообщение не зашифровано.");
                        }
                        if (_settings.Sign && !receivedSigned)
                        {
                            throw new Exception("Сообщение не подписано.");
                        }
                        // A signed message with invalid signatures only produces a warning, unless
                        // signing is required by the settings.
                        if (receivedSigned && !signaturesValid)
                        {
                            _settings.WriteWarningLog(this, Logger, _logDic, "Получено сообщение с неверной ЭЦП");
                            if (_settings.Sign)
                            {
                                throw new Exception("Не удалось выполнить проверку цифровой подписи.");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        string errorMessage = string.Format("Ошибка обработки сообщения:\r\n{0}", ex.Message);
                        Collision.CollisionType = CollisionType.SecurityFailed;
                        Collision.ErrorText = errorMessage;
                        Logger.Error(ex.Message, ex);
                        throw new Exception(errorMessage);
                    }
                    // Creating a resolution project needs the server capability that
                    // CheckSupport811 reports. Without it the request is BadInfo.
                    if (!_iDeloApi.CheckSupport811())
                    {
                        var errorMessage = "Создание проекта резолюции не поддерживается в текущей версии системы Дело(требуется версия 11.0 и выше).";
                        Collision.CollisionType = CollisionType.BadInfo;
                        Collision.ErrorText = errorMessage;
                        throw new Exception(errorMessage);
                    }
                    // Falls back to the file list under InitiativeResolution when the operation
                    // itself lists no files.
                    if(operation.File == null || operation.File.Count == 0)
                    {
                        if (operation.InitiativeResolution.File != null && operation.InitiativeResolution.File.Count > 0)
                        {
                            operation.File = operation.InitiativeResolution.File;
                        }
                    }
                    var containsComments = false;
                    Logger.Debug("Checking comment");
                    if (operation.File != null)
                    {
                        // Comment attachments are recognised by the suffix COMMENT.WAV or
                        // COMMENT.PNG, compared after ToUpper so the case does not matter.
                        if(operation.File.Any(fileOperation => fileOperation != null &&
                            fileOperation.AttachmentName != null &&
                            (fileOperation.AttachmentName.ToUpper().EndsWith("COMMENT.WAV") || fileOperation.AttachmentName.ToUpper().EndsWith("COMMENT.PNG"))))
                        {
                            containsComments = true;
                        }    
                    }

                    Logger.Debug("containsComments: " + containsComments);
                    IList<Executor> executorsForComment = null;
                    // Unnamed executors are later written into the resolution note as "clarify
                    // executor" lines.
                    if(operation.InitiativeResolution.ResProject.Executor != null)
                    {
                        executorsForComment = operation.
                            InitiativeResolution.
                            ResProject.
                            Executor.
                            Where(e => string.IsNullOrEmpty(e.Id)).
                            ToList();
                    }
                    // Example: hasWorkers true, two concrete executors, no unnamed executors and
                    // no comment files gives true, so the resolution is sent. Adding a COMMENT.WAV
                    // attachment gives false, so the assistants receive a project instead. Without
                    // workers, only unnamed executors can make it false.
                    makeResolution = (!hasWorkers || executorsCount > 0) &&
                        (executorsForComment == null || executorsForComment.Count == 0) && (!hasWorkers || !containsComments);

                    Logger.Debug("Make resolution: " + makeResolution);

                    // Control is on when a controller is given. When none is given but a deadline
                    // is set, control is switched on and the controller becomes the DUE of the
                    // department found by the chief's Id; it stays empty if that lookup returns
                    // null.
                    var controller = operation.InitiativeResolution.ResProject.Controller;
                    bool control = !string.IsNullOrEmpty(controller);
                    if(!control)
                    {
                        if(operation.InitiativeResolution.ResProject.Deadline.HasValue)
                        {
                            control = true;
                            if(string.IsNullOrEmpty(controller))
                            {
                                var chiefDepartment = _iDeloApi.GetDepartmentById(Chief.Id);
                                if(chiefDepartment != null)
                                {
                                    controller = chiefDepartment.DUE;
                                }
                            }
                        }
                    }
                    // Selects the ADD_RC argument set: AddRc13 when the server supports it, AddRc
                    // otherwise.
                    var support130 = _iDeloApi.CheckSupport130();
                    Logger.Debug(Serializer.SerializeToXml(operation));
                    List<UFOLDER_Entity> folders = null;
                    // Only CREATE_INITIATIVE_RESOLUTION performs work. Any other action that maps
                    // to the same event type falls through with result still null.
                    if(operation.Action == ActionType.CREATE_INITIATIVE_RESOLUTION)
                    {
                        // For an existing document and a chief whose folders are based on incoming
                        // documents, the document's current user folders are captured before the
                        // script runs. Their references are removed after it succeeds.
                        if (!string.IsNullOrEmpty(operation.InitiativeResolution.DocumentId) && Chief.UseFolders && Chief.FolderBase == FolderBase.Incoming)
                        {
                            folders = _iDeloApi.GetDocumentUFolders(_iDeloApi.GetDocumentUfolderRefs(operation.InitiativeResolution.DocumentId), Chief);    
                        }
                        // Everything that writes runs here in one database transaction: card
                        // creation, the resolution, the attachments and the confirmation. A
                        // failure rolls all of it back, and a retried attempt starts cleanly.
                        Action attachmentAction = () =>
                            {
                                WorkContext.Current.Head.BeginDbTran();

                                try
                                {
                                    int rcIsn = 0;
                                    if (string.IsNullOrEmpty(operation.InitiativeResolution.DocumentId))
                                    {
                                        Logger.Debug("Creating new document");
                                        EntityCreated = true;
                                        // A new card is created only when the request names no
                                        // document.
                                        rcIsn = CreateRc(сhiefDepartment, support130);
                                        Logger.Debug("Created RC: " + rcIsn);
                                    }
                                    else
                                    {
                                        // A non-numeric DocumentId makes int.Parse throw a
                                        // FormatException. The transaction is rolled back, no
                                        // retry happens, and the generic handler reports the
                                        // error.
                                        rcIsn = int.Parse(operation.InitiativeResolution.DocumentId);
                                        EntityCreated = false;
                                        Logger.Debug("Adding resolution to document: " + rcIsn);
                                    }

                                    EntityIsn = rcIsn;
                                    Entity = EntityHelper.Load<DOC_RC_Entity>(new DOC_RC_Ref(rcIsn));
                                    // A card that cannot be loaded only records NotFoundObject
                                    // here; the steps below still run with the null Entity.
                                    if(Entity == null)
                                    {
                                        Collision.CollisionType = CollisionType.NotFoundObject;
                                        Collision.ErrorText = String.Format("Не найден документ с кодом {0}", rcIsn);
                                    }
                                    else
                                    {
                                        Collision.DocumentNumber = ((DOC_RC_Entity)Entity).FREE_NUM;
                                        Collision.DocumentDateTime = ((DOC_RC_Entity)Entity).DOC_DATE;
                                    }

                                    // CreateResolutionProject also checks the executors and the
                                    // text length. Its BadInfo exceptions roll back this
                                    // transaction.
                                    int isnResolutionProject = CreateResolutionProject(сhiefDepartment, operation, 
                                        rcIsn, makeResolution, executorsForComment, control, controller);

                                    SubEntityIsn = isnResolutionProject;
                                    SubEntity = EntityHelper.Load<RESOLUTION_Entity>(new RESOLUTION_Ref(isnResolutionProject));
                                
                                    var attachmentHelper = new AttachmentHelper(Entity, SubEntity, Chief, _settings, _logDic);
                                    // Attachments are stored against both the card and the
                                    // resolution. makeResolution is passed through to decide how
                                    // they are loaded.
                                    attachmentHelper.LoadAttachments(operation, unLoadAttachmentsPath, makeResolution);

                                    ProcessReplyHelper.ConfirmResolutionProject(SubEntity as RESOLUTION_Entity);

                                    WorkContext.Current.Head.Commit();
                                }
                                catch (SqlException ex1)
                                {
                                    WorkContext.Current.Head.Rollback();
                                    throw;
                                }
                                catch (Exception ex2)
                                {
                                    Logger.Error(ex2.Message, ex2);
                                    WorkContext.Current.Head.Rollback();
                                    throw;
                                }
                            };
                        // Runs the action impersonated as the chief's user, so the card and
                        // resolution are created under that account.
                        ExecuteScript(attachmentAction, ChiefUser.ISN_LCLASSIF);
                        if (folders != null)
                        {
                            _iDeloApi.DeleteUfoldersRef(Entity, folders, _settings);    
                        }

                        _settings.WriteInfoLog(this, Logger, _logDic, "Действие \"{0}\" успешно выполнено", ActionType.CREATE_INITIATIVE_RESOLUTION.GetDisplayName());

                        // PrepareForwards reads Entity, SubEntity and EntityIsn, so it must run
                        // after the script has set them.
                        result = PrepareForwards(operation, ChiefUser, makeResolution);

                        // When the subject carries a key, an inquiry answer event is added so the
                        // request can be matched to this result.
                        var importChiefParser = new MessageParser(subject, "");
                        string key = importChiefParser.GetKeyString();
                        if (!string.IsNullOrEmpty(key))
                        {
                            // All chiefs are loaded because EventsHelper takes the full list when
                            // building the event for the resolution project.
                            var chiefs = new UserRepository().GetChiefs(null, null, null, null, false, _session, null).ToList();
                            var eventsHelper = new EventsHelper(_iDeloApi, _settings.InstallDate, _settings, chiefs, Entity, SubEntity, null);
                            var userEvent = eventsHelper.CreateUserEvent(EventType.ResProject, SubEntity, Entity, null, control, false, false, null, null, false);
                            userEvent.ParentKey = importChiefParser.GetKeyString();
                            // The answer title joins the parent key into a fixed server-finished
                            // pattern. Key 42 gives "RE:ServiceSubject:INITIATIVE Key:42
                            // Server:Finished".
                            userEvent.Title = string.Format("RE:ServiceSubject:INITIATIVE Key:{0} Server:Finished", userEvent.ParentKey);
                            result.Add(new NotifyItem
                                           {
                                               Chief = Chief,
                                               ChiefUserId = ChiefUser.ISN_LCLASSIF,
                                               Completed = false,
                                               Control = control,
                                               EventType = EventType.InitiativeResolutionDocument,
                                               Finished = true,
                                               Event = userEvent,
                                               CollisionUsers = Chief.GetCollisionUsers(),
                                               UserFolders = folders == null ? null : folders.Select(f => f.ToUserFolder()).ToList(),
                                               InquiryAnswer = true
                                           });
                        }
                    }
                }
                catch (InvalidOperationException ex)
                {
                    Logger.Error(ex.Message, ex);
                    Collision.ParentEmailPath = emailPath;
                    Collision.ParentEmailFrom = fileFrom;
                    Collision.EventType = EventType.InitiativeResolutionDocument;
                    // ExecActionError is used only when no check had already chosen a more
                    // specific type.
                    if (Collision.CollisionType == CollisionType.None)
                    {
                        _settings.WriteErrorLog(this, Logger, _logDic, "Ошибка обработки сообщения:\r\n{0}", ex, ex);
                        Collision.CollisionType = CollisionType.ExecActionError;
                        Collision.ErrorText = string.Format("Ошибка обработки сообщения:\r\n{0}", ex.Message);
                    }
                    _settings.WriteWarningLog(this, Logger,
                                              new Dictionary<string, object>
                                                  {
                                                      {"CollisionType", Collision.CollisionType.ToString()},
                                                      {
                                                          "Email",
                                                          string.Join(", ", Collision.CollisionUsers.GetEmailCollisionWorkers())
                                                      },
                                                      {"ErrorText", Collision.ErrorText},
                                                      {"WorkflowInstanceId", _workflowInstanceId.ToString()}
                                                  });
                    deleteDir = false;
                    throw;
                }
                catch (SqlException ex)
                {
                    Logger.Error(ex.Message, ex);
                    Collision.ParentEmailPath = emailPath;
                    Collision.ParentEmailFrom = fileFrom;
                    Collision.EventType = EventType.InitiativeResolutionDocument;
                    if (Collision.CollisionType == CollisionType.None)
                    {
                        _settings.WriteErrorLog(this, Logger, _logDic, "Ошибка обработки сообщения:\r\n{0}", ex, ex);
                        Collision.CollisionType = CollisionType.ExecActionError;
                        Collision.ErrorText = string.Format("Ошибка обработки сообщения:\r\n{0}", ex.Message);
                    }
                    _settings.WriteWarningLog(this, Logger,
                                              new Dictionary<string, object>
                                                  {
                                                      {"CollisionType", Collision.CollisionType.ToString()},
                                                      {
                                                          "Email",
                                                          string.Join(", ", Collision.CollisionUsers.GetEmailCollisionWorkers())
                                                      },
                                                      {"ErrorText", Collision.ErrorText},
                                                      {"WorkflowInstanceId", _workflowInstanceId.ToString()}
                                                  });
                    deleteDir = false;
                    throw;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message, ex);
                    Collision.ParentEmailPath = emailPath;
                    Collision.ParentEmailFrom = fileFrom;
                    Collision.EventType = EventType.InitiativeResolutionDocument;
                    if (Collision.CollisionType == CollisionType.None)
                    {
                        _settings.WriteErrorLog(this, Logger, _logDic, "Ошибка обработки сообщения:\r\n{0}", ex, ex);
                        Collision.CollisionType = CollisionType.ExecActionError;
                        Collision.ErrorText = string.Format("Ошибка обработки сообщения:\r\n{0}", ex.Message);
                    }
                    _settings.WriteWarningLog(this, Logger,
                                              new Dictionary<string, object>
                                                  {
                                                      {"CollisionType", Collision.CollisionType.ToString()},
                                                      {
                                                          "Email",
                                                          string.Join(", ", Collision.CollisionUsers.GetEmailCollisionWorkers())
                                                      },
                                                      {"ErrorText", Collision.ErrorText},
                                                      {"WorkflowInstanceId", _workflowInstanceId.ToString()}
                                                  });
                }
            }
            finally
            {
                // Only the temporary directory made for an .eml is deleted. An HTTP directory is
                // never deleted here.
                if (!_httpDir)
                {
                    if (deleteDir)
                    {
                        Common.Utils.DeleteDirectory(unLoadAttachmentsPath, true);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Builds one forward notification per concrete executor who is a chief and wants
        /// resolution forwards. It returns an empty list when the resolution stays a project.
        /// </summary>
        private List<NotifyItem> PrepareForwards(Operation operation, USER_CL_Entity user, bool makeResolution)
        {
            var result = new List<NotifyItem>();
            if (makeResolution)
            {
                var ur = new UserRepository();
                // A separate session is opened and disposed here, independent of the constructor's
                // session.
                using (ISession session = NHibernateHelper.OpenSession())
                {
                    // An executor with a null Id is skipped. Each Id is parsed as a chief id and
                    // looked up, and executors that are not chiefs are ignored.
                    foreach (Executor executor in operation.InitiativeResolution.ResProject.Executor.Where(e => e.Id != null))
                    {
                        var chief = ur.GetChiefById(int.Parse(executor.Id), session);
                        if(chief != null)
                        {
                            // Only chiefs whose forward setting is ResolutionsOnly or All receive
                            // the forward.
                            if(chief.SendResolutionForwards == ResolutionForwards.ResolutionsOnly || chief.SendResolutionForwards == ResolutionForwards.All)
                            {
                                var chiefHelper = new ChiefHelper(_iDeloApi);
                                // A chief that fails Validate for Forward is logged and skipped.
                                // The following code relies on chiefHelper.ChiefUser, which
                                // Validate sets.
                                if (!chiefHelper.Validate(chief, EventType.Forward))
                                {
                                    var errors = String.Join("\r\n", chiefHelper.Errors.ToArray());
                                    Logger.Error(errors);
                                    continue;
                                }
                                Logger.Debug("Sending forward to chief: " + chief.Name);
                                List<UserFolder> folders = null;
                                // For a chief whose folders are based on incoming documents, the
                                // document is filed into their first Incoming folder. A chief with
                                // no such folder gets no forward at all.
                                if(chief.UseFolders && chief.FolderBase == FolderBase.Incoming)
                                {
                                    var defaultFolder = _iDeloApi.GetUserFolders(chief).Select(f => f.ToUserFolder()).FirstOrDefault(f => f.FolderType == FolderType.Incoming);
                                    if(defaultFolder == null)
                                    {
                                        continue;
                                    }
                                    folders = new List<UserFolder>{defaultFolder};

                                    var connectionString = _settings.DBConnectionString;
                                    // A connection string without a provider gets SQLOLEDB.
                                    // Example: "Data Source=s;..." becomes "Provider=SQLOLEDB;Data
                                    // Source=s;...", and isSql is true. Any other provider is
                                    // treated as non-SQL.
                                    if (!connectionString.StartsWith("Provider="))
                                    {
                                        connectionString = "Provider=SQLOLEDB;" + connectionString;
                                    }
                                    var isSql = connectionString.StartsWith("Provider=SQLOLEDB");
                                    using (var connection = new System.Data.OleDb.OleDbConnection(connectionString))
                                    {
                                        connection.Open();
                                        using (var oleCommand = connection.CreateCommand())
                                        {
                                            try
                                            {
                                                // OLE DB uses positional ? markers, so parameters
                                                // must be added in the order they appear in the
                                                // statement. The parameter names serve only as
                                                // labels.
                                                oleCommand.CommandText = @"SELECT COUNT(*) FROM REF_UFOLDER WHERE ISN_REF_UFOLDER=? AND ISN_REF_DOC=?";
                                                oleCommand.Parameters.AddWithValue("ISN_REF_UFOLDER", defaultFolder.Id);
                                                oleCommand.Parameters.AddWithValue("ISN_REF_DOC", EntityIsn);
                                                var count = 0M;
                                                using (var reader = oleCommand.ExecuteReader())
                                                {
                                                    if (reader.Read())
                                                    {
                                                        // COUNT(*) is read as Int32 from SQL Server and as
                                                        // Decimal from other providers, which keeps the
                                                        // reader from raising a cast error.
                                                        count = isSql ? reader.GetInt32(0) : reader.GetDecimal(0);
                                                    }
                                                }
                                                oleCommand.Parameters.Clear();

                                                var kindDoc = (int)((DOC_RC_Entity)Entity).KIND_DOC;
                                                var parameter = new System.Data.OleDb.OleDbParameter();
                                                parameter.DbType = System.Data.DbType.DateTime;
                                                parameter.Value = DateTime.Now;
                                                // A missing folder link is inserted. An existing one
                                                // only has CREATE_DATE refreshed, which avoids a
                                                // duplicate row.
                                                if (count == 0)
                                                {
                                                    oleCommand.CommandText = @"INSERT INTO REF_UFOLDER (ISN_REF_UFOLDER, ISN_REF_DOC, KIND_DOC, CREATE_DATE) VALUES (?, ?, ?, ?)";
                                                    oleCommand.Parameters.AddWithValue("ISN_REF_UFOLDER", defaultFolder.Id);
                                                    oleCommand.Parameters.AddWithValue("ISN_REF_DOC", EntityIsn);
                                                    oleCommand.Parameters.AddWithValue("KIND_DOC", kindDoc);
                                                    oleCommand.Parameters.Add(parameter);
                                                }
                                                else
                                                {
                                                    // Here the date parameter is added first, because
                                                    // CREATE_DATE is the first ? marker in the UPDATE.
                                                    oleCommand.CommandText = @"UPDATE REF_UFOLDER SET CREATE_DATE=? WHERE ISN_REF_UFOLDER=? AND ISN_REF_DOC=? AND KIND_DOC=?";
                                                    oleCommand.Parameters.Add(parameter);
                                                    oleCommand.Parameters.AddWithValue("ISN_REF_UFOLDER", defaultFolder.Id);
                                                    oleCommand.Parameters.AddWithValue("ISN_REF_DOC", EntityIsn);
                                                    oleCommand.Parameters.AddWithValue("KIND_DOC", kindDoc);
                                                }
                                                oleCommand.ExecuteNonQuery();
                                            }
                                            catch (Exception ex)
                                            {
                                                Logger.Error(ex.Message, ex); 
                                            }
                                        }
                                    }
                                }
                                var chiefDepartment = chief.GetDepartment(_iDeloApi);
                                var userEvent = new UserEvent
                                                    {
                                                        EventDate = DateTime.Now,
                                                        RCEntity = Entity,
                                                        SubEntity = SubEntity,
                                                        Author = user,
                                                        UserDepartment = chiefDepartment,
                                                        EntityIsn = EntityIsn,
                                                        EntityNum = !(Entity is DOC_RC_Entity) ? "" : ((DOC_RC_Entity)Entity).FREE_NUM,
                                                        SubEntityIsn = SubEntityIsn,
                                                        ForwardType = ForwardType.Resolution
                                                    };
                                // If the resolution's author is one of this chief's workers, only
                                // that worker is notified. Otherwise all collision users of the
                                // chief are.
                                var projectAuthor = userEvent.Author == null ? null : chief.Workers.FirstOrDefault(w => w.Id == userEvent.Author.ISN_LCLASSIF);
                                result.Add(new NotifyItem
                                               {
                                                   Chief = chief,
                                                   ChiefUserId = chiefHelper.ChiefUser.ISN_LCLASSIF,
                                                   CollisionUsers =
                                                       projectAuthor != null ? new List<User>{ projectAuthor.ToUser()} : chief.GetCollisionUsers(),
                                                   EventType = EventType.Forward,
                                                   Event = userEvent,
                                                   Completed = false,
                                                   UserFolders = folders,
                                                   Finished = userEvent.Finished,
                                                   Control = userEvent.Control
                                               });
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the classifier name of the document group, or an empty string when the DUE is
        /// empty or the group is not found.
        /// </summary>
        private string GetDocumentGroupDisplayName(string docGroupDue)
        {
            if (string.IsNullOrEmpty(docGroupDue))
            {
                return string.Empty;
            }
            var docgroupCl = (DOCGROUP_CL_Entity)_iDeloApi.Load(new DOCGROUP_CL_Ref(docGroupDue));
            if(docgroupCl != null)
            {
                return docgroupCl.CLASSIF_NAME;
            }
            return string.Empty;
        }

        /// <summary>
        /// The signer is the chief's department. The executor is the department of the first worker
        /// with ExportLists, or the chief's own department when no such worker exists. The card is
        /// placed in the chief's department card and cabinet.
        /// </summary>
        private int CreateRc(DEPARTMENT_Entity сhiefDepartment, bool support130)
        {
            Logger.Debug("Creating doc. Chief: " + Chief);
            Worker worker = Chief.Workers.FirstOrDefault(w => w.ExportLists);
            if (worker != null)
            {
                var workerDepartment = DeloApiHelperScript.GetDepartment(worker);
                // A worker whose department no longer exists stops the card creation with BadInfo.
                if (workerDepartment == null)
                {
                    Collision.CollisionType = CollisionType.BadInfo;
                    Collision.ErrorText = string.Format("Должностное лицо помошника \"{0}\" руководителя \"{1}\" было удалено из Справочника подразделений.", worker.Name, Chief.Name);
                    throw new Exception(Collision.ErrorText);
                }

                if(!support130)
                {
                    return AddRc(сhiefDepartment.DUE, workerDepartment.DUE, сhiefDepartment.DEPARTMENT_DUE, сhiefDepartment.ISN_CABINET,
                             Chief.Docgroup);    
                }
                return AddRc13(сhiefDepartment.DUE, workerDepartment.DUE, сhiefDepartment.DEPARTMENT_DUE, сhiefDepartment.ISN_CABINET,
                             Chief.Docgroup);
            }

            Logger.Debug("Нет помощников со списками");
            if(!support130)
            {
                return AddRc(сhiefDepartment.DUE, сhiefDepartment.DUE, сhiefDepartment.DEPARTMENT_DUE, сhiefDepartment.ISN_CABINET,
                             Chief.Docgroup);    
            }
            return AddRc13(сhiefDepartment.DUE, сhiefDepartment.DUE, сhiefDepartment.DEPARTMENT_DUE, сhiefDepartment.ISN_CABINET,
                             Chief.Docgroup);
        }

        /// <summary>
        /// Checks the executors and the text, picks the parent resolution, converts the project
        /// fields into ADD_RESOLUTION values, and returns the new resolution ISN.
        /// </summary>
        private int CreateResolutionProject(DEPARTMENT_Entity chiefDepartment, Operation operation, int isnRс, bool makeResolution, IEnumerable<Executor> executorsForComment, bool control, string controller)
        {
            // Maps each concrete executor Id to its department. If two executors share an Id,
            // ToDictionary throws and the transaction is rolled back.
            var val = operation.InitiativeResolution.ResProject.Executor == null ? 
                new Dictionary<string, DEPARTMENT_Entity>() : 
                operation.InitiativeResolution.ResProject.Executor.
                    Where(executor => !string.IsNullOrEmpty(executor.Id)).
                    ToDictionary(executor => executor.Id,
                                 executor => DeloApiHelperScript.GetDepartmentById(int.Parse(executor.Id)));

            // Executors whose department is missing and executors whose department is marked
            // deleted are all gathered into one BadInfo message, one line each.
            var nullExecutors = val.Where(executor => executor.Value == null).Select(executor => executor.Key).ToArray();
            var deletedUsers = val.Where(executor => executor.Value != null && executor.Value.DELETED == 1).Select(executor => executor.Value).Select(executorDep => executorDep.SURNAME).ToArray();
            if(nullExecutors.Any() || deletedUsers.Any())
            {
                var sb = new StringBuilder();
                foreach (var nullExecutor in nullExecutors)
                {
                    sb.AppendLine(string.Format("Должностное лицо c идентификатором \"{0}\" не может быть назначено в качестве исполнителя резолюции, так как было физически удалено из Справочника подразделений.", nullExecutor));    
                }
                foreach (var deletedUser in deletedUsers)
                {
                    sb.AppendLine(string.Format("Должностное лицо \"{0}\" не может быть назначено в качестве исполнителя резолюции, так как было логически удалено из Справочника подразделений.", deletedUser));    
                }
                Collision.CollisionType = CollisionType.BadInfo;
                Collision.ErrorText = sb.ToString();
                throw new Exception(Collision.ErrorText);
            }
            // Text longer than 2000 characters is rejected before the database call.
            if(operation.InitiativeResolution.ResProject.Text != null && operation.InitiativeResolution.ResProject.Text.Length > 2000)
            {
                Collision.CollisionType = CollisionType.BadInfo;
                Collision.ErrorText = "Длина текста резолюции превышает 2000 символов."; 
                throw new Exception(Collision.ErrorText);
            }
            // InitiativeResolution.ParentId wins over ResProject.ParentId. If both are 0, the
            // parent is searched among the card's resolutions.
            int resParentId = operation.InitiativeResolution.ParentId == 0 ? operation.InitiativeResolution.ResProject.ParentId : operation.InitiativeResolution.ParentId;
            if(resParentId == 0)
            {
                var rcEntity = Entity as DOC_RC_Entity;
                if(rcEntity != null)
                {
                    var resolutions = LoadResolutions(rcEntity);
                    RESOLUTION_Entity parentResolution = null;
                    var resList = resolutions.ToList();
                    // Picks the first resolution where the chief is an executor (a reply) and has
                    // not yet authored a child resolution. Example: resolution 10 has the chief as
                    // an executor and no child by the chief, so the parent becomes 10. If no match
                    // is found, the parent stays 0 and the resolution is top-level.
                    foreach (var res in resList)
                    {
                        foreach (var reply in res.REPLY_List)
                        {
                            if(reply.DUE == chiefDepartment.DUE)
                            {
                                var r = resList.FirstOrDefault(subRes => subRes.ISN_PARENT_RESOLUTION == res.ISN_RESOLUTION && subRes.AUTHOR_Ref.DUE == reply.DUE);
                                if(r == null)
                                {
                                    parentResolution = res;
                                    break;
                                }
                            }
                        }
                        if(parentResolution != null)
                        {
                            resParentId = parentResolution.ISN_RESOLUTION;
                            break;
                        }
                    }
                }
            }
            Logger.Debug("Resolution parent ID: " + resParentId);
            int isnRc = isnRс;
            int parentId = resParentId;
            string dueAuthor = chiefDepartment.DUE;
            // Builds reply items from the concrete executors only, carrying their Responsible
            // flag. Unnamed executors go into the note instead.
            var replyList = operation.InitiativeResolution.ResProject.Executor == null ? new List<DicItem>() : operation.InitiativeResolution.ResProject.Executor.Where(executor => !string.IsNullOrEmpty(executor.Id)).Select(executor => new DicItem{Id = executor.Id.ToString(CultureInfo.InvariantCulture), Value = "", Responsible = executor.Responsible}).ToList();

            // The deadline is converted to local time before only its date part is formatted.
            DateTime? date = operation.InitiativeResolution.ResProject.Deadline.HasValue ? operation.InitiativeResolution.ResProject.Deadline.Value.ToLocalTime() : operation.InitiativeResolution.ResProject.Deadline;
            // The category is passed only when it has a non-empty Id, which must be numeric.
            int? isnCategory = operation.InitiativeResolution.ResProject.Category != null && !string.IsNullOrEmpty(operation.InitiativeResolution.ResProject.Category.Id) ? int.Parse(operation.InitiativeResolution.ResProject.Category.Id) : default(int?);
            string text = operation.InitiativeResolution.ResProject.Text ?? "";
            text = text.Replace("\n", "\r\n");
            return AddResolutionProject(isnRc, parentId, dueAuthor, replyList, date, isnCategory, text, makeResolution, executorsForComment,
                                     control, controller);
        }

        /// <summary>
        /// Finds all resolutions whose ISN_REF_DOC is the card's ISN_DOC.
        /// </summary>
        private IEnumerable<RESOLUTION_Entity> LoadResolutions(DOC_RC_Entity doc)
        {
            var args = new SearchArguments
            {
                Result = "RESOLUTION"
            };
            args.AppendCriterion("RESOLUTION.RESOLUTION.ISN_REF_DOC",
                                 doc.ISN_DOC.ToString(CultureInfo.InvariantCulture));
            return EntityHelper.Search<RESOLUTION_Entity>(args);
        }

        /// <summary>
        /// Calls ADD_RESOLUTION with a fixed argument set and reads the new ISN back from
        /// an_isn_resolution, which starts at 0 as the output slot.
        /// </summary>
        private static int AddResolutionProject(int isnRc, int parentId, string dueAuthor, IEnumerable<DicItem> replyList, DateTime? date, int? isnCategory, string text, bool makeResolution, IEnumerable<Executor> executorsForComment, bool control, string controller)
        {
            string note = "";
            if (executorsForComment != null)
            {
                // Each unnamed executor adds a line starting with a line break. Two executors give
                // two "clarify executor" lines, and none gives an empty note.
                note = executorsForComment.Aggregate(note, (current, executor) => current + "\r\nНеобходимо уточнить исполнителя: " + executor.Value);
            }
            // Control state 1 turns control on. Null leaves the resolution uncontrolled, and a
            // parent id of 0 becomes null so the resolution is top-level.
            int? controlState = control ? 1 : default(int?);
            int? parentResolution = parentId != 0 ? parentId : default(int?);
            // Executor ISNs are joined with '|': ids 12 and 15 give "12|15". The responsible list
            // becomes null when no executor is marked responsible.
            var responsibleIsns = replyList.Where(r => r.Responsible).Select(dep => dep.Id).ToList();

            CmdArguments args = new CmdArguments {
                { "an_isn_resolution", 0 },
                { "an_kind_resolution", 1 },
                { "an_isn_ref_doc", isnRc },
                { "an_isn_parent_resolution", parentResolution },
                { "an_isn_author", dueAuthor },
                { "as_item_number", null },
                { "as_resolution_text", text },
                { "an_isn_category", isnCategory },
                { "an_conf", 0 },
                { "ad_resolution_date", DateTime.Now.ToString("yyyyMMdd") },
                { "ad_send_date", makeResolution ? DateTime.Now.ToString("yyyyMMdd HH:mm:ss") : null },
                { "an_notify_author", 1 },
                { "ad_plan_date", date.HasValue ? date.Value.ToString("yyyyMMdd") : null },
                { "ad_interim_date", null },
                { "ad_fact_date", null },
                { "as_due_controller", controller },
                { "an_control_state", controlState },
                { "as_summary", null },
                { "an_cascade_control", null },
                { "an_control_duty", null },
                { "as_resume", null },
                { "an_left_resolution", 0 },
                { "an_cycle", "0" },
                { "as_note", note },
                { "as_rep_isns", string.Join("|", replyList.Select(dep => dep.Id).ToArray()) },
                { "as_rep_responsible_isns", responsibleIsns.Count == 0 ? null : string.Join("|", responsibleIsns.ToArray()) },
                { "an_cab", null },
                { "an_is_project", makeResolution ? 0 : 1 }
            };
            try
            {
                WorkContext.Current.Head.Execute("ADD_RESOLUTION", args);
            }
            catch (SqlException ex)
            {
                Logger.Error(ex.Message, ex);
                throw;
            }
            return Convert.ToInt32(args["an_isn_resolution"]);
        }

        /// <summary>
        /// Two steps run in order. RESERVE_NUM reserves an order number and a free number for the
        /// document group and the current year. ADD_RC then creates the card with those numbers,
        /// dated today, signed by the chief's department and executed by the worker's department.
        /// </summary>
        private int AddRc(string dueChiefDepartment, string dueWorkerDepartment, string dueCard, int? isnCab, string dueDocGroup)
        {
            DateTime dateTime = DateTime.Now;
            CmdArguments arguments = new CmdArguments {
                { "aOper", "N" },
                { "aDueDocgroup", dueDocGroup },
                { "aYear", dateTime.Year },
                { "card_id", dueCard },
                { "aOrderNum", 0 },
                { "aFreeNum", string.Empty },
                { "aSessionId", null }
            };
            try
            {
                WorkContext.Current.Head.Execute("RESERVE_NUM", arguments);    
            }
            catch (SqlException ex)
            {
                Logger.Error(ex.Message, ex);
                throw;
            }
            // The reserved numbers are read back from the output arguments. A null free number
            // becomes an empty string and is trimmed.
            var orderNum = Convert.ToInt32(arguments["aOrderNum"]);
            var freeNum = Convert.ToString(arguments["aFreeNum"] ?? string.Empty).Trim();

            CmdArguments args = new CmdArguments {
                { "aIsn", 0 },
                { "aDueCard", dueCard },
                { "aIsnCab", isnCab.HasValue ? isnCab.Value : 0 },
                { "aDueDocgroup", dueDocGroup },
                { "aOrderNum", orderNum },
                { "aFreeNum", freeNum },
                { "aDocDate", dateTime.ToString("yyyyMMdd") },
                { "aSecurlevel", 1 },
                { "aConsists", null },
                { "aSpecimen", 1 },
                { "aPlanDate", null },
                { "aFactDate", null },
                { "aControlState", null },
                { "aAnnotat", null },
                { "aNote", null },
                { "aDuePersonWhos", null },
                { "aIsnDelivery", null },
                { "aDueOrganiz", "" },
                { "aIsnContact", 0 },
                { "aCorrespNum", null },
                { "aCorrespDate", null },
                { "aCorrespSign", null },
                { "aIsnCitizen", null },
                { "aIsAnonim", null },
                { "aIsCollective", null },
                { "aSigns", dueChiefDepartment },
                { "aDuePersonExe", dueWorkerDepartment },
                { "aIsnNomenc", null },
                { "aNothardcopy", 0 },
                { "aCito", 0 },
                { "aIsnLinkingDoc", null },
                { "aIsnLinkingPrj", null },
                { "aIsnClLink", null },
                { "aCopyShablon", null },
                { "aVisas", null }
            };
            try
            {
                WorkContext.Current.Head.Execute("ADD_RC", args);    
            }
            catch (SqlException ex)
            {
                Logger.Error(ex.Message, ex);
                throw;
            }
            // aIsn is the output slot that returns the ISN of the new card.
            var item = Convert.ToInt32(args["aIsn"]);
            return item;
        }

        /// <summary>
        /// Same two-step reservation and card creation as AddRc. The only difference is the two
        /// extra link arguments, both 0, which the newer ADD_RC signature expects.
        /// </summary>
        private int AddRc13(string dueChiefDepartment, string dueWorkerDepartment, string dueCard, int? isnCab, string dueDocGroup)
        {
            DateTime dateTime = DateTime.Now;
            CmdArguments arguments = new CmdArguments {
                { "aOper", "N" },
                { "aDueDocgroup", dueDocGroup },
                { "aYear", dateTime.Year },
                { "card_id", dueCard },
                { "aOrderNum", 0 },
                { "aFreeNum", string.Empty },
                { "aSessionId", null }
            };
            try
            {
                WorkContext.Current.Head.Execute("RESERVE_NUM", arguments);    
            }
            catch (SqlException ex)
            {
                Logger.Error(ex.Message, ex);
                throw;
            }
            var orderNum = Convert.ToInt32(arguments["aOrderNum"]);
            var freeNum = Convert.ToString(arguments["aFreeNum"] ?? string.Empty).Trim();

            CmdArguments args = new CmdArguments {
                { "aIsn", 0 },
                { "aDueCard", dueCard },
                { "aIsnCab", isnCab.HasValue ? isnCab.Value : 0 },
                { "aDueDocgroup", dueDocGroup },
                { "aOrderNum", orderNum },
                { "aFreeNum", freeNum },
                { "aDocDate", dateTime.ToString("yyyyMMdd") },
                { "aSecurlevel", 1 },
                { "aConsists", null },
                { "aSpecimen", 1 },
                { "aPlanDate", null },
                { "aFactDate", null },
                { "aControlState", null },
                { "aAnnotat", null },
                { "aNote", null },
                { "aDuePersonWhos", null },
                { "aIsnDelivery", null },
                { "aDueOrganiz", "" },
                { "aIsnContact", 0 },
                { "aCorrespNum", null },
                { "aCorrespDate", null },
                { "aCorrespSign", null },
                { "aIsnCitizen", null },
                { "aIsAnonim", null },
                { "aIsCollective", null },
                { "aSigns", dueChiefDepartment },
                { "aDuePersonExe", dueWorkerDepartment },
                { "aIsnNomenc", null },
                { "aNothardcopy", 0 },
                { "aCito", 0 },
                { "aIsnLinkingDoc", null },
                { "aIsnLinkingPrj", null },
                { "aIsnClLink", null },
                { "aCopyShablon", null },
                { "aVisas", null },
                { "aIsnLinkTranparent", 0 },
                { "aIsnLinkTranparentPare", 0 }
            };
            try
            {
                WorkContext.Current.Head.Execute("ADD_RC", args);
            }
            catch (SqlException ex)
            {
                Logger.Error(ex.Message, ex);
                throw;
            }
            var item = Convert.ToInt32(args["aIsn"]);
            return item;
        }
    }
}
