/*
 * Collects pending work for one chief from the Delo API and turns it into user events grouped by
 * document. ExtractUserEvents clears the inherited notification list and looks up the chief's
 * department. It then runs one loader for each action the chief has enabled, in this order:
 * resolution projects, forwards, signatures and visas. Each loader filters the department's
 * records, loads the related document and builds events with CreateUserEvent. It groups those
 * events by document, works out the chief's folders for each document, and hands each group to
 * LoadReceivers with one items dictionary that every loader of the call shares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.WF.DeloExport;
using SOLDEVO.Briefcase.WF.Types.Events;
using Briraria.Delo.Common;
using Briraria.Delo.WF;
using Briraria.Delo96.Api.Entities;
using NHibernate.Linq;
using log4net;
using SOLDEVO.Briefcase.Common.AdditionalTypes;

namespace SOLDEVO.Briefcase.WF.Helpers
{
    /// <summary>
    /// Adds batch extraction on top of EventsHelper, using the Delo API handle and the install date
    /// given to the constructor for its queries and date cutoffs.
    /// </summary>
    public class BatchEventsHelper : EventsHelper
    {
        private readonly IDeloApi _iDeloApi;
        private readonly DateTime _installDate;
        private readonly BaseSettings _settings;
        private readonly Dictionary<string, object> _dic;

        /// <summary>
        /// Stores the dependencies as given, without checking them.
        /// </summary>
        public BatchEventsHelper(IDeloApi iDeloApi, DateTime installDate, BaseSettings settings, Dictionary<string, object> dic)
        {
            _iDeloApi = iDeloApi;
            _installDate = installDate;
            _settings = settings;
            _dic = dic;
        }

        private static readonly ILog Logger = LogManager.GetLogger(typeof(BatchEventsHelper));

        public void ExtractUserEvents(Chief chief, System.CodeDom.Compiler.CompilerResults cr, bool httpTransport)
        {
            Logger.Debug("Extracting events for " + chief);

            // Set to a new list at the start of each extraction, so Notifies no longer refers to
            // entries from a previous call.
            Notifies = new List<NotifyItem>();

            DEPARTMENT_Entity department = DeloApiHelper.GetDepartment(chief, _iDeloApi);

            // Created once per call and passed to every enabled loader, so they all hand the same
            // instance to LoadReceivers.
            Dictionary<Chief, IList<int>> items = new Dictionary<Chief, IList<int>>();

            // Each flag is checked on its own, so a chief with several actions enabled gets
            // several loaders in turn; with none enabled, only the department lookup happens.
            if (chief.ActionResProject)
            {
                LoadUserResolutions(chief, cr, department, items);
            }

            if (chief.ActionForward)
            {
                LoadUserForwards(chief, cr, department, items);
            }

            if (chief.ActionSign)
            {
                // Signatures and visas share one loader, and the event type decides which visa
                // records it keeps.
                LoadUserSigns(chief, cr, department, EventType.Sign, items);
            }

            if (chief.ActionVisa)
            {
                LoadUserSigns(chief, cr, department, EventType.Visa, items);
            }
        }

        private void LoadUserSigns(Chief chief, System.CodeDom.Compiler.CompilerResults cr, DEPARTMENT_Entity department, EventType eventType, Dictionary<Chief, IList<int>> items)
        {
            // KIND 1 is kept for Sign and KIND 2 for any other type, which is Visa here; records
            // with no RECEIVE_DATE are dropped, and no install-date cutoff is applied at this
            // point.
            var visas = DeloApiHelper.GetVisas(_iDeloApi, department).Where(v => v.KIND == (eventType == EventType.Sign ? 1 : 2) && v.RECEIVE_DATE != null).ToList();

            // Groups events by loaded document, so two visas whose loaded entities the dictionary
            // treats as one key end up in a single list holding two events.
            var tasks = new Dictionary<EntityBase, List<UserEvent>>();
            foreach (var visa in visas)
            {
                var document = _iDeloApi.Load(visa.PRJ_Ref);
                List<UserEvent> list;
                if (tasks.ContainsKey(document))
                {
                    list = tasks[document];
                }
                else
                {
                    list = new List<UserEvent>();
                    tasks.Add(document, list);
                }
                var ue = CreateUserEvent(eventType, visa, document, null, false, false, false, null, null, false);
                list.Add(ue);
                tasks[document] = list;
            }

            // Folders are computed once per document rather than once per event, and the whole
            // group of events goes to LoadReceivers together.
            foreach (var entityBase in tasks.Select(e => e.Key))
            {
                List<REF_UFOLDER_Entity> uFolders = null;
                // Folder references are fetched only when folders are document-based, which is
                // exactly when GetUserFolders takes its branch that reads uFolders.
                if (chief.UseFolders && chief.FolderBase != null && chief.FolderBase == FolderBase.Document)
                {
                    // The loaded entity is cast to PRJ_RC_Entity here, and its ISN_PRJ is passed
                    // as a string to key the folder lookup.
                    uFolders = DeloApiHelper.GetDocumentUfolderRefs(_iDeloApi, (entityBase as PRJ_RC_Entity).ISN_PRJ.ToString());
                }

                var folders = GetUserFolders(chief, uFolders, entityBase);

                LoadReceivers(eventType, tasks[entityBase], entityBase, uFolders, folders, items, chief);
            }
        }

        /// <summary>
        /// Returns null when the chief does not use folders or when the entity is neither
        /// PRJ_RC_Entity nor DOC_RC_Entity. If FolderBase is unset or is not Document, the entity's
        /// rubrics are mapped together with the chief. If it is Document, the caller's uFolders are
        /// resolved and mapped instead.
        /// </summary>
        private List<UserFolder> GetUserFolders(Chief chief, List<REF_UFOLDER_Entity> uFolders, EntityBase entity)
        {
            List<UserFolder> folders = null;

            if (chief.UseFolders)
            {
                if (entity is PRJ_RC_Entity)
                {
                    if (chief.FolderBase == null || chief.FolderBase != FolderBase.Document)
                    {
                        var rubrics = DeloApiHelper.GetProjectRubrics(_iDeloApi, entity as PRJ_RC_Entity, chief);

                        folders = rubrics.Select(f => DeloApiHelper.ToUserFolder(f, chief)).ToList();
                    }
                    else
                    {
                        folders = DeloApiHelper.GetDocumentUFolders(_iDeloApi, uFolders, chief).Select(f => DeloApiHelper.ToUserFolder(f)).ToList();
                    }
                }
                else if (entity is DOC_RC_Entity)
                {
                    if (chief.FolderBase == null || chief.FolderBase != FolderBase.Document)
                    {
                        var rubrics = DeloApiHelper.GetDocumentRubrics(_iDeloApi, entity as DOC_RC_Entity, chief);

                        folders = rubrics.Select(f => DeloApiHelper.ToUserFolder(f, chief)).ToList();
                    }
                    else
                    {
                        folders = DeloApiHelper.GetDocumentUFolders(_iDeloApi, uFolders, chief).Select(f => DeloApiHelper.ToUserFolder(f)).ToList();
                    }
                }
            }

            Logger.Debug("Document folders selected");

            return folders;
        }

        private void LoadUserForwards(Chief chief, System.CodeDom.Compiler.CompilerResults cr, DEPARTMENT_Entity department, Dictionary<Chief, IList<int>> items)
        {
            // Only forwards sent on or after the install date are taken, so earlier forwards
            // produce no events.
            var forwards = DeloApiHelper.GetForwards(_iDeloApi, department).Where(f => f.SEND_DATE >= _installDate).ToList();

            var tasks = new Dictionary<EntityBase, List<UserEvent>>();
            foreach (var forward in forwards)
            {
                var document = _iDeloApi.Load(forward.DOC_Ref);
                List<UserEvent> list;
                if (tasks.ContainsKey(document))
                {
                    list = tasks[document];
                }
                else
                {
                    list = new List<UserEvent>();
                    tasks.Add(document, list);
                }
                // Marked as ForwardType.Forward, with every other optional flag left off.
                var ue = CreateUserEvent(EventType.Forward, forward, document, null, false, false, false, null, ForwardType.Forward, false);
                list.Add(ue);
                tasks[document] = list;
            }

            foreach (var entityBase in tasks.Select(e => e.Key))
            {
                List<REF_UFOLDER_Entity> uFolders = null;
                if (chief.UseFolders && chief.FolderBase != null && chief.FolderBase == FolderBase.Document)
                {
                    // Here the entity is cast to DOC_RC_Entity, so ISN_DOC keys the lookup, where
                    // the signature loader uses ISN_PRJ.
                    uFolders = DeloApiHelper.GetDocumentUfolderRefs(_iDeloApi, (entityBase as DOC_RC_Entity).ISN_DOC.ToString());
                }

                var folders = GetUserFolders(chief, uFolders, entityBase);

                LoadReceivers(EventType.Forward, tasks[entityBase], entityBase, uFolders, folders, items, chief);
            }
        }

        private void LoadUserResolutions(Chief chief, System.CodeDom.Compiler.CompilerResults cr, DEPARTMENT_Entity department, Dictionary<Chief, IList<int>> items)
        {
            // Keeps only resolution projects inserted on or after the install date, and
            // chief.SendControlResolutions is passed into the query itself.
            var resolutions = DeloApiHelper.GetResolutions(_iDeloApi, department, chief.SendControlResolutions).Where(f => f.IsResProject && f.INS_DATE >= _installDate).ToList();

            var tasks = new Dictionary<EntityBase, List<UserEvent>>();
            foreach (var resolution in resolutions)
            {
                var document = _iDeloApi.Load(resolution.DOC_Ref);
                List<UserEvent> list;
                if (tasks.ContainsKey(document))
                {
                    list = tasks[document];
                }
                else
                {
                    list = new List<UserEvent>();
                    tasks.Add(document, list);
                }
                // The fifth argument is true when the resolution's DUE differs from the
                // department's. Two events are built per resolution: the first is always added,
                // while the second differs only in its sixth argument and may be null, so it is
                // added only when present.
                var ue = CreateUserEvent(EventType.ResProject, resolution, document, null, resolution.DUE != department.DUE, false, false, null, null, false);
                list.Add(ue);
                ue = CreateUserEvent(EventType.ResProject, resolution, document, null, resolution.DUE != department.DUE, true, false, null, null, false);
                if (ue != null)
                {
                    list.Add(ue);
                }
                tasks[document] = list;
            }

            foreach (var entityBase in tasks.Select(e => e.Key))
            {
                List<REF_UFOLDER_Entity> uFolders = null;
                if (chief.UseFolders && chief.FolderBase != null && chief.FolderBase == FolderBase.Document)
                {
                    uFolders = DeloApiHelper.GetDocumentUfolderRefs(_iDeloApi, (entityBase as DOC_RC_Entity).ISN_DOC.ToString());
                }

                var folders = GetUserFolders(chief, uFolders, entityBase);

                Logger.Debug("Document folders selected");

                // The group holds the events of every matching resolution on this document, which
                // can be up to two per resolution.
                LoadReceivers(EventType.ResProject, tasks[entityBase], entityBase, uFolders, folders, items, chief);
            }
        }
    }
}
