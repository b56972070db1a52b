/*
 * Turns one notification item into an outgoing message package for a chief, or into collision
 * messages when the package may not be sent. Three code activities run in the order they are
 * added: GenerateMessage exports dictionaries and a passport into a temporary folder, writes the
 * request and attachments into a per-chief outbox folder and may raise a collision; FileSaved only
 * logs; RemoveRequestDir then either deletes the outbox folder after a collision or writes
 * sent-protocol entries. The steps share state through instance fields: the built request,
 * CustomStorageId (the outbox key) and the RemoveRequest flag. The IDeloApi service is read from
 * the service provider when the execution context loads, and every step that calls the API needs
 * it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Design;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using System.Workflow.Activities.Rules;
using Briraria.Delo.Common;
using Briraria.Delo96.Api;
using Briraria.Delo96.Api.Entities;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.WF.Types.Events;
using SOLDEVO.Briefcase.WF.Types;
using SOLDEVO.Briefcase.WF.DeloExport;
using System.CodeDom.Compiler;
using NHibernate;
using log4net;
using SOLDEVO.Briefcase.WF.Helpers;
using SOLDEVO.Briefcase.Common.AdditionalTypes;
using DocumentType = SOLDEVO.Briefcase.Common.DAL.DocumentType;
using VisaType = SOLDEVO.Briefcase.WF.Types.VisaType;
using Visa = SOLDEVO.Briefcase.WF.Types.Visa;
using Category = SOLDEVO.Briefcase.WF.Types.Category;

namespace SOLDEVO.Briefcase.WF.Activities
{
    /// <summary>
    /// A sequence of three child code activities built in InitializeComponent. Public fields and
    /// dependency properties are the inputs and outputs the hosting workflow binds to, and private
    /// fields carry results from the first step to the last.
    /// </summary>
    [Designer(typeof(ActivityDesigner),typeof(IDesigner))]
    public class SendNotificationActivity : SequenceActivity
    {
        /// <summary>
        /// One logger shared by every instance of the activity.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(SendNotificationActivity));

        /// <summary>
        /// Within this class it is only ever written, and only set to false, when the event is
        /// marked as skipped.
        /// </summary>
        public bool GenerateEmail;
        /// <summary>
        /// Built by CreateRequest in GenerateMessage and left null for dictionaries-only runs.
        /// SaveNotificationToWebDirectory attaches it to the outgoing info, and RemoveRequestDir
        /// returns early when it is null.
        /// </summary>
        Request request;

        /// <summary>
        /// Child steps, created and wired to their handlers in InitializeComponent.
        /// </summary>
        private CodeActivity FileSaved;
        private CodeActivity RemoveRequestDir;
        private CodeActivity GenerateMessage;

        /// <summary>
        /// Данные по событию, которое должно быть отослано
        /// </summary>
        public static readonly DependencyProperty NotifyItemProperty = DependencyProperty.Register("NotifyItem", typeof(NotifyItem), typeof(SendNotificationActivity));

        /// <summary>
        /// Данные по событию, которое должно быть отослано
        /// </summary>
        public NotifyItem NotifyItem
        {
            get
            {
                return (NotifyItem)GetValue(NotifyItemProperty);
            }
            set
            {
                SetValue(NotifyItemProperty, value);
            }
        }

        /// <summary>
        /// When true, no request or operation is built, the security and file checks are skipped,
        /// no entity link is exported and GetSubject returns a fixed dictionary subject.
        /// </summary>
        public static readonly DependencyProperty DictionariesOnlyProperty = DependencyProperty.Register("DictionariesOnly", typeof(bool), typeof(SendNotificationActivity));

        /// <summary>
        /// Только выгрузка справочников
        /// </summary>
        public bool DictionariesOnly
        {
            get
            {
                return (bool)GetValue(DictionariesOnlyProperty);
            }
            set
            {
                SetValue(DictionariesOnlyProperty, value);
            }
        }

        /// <summary>
        /// Ключ, который служит подкаталогом в директории Tmp
        /// </summary>
        public string CustomStorageId;

        /// <summary>
        /// Путь к каталогу с файлом почты
        /// </summary>
        public string EmailFileSourcePath;

        /// <summary>
        /// Список путей к каталогам с файлами почты
        /// </summary>
        public List<string> EmailPaths;

        /// <summary>
        /// Выполнить удаление рабочего каталога
        /// </summary>
        public bool RemoveRequest;

        /// <summary>
        /// Excluded from serialization of the activity state, so it is refilled from the service
        /// provider in OnActivityExecutionContextLoad each time the execution context loads, before
        /// any step uses it.
        /// </summary>
        [NonSerialized]
        private Briraria.Delo.WF.IDeloApi _iDeloApi;

        /// <summary>
        /// Необходимы настройки выгрузки
        /// </summary>
        public static readonly DependencyProperty SettingsProperty = DependencyProperty.Register("Settings", typeof(RequestCreateSettings), typeof(SendNotificationActivity));

        /// <summary>
        /// Настройки выгрузки
        /// </summary>
        public RequestCreateSettings Settings
        {
            get
            {
                return (RequestCreateSettings)GetValue(SettingsProperty);
            }
            set
            {
                SetValue(SettingsProperty, value);
            }
        }

        /// <summary>
        /// Результаты компиляции
        /// </summary>
        public CompilerResults CompilerResults { private get; set; }

        /// <summary>
        /// Обработчик запроса на обновление конфигурации
        /// </summary>
        [Category("Handlers")]
        public event EventHandler<EventArgs> OnRefreshConfigExecute;

        /// <summary>
        /// Builds the child activities, so every instance starts with the same three-step sequence.
        /// </summary>
        public SendNotificationActivity()
        {
            InitializeComponent();
        }

        ///<summary>
        /// Вызывается после загрузки среды окружения бизнес-процесса
        ///</summary>
        ///<param name="provider">Поставщик</param>
        protected override void OnActivityExecutionContextLoad(IServiceProvider provider)
        {
            // IServiceProvider.GetService returns null for an unregistered service, in which case
            // the field stays null.
            _iDeloApi = (Briraria.Delo.WF.IDeloApi)provider.GetService(typeof(Briraria.Delo.WF.IDeloApi));

            base.OnActivityExecutionContextLoad(provider);
        }

        /// <summary>
        /// Main step. It skips marked events, then builds the request and operation, dictionaries
        /// and passport. For unfinished events it checks security and main-document files, then
        /// writes Email.qry, the message files and, for finished events, Operation.xml into the
        /// outbox folder. Errors are logged, the outbox folder is removed and a new exception
        /// carries a step-specific text. The temporary folder is always deleted.
        /// </summary>
        private void GenerateMessage_ExecuteCode(object sender, EventArgs e)
        {
            // A skipped event returns before any folder is created, so nothing needs cleaning up.
            if (NotifyItem.Event.Skip)
            {
                Logger.Debug("ISN: "+NotifyItem.Event.EntityIsn+"; Event is skipped (forward already sent)");  
                GenerateEmail = false;
                return;
            }

            // Carries the workflow instance id into every structured log entry written during this
            // run.
            var dic = new Dictionary<string, object> {{"WorkflowInstanceId", WorkflowInstanceId}};
            SettingsHelper.WriteInfoLog(Settings, this, Logger, dic, "Запуск процесса \"Отсылки уведомлений\"");

            Logger.Info("Запуск процесса \"Отсылки уведомлений\" ("+NotifyItem.Completed+")");

            var iDeloApi = _iDeloApi; 

            Logger.Debug("ISN: " + NotifyItem.Event.EntityIsn + "; FolderBase: " + NotifyItem.Chief.FolderBase);

            // Reset at the start so RemoveRequestDir sees only this run's collision flag and the
            // catch block knows whether an outbox path was reached.
            EmailFileSourcePath = null;
            RemoveRequest = false;
            string messagePath = string.Empty;
            string subject = "";
            // A fresh GUID subfolder under the configured Tmp directory, so concurrent runs do not
            // share export files. The finally block removes it on every path, including the early
            // returns after a collision.
            string tmpDir = System.IO.Path.Combine(SettingsHelper.GetTmpDir(Settings), Guid.NewGuid().ToString());
            string cachePath = SettingsHelper.GetCacheDir(Settings);

            System.IO.Directory.CreateDirectory(tmpDir);

            try
            {
                var key = NotifyItem.Event.Key;
                // Must be set before CreateRequest, which reads it for the request key and the
                // subject. It also names the outbox subfolder and becomes the key of the saved
                // info.
                CustomStorageId = string.IsNullOrEmpty(key) ? Guid.NewGuid().ToString() : key;

                // Passed by ref to CreateRequest, which fills the action and its details. It is
                // written out only for finished events.
                var operation = new Operation();

                request = null;
                if (!DictionariesOnly)
                    request = CreateRequest(ref operation);

                Dictionaries dictionaries = null;

                try
                {
                    // Example: a chief with workers 7 (ExportLists set) and 8 (not set) gives [7];
                    // a chief with no workers gives just the chief's own id. If workers exist but
                    // none is flagged, the list is empty.
                    var workers =
                        NotifyItem.Chief.Workers.Count > 0
                            ? NotifyItem.Chief.Workers.Where(worker => worker.ExportLists).Select(w => w.Id).ToList()
                            : new List<int> { NotifyItem.Chief.Id };
                    // Requests every DictionaryType except ServerOptions and turns the builder
                    // result into the dictionary list passed to the passport export.
                    dictionaries =
                        new DictionariesBuilder(iDeloApi, workers,
                                                NotifyItem.Chief.Id,
                                                NotifyItem.Chief.DictionariesOrderByName, Settings.ReplaceControlCharacters, Settings)
                            .AddRange(
                                Enum.GetValues(typeof(DictionaryType)).Cast<DictionaryType>()
                                    .Where(dt => dt != DictionaryType.ServerOptions))
                            .ToDictionaryList();
                }
                catch (Exception dictionariesException)
                {
                    // The prefix is stored before rethrowing so the outer catch uses it instead of
                    // the generic text.
                    subject = "Ошибка при подготовке справончиков:\r\n" + dictionariesException.Message;
                    Logger.Error(dictionariesException.Message, dictionariesException);
                    throw;
                }

                ExportBuilder builder = null;

                try
                {
                    // Writes passport data under tmpDir and attachment files under the cache
                    // directory, and returns the builder used for the remaining output.
                    builder = ExportPassport(dic, tmpDir, cachePath, dictionaries);
                }
                catch (Exception passportException)
                {
                    subject = "Ошибка формирования паспорта:\r\n" + passportException.Message;
                    Logger.Error(passportException.Message, passportException);
                    throw;
                }

                // Outbox path: HTTP out directory, then the chief's e-mail, then CustomStorageId.
                // RemoveRequestDir rebuilds the same path to delete it after a collision.
                messagePath = System.IO.Path.Combine(System.IO.Path.Combine(SettingsHelper.GetHttpOutDir(Settings), NotifyItem.Chief.Email), CustomStorageId);

                // Only live, unfinished events are checked. A failed check has already produced a
                // collision and set RemoveRequest, so the method returns without writing the
                // request. The folder may not exist yet here, in which case GenerateCollision
                // transforms empty content.
                if (!DictionariesOnly && !NotifyItem.Finished)
                {
                    if (!CheckSecurity(NotifyItem.Event.RCEntity, NotifyItem.ChiefUser, dic, messagePath))
                        return;

                    if (!CheckDocumentFiles(builder, dic, messagePath))
                        return;
                }

                // Created only after the checks pass, so a collision leaves no outbox folder from
                // this step.
                if (!System.IO.Directory.Exists(messagePath))
                    System.IO.Directory.CreateDirectory(messagePath);

                Logger.Info("Создаем класс запроса");
                SettingsHelper.WriteInfoLog(Settings, this, Logger, dic, "Создаем класс запроса");
                // The request is serialized to XML as Email.qry inside the outbox folder.
                string requestPath = System.IO.Path.Combine(messagePath, "Email.qry");
                SettingsHelper.WriteInfoLog(Settings, this, Logger, dic, "Сохраняем запрос в {0}", requestPath);
                Serializer.SerializeToXml(request, requestPath);

                try
                {
                    // The passport must be saved into tmpDir before SaveNotificationToWebDirectory
                    // collects files from that folder.
                    builder.Save(tmpDir);
                    var messageText = GetMessageText(builder);

                    // Passing null for the extensions leaves the extension filter to
                    // AddFilesFromDirectory.
                    SaveNotificationToWebDirectory(tmpDir, cachePath, builder, null, messageText);
                }
                catch (Exception emailException)
                {
                    Logger.Error(emailException.Message, emailException);
                    throw;
                }

                // Operation.xml is written only for finished events, once the outbox folder has been
                // made anew (SaveInfo empties it). It carries the action chosen in CreateRequest,
                // such as a visa, signature or resolution project.
                if (!DictionariesOnly && NotifyItem.Finished)
                {
                    var operationPath = System.IO.Path.Combine(messagePath, "Operation.xml");
                    Serializer.SerializeToXml(operation, operationPath);
                }
            }
            catch (Exception ex)
            {
                // The prefix set by a failing inner step gets "\r\n{0}" appended and is formatted
                // with the message. A passport failure with message M yields the passport prefix,
                // M, a line break and M again, since the rethrown exception arrives here
                // unchanged.
                if (string.IsNullOrEmpty(subject))
                    subject = "Ошибка формирования уведомления:";
                subject = subject + "\r\n{0}";

                SettingsHelper.WriteErrorLog(Settings, this, Logger, dic, subject, ex);
                Logger.Error(ex.Message, ex);
                // Removes any partial outbox content for this key; empty means the failure
                // happened before the path was built.
                if (!string.IsNullOrEmpty(messagePath))
                    Common.Utils.DeleteDirectory(messagePath, true);
                // Only the formatted text reaches the caller; the original exception is not
                // attached as an inner exception.
                throw new Exception(String.Format(subject, ex.Message));
            }
            finally
            {
                // Runs on every exit, including the early returns after a collision and rethrown
                // errors.
                Common.Utils.DeleteDirectory(tmpDir, true);
            }
        }

        /// <summary>
        /// Returns false and raises a NoDocxFiles collision only when a main document exists, it
        /// has no files, and the settings do not allow notifications without attachments. With no
        /// passport, no document list or no main document, the check passes.
        /// </summary>
        private bool CheckDocumentFiles(ExportBuilder builder, Dictionary<string, object> dic, string messagePath)
        {
            var document = builder.Passport == null || builder.Passport.DocumentList == null ? null : builder.Passport.DocumentList.Document.FirstOrDefault(d => d.MainDocument);
            if (document != null)
            {
                if (document.File.Any() == false &&
                    !Settings.SendNotificationsWithNoAttachments)
                {
                    // The entity type is decided by the card itself: a registration card (resolutions,
                    // forwards) or a project card.
                    SettingsHelper.WriteInfoLog(Settings, this, Logger, dic, "Ошибка при обработке {0} (Isn = {1}). Необходимо наличие хотя бы одного файла документа допустимого формата.",
                                                NotifyItem.Event.RCEntity is DOC_RC_Entity ? "РК" : "РКПД",
                                                NotifyItem.Event.RCEntity is DOC_RC_Entity ? ((DOC_RC_Entity)NotifyItem.Event.RCEntity).ISN_DOC : ((PRJ_RC_Entity)NotifyItem.Event.RCEntity).ISN_PRJ);
                    // Sets RemoveRequest, so the final step deletes the outbox folder for this
                    // key.
                    GenerateCollision(messagePath, CollisionType.NoDocxFiles);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Проверка грифа доступа
        /// </summary>
        private bool CheckSecurity(EntityBase entity, USER_CL_Entity user, Dictionary<string, object> dic, string messagePath)
        {
            // Passes for a null entity, an entity that is neither card type, a card without a
            // security reference, or a user without a security list. Otherwise the user needs an
            // entry with the same SECURLEVEL. Example: card level 2 against user levels 1 and 3 is
            // denied and raises an AccessDenied collision.
            SECURITY_CL_Ref security = null;
            if (entity == null)
                return true;

            if (entity is DOC_RC_Entity)
            {
                security = (entity as DOC_RC_Entity).SECURITY_CL_Ref;
            }

            if (entity is PRJ_RC_Entity)
            {
                security = (entity as PRJ_RC_Entity).SECURITY_CL_Ref;
            }

            if (security == null || user == null || user.USERSECUR_List == null)
                return true;

            var result = user.USERSECUR_List.Any(s => s != null && s.SECURLEVEL == security.SECURLEVEL);

            if (!result)
            {
                // The card label in the log is chosen from the event type, not from the entity
                // type.
                if (Settings != null && dic != null)
                    SettingsHelper.WriteInfoLog(Settings, this, Logger, dic, "Ошибка при обработке {0} (Isn = {1}). Документ не доступен руководителю в соответствии с грифом доступа.",
                                                    NotifyItem.EventType == EventType.ResProject ||
                                                    NotifyItem.EventType == EventType.InitiativeResolutionDocument ? "РК" : "РКПД", NotifyItem.Event.EntityIsn);
                GenerateCollision(messagePath, CollisionType.AccessDenied);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Локментальный метод для формирования создаваемого запроса
        /// </summary>
        /// <returns>запрос</returns>
        private Request CreateRequest(ref Operation operation)
        {
            // Key prefers the event's ParentKey and falls back to this run's CustomStorageId,
            // matching the key used in GetSubject.
            var request = new Request
            {
                EventType = NotifyItem.EventType,
                IsnEntity = NotifyItem.Event.EntityIsn,
                CollisionUsers = NotifyItem.CollisionUsers,
                Chief = NotifyItem.Chief,
                ServiceId = "MOBILE1C-HIEF-SUBS-SOLDEVO1-M1FOR1DELO96",
                Key = string.IsNullOrEmpty(NotifyItem.Event.ParentKey) ? CustomStorageId : NotifyItem.Event.ParentKey,
                ChiefSequrityId = NotifyItem.Chief.SequrityId,
                ChiefUserId = NotifyItem.ChiefUserId,
                Subject = GetSubject(),
                IsnSubEntity = NotifyItem.Event.SubEntityIsn
            };

            // Each case casts the event's sub-entity to the type its event carries and throws with
            // a descriptive text when the cast yields null.
            switch (NotifyItem.EventType)
            {
                case EventType.ResProject:
                    var resolution = NotifyItem.Event.SubEntity as RESOLUTION_Entity;
                    if (resolution == null)
                        throw new Exception("Не задан объект события (проект резолюции)");
                    // Logged before the operation is filled, so it shows the operation as
                    // received.
                    Logger.Debug("ISN: " + NotifyItem.Event.EntityIsn + "; Operation: " + operation);

                    operation.ResProject = new ResProject
                    {
                        Deadline = resolution.PLAN_DATE,
                        Text = resolution.RESOLUTION_TEXT
                    };

                    // The category id is the classifier ISN printed with invariant culture, so it
                    // has no group separators.
                    if (resolution.CATEGORY_Ref != null)
                    {
                        operation.ResProject.Category = new Category
                        {
                            Id = resolution.CATEGORY_Ref.ISN_LCLASSIF.ToString(CultureInfo.InvariantCulture)
                        };
                    }

                    // SignDate is only set when the fact date has a value; otherwise the operation
                    // keeps its default.
                    if (resolution.FACT_DATE != null)
                        operation.ResProject.SignDate = resolution.FACT_DATE.Value;
                    operation.Action = ActionType.PROCESS_RES_PROJECT;
                    break;
                case EventType.Visa:
                {
                    var visa = NotifyItem.Event.SubEntity as PRJ_VISA_SIGN_Entity;
                    if (visa == null)
                        throw new Exception("Не задан объект события (виза)");

                    // The visa type id is the ISN_VISA_TYPE value as a string.
                    operation.Visa = new Visa
                                         {
                                             Comment = visa.NOTE,
                                             VisaType = new VisaType {Id = visa.ISN_VISA_TYPE.ToString()}
                                         };

                    if (visa.REP_DATE != null)
                        operation.Visa.SignDate = visa.REP_DATE.Value;
                    operation.Action = ActionType.PROCESS_VISA;
                    break;
                }
                case EventType.Sign:
                {
                    var sign = NotifyItem.Event.SubEntity as PRJ_VISA_SIGN_Entity;
                    if (sign == null)
                        throw new Exception("Не задан объект события (подпись)");

                    // IsSign is true only when SIGN_TYPE equals 1; any other value gives false.
                    operation.Sign = new Sign
                                         {
                                             Comment = sign.NOTE,
                                             IsSign = sign.SIGN_TYPE == 1
                                         };
                    if (sign.REP_DATE != null)
                        operation.Sign.SignDate = sign.REP_DATE.Value;
                    operation.Action = ActionType.PROCESS_SIGN;
                    break;
                }
                // A resolution forward fills the same ResProject details as a resolution project
                // and replaces the request's sub-entity ISN with the resolution's ISN. Send and
                // Who forwards only check the sub-entity type. Every forward ends with
                // PROCESS_FORWARD.
                case EventType.Forward:
                {
                    switch (NotifyItem.Event.ForwardType)
                    {
                        case ForwardType.Resolution:
                            var res = NotifyItem.Event.SubEntity as RESOLUTION_Entity;

                            if (res == null)
                                throw new Exception("Не задан объект события (резолюция)");
                            // Overrides the IsnSubEntity value set from the event when the request
                            // was created.
                            request.IsnSubEntity = res.ISN_RESOLUTION;
                            Logger.Debug("ISN: " + NotifyItem.Event.EntityIsn + "; Operation: " + operation);
                            operation.ResProject = new ResProject
                            {
                                Deadline = res.PLAN_DATE,
                                Text = res.RESOLUTION_TEXT
                            };

                            if (res.CATEGORY_Ref != null)
                            {
                                operation.ResProject.Category = new Category
                                {
                                    Id = res.CATEGORY_Ref.ISN_LCLASSIF.ToString(CultureInfo.InvariantCulture)
                                };
                            }

                            if (res.FACT_DATE != null)
                                operation.ResProject.SignDate = res.FACT_DATE.Value;

                            operation.Action = ActionType.PROCESS_FORWARD;
                            break;
                        case ForwardType.Send:
                            var familiar = NotifyItem.Event.SubEntity as REF_SEND_Entity;
                            if (familiar == null)
                                throw new Exception("Не задан объект события (ознакомление)");

                            break;
                        case ForwardType.Who:
                            var who = NotifyItem.Event.SubEntity as DOC_WHO_Entity;
                            if (who == null)
                                throw new Exception("Не задан объект события (ознакомление)");
                            break;
                    }

                    operation.Action = ActionType.PROCESS_FORWARD;
                    break;
                }
            }

            return request;
        }

        /// <summary>
        /// Локментальный метод для формирования и сохранения паспорта
        /// </summary>
        /// <param name="dic">свойства, которые записываются в лог</param>
        /// <param name="unloadAttachmentsPath">путь сохранения паспорта</param>
        /// <param name="cachePath">путь сохранения вложений</param>
        /// <param name="dictionaries">библиотеки</param>
        private ExportBuilder ExportPassport(Dictionary<string, object> dic, string unloadAttachmentsPath, string cachePath, Dictionaries dictionaries)
        {
            SettingsHelper.WriteInfoLog(Settings, this, Logger, dic, "Формируем паспорт");
            Logger.Info("Формируем паспорт");

            var exportSettings = new ExportSettings
                                     {
                                         AcceptedLinkTypes = ((EmailBaseSettings)Settings).AcceptedLinkTypes.ToList(), 
                                         AdditionalFields = true,
                                         IncludeSuperiorResolutions = true,
                                         ReplaceInacceptibleSymbols = Settings.ReplaceControlCharacters,
                                         SendLinkedDocuments = Settings.SendLinkedDocuments,
                                         DoNotSendResFiles = Settings.DoNotSendResFiles
                                     };
            ExportBuilder builder = null;

            using (ISession session = NHibernateHelper.OpenSession())
            {
                var userRepo = new UserRepository();

                var chiefs = userRepo.GetChiefs(null, null, null, null, false, session);

                // Users are listed with all chiefs first and then each chief's workers in chief
                // order. Example: two chiefs with three and one workers give six users.
                var users =
                    (from chief in chiefs select DeloApiHelper.ToUser(chief, _iDeloApi))
                        .ToList();

                foreach (var chief in chiefs)
                {
                    users.AddRange(chief.Workers.Select(w => DeloApiHelper.ToUser(w, _iDeloApi)));
                }

                var controllerInfo = userRepo.GetChiefById(NotifyItem.Chief.Id, session);

                // Dereferences the department of the loaded chief, so the chief record must exist
                // and have a department.
                Logger.Debug("Due: " + controllerInfo.Department.Due);

                if (Settings.SendLinkedDocuments)
                {
                    var links = new List<EntityBaseRef>();
                    if (!DictionariesOnly)
                    {
                        // The event's own card always comes first in the link list, ahead of any
                        // linked document.
                        links.Add(NotifyItem.Event.RCEntity.Ref);
                        GetLinkedRefs(NotifyItem.Event.RCEntity, links, 0);
                    }
                    // Identical to the other branch apart from the link list.
                    builder = Exporter.Export(_iDeloApi, links, unloadAttachmentsPath, cachePath, NotifyItem.Event, controllerInfo, CompilerResults,
                                              NotifyItem.UserFolders,
                                              NotifyItem.EventType, CustomStorageId, dictionaries, exportSettings, users, session);
                }
                else
                {
                    var links = new List<EntityBaseRef>();
                    if (!DictionariesOnly)
                    {
                        links.Add(NotifyItem.Event.RCEntity.Ref);
                    }
                    builder = Exporter.Export(_iDeloApi, links, unloadAttachmentsPath, cachePath, NotifyItem.Event, controllerInfo, CompilerResults,
                        NotifyItem.UserFolders, NotifyItem.EventType, CustomStorageId, dictionaries, exportSettings, users, session);
                }
            }

            return builder;
        }

        /// <summary>
        /// Returns the value of the "_bc_FOLDER_NAME" additional field on the first main document,
        /// or an empty string if any object along that chain is missing.
        /// </summary>
        private string GetFolderName(ExportBuilder builder)
        {
            var folderName = "";

            if (builder != null && builder.Passport != null && builder.Passport.DocumentList != null && builder.Passport.DocumentList.Document != null)
            {
                var linkedDoc = builder.Passport.DocumentList.Document.FirstOrDefault(dc => dc.MainDocument);
                if (linkedDoc != null && linkedDoc.AdditionalField != null)
                {
                    var field = linkedDoc.AdditionalField.FirstOrDefault(f => f.Name == "_bc_FOLDER_NAME");
                    if (field != null)
                    {
                        folderName = field.Value.ToString();
                    }
                }
            }

            return folderName;
        }

        /// <summary>
        /// Builds an HTML body with recipient, author, card kind and number, event and folder,
        /// separated by &lt;br /&gt; tags. When the event's card is neither a registration card nor
        /// a project card, it returns an empty string.
        /// </summary>
        private string GetMessageText(ExportBuilder builder)
        {
            var folderName = GetFolderName(builder);

            var curEntity = NotifyItem.Event.RCEntity as DOC_RC_Entity;
            var prjEntity = NotifyItem.Event.RCEntity as PRJ_RC_Entity;
            var messageText = "";
            // Number and date come from the project card when there is no registration card. The
            // event type is shown by its display name, followed by the sub-entity ISN in
            // parentheses.
            if (curEntity != null || prjEntity != null)
                messageText = String.Format("Кому: {0}" +
                                            "<br />Автор: {1}" +
                                        "<br />{2}({3}) № {4} от {5}" +
                                        "<br />Событие: {6} ({7})" +
                                        "<br/>Папка: {8}",
                                        NotifyItem.Chief.Name,
                                        NotifyItem.Event.Author == null ? "" : NotifyItem.Event.Author.CLASSIF_NAME,
                                        curEntity == null ? "РПД " : "РК ",
                                        NotifyItem.Event.EntityIsn, curEntity == null ? prjEntity.FREE_NUM : curEntity.FREE_NUM,
                                        curEntity == null ? prjEntity.PRJ_DATE : curEntity.DOC_DATE, EventHelper.GetDisplayName(NotifyItem.EventType), NotifyItem.Event.SubEntityIsn,
                                        folderName);
            
            return messageText;
        }

        /// <summary>
        /// Logs a size-limit error and raises a FileSizeNotMatch collision. The card cast follows
        /// the event type: resolution-project and initiative-resolution events must carry a
        /// registration card, all others a project card, or the cast throws.
        /// </summary>
        private void LenghExceededCollision(Dictionary<string, object> dic, string messagePath)
        {
            SettingsHelper.WriteInfoLog(Settings, this, Logger, dic, "Ошибка при обработке {0} (Isn = {1}). Файлы, прикрепляемые к письму, не проходят по требуемому в настройках объему.",
                                        NotifyItem.EventType == EventType.ResProject ||
                                        NotifyItem.EventType == EventType.InitiativeResolutionDocument
                                            ? "РК"
                                            : "РКПД",
                                        NotifyItem.EventType == EventType.ResProject ||
                                        NotifyItem.EventType == EventType.InitiativeResolutionDocument
                                            ? ((DOC_RC_Entity)NotifyItem.Event.RCEntity).ISN_DOC
                                            : ((PRJ_RC_Entity)NotifyItem.Event.RCEntity).ISN_PRJ);
            GenerateCollision(messagePath, CollisionType.FileSizeNotMatch);
        }

        /// <summary>
        /// Example: finished, ParentKey "P", neither controller nor responsible gives
        /// "RE:ServiceSubject:REQUEST Key:P Server:Finished". Unfinished, no ParentKey,
        /// ForController true gives "ServiceSubject:REQUEST Key:" plus CustomStorageId and "
        /// Server:Control". A non-empty event title is used as-is, and dictionaries-only runs get a
        /// fixed subject.
        /// </summary>
        private string GetSubject()
        {
            // The nullable flags are compared with true, so a null flag counts as false.
            var subject = DictionariesOnly
                ? "ServiceSubject:REQUEST ARM:DICT"
                : (string.IsNullOrEmpty(NotifyItem.Event.Title)
                       ? new[]
                               {
                                   (NotifyItem.Finished &&
                                    !string.IsNullOrEmpty(NotifyItem.Event.ParentKey) &&
                                    !(NotifyItem.Event.ForController == true ||
                                      NotifyItem.Event.ForResponsible == true)
                                        ? "RE:"
                                        : ""),
                                   "ServiceSubject:REQUEST Key:" +
                                   (string.IsNullOrEmpty(NotifyItem.Event.ParentKey)
                                        ? CustomStorageId
                                        : NotifyItem.Event.ParentKey),
                                   (NotifyItem.Event.ForController == true ||
                                    NotifyItem.Event.ForResponsible == true)
                                       ? " Server:Control"
                                       : "",
                                   (NotifyItem.Finished && !string.IsNullOrEmpty(NotifyItem.Event.ParentKey)
                                        ? " Server:Finished"
                                        : "")
                               }.Aggregate("", (a, s) => a + s)
                       : NotifyItem.Event.Title);
            Logger.Debug("Title: " + subject);

            return subject;
        }

        /// <summary>
        /// Сохранить почтовое сообщение в директории
        /// </summary>
        /// <param name="emailAttachmentsPath">Путь до директории с сообщением</param>
        /// <param name="cachePath">Путь до кэш-директории</param>
        private void SaveNotificationToWebDirectory(string emailAttachmentsPath, string cachePath, ExportBuilder builder, IEnumerable<string> possibleExtensions, string messageText)
        {
            Logger.Debug("ISN: " + NotifyItem.Event.EntityIsn+"; saving notification to web directory");
            var prjEntity = NotifyItem.Event.RCEntity as PRJ_RC_Entity;
            var docEntity = NotifyItem.Event.RCEntity as DOC_RC_Entity;

            if (prjEntity == null && docEntity == null)
                return;

            var infoIsnEntity = NotifyItem.Event.EntityIsn;

            var info = new HttpInfo
            {
                Subject = GetSubject(),
                Body = messageText,
                Date = DateTime.Now,
                Id = infoIsnEntity.ToString(CultureInfo.InvariantCulture),
                Key = CustomStorageId,
                EntityNum = NotifyItem.Event.EntityNum,
                EntityDate = prjEntity == null ? docEntity.DOC_DATE : prjEntity.PRJ_DATE,
                Annotation = prjEntity == null ? docEntity.ANNOTAT : prjEntity.ANNOTAT,
                EventType = NotifyItem.EventType.ToString(),
                InfoType = InfoType.Message,
                UserName = NotifyItem.Chief.Name,
                UserAddress = NotifyItem.Chief.Email,
                Files = new List<HttpFile>(),
                FilesFullNames = new List<string>(),
                Request = request
            };

            // Message.xml, Message11.xml and Operation.xml are passed, upper-cased, as the names
            // to leave out when files are collected from the folders below.
            var excludeFiles = new[]
            {
                "Message.xml".ToUpper(),
                "Message11.xml".ToUpper(),
                "Operation.xml".ToUpper(),
            };

            info.AddFilesFromDirectory(excludeFiles, possibleExtensions, emailAttachmentsPath, builder.Passport);

            foreach (var doc in builder.Passport.DocumentList.Document)
            {
                // Example: a project document with LID "12" is looked up in the cache under
                // prj/12, and any other document under doc/12. Folders that do not exist are
                // skipped.
                var pathToFilesDirectory = System.IO.Path.Combine(cachePath, doc.Type == DocumentType.Project ? "prj" : "doc");
                pathToFilesDirectory = System.IO.Path.Combine(pathToFilesDirectory, doc.LID);

                Logger.Debug("Adding files for document " + doc.LID + "(directory: " + pathToFilesDirectory + ")");
                if (System.IO.Directory.Exists(pathToFilesDirectory))
                    info.AddFilesFromDirectory(excludeFiles, possibleExtensions, pathToFilesDirectory, builder.Passport);
            }

            // Written after the folders have been scanned, so Message11.xml is added to the full
            // names explicitly instead of through the scan.
            builder.SaveV11(emailAttachmentsPath);
            info.FilesFullNames.Add(System.IO.Path.Combine(emailAttachmentsPath, "Message11.xml"));

            // The info goes first to the chief's web directory, then to the parcel helper with the
            // API.
            HttpHelper.SaveToToWebDirectory(info, NotifyItem.Chief, Settings);
            HttpHelper.SaveParcels(info, NotifyItem, Settings, _iDeloApi);
        }

        /// <summary>
        /// Appends the direct links of a registration or project card to the list, skipping
        /// duplicates. It stops once the list exceeds 100 entries, or when count, incremented once
        /// per call, passes 5; ExportPassport starts it at 0.
        /// </summary>
        private void GetLinkedRefs(EntityBase baseEntity, ICollection<EntityBaseRef> links, int count)
        {
            Logger.Debug("ISN: " + NotifyItem.Event.EntityIsn + "; Links count: " + links.Count);
            Logger.Debug("ISN: " + NotifyItem.Event.EntityIsn + "; Count: " + count);
            if (links.Count > 100)
                return;
            count++;
            if (count > 5)
                return;
            if (baseEntity == null)
                return;
            List<REF_LINK_Entity> refLinkEntities = null;

            if (baseEntity is DOC_RC_Entity)
            {
                refLinkEntities = (baseEntity as DOC_RC_Entity).REF_LINK_List;
            }

            if (baseEntity is PRJ_RC_Entity)
            {
                refLinkEntities = (baseEntity as PRJ_RC_Entity).REF_LINK_List;
            }

            Logger.Debug("ISN: " + NotifyItem.Event.EntityIsn + "; Link entities: " + refLinkEntities);

            if (refLinkEntities == null)
                return;
            foreach (var refLinkEntity in refLinkEntities)
            {
                Logger.Debug("ISN: " + NotifyItem.Event.EntityIsn + "; refLinkEntity: " + refLinkEntity + "; refLinkEntity.KIND_LINKED_DOC: " + refLinkEntity.KIND_LINKED_DOC);
                if (refLinkEntity.KIND_LINKED_DOC != null)
                {
                    // The classifier is loaded before the accepted-type test, so every link with a
                    // kind set is loaded.
                    var linkcl = (LINK_CL_Entity) _iDeloApi.Load(refLinkEntity.CLLINK_Ref);
                    // A link is followed when no accepted link types are configured, or when its
                    // classifier name is in the list. Each such link costs one Load call to
                    // the API.
                    if (((EmailBaseSettings)Settings).AcceptedLinkTypes.Count <= 0 || ((EmailBaseSettings) Settings).AcceptedLinkTypes.Any(acc => acc == linkcl.CLASSIF_NAME))
                    {
                        var isn = 0;
                        // Project links take the linked project ISN; internal, incoming and appeal
                        // links take the linked document ISN. Any other kind moves to the next
                        // link.
                        switch (refLinkEntity.KIND_LINKED_DOC)
                        {
                            case KIND_DOC.Project:
                                isn = refLinkEntity.LINKED_PRJ_Ref.ISN_PRJ;
                                break;
                            case KIND_DOC.Internal:
                            case KIND_DOC.Incoming:
                            case KIND_DOC.APPEAL:
                                isn = refLinkEntity.LINKED_DOC_Ref.ISN_DOC;
                                break;
                            default:
                                continue;
                        }
                        Logger.Debug("ISN: " + NotifyItem.Event.EntityIsn + "; Linked ISN: " + isn);
                        var add = true;
                        // A link is treated as already present when any existing registration or
                        // project reference carries the same ISN. References of neither type count
                        // as ISN 0.
                        if (links.Select(addedLink =>
                                             {
                                                 var docRef = addedLink as DOC_RC_Ref;
                                                 var prjRef = addedLink as PRJ_RC_Ref;
                                                 return docRef != null ? docRef.ISN_DOC : (prjRef == null ? 0 : prjRef.ISN_PRJ);
                                             }).Any(linkIsn => linkIsn == isn))
                        {
                            Logger.Debug("ISN: " + NotifyItem.Event.EntityIsn + "; Link already added");
                            add = false;
                        }
                        if (add)
                        {
                            Logger.Debug("ISN: " + NotifyItem.Event.EntityIsn + "; adding link");
                            EntityBaseRef doc = refLinkEntity.KIND_LINKED_DOC != KIND_DOC.Project ? (EntityBaseRef)refLinkEntity.LINKED_DOC_Ref : refLinkEntity.LINKED_PRJ_Ref;
                            Logger.Debug("ISN: " + NotifyItem.Event.EntityIsn + "; doc ref: " + doc);
                            links.Add(doc);
                            // Checked after each add, so the list can end with 101 entries.
                            if (links.Count > 100) return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Сформировать сообщение-коллизию
        /// </summary>
        private void SaveCollisionToDirectory(string subject, string text, User user)
        {
            var id = Guid.NewGuid().ToString();
            var info = new HttpInfo
            {
                Subject = subject,
                Body = text,
                Date = DateTime.Now,
                Id = id,
                Key = id,
                InfoType = InfoType.Collision,
                UserName = user.Name,
                UserAddress = user.Email,
                Files = new List<HttpFile>(),
                FilesFullNames = new List<string>()
            };

            HttpHelper.SaveToToWebDirectory(info, user, Settings);
            HttpHelper.SaveCollision(info);
        }

        /// <summary>
        /// Сгенерировать сообщение-коллизию
        /// </summary>
        private void GenerateCollision(string passportPath, CollisionType collisionType)
        {
            try
            {
                RemoveRequest = true;

                var passportFileName = System.IO.Path.Combine(passportPath, "Message.xml");

                // The attachment limit is divided by 1024 before it reaches the template; for
                // example 2048 becomes 2.
                var transformParams = new Dictionary<string, string>
                                          {
                                              {"CollisionType", collisionType.ToString()},
                                              {"EventType", NotifyItem.EventType.ToString()},
                                              {"ChiefFio", NotifyItem.Chief.Name},
                                              {"MaxAllAttachmentsLength", (Settings.MaxAllAttachmentsLength/1024).ToString(CultureInfo.InvariantCulture)}
                                          };

                var xmlHelper = new XmlHelper(SettingsHelper.GetXsltDir(Settings), Settings.UpdateDate);
                var messageText = xmlHelper.TransformContentToString(!System.IO.File.Exists(passportFileName) ? string.Empty : System.IO.File.ReadAllText(passportFileName), XsltHelper.Collision, transformParams);
                var subject = xmlHelper.TransformContentToString(string.Empty, XsltHelper.CollisionSubject, new Dictionary<string, string> { { "ChiefFio", NotifyItem.Chief.Name } });

                // With no collision users nothing is saved, but the warning is still logged.
                foreach (var chief in NotifyItem.CollisionUsers)
                {
                    SaveCollisionToDirectory(subject, messageText, chief);
                }

                SettingsHelper.WriteWarningLog(Settings, this, Logger, new Dictionary<string, object>{{"Subject", subject}, { "CollisionType", collisionType.ToString() }, { "WorkflowInstanceId", WorkflowInstanceId }});
            }
            catch (Exception e)
            {
                SettingsHelper.WriteErrorLog(Settings, this, Logger, new Dictionary<string, object>{{ "WorkflowInstanceId", WorkflowInstanceId }}, "Ошибка формирования сообщения-коллизии:\r\n{0}", e);
                Logger.Error(e.Message, e);
                throw new Exception(String.Format("Ошибка формирования сообщения-коллизии:\r\n{0}", e.Message));
            }
        }

        /// <summary>
        /// Локментальный метод для удаления сообщения-коллизии
        /// </summary>
        private void RemoveRequestDir_ExecuteCode(object sender, EventArgs e)
        {
            if (NotifyItem.Chief == null || string.IsNullOrEmpty(NotifyItem.Chief.Email))
                return;

            // A collision on an event that has a ParentKey falls through to the protocol writing
            // below.
            if (RemoveRequest && (string.IsNullOrEmpty(NotifyItem.Event.ParentKey)))
            {
                Common.Utils.DeleteDirectory(System.IO.Path.Combine(System.IO.Path.Combine(SettingsHelper.GetHttpOutDir(Settings), NotifyItem.Chief.Email), CustomStorageId));
                SettingsHelper.WriteInfoLog(Settings, this, Logger, new Dictionary<string, object> { { "Text", "Коллизия отправлена" }, { "WorkflowInstanceId", WorkflowInstanceId } });
                return;
            }
            if (request == null)
                return;

            try
            {
                if (Settings.WriteSentProtocol && NotifyItem.Event.Author != null)
                {
                    var curEntity = NotifyItem.Event.RCEntity as DOC_RC_Entity;
                    var author_isn = NotifyItem.Event.Author.ISN_LCLASSIF;
                    // When the chief uses folders based on the boss and has at least one user
                    // folder, the first folder's user id replaces the author as the protocol
                    // author.
                    if (NotifyItem.Chief.UseFolders && NotifyItem.Chief.FolderBase == FolderBase.Boss &&
                        NotifyItem.UserFolders.Count > 0)
                        author_isn = NotifyItem.UserFolders[0].UserId;

                    // A registration card gets a DOC protocol entry whose text names the
                    // resolution project for resolution events and the card otherwise. A project
                    // card gets a PRJ entry below.
                    if (curEntity != null)

                        ProtocolHelper.WriteProt(_iDeloApi, "D", "E", "E", author_isn, "DOC",
                                                 curEntity.ISN_DOC,
                                                 "МКР (" + NotifyItem.Chief.Surname + "). " +
                                                 (NotifyItem.EventType == EventType.ResProject ||
                                                  NotifyItem.EventType == EventType.InitiativeResolutionDocument
                                                     ? "Проект резолюции отправлен (" +
                                                       NotifyItem.Event.SubEntityIsn + ")"
                                                     : "РК отправлена (" + NotifyItem.Event.EntityIsn + ")"));


                    var prjEntity = NotifyItem.Event.RCEntity as PRJ_RC_Entity;

                    if (prjEntity != null)
                        ProtocolHelper.WriteProt(_iDeloApi, "P", "E", "E", author_isn, "PRJ", prjEntity.ISN_PRJ,
                                                 "МКР (" + NotifyItem.Chief.Surname + "). РКПД отправлено (" +
                                                 NotifyItem.Event.SubEntityIsn + ")");
                }
                SettingsHelper.WriteInfoLog(Settings, this, Logger, new Dictionary<string, object> { { "Text", "Уведомление отправлено " + NotifyItem.Chief.Name }, { "WorkflowInstanceId", WorkflowInstanceId } });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only logs the sender and the event-args type; no files are touched here.
        /// </summary>
        private void SaveFilesActivity_ExecuteCode(object sender, EventArgs e)
        {
            Logger.Debug("ISN: " + NotifyItem.Event.EntityIsn + "; Files saved for later use. Activity finished. Sender: " + sender);
            Logger.Debug("ISN: " + NotifyItem.Event.EntityIsn + "; Args type: " + e.GetType().Name);
        }

        /// <summary>
        /// Registered as a dependency property, so the value lives in the activity's property store
        /// and is shown in the designer under Misc.
        /// </summary>
        public static DependencyProperty SendNotificationEmail_SuspendOnError1Property = System.Workflow.ComponentModel.DependencyProperty.Register("SendNotificationEmail_SuspendOnError1", typeof(System.Boolean), typeof(SOLDEVO.Briefcase.WF.Activities.SendNotificationActivity));
        
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Category("Misc")]
        [Browsable(true)]
        public bool SendNotificationEmail_SuspendOnError1
        {
            get
            {
                return ((bool)(base.GetValue(SOLDEVO.Briefcase.WF.Activities.SendNotificationActivity.SendNotificationEmail_SuspendOnError1Property)));
            }
            set
            {
                base.SetValue(SOLDEVO.Briefcase.WF.Activities.SendNotificationActivity.SendNotificationEmail_SuspendOnError1Property, value);
            }
        }

        public static DependencyProperty SendNotificationEmail_LastErrorText1Property = System.Workflow.ComponentModel.DependencyProperty.Register("SendNotificationEmail_LastErrorText1", typeof(System.String), typeof(SOLDEVO.Briefcase.WF.Activities.SendNotificationActivity));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        [Category("Misc")]
        public string SendNotificationEmail_LastErrorText1
        {
            get
            {
                return ((string)(base.GetValue(SOLDEVO.Briefcase.WF.Activities.SendNotificationActivity.SendNotificationEmail_LastErrorText1Property)));
            }
            set
            {
                base.SetValue(SOLDEVO.Briefcase.WF.Activities.SendNotificationActivity.SendNotificationEmail_LastErrorText1Property, value);
            }
        }

        /// <summary>
        /// Занесение записи в журнал
        /// </summary>
        /// <param name="isnDoc">Объект журнал документов которого необходимо добавить</param>
        /// <param name="dueAddressee">Строка с доставленным адресатом(если несколько - то через ";")</param>
        /// <param name="dueCard">Строка с номером доставочной карточки</param>
        /// <param name="isnCab">Кабинет регистрации документа</param>
        private void AddJournal(int isnDoc, string dueAddressee, string dueCard, int? isnCab)
        {
            DateTime now = System.DateTime.Now;

            CmdArguments journalArgs = new CmdArguments {{"aIsnDoc", isnDoc},                                                          
                                                          {"aCard", dueCard},
                                                          {"aCab", isnCab.HasValue ? isnCab.Value : 0},
                                                          {"aCodes", dueAddressee},
                                                          {"aIsnNomenc", null},
                                                          {"aDates", now.ToString("yyyMMdd HH:mm:ss")},
                                                          {"aFlagsOriginal", "1"},
                                                          {"aOrigNums", "1"},
                                                          {"aCopyNums", null},
                                                          {"aClearFldr6", 0},
                                                          {"aDescructFlag", 0}};
            Logger.Debug("Adding journal record");
            try
            {
                _iDeloApi.Execute("add_journal", ref journalArgs);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// CanModifyActivities is turned on only while children are added. The Add order, not the
        /// creation order, fixes the run order: GenerateMessage, then FileSaved, then
        /// RemoveRequestDir.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent()
        {
            CanModifyActivities = true;
            RemoveRequestDir = new CodeActivity();
            FileSaved = new CodeActivity();
            GenerateMessage = new CodeActivity();
            RemoveRequestDir.Name = "RemoveRequestDir";
            RemoveRequestDir.ExecuteCode += RemoveRequestDir_ExecuteCode;
            FileSaved.Name = "FileSaved";
            FileSaved.ExecuteCode += SaveFilesActivity_ExecuteCode;
            GenerateMessage.Name = "GenerateMessage";
            GenerateMessage.ExecuteCode += GenerateMessage_ExecuteCode;
            Activities.Add(GenerateMessage);
            Activities.Add(FileSaved);
            Activities.Add(RemoveRequestDir);
            Name = "SendNotificationActivity";
            CanModifyActivities = false;
        }
    }
}
