/*
 * Turns one registration card (a DOC_RC_Entity document or a PRJ_RC_Entity project), and
 * optionally one resolution or forward of it, into the NotifyItem list held in Notifies.
 * ExtractEvents picks the document or project path. Each path builds UserEvent objects through
 * CreateUserEvent from resolutions, forwards, mailings, visas, signs and folder changes, and
 * passes them in batches to LoadReceivers. LoadReceivers matches each event to a configured chief,
 * compares it with earlier parcels and custom storage to decide whether to skip it, send it or
 * send a finished notice, and appends the result to Notifies. Parcels that no longer match the
 * card are marked withdrawn through NHibernate sessions. An optional Configure.cs script is
 * compiled once per process and can reject events before they are added.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Linq;
using System.Text;
using System.Globalization;
using Briraria.Delo.Common;
using Briraria.Delo.WF;
using Briraria.Delo96.Api.Entities;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.WF.Types;
using SOLDEVO.Briefcase.WF.Types.Events;
using System.Reflection;
using NHibernate;
using SOLDEVO.Briefcase.Common.AdditionalTypes;
using VisaType = Briraria.Delo96.Api.Entities.VisaType;
using VisaKind = SOLDEVO.Briefcase.Common.DAL.ApprovalKind;

namespace SOLDEVO.Briefcase.WF.Helpers
{
    public class EventsHelper
    {
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(EventsHelper));

        /// <summary>
        /// The card being processed. The constructor and every path test whether it is a
        /// PRJ_RC_Entity or a DOC_RC_Entity. Any other type leaves _isn at 0 and matches neither
        /// path in ExtractEvents.
        /// </summary>
        private readonly EntityBase _entity;
        /// <summary>
        /// Selects the scope of a run. When null, all resolutions, forwards, mailings and folders
        /// of the document are scanned and withdrawals are computed. When it is a RESOLUTION_Entity
        /// or FORWARD_Entity, only that item is processed and the withdrawal and folder stages are
        /// skipped.
        /// </summary>
        private readonly EntityBase _subentity;
        private readonly IDeloApi _iDeloApi;
        /// <summary>
        /// Cut-off for old data: resolutions whose INS_DATE is earlier and forwards whose SEND_DATE
        /// is earlier produce no events. A resolution with no INS_DATE still passes.
        /// </summary>
        private readonly DateTime _installDate;
        private readonly BaseSettings _settings;
        /// <summary>
        /// Configured chiefs. Events find their chief by matching the event department's
        /// ISN_LCLASSIF to Chief.Id, and parcels find theirs by matching the addressee to
        /// Chief.Email.
        /// </summary>
        private readonly List<Chief> _chiefs;
        /// <summary>
        /// Passed unchanged to the SettingsHelper log calls and not read otherwise in this class.
        /// </summary>
        private readonly Dictionary<string, object> _dic;

        private Dictionary<int, List<DeloExport.UserFolder>> _foldersDic;

        /// <summary>
        /// Reset by ExtractEvents and appended to by LoadReceivers. CheckUFolder and
        /// CheckFolderAddForward also read it, so a folder event is added only for a chief who has
        /// no notification yet from earlier stages of the same run.
        /// </summary>
        public List<NotifyItem> Notifies { get; protected set; }

        public string StorageId { get; protected set; }
        
        /// <summary>
        /// ISN of the card: ISN_PRJ for a project, ISN_DOC for a document, otherwise 0. It prefixes
        /// log lines and is the key passed as text when user-folder references are loaded.
        /// </summary>
        private int _isn;

        /// <summary>
        /// Filled on the first call to EntityIsReadyForSending. Null means there is no script, the
        /// script is empty or it failed to compile, and in all of these cases every event passes
        /// that check.
        /// </summary>
        [NonSerialized]
        public CompilerResults _compilerResults;
        
        /// <summary>
        /// Makes the script file be read and compiled at most once per helper instance, even when
        /// the attempt leaves _compilerResults null.
        /// </summary>
        private bool _compilationPerformed;

        /// <summary>
        /// Process-wide cache of compiled scripts, guarded by CompiledScriptsLock. Entries are
        /// never removed, and a failed compile is stored as null, so the same text in the same
        /// folder is not compiled again.
        /// </summary>
        private static readonly Dictionary<string, CompilerResults> CompiledScripts = new Dictionary<string, CompilerResults>();
        private static readonly object CompiledScriptsLock = new object();

        /// <summary>
        /// Leaves Notifies and all readonly fields at their defaults until a derived constructor or
        /// ExtractEvents sets them.
        /// </summary>
        protected EventsHelper()
        {
        }

        /// <summary>
        /// Keeps the given references as they are and derives _isn from the entity type. Notifies
        /// starts empty, but ExtractEvents replaces it anyway.
        /// </summary>
        public EventsHelper(IDeloApi iDeloApi, DateTime installDate, BaseSettings settings,
                            List<Chief> chiefs, EntityBase entity, EntityBase subentity, Dictionary<string, object> dic)
        {
            Notifies = new List<NotifyItem>();
            _iDeloApi = iDeloApi;
            _installDate = installDate;
            _settings = settings;
            _chiefs = chiefs;
            _entity = entity;
            _subentity = subentity;
            _dic = dic;
            
            if (_entity is PRJ_RC_Entity)
                _isn = (_entity as PRJ_RC_Entity).ISN_PRJ;
            if (_entity is DOC_RC_Entity)
                _isn = (_entity as DOC_RC_Entity).ISN_DOC;
        }

        /// <summary>
        /// Maps a document kind to the numeric type code that CheckUFolder stores next to the card
        /// ISN, for example KIND_DOC_NORMAL_OUT gives 2. Projects are passed in as KIND_DOC_SPEC
        /// and therefore get 7.
        /// </summary>
        protected int GetDocumentTypeID(KIND_DOC kind)
        {
            switch (kind)
            {
                case KIND_DOC.KIND_DOC_NORMAL_IN:
                    return 1;
                case KIND_DOC.KIND_DOC_NORMAL_OUT:
                    return 2;
                case KIND_DOC.KIND_DOC_NORMAL_INT:
                    return 3;
                case KIND_DOC.KIND_DOC_CONTRACT_IN:
                    return 4;
                case KIND_DOC.KIND_DOC_SPEC:
                    return 7;
                // Any other kind throws. From CheckUFolder the exception reaches
                // CheckDocumentFolders, whose callers log it and rethrow it, which ends
                // ExtractEvents.
                default:
                    throw new NotImplementedException(string.Format("Тип документа не поддерживается: {0}.", kind));
            }
        }

        /// <summary>
        /// Rebuilds Notifies from scratch on every call, so calling it twice does not duplicate
        /// items.
        /// </summary>
        public void ExtractEvents(bool httpTransport)
        {
            Logger.Debug("ISN: " + _isn + "; Extracting events for " + _entity);
            Notifies = new List<NotifyItem>();
            
            if (_entity is PRJ_RC_Entity)
            {
                var prj = (PRJ_RC_Entity)_entity;
                LoadProjectReceivers(prj, true);
            }
            if (_entity is DOC_RC_Entity)
            {
                var doc = (DOC_RC_Entity)_entity;
                LoadDocumentReceivers(doc, true);
            }

            // OrderBy is a stable sort. EventDate is DateTime.Now taken when each event is
            // created, so notifications keep roughly the order in which the stages created them,
            // and ties keep insertion order.
            if (Notifies.Any())
                Notifies = Notifies.OrderBy(n => n.Event.EventDate).ToList();
        }

        /// <summary>
        /// Returns null when the chief does not use folders or the card is of neither type. A chief
        /// whose FolderBase is not DELO gets folders built from the card's rubrics. A DELO chief
        /// gets folders built from the card's user-folder references.
        /// </summary>
        private List<DeloExport.UserFolder> GetDocumentFolders(Chief chief, List<REF_UFOLDER_Entity> uFolders)
        {
            List<DeloExport.UserFolder> eventFolders = null;
            if (chief.UseFolders)
            {
                if (_entity is PRJ_RC_Entity)
                {
                    if (chief.FolderBase != FolderBase.DELO)
                    {
                        var rubricsEntity = DeloApiHelper.GetProjectRubrics(_iDeloApi, _entity as PRJ_RC_Entity, chief);
                        eventFolders = rubricsEntity.Select(f => DeloApiHelper.ToUserFolder(f, chief)).ToList();
                    }
                    else
                    {
                        // uFolders is non-null here because both callers load it whenever any
                        // chief has UseFolders with FolderBase.DELO, and only such a chief reaches
                        // this branch.
                        var ufEntities = DeloApiHelper.GetDocumentUFolders(_iDeloApi, uFolders, chief);
                        eventFolders = ufEntities.Select(f => DeloApiHelper.ToUserFolder(f)).ToList();
                    }
                }
                else if (_entity is DOC_RC_Entity)
                {
                    if (chief.FolderBase != FolderBase.DELO)
                    {
                        var rubricEntities = DeloApiHelper.GetDocumentRubrics(_iDeloApi, _entity as DOC_RC_Entity, chief);
                        eventFolders = rubricEntities.Select(f => DeloApiHelper.ToUserFolder(f, chief)).ToList();
                    }
                    else
                    {
                        var ufEntities = DeloApiHelper.GetDocumentUFolders(_iDeloApi, uFolders, chief);
                        eventFolders = ufEntities.Select(f => DeloApiHelper.ToUserFolder(f)).ToList();
                    }
                }
            }
            return eventFolders;
        }

        /// <summary>
        /// Runs the stages in this order: new resolutions, with controller and responsible checks
        /// when enabled; withdrawal of resolutions that have disappeared; forwards and mailings;
        /// folder events. The controllers dictionary is shared by every LoadReceivers call in the
        /// run. Each LoadReceivers call can add to Notifies, and later stages read Notifies to set
        /// Skip and to suppress folder events.
        /// </summary>
        private void LoadDocumentReceivers(DOC_RC_Entity doc, bool addDefaultForward)
        {
            Logger.Debug("ISN: " + _isn + "; Document entity: " + doc.FREE_NUM + "(" + doc.DOC_DATE + ")");
            SettingsHelper.WriteInfoLog(_settings, this, Logger, _dic, "Обработка РК: " + doc.ISN_DOC);

            var xSettings = _settings as RequestCreateSettings;

            List<REF_UFOLDER_Entity> uFolders = null;
            // User-folder references are loaded once per card, and only when some chief keeps
            // folders in FolderBase.DELO. GetDocumentFolders needs them in that case.
            if (_chiefs.Any(c => (c.UseFolders) && (c.FolderBase == FolderBase.DELO)))
                uFolders = DeloApiHelper.GetDocumentUfolderRefs(_iDeloApi, _isn.ToString());

            IEnumerable<RESOLUTION_Entity> resEntities = null;
            var controllers = new Dictionary<Chief, IList<int>>();

            // A resolution sub-entity is processed alone. A null sub-entity loads every resolution
            // of the document. A forward sub-entity leaves resEntities null, so the whole
            // resolution stage is skipped.
            if (_subentity as RESOLUTION_Entity != null)
            {
                resEntities = new List<RESOLUTION_Entity> { (_subentity as RESOLUTION_Entity) };
                Logger.Debug("resEntities: " + resEntities); 
            } 
            else if (_subentity == null)
                resEntities = LoadResolutions(doc);

            // Collects controller and responsible events first and forward events later. The whole
            // list goes to LoadReceivers in one call after the forward stage.
            var resEvents = new List<UserEvent>();
            var repository = new UserRepository();
            var parcelRepository = new ParcelRepository();

            if (resEntities != null)
            {
                // Drops resolutions created before the install date. The query is deferred, so it
                // is evaluated again by each Where and Any below.
                var newResEntities = resEntities.Where(f => f.INS_DATE == null || f.INS_DATE >= _installDate);
                if (newResEntities.Any())
                {
                    // Resolutions that are not items become plain ResProject events, neither for
                    // the controller nor for the responsible. Their control flag is true when
                    // CONTROL_STATE has any value, and null results are dropped. They are loaded
                    // last, at the end of this branch.
                    var projectEvents = newResEntities.Where(f => !f.IsItem)
                        .Select(f => CreateUserEvent(EventType.ResProject, f, doc, null, f.CONTROL_STATE.HasValue, false, false, null, null, false))
                        .Where(f => f != null).ToList();

                    // Both loops share one session. This lets ExtractEventsForControllers and
                    // ExtractEventsForResponsibles save the Withdrawn state of the parcels they
                    // retire.
                    if (_settings.SendControlResolutions)
                    {
                        //Отправка контрольных
                        using (ISession session2 = NHibernateHelper.OpenSession())
                        {
                            // Only real resolutions (not resolution projects) that are under
                            // control and have a controller get a controller check, so
                            // ExtractEventsForControllers always receives a non-null controller.
                            foreach (RESOLUTION_Entity resEntity in newResEntities.Where(r => !r.IsResProject && r.CONTROL_STATE.HasValue && r.CONTROLLER_Ref != null))
                            {
                                Logger.Debug("Control resolution: " + resEntity.ISN_RESOLUTION);
                                var cntrlerDpts = resEntity.CONTROLLER_Ref;
                                // Earlier parcels for this document and resolution. Only those
                                // whose event was addressed to a controller are kept, and a null
                                // result becomes an empty list so the callee can use Count and
                                // Any.
                                var resProjParcels = parcelRepository.GetParcelsByEntityIds(doc.ISN_DOC, resEntity.ISN_RESOLUTION, session2);
                                var cntrlParcels = resProjParcels == null ? null : resProjParcels.Where(p => p.NotifyItem != null && p.NotifyItem.Event.ForController == true).ToList();
                                if (cntrlParcels == null) cntrlParcels = new List<Parcel>();
                                ExtractEventsForControllers(doc, cntrlerDpts, xSettings, cntrlParcels, resEntity, resEvents, repository, parcelRepository, session2);
                            }
                            //Отправка руководителям
                            foreach (RESOLUTION_Entity resEntity in newResEntities)
                            {
                                var respParcels = parcelRepository.GetParcelsByEntityIds(doc.ISN_DOC, resEntity.ISN_RESOLUTION, session2);
                                var resParcels = respParcels == null ? null : respParcels.Where(p => p.NotifyItem != null && p.NotifyItem.Event.ForResponsible == true).ToList();
                                if (resParcels == null) resParcels = new List<Parcel>();

                                ExtractEventsForResponsibles(doc, resEntity, xSettings, resParcels, resEvents,
                                                    repository, parcelRepository, session2);
                            }
                        }
                    }

                    // Plain resolution events are loaded only after the controller and responsible
                    // passes have run.
                    LoadReceivers(EventType.ResProject, projectEvents, doc, uFolders, null, controllers, null);
                }
            }

            // The withdrawal stage runs only on a full scan, because a single sub-entity cannot
            // show which resolutions are gone.
            if (_subentity == null)
            {
                // The query keeps ResProject parcels of this document whose resolution ISN is not
                // among the resolutions just loaded, meaning resolutions that have disappeared
                // from the card. When resEntities is null every such parcel qualifies. The
                // install-date filter is not applied to this comparison.
                using (var session = NHibernateHelper.OpenSession())
                {
                    // получаем список адресатов, которым ушли РК для резолюции (согласно sent_parcels)
                    var docParcels = parcelRepository.GetParcelsByEntityId(doc.ISN_DOC, session)
                            .Where(p => p.NotifyItem != null && p.NotifyItem.EventType == EventType.ResProject &&
                                    (resEntities == null
                                     || resEntities.All(r => r.ISN_RESOLUTION != p.NotifyItem.Event.SubEntityIsn))).ToList();
                    Logger.Debug("docParcels: " + docParcels.Count);

                    // Keeps only parcels addressed to a configured chief's main email.
                    // finishedParcels then lists those that already carry a finished or withdraw
                    // notice, or whose state is Finished or later.
                    var resParcels = docParcels.Where(p => _chiefs.Any(c => c.Email == p.ParcelIdentifier.Adressee)).ToList();
                    Logger.Debug("resParcels: " + resParcels.Count);

                    // поумолчанию пытаемся отозвать резолюции у тех, кому уже ушли резолюции
                    List<Parcel> finishedParcels =
                        resParcels.Where(p => p.FinishedNotification || p.WithdrawNotification  || p.State >= ParcelState.Finished).ToList();
                    Logger.Debug("finishedParcels: " + finishedParcels.Count);

                    // A resolution is excluded for every chief as soon as any one parcel for it is
                    // finished. Example: resolution 10 has a finished parcel to chief A and an
                    // open one to chief B, so neither gets a withdrawal.
                    List<Parcel> withdrawParcels =
                        resParcels.Where(p => finishedParcels.All(f => f.NotifyItem.Event.SubEntityIsn != p.NotifyItem.Event.SubEntityIsn)).ToList();
                    Logger.Debug("withdrawParcels: " + withdrawParcels.Count);

                    if (withdrawParcels.Count > 0)
                    {
                        List<UserEvent> events = withdrawParcels.Select(p =>
                        {
                            // The lookup always finds a chief here, because the filter above kept
                            // only parcels addressed to a chief's email.
                            var chief = _chiefs.FirstOrDefault(c => c.Email == p.ParcelIdentifier.Adressee);
                            var department = DeloApiHelper.GetDepartmentById(_iDeloApi, chief.Id);

                            Logger.Debug("Department: " + department);

                            var resolution = _iDeloApi.Load(new RESOLUTION_Ref(p.NotifyItem.Event.SubEntityIsn));

                            Logger.Debug("Resolution: " + resolution);
                            
                            // A chief whose department cannot be found gets no withdrawal event.
                            // The null is removed by the Where that follows the Select.
                            if (department == null)
                                return null;

                            // If the resolution no longer exists, a placeholder with its ISN,
                            // CONTROL_STATE CsNot and empty fields stands in, so CreateUserEvent
                            // can still build an event carrying the right SubEntityIsn.
                            if (resolution == null)
                                resolution = new RESOLUTION_Entity
                                                 {
                                                     ISN_RESOLUTION = p.NotifyItem.Event.SubEntityIsn,
                                                     DUE_CONTROLLER = "",
                                                     CONTROL_STATE = (int)RKK.CsNot,
                                                     DUE = "",
                                                     PLAN_DATE = null,
                                                     FACT_DATE = null,
                                                     RESOLUTION_TEXT = "",
                                                     ISN_CATEGORY = null
                                                 };

                            // The control and target flags are copied from the earlier
                            // notification, and withdraw is true. This makes CreateUserEvent mark
                            // the event Finished, so LoadReceivers can send a finished notice tied
                            // to the earlier parcel.
                            return CreateUserEvent(EventType.ResProject, resolution, doc, null,
                                                   p.NotifyItem.Control, p.NotifyItem.Event.ForController == true,
                                                   p.NotifyItem.Event.ForResponsible == true, department, null, true);
                        }).Where(e => e != null).ToList();

                        Logger.Debug("events: " + events.Count);
                        if (events.Count > 0)
                        {
                            LoadReceivers(EventType.ResProject, events, doc, uFolders, null, controllers, null);
                        }
                    }
                    
                }
            }

            // A forward sub-entity is processed alone. A full scan takes the card's forwards sent
            // on or after the install date. A resolution sub-entity leaves forwards null and skips
            // this stage.
            List<FORWARD_Entity> forwards = null;
            if (_subentity as FORWARD_Entity != null)
            {
                forwards = new List<FORWARD_Entity> { (_subentity as FORWARD_Entity) };
            }
            else if (_subentity == null)
            {
                var fwds = LoadForwards(doc);
                forwards = fwds.Where(f => f.SEND_DATE >= _installDate).ToList();
            }
            if (forwards != null && forwards.Any())
            {
                // Passes the events already in Notifies as previousEvents, so a forward to a
                // department that already has a notification in this run is created with Skip set.
                var xxx = forwards.Select(f => CreateUserEvent(EventType.Forward, f, doc, Notifies.Select(n => n.Event).ToList(), false, false, false, null, ForwardType.Forward, false)).Where(f => f != null).ToList();
                resEvents.AddRange(xxx);
            }

            {
                if (_subentity == null)
                {
                    // Mailings are added only on a full scan. LoadAddresseeForwards drops those
                    // whose department is already the addressee of one of the forwards.
                    resEvents.AddRange(LoadAddresseeForwards(doc, forwards));
                }

                // resEvents is never null here. The Count test keeps LoadReceivers from being
                // called, and from logging, with an empty batch.
                if (resEvents != null && resEvents.Count > 0)
                {
                    LoadReceivers(EventType.Forward, resEvents, doc, uFolders, null, controllers, null);
                }

                var docFolders = new List<UserEvent>();
                if (_subentity == null)
                {
                    // Folder events come last, so CheckUFolder and CheckFolderAddForward see every
                    // notification created above. Errors are logged and rethrown to the caller of
                    // ExtractEvents, and Notifies keeps what earlier stages added.
                    try
                    {
                        docFolders.AddRange(CheckDocumentFolders(doc, uFolders, addDefaultForward));
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex.Message, ex);
                        throw;
                    }

                    if (docFolders.Count > 0)
                    {
                        LoadReceivers(EventType.Forward, docFolders, doc, uFolders, null, controllers, null);
                    }
                }
            }
        }

        /// <summary>
        /// Handles the executors (REPLY_List) of one resolution. Executors with a configured chief
        /// may get a ResProject or resolution-forward event. Open parcels sent to any address that
        /// no longer belongs to an executor chief are then withdrawn and saved as Withdrawn in the
        /// given session. The RequestCreateSettings argument is not read.
        /// </summary>
        private void ExtractEventsForResponsibles(DOC_RC_Entity doc, RESOLUTION_Entity resolutionEntity,
                                                RequestCreateSettings requestCreateSettings, List<Parcel> responsibleParcels,
                                                List<UserEvent> resEvents, UserRepository repository,
                                                ParcelRepository parcelRepository, ISession session)
        {
            List<Chief> replyChiefs = new List<Chief>();
            var emails = new List<string>();
            // For each executor the chief's main email, copy addresses, mirror addresses and the
            // emails of workers with SendParcels are collected. Any open parcel sent to an address
            // outside this list is treated as sent to a removed executor.
            foreach (REPLY_Entity reply in resolutionEntity.REPLY_List)
            {
                var replyDpt = (DEPARTMENT_Entity)_iDeloApi.Load(reply.PERSON_Ref);
                // Each executor is loaded from the API to get its classifier, and the chief is
                // matched by Id. An executor with no configured chief adds no addresses and gets
                // no event.
                var replyChief = _chiefs.FirstOrDefault(c => c.Id == replyDpt.ISN_LCLASSIF);
                if (replyChief != null)
                {
                    replyChiefs.Add(replyChief);
                    emails.Add(replyChief.Email);
                    if (!string.IsNullOrEmpty(replyChief.EmailCopies))
                        emails.AddRange(replyChief.EmailCopies.Split(','));
                    if (!string.IsNullOrEmpty(replyChief.MirrorEmails))
                        emails.AddRange(replyChief.MirrorEmails.Split(','));
                    emails.AddRange(replyChief.Workers.Where(w => w.SendParcels).Select(worker => worker.Email));
                }
                // An executor is skipped when no chief matches, or when that chief already has an
                // open parcel and every parcel to the chief carries a finished notice. Example:
                // one open parcel to the chief with FinishedNotification set means skip; the same
                // parcel without it means a new event.
                var replyFailed = replyChief == null
                                  || (responsibleParcels.Count > 0 && (responsibleParcels.Any(p => p.ParcelIdentifier.Adressee == replyChief.Email && p.State != ParcelState.Withdrawn && !p.WithdrawNotification)
                                                                       && responsibleParcels.All( p => p.ParcelIdentifier.Adressee != replyChief.Email || p.FinishedNotification)));
                if (!replyFailed)
                {
                    // When CONTROL_STATE equals CsReg, the executor gets a controlled ResProject
                    // event marked for the responsible. Otherwise a resolution forward is created,
                    // but only for chiefs whose SendResolutionForwards is PreAndReg or RegOnly.
                    if (resolutionEntity.CONTROL_STATE == (int)RKK.CsReg)
                    {
                        var evt = CreateUserEvent(EventType.ResProject, resolutionEntity, doc, null, true, false, true, replyDpt, null, false);

                        Parcel parcel = responsibleParcels.FirstOrDefault(p => p.ParcelIdentifier.Adressee == replyChief.Email);
                        // Links the event to the chief's existing parcel. The parcel's ParentId is
                        // used when it is set, and its own key when ParentId is Guid.Empty. With
                        // no parcel the key is empty and Read is false.
                        evt.ParentKey = parcel == null ? "" : parcel.ParentId == Guid.Empty ? parcel.ParcelIdentifier.Key : parcel.ParentId.ToString();
                        evt.Read = parcel != null && parcel.Read;
                        if (evt != null) resEvents.Add(evt);
                    }
                    else if (replyChief.SendResolutionForwards == ResolutionForwards.PreAndReg || replyChief.SendResolutionForwards == ResolutionForwards.RegOnly)
                    {
                        Logger.Debug("Forwarding resolution for chief " + replyChief.Name);
                        // The department comes from GetUserDepartment, which goes up to the node
                        // department of the executor.
                        var evt = CreateUserEvent(EventType.Forward, resolutionEntity, doc, null, false,
                                                      false, false, GetUserDepartment(reply.PERSON_Ref), ForwardType.Resolution, false);

                        Parcel parcel = responsibleParcels.FirstOrDefault(p => p.ParcelIdentifier.Adressee == replyChief.Email);
                        evt.ParentKey = parcel == null ? "" : parcel.ParentId == Guid.Empty ? parcel.ParcelIdentifier.Key : parcel.ParentId.ToString();
                        evt.Read = parcel != null && parcel.Read;
                        resEvents.Add(evt);
                    }
                }
            }

            // Tracks the chief users already given a withdrawal, so that several open parcels
            // belonging to one user produce a single withdrawal event.
            var replyChiefsForWithdraw = new List<Chief>();
            // Open parcels are those not Withdrawn and without a withdraw notice, addressed to no
            // collected executor email. With no executor chiefs at all, every open parcel
            // qualifies.
            var responsibleParcelsFalse =
                responsibleParcels.Where(
                    p => p.State != ParcelState.Withdrawn && !p.WithdrawNotification && emails.All(e => e != p.ParcelIdentifier.Adressee)).ToList();

            // The chief is looked up by email in the database, not in _chiefs, so chiefs missing
            // from the current configuration can still be withdrawn.
            foreach (Parcel p in responsibleParcelsFalse)
            {
                var replyChief = repository.GetChiefByEmail(p.ParcelIdentifier.Adressee, session);
                if (replyChief != null && (replyChiefsForWithdraw.Count == 0 || replyChiefsForWithdraw.All(c => c.User_Id != replyChief.User_Id)))
                {
                    var department = (DEPARTMENT_Entity) _iDeloApi.Load(new DEPARTMENT_Ref(replyChief.Department.Due));

                    var evt = CreateUserEvent(EventType.ResProject, resolutionEntity, doc, null,
                                              true, false, true, department, null, false);

                    if (evt != null)
                    {
                        evt.ParentKey = p.ParentId == Guid.Empty
                                            ? p.ParcelIdentifier.Key
                                            : p.ParentId.ToString();
                        evt.Read = p != null && p.Read;
                        evt.Withdraw = true;
                        resEvents.Add(evt);
                    }
                    
                    replyChiefsForWithdraw.Add(replyChief);
                }
                // Every retired parcel is marked Withdrawn and saved, including those that
                // produced no event because no chief was found or the user had already been
                // handled.
                p.State = ParcelState.Withdrawn;
                parcelRepository.SaveParcel(p, session);
            }
        }

        /// <summary>
        /// Returns true when resolution is parent itself, or descends from it through the
        /// PARENT_RESOLUTION_Ref chain. Each ancestor is loaded from the API, and the recursion
        /// goes as deep as the tree. Example: 30's parent is 20 and 20's parent is 10. For (30,
        /// 10): 30 is not 10 and its parent ISN 20 is not 10, so 20 is loaded; its parent ISN is
        /// 10, so the result is true. A null argument gives false.
        /// </summary>
        private bool ResolutionInHerarhy(RESOLUTION_Entity resolution, RESOLUTION_Entity parent)
        {
            if (parent == null || resolution == null) return false;

            if (resolution.ISN_RESOLUTION == parent.ISN_RESOLUTION 
                || resolution.ISN_PARENT_RESOLUTION == parent.ISN_RESOLUTION) return true;

            // Stops at a root resolution without calling the API.
            if (resolution.PARENT_RESOLUTION_Ref == null) return false;

            var recolutionParent = (RESOLUTION_Entity) _iDeloApi.Load(resolution.PARENT_RESOLUTION_Ref);

            return ResolutionInHerarhy(recolutionParent, parent);
        } 

        /// <summary>
        /// Handles the controller of one controlled resolution. It may create a controller
        /// ResProject event, then withdraws open controller parcels sent to addresses that do not
        /// belong to the current controller chief, saving each as Withdrawn in the session. Callers
        /// pass a non-null controller.
        /// </summary>
        private void ExtractEventsForControllers(DOC_RC_Entity doc, DEPARTMENT_Ref controller,
                                                RequestCreateSettings requestCreateSettings, List<Parcel> controllerParcels,
                                                RESOLUTION_Entity resolutionEntity, List<UserEvent> resEvents,
                                                UserRepository repository, ParcelRepository parcelRepository,
                                                ISession session)
        {
            var controllerDpt = controller == null ? null : (DEPARTMENT_Entity) _iDeloApi.Load(controller);

            var controllerChief = _chiefs.FirstOrDefault(c => c.Id == controllerDpt.ISN_LCLASSIF);
            Logger.Debug("Controller chief: " + controllerChief);
            // New controller events are created only when the helper was built for a specific
            // resolution and this one is it or lies below it. On a full scan _subentity is null,
            // so the pass only withdraws.
            bool sendResolution = ResolutionInHerarhy(resolutionEntity, _subentity as RESOLUTION_Entity);
            // Besides the two conditions above, an open parcel to the controller chief blocks a
            // new event, unless CONTROL_STATE is CsReg and some parcel to that chief still lacks a
            // finished notice.
            bool controllerFailed = controllerChief == null
                                    || !(_subentity is RESOLUTION_Entity && sendResolution)
                                  || (controllerParcels.Count > 0 && controllerParcels.Any(p => p.ParcelIdentifier.Adressee == controllerChief.Email && p.State != ParcelState.Withdrawn && !p.WithdrawNotification)
                                                                      && (resolutionEntity.CONTROL_STATE != (int)RKK.CsReg
                                                                          || controllerParcels.All(p => p.ParcelIdentifier.Adressee != controllerChief.Email || p.FinishedNotification)));
            if (!controllerFailed)
            {
                var evt = CreateUserEvent(EventType.ResProject, resolutionEntity, doc, null, true, true, false,
                                          controllerDpt, null, false);

                Parcel parcel = controllerParcels.FirstOrDefault(p => p.ParcelIdentifier.Adressee == controllerChief.Email);
                // The parent key is copied from the chief's parcel only when the resolution lies
                // in the hierarchy of the sub-entity; otherwise it stays null.
                if (string.IsNullOrEmpty(evt.ParentKey))
                    evt.ParentKey = parcel == null || !sendResolution ? null : parcel.ParentId == Guid.Empty ? parcel.ParcelIdentifier.Key : parcel.ParentId.ToString();

                evt.Read = parcel != null && parcel.Read;
                if (evt != null) resEvents.Add(evt);
            }
            // Collects every address of the current controller chief. Open parcels to any other
            // address are withdrawn below. With no controller chief, all open controller parcels
            // are withdrawn.
            var emails = new List<string>();
            if (controllerChief != null)
            {
                emails.Add(controllerChief.Email);
                if (!string.IsNullOrEmpty(controllerChief.EmailCopies))
                    emails.AddRange(controllerChief.EmailCopies.Split(','));
                if (!string.IsNullOrEmpty(controllerChief.MirrorEmails))
                    emails.AddRange(controllerChief.MirrorEmails.Split(','));
                emails.AddRange(controllerChief.Workers.Where(w => w.SendParcels).Select(worker => worker.Email));
                
            }
            var controllerChiefsForWithdraw = new List<Chief>();
            var controllerParcelsFalse =
                controllerParcels.Where(
                    p => p.State != ParcelState.Withdrawn && !p.WithdrawNotification && emails.All(e => e != p.ParcelIdentifier.Adressee)).ToList();

            // Same withdrawal rule as for executors. The chief is looked up by email in the
            // database, there is at most one withdrawal event per chief user, and every listed
            // parcel is set to Withdrawn and saved.
            foreach (Parcel p in controllerParcelsFalse)
            {
                var cChief = repository.GetChiefByEmail(p.ParcelIdentifier.Adressee, session);
                if (cChief != null && (controllerChiefsForWithdraw.Count == 0 || controllerChiefsForWithdraw.All(c => c.User_Id != cChief.User_Id)))
                {
                    var department = (DEPARTMENT_Entity)_iDeloApi.Load(new DEPARTMENT_Ref(cChief.Department.Due));

                    var evt = CreateUserEvent(EventType.ResProject, resolutionEntity, doc, null, true,
                                              true, false, department, null, false);

                    if (evt != null)
                    {
                        evt.ParentKey = p.ParentId == Guid.Empty
                                            ? p.ParcelIdentifier.Key
                                            : p.ParentId.ToString();
                        evt.Read = p != null && p.Read;
                        evt.Withdraw = true;
                        resEvents.Add(evt);
                    }
                    
                    controllerChiefsForWithdraw.Add(cChief);
                }
                p.State = ParcelState.Withdrawn;
                parcelRepository.SaveParcel(p, session);
            }
        }

        /// <summary>
        /// Creates folder events for chiefs who use folders, and records each chief's current
        /// folders so the next run can detect new ones. It returns null when the settings are not
        /// RequestCreateSettings, and an empty list when nothing changed.
        /// </summary>
        private List<UserEvent> CheckDocumentFolders(EntityBase document, List<REF_UFOLDER_Entity> uFolders, bool addDefaultForward)
        {
            var result = new List<UserEvent>();
            var rcSettings = _settings as RequestCreateSettings;
            if (rcSettings == null) return null;
            // The ISN comes from the document, or else from the project.
            int entityIsn = document is DOC_RC_Entity ? (document as DOC_RC_Entity).ISN_DOC : (document as PRJ_RC_Entity).ISN_PRJ;
            Logger.Debug("CheckDocumentFolders. entityIsn: " + entityIsn);
            
            foreach (Chief chief in _chiefs)
            {
                if (chief == null || !chief.UseFolders)
                    continue;

                var folders = GetDocumentFolders(chief, uFolders);
                if (folders == null || folders.Count == 0)
                    continue;

                // Chiefs outside FolderBase.DELO are tracked by rubric IDs in one storage entry
                // per chief and card. DELO chiefs are handled per user folder by CheckUFolder.
                bool isFolderDelo = chief.FolderBase == FolderBase.DELO;

                // The key combines a constant service string, the chief Id and the card ISN, so
                // each chief keeps a separate list of rubric IDs for each card.
                string storageId = string.Format("Service#{0};Chief#{1};DOC_RUBRICS#{2}", "MOBILE1C-HIEF-SUBS-BIT1-M1FOR1DELO96", chief.Id, entityIsn);
                var prevRubrics = new List<string>();
                var documentsAdded = new List<string>();
                // A chief whose folder list is empty was skipped above, so that chief's saved list
                // stays as it was.
                if (!isFolderDelo)
                    prevRubrics = _iDeloApi.LoadCustomStorage(storageId);

                foreach (var folder in folders)
                {
                    // For DELO chiefs, only folders with FormattedComment set are considered.
                    if (isFolderDelo && !folder.FormattedComment)
                        continue;

                    if (!isFolderDelo)
                    {
                        // The current IDs are collected for saving. documentAdded compares against
                        // the saved list. Example: saved "5" and current 5 and 8 mean folder 8 is
                        // new and folder 5 is not.
                        documentsAdded.Add(folder.Id.ToString(CultureInfo.InvariantCulture));
                        // documentAdded is true only when this folder ID was absent from the
                        // last saved list.
                        bool documentAdded = !prevRubrics.Contains(folder.Id.ToString(CultureInfo.InvariantCulture));
                        // The first user of the chief's department becomes the author of the
                        // folder forward. A chief with no department or no users gets no event for
                        // this folder.
                        var dept = DeloApiHelper.GetDepartment(chief, _iDeloApi);
                        if (dept == null)
                            continue;
                        var users = DeloApiHelper.GetUsers(_iDeloApi, dept);
                        if (users == null || users.Count <= 0)
                            continue;
                        {
                            CheckFolderAddForward(document, addDefaultForward, chief, entityIsn, users[0], result, documentAdded);
                        }
                    }
                    else
                    {
                        CheckUFolder(document, addDefaultForward, chief, entityIsn, result, folder);
                    }
                }

                // The saved list is replaced with the current IDs, so a rubric that is removed and
                // later added again counts as new again.
                if (!isFolderDelo)
                {
                    _iDeloApi.SaveCustomStorage(storageId, documentsAdded, _entity.Ref);
                }
            }

            return result;
        }

        /// <summary>
        /// Keeps one storage entry per chief, folder and card that records this card as seen in the
        /// folder. If the card is not recorded yet, a forward event may be added, and the entry is
        /// then rewritten.
        /// </summary>
        private void CheckUFolder(EntityBase doc, bool addDefaultForward, Chief chief, int entityIsn, ICollection<UserEvent> result, DeloExport.UserFolder folder)
        {
            // Key made of a constant service string, the chief Id, the folder Id and the card ISN.
            string userStr = string.Format("Service#{0};Chief#{1};FOLDER#{2};DOC#{3}", "MOBILE1C-HIEF-SUBS-BIT1-M1FOR1DELO96", chief.Id, folder.Id, entityIsn);
            var folderItems = _iDeloApi.LoadCustomStorage(userStr);
            // Entries have the form "ISN#type", for example "1234#1". int.Parse throws on an entry
            // that does not split into two numbers.
            var docIds =
                        folderItems.Select(
                            docIdKindPair => docIdKindPair.Split(new[] { '#' }, 2))
                            .ToDictionary(pair => int.Parse(pair[0]), pair => int.Parse(pair[1]));

            // The card is new to this folder when its ISN is not a key of the parsed entries. An
            // empty storage entry makes every card new.
            bool documentIsNew = !docIds.ContainsKey(entityIsn);

            // The folder owner is loaded to be the author of any forward event.
            USER_CL_Entity user = (USER_CL_Entity)_iDeloApi.Load(new USER_CL_Ref(folder.UserId));
            if (documentIsNew)
            {
                // Add forward that document from this folder has been added
                if (addDefaultForward && Notifies.All(item => item.Chief.Id != chief.Id))
                {
                    // Only folders of type Forwards produce an event. For any other type only a
                    // debug line is written, and the card is still recorded below.
                    if (folder.FolderType == Common.DAL.FolderType.Forwards)
                    {
                        CheckFolderAddForward(doc, true, chief, entityIsn, user, result, true);
                    }
                    else
                    {
                        Logger.Debug("ISN: " + _isn + "; folders==null");
                    }
                }
            }

            // Projects are stored with the KIND_DOC_SPEC code.
            var kind = doc is DOC_RC_Entity ? (doc as DOC_RC_Entity).KIND_DOC : KIND_DOC.KIND_DOC_SPEC;
            
            // The entry is overwritten with just this card, for example "1234#1" for an incoming
            // document with ISN 1234.
            var documents = new Dictionary<int, int>
                                {
                                    { entityIsn, GetDocumentTypeID(kind) }
                                };
            var ids = documents
                .Select(curPair => curPair.Key.ToString(CultureInfo.InvariantCulture) + "#" + curPair.Value.ToString(CultureInfo.InvariantCulture)).
                ToList();
            
            _iDeloApi.SaveCustomStorage(userStr, ids, _entity.Ref);
        }

        /// <summary>
        /// Adds a synthetic forward event when the card newly appears in a chief's folder, default
        /// forwards are requested, and the chief has no notification yet in this run. It uses
        /// ISN_FORWARD and SubEntityIsn -1, the time of the call, and ForwardType.Project for
        /// projects or Folder for documents.
        /// </summary>
        private void CheckFolderAddForward(EntityBase doc, bool addDefaultForward, Chief chief, int entityIsn, USER_CL_Entity user, ICollection<UserEvent> result, bool docAdded)
        {
            var department = DeloApiHelper.GetDepartment(chief, _iDeloApi);
            var xDoc = doc as DOC_RC_Entity;
            var prj = doc as PRJ_RC_Entity;
            if (docAdded)
            {
                if (addDefaultForward && Notifies.All(item => item.Chief.Id != chief.Id))
                {
                    // EntityNum is taken from the document, or from the project when the card is
                    // not a document.
                    result.Add(new UserEvent
                               {
                                   EventDate = DateTime.Now,
                                   RCEntity = doc,
                                   SubEntity = new FORWARD_Entity() { ISN_FORWARD = -1, ISN_DOC = entityIsn },
                                   Author = user,
                                   UserDepartment = department,
                                   EntityIsn = entityIsn,
                                   EntityNum = xDoc == null ? prj.FREE_NUM : xDoc.FREE_NUM,
                                   ForwardType = xDoc == null ? ForwardType.Project : ForwardType.Folder,
                                   SubEntityIsn = -1
                               });
                }
            }
        }

        /// <summary>
        /// For each version of the project batch except the newest, builds visa and sign events
        /// marked Finished and withdrawn, so chiefs who got earlier versions can receive finished
        /// notices. They use their own controllers dictionary.
        /// </summary>
        private void LoadFinishedEventsForProjectVersions(PRJ_RC_Entity prj, List<REF_UFOLDER_Entity> uFolders)
        {
            var controllers = new Dictionary<Chief, IList<int>>();
            // Adding 1 makes an empty version list give a maximum of 1, so no version is
            // processed. Example: versions 1, 2 and 3 give a maximum of 3, so versions 1 and 2 are
            // loaded.
            int maxPrjVersion = prj.PRJ_VERSION_List.Select(prjVersionEntity => prjVersionEntity.PRJ_VERSION).Concat(new[] { 1 }).Max();
            foreach (PRJ_VERSION_Entity prjVersion in prj.PRJ_VERSION_List.Where(v => v.PRJ_VERSION < maxPrjVersion))
            {
                var prjV = (PRJ_RC_Entity)_iDeloApi.Load(prjVersion.PRJ_RC_Ref);
                // For visas only unanswered entries (REP_DATE null) are taken; for signs all
                // entries are taken.
                var visas = LoadVisaSignEvents(prjV, (int)VisaKind.Visa, true, true);
                foreach (var @event in visas)
                    @event.Finished = true;
                LoadReceivers(EventType.Visa, visas, prjV, uFolders, null, controllers, null);
                var signs = LoadVisaSignEvents(prjV, (int)VisaKind.Sign, false, true);
                foreach (var @event in signs)
                    @event.Finished = true;
                LoadReceivers(EventType.Sign, signs, prjV, uFolders, null, controllers, null);
            }
        }

        /// <summary>
        /// Runs the project stages in this order: older versions of the batch, current visas and
        /// signs, withdrawal of visas and signs that have disappeared, then folder events. Each
        /// stage passes its events to LoadReceivers.
        /// </summary>
        private void LoadProjectReceivers(PRJ_RC_Entity prj, bool addDefaultForward)
        {
            Logger.Debug("ISN: " + _isn + "; Project entity: " + prj.FREE_NUM + "(" + prj.PRJ_DATE + ")");
            SettingsHelper.WriteInfoLog(_settings, this, Logger, _dic, "Обработка проекта РК: " + prj.ISN_PRJ_BATCH);

            List<REF_UFOLDER_Entity> uFolders = null;
            if (_chiefs.Any(c => (c.UseFolders) && (c.FolderBase == FolderBase.DELO)))
                uFolders = DeloApiHelper.GetDocumentUfolderRefs(_iDeloApi, _isn.ToString());

            // Only a later version (PRJ_VERSION above 1) whose batch head is a different card has
            // older versions to finish. The batch head is loaded because its PRJ_VERSION_List
            // lists all versions.
            if (prj.PRJ_VERSION > 1 && prj.ISN_PRJ_BATCH != 0 && prj.ISN_PRJ_BATCH != prj.ISN_PRJ)
            {
                var prjBatch = (PRJ_RC_Entity)_iDeloApi.Load(new PRJ_RC_Ref(prj.ISN_PRJ_BATCH));
                LoadFinishedEventsForProjectVersions(prjBatch, uFolders);
            }

            // LoadVisaSignEvents filters by KIND. The real event type is given here to
            // LoadReceivers, because CreateUserEvent treats Visa and Sign in one case.
            var eventVisas = LoadVisaSignEvents(prj, (int)VisaKind.Visa, false, false);
            var controllers = new Dictionary<Chief, IList<int>>();
            LoadReceivers(EventType.Visa, eventVisas, prj, uFolders, null, controllers, null);

            var eventSigns = LoadVisaSignEvents(prj, (int)VisaKind.Sign, false, false);
            LoadReceivers(EventType.Sign, eventSigns, prj, uFolders, null, controllers, null);

            // The project's earlier parcels are read in their own session.
            using (var session = NHibernateHelper.OpenSession())
            {
                // получаем список адресатов, которым ушли РК для виз/подписей (согласно sent_parcels)
                var parcels = new ParcelRepository().GetParcelsByEntityId(prj.ISN_PRJ, session).ToList();
                // A sub-entity with any finished or withdrawn parcel is left out for every
                // addressee.
                var finichedParcels = parcels.Where(p => p.WithdrawNotification || p.FinishedNotification).ToList();

                // Open parcels remain whose visa or sign ISN is no longer in the project's
                // PRJ_VISA_SIGN_List, meaning entries removed from the project.
                var visaSignParcels = parcels.Where(p => !p.WithdrawNotification && !p.FinishedNotification &&  
                                                        finichedParcels.All(fp => fp.NotifyItem.Event.SubEntityIsn != p.NotifyItem.Event.SubEntityIsn) &&
                                                        prj.PRJ_VISA_SIGN_List.All(v => v.ISN_PRJ_VISA_SIGN != p.NotifyItem.Event.SubEntityIsn)).ToList();

                var repository = new UserRepository();

                if (visaSignParcels.Count > 0)
                {
                    try
                    {

                        var chiefs = new List<Chief>();
                        var emails = new List<string>();

                        // все рук-ли, которым были отправлены визы или подписи
                        foreach (var parcel in visaSignParcels)
                        {
                            // Each addressee is looked up once. Chiefs are found by email in the
                            // database and kept once per Id.
                            if (!emails.Contains(parcel.ParcelIdentifier.Adressee))
                            {
                                emails.Add(parcel.ParcelIdentifier.Adressee);
                                var chief = repository.GetChiefByEmail(parcel.ParcelIdentifier.Adressee, session);
                                if (chief != null && chiefs.All(c => c.Id != chief.Id))
                                    chiefs.Add(chief);
                            }
                        }

                        // A parcel is kept only if it is addressed to the main email of a chief
                        // found above.
                        visaSignParcels = visaSignParcels.Where(p => chiefs.Any(c => c.Email == p.ParcelIdentifier.Adressee)).ToList();

                        Logger.Debug("Parcels to withdraw (PRJ): " + visaSignParcels.Count);
                        // визы отзываются
                        var visas = visaSignParcels.Where(p => p.NotifyItem.EventType == EventType.Visa).ToList();
                        // Each removed visa gets a placeholder entry with the parcel's ISN,
                        // REP_DATE set to now and no RECEIVE_DATE, so CreateUserEvent marks it
                        // Finished and Withdraw. The department comes from the chief Id, so no
                        // PERSON_Ref is needed.
                        if (visas.Count > 0)
                        {
                            LoadReceivers(EventType.Visa, visas.Select(p =>
                            {
                                var chief = chiefs.FirstOrDefault(c => c.Email == p.ParcelIdentifier.Adressee);
                                return chief == null ? null : CreateUserEvent(EventType.Visa,
                                                                              new PRJ_VISA_SIGN_Entity
                                                                                  {
                                                                                      ISN_PRJ_VISA_SIGN = p.NotifyItem.Event.SubEntityIsn,
                                                                                      NOTE = "",
                                                                                      ISN_VISA_TYPE = (int) VisaType.WithFroms,
                                                                                      RECEIVE_DATE = null,
                                                                                      REP_DATE = DateTime.Now
                                                                                  }, prj, null, false, false, false,
                                                                              DeloApiHelper.GetDepartmentById(
                                                                                  _iDeloApi, chief.Id), null, true);
                            }).ToList(), prj, uFolders, null, controllers, null);
                        }

                        // подписи отзываются

                        var signs = visaSignParcels.Where(p => p.NotifyItem.EventType == EventType.Sign).ToList();
                        if (signs.Count > 0)
                        {
                            // Signs are built through the shared Visa and Sign case of
                            // CreateUserEvent and loaded under EventType.Sign.
                            LoadReceivers(EventType.Sign, signs.Select(p =>
                            {
                                var chief = chiefs.FirstOrDefault(c => c.Email == p.ParcelIdentifier.Adressee);
                                return chief == null ? null : CreateUserEvent(EventType.Visa,
                                                                              new PRJ_VISA_SIGN_Entity
                                                                                  {
                                                                                      ISN_PRJ_VISA_SIGN = p.NotifyItem.Event.SubEntityIsn,
                                                                                      NOTE = "",
                                                                                      RECEIVE_DATE = null,
                                                                                      REP_DATE = DateTime.Now
                                                                                  }, prj, null, false, false, false,
                                                                              DeloApiHelper.GetDepartmentById(
                                                                                  _iDeloApi, chief.Id), null, true);
                            }).ToList(), prj, uFolders, null, controllers, null);
                        }

                        
                    }
                    catch (Exception exc)
                    {
                        // Errors in the withdrawal block are logged and swallowed, so the folder
                        // stage still runs. Folder errors, by contrast, are rethrown.
                        Logger.Error(exc.Message, exc);
                    }

                }
            }
            
            List<UserEvent> docEvents = null;

            // A null from CheckDocumentFolders, which happens when the settings are not
            // RequestCreateSettings, is handled by the check below.
            try
            {
                docEvents = CheckDocumentFolders(prj, uFolders, addDefaultForward);
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);
                throw;
            }

            if (docEvents != null && docEvents.Count > 0)
            {
                LoadReceivers(EventType.Forward, docEvents, prj, uFolders, null, controllers, null);
            }
        }

        /// <summary>
        /// Builds one event per visa or sign entry of the given KIND. With unfinishedOnly set, only
        /// entries with no REP_DATE are used; withdraw is passed through. Entries whose department
        /// cannot be resolved are dropped.
        /// </summary>
        private List<UserEvent> LoadVisaSignEvents(PRJ_RC_Entity prj, int kind, bool unfinishedOnly, bool withdraw)
        {
            var events = prj.PRJ_VISA_SIGN_List.Where(f => f.KIND == kind && (!unfinishedOnly || f.REP_DATE == null)).Select(
                    f => CreateUserEvent(EventType.Visa, f, prj, null, false, false, false, null, null, withdraw)).Where(f => f != null).ToList();
            return events;
        }

        /// <summary>
        /// A script is compiled once per process for its library folder: every later call with the
        /// same folder and code gets the same results, so no further in-memory assembly is loaded.
        /// </summary>
        public static CompilerResults CompileAdditionalLibrary(string dllPath, string codeData)
        {
            lock (CompiledScriptsLock)
            {
                // The key joins the folder and the script text with a newline, so the same script
                // with another library folder compiles again. The lock is held during compilation,
                // so concurrent callers wait instead of compiling twice.
                string scriptKey = dllPath + "\n" + codeData;
                CompilerResults results;
                if (!CompiledScripts.TryGetValue(scriptKey, out results))
                    CompiledScripts[scriptKey] = results = CompileLibrary(dllPath, codeData);
                return results;
            }
        }

        /// <summary>
        /// Compiles the script into an in-memory library that references system.dll,
        /// system.data.dll, mscorlib.dll and every .dll directly inside dllPath. Subfolders are not
        /// searched, and a missing folder adds no references.
        /// </summary>
        private static CompilerResults CompileLibrary(string dllPath, string codeData)
        {
            var provider = CodeDomProvider.CreateProvider("CSharp");
            var compParams = new CompilerParameters
                                 {
                                     GenerateInMemory = true,
                                     GenerateExecutable = false
                                 };
            compParams.ReferencedAssemblies.Add("system.dll");
            compParams.ReferencedAssemblies.Add("system.data.dll");
            compParams.ReferencedAssemblies.Add("mscorlib.dll");
            if (Directory.Exists(dllPath))
            {
                foreach (var dll in Directory.GetFiles(dllPath, "*.dll"))
                {
                    compParams.ReferencedAssemblies.Add(dll);
                }
            }
            var results =
                provider.CompileAssemblyFromSource(compParams, new[] { codeData });
            // Each entry is logged. CompilerErrors holds warnings as well as errors, so any entry
            // makes this method return null.
            if (results.Errors.Count > 0)
            {
                foreach (CompilerError item in results.Errors)
                {
                    Logger.Error(item.ErrorText);
                }
            }
            if ((results.Errors != null) && results.Errors.Count != 0)
                return null;
            return results;
        }

        /// <summary>
        /// True when a DOC_FOLDER_ITEM search for this resolution with FOLDER_KIND "5" returns at
        /// least one row. LoadReceivers uses it to hold back new ResProject events.
        /// </summary>
        protected bool IsInWork(int isnResolution)
        {
            var args = new SearchArguments("$Result", "DOC_FOLDER_ITEM");
            args.AppendCriterion("DOC_FOLDER_ITEM.DOC_FOLDER_ITEM.ISN_RESOLUTION", isnResolution.ToString(CultureInfo.InvariantCulture));
            args.AppendCriterion("DOC_FOLDER_ITEM.FOLDER.FOLDER_KIND", "5");
            return _iDeloApi.Search(ref args).Count > 0;
        }

        protected bool IsRead(int isnResolution, int userId)
        {
            var args = new SearchArguments("$Result", "DOC_FOLDER_ITEM");
            args.AppendCriterion("DOC_FOLDER_ITEM.DOC_FOLDER_ITEM.ISN_RESOLUTION", isnResolution.ToString(CultureInfo.InvariantCulture));
            args.AppendCriterion("DOC_FOLDER_ITEM.FOLDER.FOLDER_KIND", "5");
            return _iDeloApi.Search(ref args).Count > 0;
        }

        /// <summary>
        /// Builds one event for the given type and returns null when no recipient department can be
        /// found. LoadReceivers and the callers' filters skip these nulls. For Forward, forwardType
        /// decides what obj is: FORWARD_Entity for Forward, Folder and Project, RESOLUTION_Entity
        /// for Resolution, REF_SEND_Entity for Send, DOC_WHO_Entity for Who. EventDate is always
        /// the time of the call.
        /// </summary>
        public UserEvent CreateUserEvent(EventType eventType, object obj, EntityBase rcEntity,
            IEnumerable<UserEvent> previousEvents, bool control, bool forController, bool forResposible,
            DEPARTMENT_Entity department, ForwardType? forwardType, bool withdraw)
        {
            DEPARTMENT_Entity forwardDepartment;
            switch (eventType)
            {
                case EventType.Forward:
                    switch (forwardType.GetValueOrDefault())
                    {
                        case ForwardType.Forward:
                        case ForwardType.Folder:
                        case ForwardType.Project:
                            var forwardEntity = (FORWARD_Entity)obj;
                            // A given department overrides the forward's addressee.
                            forwardDepartment = department ?? (DEPARTMENT_Entity)_iDeloApi.Load(forwardEntity.ADRESAT_Ref);
                            if (forwardDepartment == null)
                                return null;
                            // EntityIsn and EntityNum are 0 and empty unless rcEntity is a
                            // document. Skip is set when any earlier event targets the addressee
                            // DUE of the forward, even when another department was given.
                            UserEvent retForward = new UserEvent
                                       {
                                           UserDepartment = forwardDepartment,
                                           EventDate = DateTime.Now,
                                           RCEntity = rcEntity,
                                           SubEntity = forwardEntity,
                                           EntityIsn = rcEntity is DOC_RC_Entity ? (rcEntity as DOC_RC_Entity).ISN_DOC : 0,
                                           EntityNum = rcEntity is DOC_RC_Entity ? (rcEntity as DOC_RC_Entity).FREE_NUM : "",
                                           SubEntityIsn = forwardEntity.ISN_FORWARD,
                                           Author =
                                                   forwardEntity.ISN_USER == null
                                                       ? null
                                                       : (USER_CL_Entity) _iDeloApi.Load(new USER_CL_Ref(forwardEntity.ISN_USER.Value)),
                                           Finished = false,
                                           Skip =
                                                   previousEvents != null &&
                                                   previousEvents.Any(
                                                       evt => evt.UserDepartment.DUE == forwardEntity.ADRESAT_Ref.DUE)
                                       };
                            // forwardType has a value whenever this case is reached through a
                            // listed member, so the fallback to Forward applies only when it is
                            // null.
                            retForward.ForwardType = forwardType ?? ForwardType.Forward;
                            return retForward;
                        // Needs rcEntity to be a DOC_RC_Entity because of the cast, but RCEntity
                        // is set from the helper's own card. Author is loaded from INS_WHO only
                        // when the resolution has an author reference. Finished and Control are
                        // left at their defaults.
                        case ForwardType.Resolution:
                            var resolution = (RESOLUTION_Entity) obj;
                            var entity = (DOC_RC_Entity) rcEntity;
                            return new UserEvent
                                       {
                                           EventDate = DateTime.Now,
                                           RCEntity = _entity,
                                           SubEntity = resolution,
                                           Author =
                                                   resolution.AUTHOR_Ref == null
                                                       ? null
                                                       : resolution.INS_WHO != null
                                                             ? (USER_CL_Entity)
                                                               _iDeloApi.Load(new USER_CL_Ref(resolution.INS_WHO.Value))
                                                             : null,
                                           UserDepartment = department,
                                           EntityIsn = entity.ISN_DOC,
                                           EntityNum = entity.FREE_NUM,
                                           SubEntityIsn = resolution.ISN_RESOLUTION,
                                           ForwardType = ForwardType.Resolution
                                       };
                        case ForwardType.Send:
                            {
                                var sendEntity = (REF_SEND_Entity)obj;
                                // A mailing with neither a given department nor DEP_Ref yields no
                                // event.
                                if (department == null && sendEntity.DEP_Ref == null)
                                    return null;
                                forwardDepartment = department ??
                                                    (DEPARTMENT_Entity) _iDeloApi.Load(sendEntity.DEP_Ref);
                                Logger.Debug("SEND department: " + forwardDepartment);
                                if (forwardDepartment == null)
                                    return null;
                                // Skip compares earlier events with the mailing's DUE_DEP.
                                return new UserEvent
                                {
                                    UserDepartment = forwardDepartment,
                                    EventDate = DateTime.Now,
                                    RCEntity = rcEntity,
                                    SubEntity = sendEntity,
                                    EntityIsn = rcEntity is DOC_RC_Entity ? (rcEntity as DOC_RC_Entity).ISN_DOC : 0,
                                    EntityNum = rcEntity is DOC_RC_Entity ? (rcEntity as DOC_RC_Entity).FREE_NUM : "",
                                    SubEntityIsn = sendEntity.ISN_REF_SEND,
                                    Author =
                                            sendEntity.INS_WHO != null
                                                ? (USER_CL_Entity)
                                                  _iDeloApi.Load(new USER_CL_Ref(sendEntity.INS_WHO.Value))
                                                : null,
                                    Finished = false,
                                    Skip =
                                            previousEvents != null &&
                                            previousEvents.Any(
                                                evt => evt.UserDepartment.DUE == sendEntity.DUE_DEP),
                                    ForwardType = ForwardType.Send
                                };
                            }
                        case ForwardType.Who:
                            {
                                var whoEntity = (DOC_WHO_Entity)obj;
                                // Same rules as for mailings, using PERSON_Ref, ISN_DOC_WHO and
                                // DUE_PERSON.
                                if (department == null && whoEntity.PERSON_Ref == null)
                                    return null;
                                forwardDepartment = department ??
                                                    (DEPARTMENT_Entity) _iDeloApi.Load(whoEntity.PERSON_Ref);
                                Logger.Debug("WHO department: " + forwardDepartment);
                                if (forwardDepartment == null)
                                    return null;
                                return new UserEvent
                                {
                                    UserDepartment = forwardDepartment,
                                    EventDate = DateTime.Now,
                                    RCEntity = rcEntity,
                                    SubEntity = whoEntity,
                                    EntityIsn = rcEntity is DOC_RC_Entity ? (rcEntity as DOC_RC_Entity).ISN_DOC : 0,
                                    EntityNum = rcEntity is DOC_RC_Entity ? (rcEntity as DOC_RC_Entity).FREE_NUM : "",
                                    SubEntityIsn = whoEntity.ISN_DOC_WHO,
                                    Author =
                                            whoEntity.INS_WHO != null
                                                ? (USER_CL_Entity)
                                                  _iDeloApi.Load(new USER_CL_Ref(whoEntity.INS_WHO.Value))
                                                : null,
                                    Finished = false,
                                    Skip =
                                            previousEvents != null &&
                                            previousEvents.Any(
                                                evt => evt.UserDepartment.DUE == whoEntity.DUE_PERSON),
                                    ForwardType = ForwardType.Who
                                };
                            }
                    }
                    // Any forward type not listed above yields no event.
                    return null;
                case EventType.ResProject:
                    var resEntity = (RESOLUTION_Entity)obj;
                    Logger.Debug("forController: " + forController + "; forResposible: " + forResposible + "; department: " + department 
                        + ": resEntity.CONTROLLER_Ref: " + resEntity.CONTROLLER_Ref + "; control: " + control);
                    // Controller and responsible events are refused when the resolution is not
                    // controlled, or when there is neither a given department nor a controller.
                    // Example: forController true with control false gives null; control true with
                    // a given department continues.
                    var ctrl = ((forController || forResposible) && (department == null && resEntity.CONTROLLER_Ref == null || !control));
                    Logger.Debug("Ctrl: " + ctrl);
                    if (ctrl) return null;

                    // With no author, the given department is used. A plain event goes to the
                    // author's node department. A controller or responsible event uses the given
                    // department, or else the controller's. If that lookup finds nothing, the
                    // given department is used, which may still be null.
                    if (resEntity.AUTHOR_Ref == null)
                        forwardDepartment = department;
                    else
                        forwardDepartment = (forController == false && forResposible == false) ? GetUserDepartment(resEntity.AUTHOR_Ref) : department ?? GetUserDepartment(resEntity.CONTROLLER_Ref);

                    if (forwardDepartment == null)
                        forwardDepartment = department;

                    // A withdrawn event is always Finished. A plain event is Finished once
                    // FACT_DATE is set or the entity is a resolution. A controller or responsible
                    // event is Finished when CONTROL_STATE equals CsReg. Example: a resolution
                    // project with no FACT_DATE is not finished.
                    var eventFinished =
                        !withdraw ?
                        ((forController == false && forResposible == false) ? resEntity.FACT_DATE != null || resEntity.IsResolution : resEntity.CONTROL_STATE == (int) RKK.CsReg)
                        : true;
                    return new UserEvent
                               {
                                   UserDepartment = forwardDepartment,
                                   EventDate = DateTime.Now,
                                   RCEntity = rcEntity,
                                   SubEntity = resEntity,
                                   EntityIsn = rcEntity is DOC_RC_Entity ? (rcEntity as DOC_RC_Entity).ISN_DOC : 0,
                                   EntityNum = rcEntity is DOC_RC_Entity ? (rcEntity as DOC_RC_Entity).FREE_NUM : "",
                                   SubEntityIsn = resEntity.ISN_RESOLUTION,
                                   Author =
                                           resEntity.AUTHOR_Ref == null
                                               ? null
                                               : resEntity.INS_WHO != null ? (USER_CL_Entity)
                                            _iDeloApi.Load(new USER_CL_Ref(resEntity.INS_WHO.Value)) : null,
                                   ForwardType = ForwardType.Resolution,
                                   Finished = eventFinished,
                                   Control = control,
                                   ForController = forController,
                                   ForResponsible = forResposible,
                                   Skip = false,
                                   Withdraw = withdraw
                               };
                case EventType.Visa:
                case EventType.Sign:
                    var vsEntry = (PRJ_VISA_SIGN_Entity)obj;
                    // The department comes from the person on the visa or sign unless one is
                    // given.
                    forwardDepartment = department ?? GetUserDepartment(vsEntry.PERSON_Ref);
                    if (forwardDepartment == null)
                        return null;
                    // Finished when answered (REP_DATE set) or never received (RECEIVE_DATE null).
                    // Withdraw is also forced when never received. Example: RECEIVE_DATE null
                    // gives Finished true and Withdraw true.
                    var visaSign = new UserEvent
                               {
                                   UserDepartment = forwardDepartment,
                                   EventDate = DateTime.Now,
                                   RCEntity = rcEntity,
                                   SubEntity = vsEntry,
                                   EntityIsn = rcEntity is PRJ_RC_Entity ? (rcEntity as PRJ_RC_Entity).ISN_PRJ : 0,
                                   EntityNum = rcEntity is PRJ_RC_Entity ? (rcEntity as PRJ_RC_Entity).FREE_NUM : "",
                                   SubEntityIsn = vsEntry.ISN_PRJ_VISA_SIGN,
                                   Finished = (vsEntry.REP_DATE != null || vsEntry.RECEIVE_DATE == null),
                                   Withdraw = withdraw || vsEntry.RECEIVE_DATE == null,
                                   Skip = false,
                               };
                    // A failed author load leaves Author null instead of dropping the event.
                    try
                    {
                        visaSign.Author = vsEntry.INS_WHO != null
                            ? (USER_CL_Entity)_iDeloApi.Load(new USER_CL_Ref(vsEntry.INS_WHO.Value))
                            : null;
                    }
                    catch (Exception)
                    {
                        visaSign.Author = null;
                    }
                    return visaSign;
            }
            return null;
        }

        /// <summary>
        /// Reads the chief's per-type switches. Resolution forwards are allowed when
        /// SendResolutionForwards is anything but None. Other forward types use ActionForward, and
        /// event types not listed are never enabled.
        /// </summary>
        protected static bool ActionEnabled(EventType eventType, ForwardType forwardType, Chief chief)
        {
            switch (eventType)
            {
                case EventType.Forward:
                    if (forwardType == ForwardType.Resolution)
                        return chief.SendResolutionForwards != ResolutionForwards.None;
                    return chief.ActionForward;
                case EventType.ResProject:
                    return chief.ActionResProject;
                case EventType.Visa:
                    return chief.ActionVisa;
                case EventType.Sign:
                    return chief.ActionSign;
            }
            return false;
        }

        /// <summary>
        /// For each event: find the chief; check the chief's switches and worker rule; compare with
        /// custom storage and earlier parcels to decide between a fresh send, a finished notice
        /// linked to the earlier parcel, or skipping; check folders, the script and the chief; then
        /// append a NotifyItem. When defaultChief is given it is used for every event instead of
        /// matching by department.
        /// </summary>
        protected void LoadReceivers(EventType eventType, List<UserEvent> userEvents,
            EntityBase entity, List<REF_UFOLDER_Entity> uFolders, List<DeloExport.UserFolder> folders, Dictionary<Chief, IList<int>> items, Chief defaultChief)
        {
            SettingsHelper.WriteInfoLog(_settings, this, Logger, _dic, "Пользовательское событие (тип  - \"{0}\",  количество - {1} шт.)",
                    EventHelper.GetDisplayName(eventType), userEvents.Count);
            
            foreach (UserEvent userEvent in userEvents)
            {
                // Null events from CreateUserEvent are skipped here.
                if (userEvent == null)
                {
                    continue;
                }
                bool sendFinished = false;
                try
                {
                    if (userEvent.UserDepartment == null)
                    {
                        Logger.Debug("ISN: " + _isn + "; Empty department in the event");
                        continue;
                    }

                    // Without a default chief, the chief whose Id equals the department's
                    // ISN_LCLASSIF is used. Events for departments without a configured chief are
                    // dropped.
                    var chief = defaultChief ?? _chiefs.FirstOrDefault(c => c != null && c.Id == userEvent.UserDepartment.ISN_LCLASSIF);

                    // Controlled events for a controller or responsible are dropped for chiefs who
                    // do not send control resolutions.
                    if (chief == null || (!chief.SendControlResolutions && userEvent.Control &&
                                     (userEvent.ForController == true || userEvent.ForResponsible == true)))
                    {
                        continue;
                    }
                    
                    // add original entityIsn to global list
                    IList<int> subEntities;
                    // Records the sub-entity ISN for this chief before the switch and validation
                    // checks, so skipped events are recorded too.
                    if (items.ContainsKey(chief))
                    {
                        subEntities = items[chief];
                    }
                    else
                    {
                        subEntities = new List<int>();
                        items.Add(chief, subEntities);
                    }
                    subEntities.Add(userEvent.SubEntityIsn);
                    items[chief] = subEntities;

                    if (ActionEnabled(eventType, userEvent.ForwardType, chief) == false)
                    {
                        SettingsHelper.WriteWarningLog(_settings, this, Logger, _dic, "У руководителя \"{0}\" не активировано событие \"{1}\"",
                            chief.Name, EventHelper.GetDisplayName(eventType));
                        continue;
                    }

                    // For chiefs who accept only forwards made by their workers, a forward whose
                    // author is not a worker or member of the chief's department is dropped.
                    if (eventType == EventType.Forward && chief.WorkerForwardsOnly && !ForwardedByWorker(userEvent, chief))
                    {
                        SettingsHelper.WriteWarningLog(_settings, this, Logger, _dic,
                            "Руководителю \"{0}\" документ отправлен на ознакомление лицом, не являющимся помощником \"{1}\"",
                            chief.Name, userEvent.Author);
                        continue;
                    }
                    
                    // The storage entry lists items already sent to this chief. entityStr formats
                    // the enum by name, for example
                    // "entity#1234;subentity#55;action_type#Forward".
                    var cachekeyBase = string.Format("Service#{0};chief#{1};sent_items",
                                                             "MOBILE1C-HIEF-SUBS-BIT1-M1FOR1DELO96", chief.Id);
                    var entityStr = string.Format("entity#{0};subentity#{1};action_type#{2}",
                                                  userEvent.EntityIsn,
                                                  userEvent.SubEntityIsn, eventType);
                    var itemsAdded = _iDeloApi.LoadCustomStorage(cachekeyBase);
                    
                    var parcelRepository = new ParcelRepository();
                    using (var session = NHibernateHelper.OpenSession())
                    {
                        var parcels = parcelRepository.GetParcelsByEntityIds(userEvent.EntityIsn,
                                                                             userEvent.SubEntityIsn, session);

                        // Controlled events for a controller or responsible start with
                        // sendFinished true. They skip the already-sent block below and go
                        // straight on as sends.
                        bool control = userEvent.Control &&
                                       ((userEvent.ForController != null && userEvent.ForController == true) ||
                                        (userEvent.ForResponsible != null && userEvent.ForResponsible == true));
                        sendFinished = control;
                        // control is reused to mean "for controller or responsible". In that case
                        // parcels of Forward type also count as earlier sends of this event.
                        control = userEvent.ForController == true || userEvent.ForResponsible == true;
                        
                        if (!sendFinished)
                        {
                            IList<Parcel> parcelsList = null;
                            Logger.Debug("ISN: " + _isn + "; userEvent.ForController: " + userEvent.ForController);
                            Logger.Debug("ISN: " + _isn + "; userEvent.ForResponsible: " + userEvent.ForResponsible);
                            // Earlier parcels count only when they have a notification of the
                            // matching type and were sent to this chief's email or recorded under
                            // this chief's Id.
                            if (parcels != null)
                                parcelsList = parcels.Where(p => p != null && p.NotifyItem != null
                                        && (p.NotifyItem.EventType == eventType || (control && p.NotifyItem.EventType == EventType.Forward))
                                        && (p.ParcelIdentifier.Adressee == chief.Email
                                            || (p.NotifyItem.Chief != null && p.NotifyItem.Chief.Id == chief.Id))).ToList();
                            // An event listed in storage or with a matching parcel was already
                            // sent. It is sent again only as a finished notice; otherwise the loop
                            // moves on.
                            Logger.Debug("ISN: " + _isn + "; sentParcels: " + (parcelsList == null ? "-" : parcelsList.Count.ToString()));
                            // Если РКК уже посылался или решение № только что отзывается с вердиктом Исполнен
                            if (itemsAdded.Contains(entityStr) || (parcels != null && parcelsList != null && parcelsList.Count > 0))
                            {
                                Logger.Debug("ISN: " + _isn + "; SendFinishedNotification: " + _settings.SendFinishedNotification);
                                Logger.Debug("ISN: " + _isn + "; userEvent.Finished: " + userEvent.Finished);
                                Logger.Debug("ISN: " + _isn + "; userEvent.Withdraw: " + userEvent.Withdraw);
                                Logger.Debug("ISN: " + _isn + "; userEvent.Control: " + userEvent.Control);
                                Logger.Debug("ISN: " + _isn + "; Event already sent");

                                try
                                {
                                    // A finished notice is possible only while every matching
                                    // parcel is still open: before Withdrawn, not Finished and
                                    // without a finished notice.
                                    if (userEvent != null && parcelsList != null && 
                                            parcelsList.Where(p => p != null && p.ParcelIdentifier != null).All(p => p.State < ParcelState.Withdrawn && p.State != ParcelState.Finished && !p.FinishedNotification)
                                       )
                                    {
                                        // The first parcel's key becomes ParentKey, and its Read
                                        // flag is copied.
                                        var p = parcelsList.FirstOrDefault(d => d != null && d.ParcelIdentifier != null);
                                        userEvent.ParentKey = p.ParcelIdentifier.Key;
                                        userEvent.Read = p != null && p.Read;

                                        if (!string.IsNullOrEmpty(userEvent.ParentKey))
                                        {
                                            // Проверка что запрос доставлен
                                            var httpOutDir = SettingsHelper.GetHttpOutDir(_settings);
                                            // If the HTTP outbox holds a folder for this chief's
                                            // email and the parent key, and that folder has
                                            // Email.qry, the key of the stored request replaces
                                            // ParentKey.
                                            var httpParcelDir = Path.Combine(httpOutDir, chief.Email); // Email и LOGIN должны быть идентичными
                                            httpParcelDir = Path.Combine(httpParcelDir, userEvent.ParentKey);
                                            if (Directory.Exists(httpParcelDir)) // запрос изначально передается именно через Http
                                            {
                                                var requestFilePath = Path.Combine(httpParcelDir, "Email.qry");
                                                if (File.Exists(requestFilePath))
                                                {
                                                    var request = Serializer.DeserializeFromFile<Request>(requestFilePath);
                                                    userEvent.ParentKey = request.Key;
                                                }
                                            }
                                        }
                                        // Example: an event sent earlier under key K becomes
                                        // finished, SendFinishedNotification is on and K is known,
                                        // so sendFinished is true and the event goes on as a
                                        // finished notice linked to K.
                                        sendFinished = userEvent.Finished && (_settings.SendFinishedNotification && !string.IsNullOrEmpty(userEvent.ParentKey));
                                    }

                                }
                                catch (NullReferenceException ex)
                                {
                                    // A NullReferenceException in this block is logged and leaves
                                    // sendFinished false, so the event is skipped.
                                    Logger.Error(ex.Message, ex);
                                }

                                Logger.Debug("ISN: " + _isn + "; userEvent.ParentKey: " + userEvent.ParentKey);

                                if(!sendFinished) continue;
                            }
                        }
                    }
                    Logger.Debug("ISN: " + _isn + "; sendFinished: " + sendFinished);

                    // An event not sent before that is already finished needs no message and is
                    // dropped.
                    if (!sendFinished && userEvent.Finished && !itemsAdded.Contains(entityStr))
                    {
                        Logger.Debug("ISN: " + _isn + "; Event Finished");
                        continue;
                    }
                        
                    List<DeloExport.UserFolder> eventFolders = null;
                    try
                    {
                        // Folders given by the caller win. Otherwise they are loaded for this
                        // chief, and a lookup error drops the event unless it is a finished
                        // notice.
                        eventFolders = folders ?? GetDocumentFolders(chief, uFolders);
                    }
                    catch(Exception exc)
                    {
                        Logger.Error(exc.Message, exc);
                        if (!sendFinished) continue;
                    }

                    // The compiled script may reject new sends. Finished notices bypass it.
                    if (sendFinished == false && EntityIsReadyForSending(chief, eventFolders, userEvent, eventType) == false)
                    {
                        Logger.Debug("ISN: " + _isn + "; Skipping entity due to external reasons (Configure.cs)");
                        continue;
                    }

                    // New forwards to DELO-folder chiefs also need at least one folder of type
                    // Forwards.
                    if (sendFinished == false && chief.UseFolders && chief.FolderBase == FolderBase.DELO && eventType == EventType.Forward)
                    {
                        if (eventFolders == null)
                        {
                            Logger.Debug("ISN: " + _isn + "; eventFolders==null");
                            continue;
                        }
                        if (eventFolders.All(f => f.FolderType != Common.DAL.FolderType.Forwards))
                        {                            
                            Logger.Debug("ISN: " + _isn + "; no forward folders");
                            continue;
                        }
                    }
                    
                    // A failed chief validation is written to both logs and drops the event unless
                    // it is a finished notice.
                    var checker = new ChiefHelper(_iDeloApi);
                    if (checker.Validate(chief, eventType) == false && sendFinished == false)
                    {
                        var errorString = string.Join("\r\n", checker.Errors.ToArray());
                        SettingsHelper.WriteErrorLog(_settings, this, Logger, _dic, errorString, null);
                        Briraria.Delo96.WF.Services.Logger.Instance.Error(errorString);
                        continue;
                    }

                    // The author is matched among the chief's workers by classifier. Without a
                    // match, CollisionUsers comes from UserUtils below.
                    var author = userEvent.Author == null
                        ? null
                        : chief.Workers.FirstOrDefault(w => w.Id == userEvent.Author.ISN_LCLASSIF);

                    // Where CheckSupport811 is true, a new ResProject event is held back until
                    // IsInWork finds the resolution.
                    if (sendFinished == false && eventType == EventType.ResProject && DeloApiHelper.CheckSupport811(_iDeloApi))
                    {
                        if (!IsInWork(((RESOLUTION_Entity)userEvent.SubEntity).ISN_RESOLUTION))
                        {
                            SettingsHelper.WriteInfoLog(_settings, this, Logger, _dic, "Резолюция отсутствует в папке \"На рассмотрении\".");
                            continue;
                        }
                    }
                    
                    Logger.Debug("ISN: " + _isn + "; adding notifications");
                    Logger.Debug("ISN: " + _isn + "; chief: " + chief);
                    Logger.Debug("ISN: " + _isn + "; chief user: " + checker.ChiefUser);
                    Logger.Debug("ISN: " + _isn + "; author: " + author);
                    // A notification is added only when checker.ChiefUser is set.
                    if (checker.ChiefUser != null)
                    {
                        Notifies.Add(new NotifyItem
                                         {
                                             Chief = chief,
                                             ChiefUserId = checker.ChiefUser.ISN_LCLASSIF,
                                             ChiefUser = checker.ChiefUser,
                                             CollisionUsers = author != null
                                                                  ? new List<User>{author.ToUser()} 
                                                                  : UserUtils.GetCollisionUsers(chief),
                                             EventType = eventType,
                                             Event = userEvent,
                                             Completed = false,
                                             UserFolders = eventFolders,
                                             Finished = userEvent.Finished,
                                             Control = userEvent.Control
                                         });
                    }
                }
                catch (Exception ex)
                {
                    // Any other error is logged and rethrown, which stops the remaining events of
                    // this batch and the rest of the extraction.
                    Logger.Error(ex.Message, ex);
                    throw;
                }
            }

            Logger.Debug("ISN: " + _isn + "; Notifies count: " + Notifies.Count);
        }

        /// <summary>
        /// Loads the department. Returns null when the result is not a DEPARTMENT_Entity, the
        /// department itself when IS_NODE is 1, and otherwise the first department whose
        /// ISN_HIGH_NODE equals its ISN_NODE and whose POST_H is 1, or null.
        /// </summary>
        protected DEPARTMENT_Entity GetUserDepartment(DEPARTMENT_Ref depRef)
        {
            var department = _iDeloApi.Load(depRef);
            if (!(department is DEPARTMENT_Entity))
                return null;
            var currentDepartment = (DEPARTMENT_Entity)department;
            if (currentDepartment.IS_NODE == 1)
                return currentDepartment;
            var listFields = new SearchArguments {Result = "DEPARTMENT"};
            listFields.AppendCriterion("DEPARTMENT.DEPARTMENT.ISN_HIGH_NODE", currentDepartment.ISN_NODE.ToString(CultureInfo.InvariantCulture));
            listFields.AppendCriterion("DEPARTMENT.DEPARTMENT.POST_H", "1");
            return _iDeloApi.Search(ref listFields).Cast<DEPARTMENT_Entity>().FirstOrDefault();
        }

        /// <summary>
        /// Finds every resolution whose ISN_REF_DOC is this document. The search runs once here,
        /// and the Cast is enumerated again by each later query.
        /// </summary>
        protected IEnumerable<RESOLUTION_Entity> LoadResolutions(DOC_RC_Entity doc)
        {
            var args = new SearchArguments {Result = "RESOLUTION"};
            args.AppendCriterion("RESOLUTION.RESOLUTION.ISN_REF_DOC", doc.ISN_DOC.ToString(CultureInfo.InvariantCulture));
            var listItems = _iDeloApi.Search(ref args)
                                            .Cast<RESOLUTION_Entity>();
            return listItems;
        }

        /// <summary>
        /// Returns the card's own forward list without a query.
        /// </summary>
        protected IEnumerable<FORWARD_Entity> LoadForwards(DOC_RC_Entity doc)
        {
            return doc.FORWARD_List;
        }

        /// <summary>
        /// Turns the document's mailings into Send events. A mailing needs DEP_Ref, DUE_DEP and
        /// SEND_DATE. It is dropped when any forward goes to the same DUE, or when an event for
        /// that DUE was already added. When CreateUserEvent returns null for a mailing, its DUE is
        /// not recorded, so a later mailing to the same DUE is still tried.
        /// </summary>
        protected List<UserEvent> LoadAddresseeForwards(DOC_RC_Entity doc, IEnumerable<FORWARD_Entity> forwards)
        {
            var result = new List<UserEvent>();
            if (doc.REF_SEND_List != null)
            {
                Logger.Debug("doc.REF_SEND_List: " + doc.REF_SEND_List.Count);
                result.AddRange(doc.REF_SEND_List.Where(snd =>
                                                            {
                                                                if (snd.DEP_Ref != null && snd.DUE_DEP != null
                                                                    && snd.SEND_DATE != null)
                                                                {
                                                                    if (forwards != null)
                                                                    {
                                                                        if (forwards.All(f => f.DUE_ADRESAT != snd.DUE_DEP))
                                                                        {
                                                                            // AddRange inserts each event as the sequence yields
                                                                            // it, so result grows while this filter runs and a
                                                                            // DUE already added is not added again.
                                                                            return result.All(e => e.UserDepartment.DUE != snd.DUE_DEP);
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        return result.All(e => e.UserDepartment.DUE != snd.DUE_DEP);
                                                                    }
                                                                }
                                                                // Mailings without a department, DUE or send date,
                                                                // and mailings already covered by a forward, end
                                                                // here.
                                                                return false;
                                                            }).Select(snd => CreateUserEvent(EventType.Forward, snd, doc, null,
                                                                                             false, false, false, null, ForwardType.Send, false)).Where(e => e != null));
            }

            return result;
        }

        /// <summary>
        /// Returns true when the author's classifier belongs to a user of any worker's department.
        /// If none matches, it checks the users of the chief's own department. Example: an author
        /// in a worker's department gives true, and an author in an unrelated department gives
        /// false.
        /// </summary>
        protected bool ForwardedByWorker(UserEvent userEvent, Chief chief)
        {
            // A forward with no author is not counted as forwarded by a worker.
            if (userEvent.Author == null)
                return false;
            var usrISN = userEvent.Author.ISN_LCLASSIF;
            bool forwarded = false;

            // Workers without a department are skipped. The first match ends the loop.
            foreach (var worker in chief.Workers)
            {
                DEPARTMENT_Entity dpt = DeloApiHelper.GetDepartment(worker, _iDeloApi);
                if (dpt == null)
                    continue;
                List<USER_CL_Entity> users = DeloApiHelper.GetUsers(_iDeloApi, dpt);
                if (!users.All(u => u.ISN_LCLASSIF != usrISN))
                {
                    forwarded = true;
                    break;
                }
            }

            if (!forwarded)
            {
                DEPARTMENT_Entity dpt = DeloApiHelper.GetDepartment(chief, _iDeloApi);
                if (dpt != null)
                {
                    List<USER_CL_Entity> users = DeloApiHelper.GetUsers(_iDeloApi, dpt);
                    forwarded = users.Any(u => u.ISN_LCLASSIF == usrISN);
                }
            }
            
            return forwarded;
        }

        /// <summary>
        /// On the first call, reads Configure.cs from StorageDir and compiles it with the dll
        /// folder. It then calls the public method EventBeforeExport of the first type in the
        /// compiled assembly and returns its bool. No script, a failed compile or a missing method
        /// all count as ready.
        /// </summary>
        protected bool EntityIsReadyForSending(Chief chief, IList<DeloExport.UserFolder> folders, UserEvent userEvent, EventType eventType)
        {
            if (!_compilationPerformed)
            {
                string codeFile = Path.Combine(_settings.StorageDir, "Configure.cs");
                string codeData = "";
                var dllPath = Path.Combine(_settings.StorageDir, "dll");
                Logger.Debug("ISN: " + _isn + "; CODE file: " + codeFile);
                if (File.Exists(codeFile))
                {
                    try
                    {
                        // The file is read as Windows-1251. A read error is logged and leaves the
                        // text empty, which means no compile.
                        using (var reader = new StreamReader(codeFile, Encoding.GetEncoding(1251)))
                        {
                            codeData = reader.ReadToEnd();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex.Message, ex);
                    }
                }
                if (!"".Equals(codeData))
                    _compilerResults = CompileAdditionalLibrary(dllPath, codeData);

                _compilationPerformed = true;
            }

            // Library is not loaded
            if (_compilerResults == null)
                return true;

            // getting library functions
            var resultTypes = _compilerResults.CompiledAssembly.GetTypes();
            // GetMethod finds only public methods. Invoke is called with a null target, so the
            // method must be static and must return bool.
            var method = resultTypes[0].GetMethod("EventBeforeExport");
            // method is not implemented
            if (method == null)
                return true;

            // Arguments are built by parameter type, so the script may declare them in any order.
            // For ref entity parameters the value is passed and any change is not read back. A
            // parameter of an unlisted type adds no argument, so the list is shorter and Invoke
            // throws.
            var parameters = method.GetParameters();
            var paramList = new List<object>();
            foreach (var param in parameters)
            {
                // For a document card, a PRJ_RC_Entity parameter receives null, and for a project
                // card a DOC_RC_Entity parameter receives null.
                if (param.ParameterType == typeof (PRJ_RC_Entity) || param.ParameterType == typeof (PRJ_RC_Entity).MakeByRefType())
                    paramList.Add((_entity as PRJ_RC_Entity));

                if (param.ParameterType == typeof (DOC_RC_Entity) || param.ParameterType == typeof (DOC_RC_Entity).MakeByRefType())
                    paramList.Add((_entity as DOC_RC_Entity));

                if (param.ParameterType == typeof (EntityBase) || param.ParameterType == typeof (EntityBase).MakeByRefType())
                    paramList.Add(_entity);

                if (param.ParameterType == typeof (RequestCreateSettings))
                    paramList.Add(_settings);

                if (param.ParameterType == typeof (Chief))
                    paramList.Add(chief);

                if (param.ParameterType == typeof (IDeloApi))
                    paramList.Add(_iDeloApi);

                if (param.ParameterType == typeof (UserEvent))
                    paramList.Add(userEvent);

                if (param.ParameterType == typeof(EventType))
                    paramList.Add(eventType);

                // GetDocumentFolders returns null for a chief who does not use folders. The
                // string[] argument is then empty and the folder-list argument is null.
                if (param.ParameterType == typeof (string[]))
                    paramList.Add(folders == null ? new string[0] : folders.Select(f => f.Name).ToArray());

                if (param.ParameterType == typeof (IList<DeloExport.UserFolder>))
                    paramList.Add(folders);
            }

            // A false result makes LoadReceivers skip the event as not ready.
            return (bool) method.Invoke(null, paramList.ToArray());
        }
    }
}
