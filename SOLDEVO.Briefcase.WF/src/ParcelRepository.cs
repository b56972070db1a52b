/*
 * Reads and writes parcels, their work-queue entries (ParcelTask), collisions and statistics
 * records through NHibernate criteria queries. Most methods use a session the caller owns, while
 * the overloads without one open and dispose their own through NHibernateHelper. Saving a parcel
 * takes two steps: the parcel is committed in one serializable transaction, then a second
 * transaction creates, updates or removes its ParcelTask according to the parcel state, and both
 * steps share one retry counter. The send and convert queries read ParcelTask first and then load
 * the matching parcels, while the paged list methods return arrays sized to the full match count
 * with only the requested page filled. The methods that open their own transactions log and roll
 * back on failure instead of rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using NHibernate;
using NHibernate.Criterion;
using System.Data;
using SOLDEVO.Briefcase.WF.Types.Events;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.Common.AdditionalTypes;


namespace SOLDEVO.Briefcase.WF
{
    /// <summary>
    /// Keeps no per-instance state beyond the static logger, so separate instances behave the same.
    /// </summary>
    public class ParcelRepository
    {

        private static readonly ILog Logger = LogManager.GetLogger(typeof(ParcelRepository));

        #region Parcel

        /// <summary>
        /// Opens a short-lived session for one save and disposes it once both phases have committed
        /// or given up.
        /// </summary>
        public void SaveParcel(Parcel parcel)
        {
            using (ISession session = NHibernateHelper.OpenSession())
            {
                SaveParcel(parcel, session);
            }
        }

        /// <summary>
        /// Starts the retry counter at zero and asks for both the parcel phase and the task phase;
        /// the private overload clears each flag as its phase commits.
        /// </summary>
        public void SaveParcel(Parcel parcel, ISession session)
        {
            int attemts = 0;
            bool saveParcel = true;
            bool saveTask = true;

            SaveParcel(parcel, session, ref attemts, ref saveParcel, ref saveTask);
        }

        /// <summary>
        /// Runs the two phases and retries by calling itself, passing the counter and flags by
        /// reference so a retry skips any phase that already committed. The counter is shared, so
        /// at most five failures in total are absorbed across both phases: two parcel failures
        /// followed by success leave attemts at 2, and the task phase then gets three tries
        /// (failures raise it to 3, 4 and 5) before it stops.
        /// </summary>
        private void SaveParcel(Parcel parcel, ISession session, ref int attemts, ref bool saveParcel, ref bool saveTask) {

            Logger.Debug("saveParcel: " + saveParcel);

            // Clearing on every entry, including each retry, drops whatever a failed flush left in
            // the first-level cache, so the next SaveOrUpdate starts from an empty session; it
            // also detaches anything the caller had loaded into a shared session.
            session.Clear();

            // A null parcel is ignored after the clear: nothing is saved and no task entry is
            // touched.
            if (parcel == null)
            {
                return;
            }

            if (saveParcel)
            {
                using (ITransaction tx = session.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        // A chief whose User_Id is Guid.Empty is swapped for the result of
                        // GetChiefByEmail with the same email before the save; a lookup that
                        // throws leaves the parcel with no chief rather than failing the save.
                        if (parcel.NotifyItem != null && parcel.NotifyItem.Chief != null && parcel.NotifyItem.Chief.User_Id == Guid.Empty)
                        {
                            try
                            {
                                UserRepository repo = new UserRepository();
                                parcel.NotifyItem.Chief = repo.GetChiefByEmail(parcel.NotifyItem.Chief.Email, session);
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(ex.Message, ex);
                                parcel.NotifyItem.Chief = null;
                            }
                        }

                        Logger.Debug("Saving parcel: " + parcel.ParcelIdentifier.Key);

                        session.SaveOrUpdate((object)parcel);
                        tx.Commit();
                        // Clearing the flag here means a retry triggered later by the task phase
                        // does not save the parcel again.
                        saveParcel = false;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex.Message, ex);
                        // Each failure counts toward the shared limit of five.
                        attemts++;
                        try
                        {
                            // A failing rollback is swallowed so the retry decision below still
                            // runs.
                            tx.Rollback();
                        }
                        catch { }

                        // Below five failures the whole method is re-entered, which clears the
                        // session and retries the parcel phase. On the fifth failure it returns,
                        // and the task phase never runs because the parcel was not committed.
                        if (attemts < 5)
                        {
                            SaveParcel(parcel, session, ref attemts, ref saveParcel, ref saveTask);
                            return;
                        }
                        else
                        {
                            return;
                        }
                    }
                }
            }

            if (saveTask)
            {
                using (ITransaction tx = session.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        // Extracted and Ready parcels get a queue entry carrying the parcel's
                        // identifier, priority and state; the entry uses the parcel's own
                        // identifier as its key.
                        if (parcel.State == ParcelState.Extracted || parcel.State == ParcelState.Ready)
                        {
                            ParcelTask task = new ParcelTask()
                            {
                                ParcelIdentifier = parcel.ParcelIdentifier,
                                Priority = parcel.Priority,
                                State = parcel.State
                            };

                            session.SaveOrUpdate(task);
                        }

                        // For Ready, the entry is loaded by the parcel identifier and set to
                        // Ready, with a new entry built if none is found, so the entry ends in
                        // Ready state either way.
                        if (parcel.State == ParcelState.Ready)
                        {
                            ParcelTask toChange = session.Get<ParcelTask>(parcel.ParcelIdentifier);
                            if (toChange == null)
                            {
                                toChange = new ParcelTask()
                                {
                                    ParcelIdentifier = parcel.ParcelIdentifier,
                                    Priority = parcel.Priority
                                };
                            }

                            toChange.State = ParcelState.Ready;
                            session.SaveOrUpdate(toChange);
                        }

                        // Relies on the numeric order of ParcelState: Sent and every state
                        // declared after it remove the queue entry, so such parcels are no longer
                        // returned by GetParcelsToConvert or GetParcelsToSend, which both read
                        // ParcelTask.
                        if (parcel.State >= ParcelState.Sent)
                        {
                            ParcelTask toDelte = session.Get<ParcelTask>(parcel.ParcelIdentifier);
                            if (toDelte != null)
                            {
                                session.Delete(toDelte);
                            }
                        }

                        tx.Commit();
                        saveTask = false;
                    }
                    catch (Exception ex)
                    {
                        attemts++;
                        Logger.Error(ex.Message, ex);

                        try
                        {
                            tx.Rollback();
                        }
                        catch { }

                        // A retry from here goes straight to the task phase because saveParcel is
                        // already false; after the fifth failure the method simply returns.
                        if (attemts < 5)
                        {
                            SaveParcel(parcel, session, ref attemts, ref saveParcel, ref saveTask);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clearing first lets the given instance be deleted without colliding with another copy of
        /// the same row already held by the session. Errors are logged and rolled back, not
        /// rethrown.
        /// </summary>
        public void DeleteParcel(Parcel parcel, ISession session)
        {
            session.Clear();
            using (ITransaction tx = session.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    session.Delete((object)parcel);
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message, ex);
                    try
                    {
                        tx.Rollback();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Builds the composite identifier from key and addressee and loads by it; Get returns null
        /// when no row matches.
        /// </summary>
        public Parcel GetParcel(string key, string adressee, ISession session)
        {
            ParcelIdentifier id = new ParcelIdentifier()
            {
                Key = key,
                Adressee = adressee
            };
            return session.Get<Parcel>(id);
        }

        public ParcelTask GetParcelTask(ParcelIdentifier id, ISession session)
        {
            return session.Get<ParcelTask>(id);
        }

        /// <summary>
        /// Only schedules the delete; there is no transaction or flush here, so the row is removed
        /// only when the caller's session flushes or commits.
        /// </summary>
        public void DeleteParcelTask(ParcelTask task, ISession session)
        {
            session.Delete(task);
        }

        /// <summary>
        /// Returns every parcel whose notify-item event carries both the given entity id and
        /// sub-entity id.
        /// </summary>
        public IEnumerable<Parcel> GetParcelsByEntityIds(int entityIsn, int subentityIsn, ISession session)
        {
            return session.CreateCriteria(typeof(Parcel))
                                    .Add(Restrictions.Eq("NotifyItem.Event.EntityIsn", entityIsn))
                                    .Add(Restrictions.Eq("NotifyItem.Event.SubEntityIsn", subentityIsn))
                                    .List<Parcel>();
        }

        public IEnumerable<Parcel> GetParcelsByEntityId(int entityIsn, ISession session)
        {
            return session.CreateCriteria(typeof(Parcel))
                                    .Add(Restrictions.Eq("NotifyItem.Event.EntityIsn", entityIsn))
                                    .List<Parcel>();
        }

        public IEnumerable<Parcel> GetParcelsByKey(string key, ISession session)
        {
            return session.CreateCriteria(typeof(Parcel))
                                    .Add(Restrictions.Eq("ParcelIdentifier.Key", key))
                                    .List<Parcel>();
        }

        /// <summary>
        /// The key must be a GUID string, since new Guid throws FormatException otherwise. All
        /// parcels with that ParentId are loaded, then the first whose addressee equals adressee is
        /// returned, or null if none does.
        /// </summary>
        public Parcel GetParcelsByParentId(string key, string adressee, ISession session)
        {
            return session.CreateCriteria(typeof(Parcel))
                                    .Add(Restrictions.Eq("ParentId", new Guid(key)))
                                    .List<Parcel>()
                                    .FirstOrDefault(p=>p.ParcelIdentifier.Adressee==adressee);
        }

        /// <summary>
        /// Runs the query in its own session, which is disposed on return; List has already
        /// materialised the results by then.
        /// </summary>
        public IEnumerable<Parcel> GetParcelsByEntityIds(int entityIsn, int subentityIsn)
        {
            using (ISession session = NHibernateHelper.OpenSession())
            {
                return session.CreateCriteria(typeof(Parcel))
                                        .Add(Restrictions.Eq("NotifyItem.Event.EntityIsn", entityIsn))
                                        .Add(Restrictions.Eq("NotifyItem.Event.SubEntityIsn", subentityIsn))
                                        .List<Parcel>();
            }
        }


        public IEnumerable<Parcel> GetParcels(ISession session)
        {
            return session.QueryOver<Parcel>()
                .List();
        }


        /// <summary>
        /// Reads the parcel's own state rather than the task table and ignores priority, unlike the
        /// overload that takes a session.
        /// </summary>
        public IEnumerable<Parcel> GetParcelsToConvert()
        {
            using (ISession session = NHibernateHelper.OpenSession())
            {
                return session.CreateCriteria(typeof(Parcel))
                         .Add(Restrictions.Eq("State", ParcelState.Extracted))
                         .List<Parcel>();
            }
        }

        /// <summary>
        /// Works in two steps: the identifiers of Extracted task entries with the given priority
        /// are projected out of ParcelTask, then the parcels are loaded with one OR of identifier
        /// equalities. The parcel's own state is not rechecked, so the task entry decides what
        /// counts as waiting to convert.
        /// </summary>
        public IEnumerable<Parcel> GetParcelsToConvert(ISession session, bool priority)
        {
            var ids = session.CreateCriteria(typeof(ParcelTask))
                        .Add(Restrictions.Eq("State", ParcelState.Extracted))
                        .Add(Restrictions.Eq("Priority", priority))
                        .SetProjection(Projections.Property("ParcelIdentifier"))
                        .List<ParcelIdentifier>().ToArray();

            // With no task entries an empty list is returned, without building an empty
            // disjunction or querying Parcel.
            if (ids.Length == 0)
            {
                return new List<Parcel>();
            }

            Disjunction or = Restrictions.Disjunction();
            foreach (ParcelIdentifier pid in ids)
            {
                or.Add(Restrictions.Eq("ParcelIdentifier", pid));
            }

            return session.CreateCriteria(typeof(Parcel))
                        .Add(or)
                        .List<Parcel>();
        }

        /// <summary>
        /// Same two-step lookup as GetParcelsToConvert, but for task entries in Ready state.
        /// </summary>
        public IEnumerable<Parcel> GetParcelsToSend(ISession session, bool priority)
        {
            var ids = session.CreateCriteria(typeof(ParcelTask))
                        .Add(Restrictions.Eq("State", ParcelState.Ready))
                        .Add(Restrictions.Eq("Priority", priority))
                        .SetProjection(Projections.Property("ParcelIdentifier"))
                        .List<ParcelIdentifier>().ToArray();

            if (ids.Length == 0)
            {
                return new List<Parcel>();
            }

            Disjunction or = Restrictions.Disjunction();
            foreach (ParcelIdentifier pid in ids)
            {
                or.Add(Restrictions.Eq("ParcelIdentifier", pid));
            }

            return session.CreateCriteria(typeof(Parcel))
                        .Add(or)
                        .List<Parcel>();
        }

        /// <summary>
        /// Matches only parcels exactly in Sent state for the addressee; the overload below accepts
        /// a list of states.
        /// </summary>
        public IEnumerable<Parcel> GetAvailableParcels(string adressee, ISession session)
        {
            return session.CreateCriteria(typeof(Parcel))
                              .Add(Restrictions.Eq("ParcelIdentifier.Adressee", adressee))
                              .Add(Restrictions.Eq("State", ParcelState.Sent))
                              .List<Parcel>();
        }

        /// <summary>
        /// Restrictions.In matches a parcel in any state of the array.
        /// </summary>
        public IEnumerable<Parcel> GetAvailableParcels(string adressee, ParcelState[] states, ISession session)
        {
            return session.CreateCriteria(typeof(Parcel))
                              .Add(Restrictions.Eq("ParcelIdentifier.Adressee", adressee))
                              .Add(Restrictions.In("State", states))
                              .List<Parcel>();
        }

        public IEnumerable<Parcel> GetChiefParcels(Chief chief, ISession session)
        {
            return session.CreateCriteria(typeof(Parcel))
                     .Add(Restrictions.Eq("NotifyItem.Chief", chief))
                     .List<Parcel>();
        }

        /// <summary>
        /// Sizes the result to the full filtered count from GetNonDeletedParcelsCount and writes
        /// the requested page at its absolute position, leaving every other slot null. For example,
        /// 25 matches with skip 10 and count 10 give an array of 25 with parcels in slots 10 to 19.
        /// The count query applies the same addressee, state and filter restrictions as this one.
        /// </summary>
        public IEnumerable<Parcel> GetNonDeletedParcels(string adressee, int count, int skip, ISession session, Dictionary<string, string> filters)
        {
            Parcel[] retVal = new Parcel[GetNonDeletedParcelsCount(adressee, session, filters)];

            ICriteria criteria = session.CreateCriteria(typeof(Parcel))
                                    .Add(Restrictions.Eq("ParcelIdentifier.Adressee", adressee))
                                    .Add(Restrictions.Le("State", ParcelState.Archived));
            criteria = ApplyParcelCriteria(criteria, filters);

            IList<Parcel> parcels = criteria.SetFirstResult(skip)
                            .SetMaxResults(count)
                            .AddOrder(new Order("NotifyItem.Event.EventDate", false))
                            .List<Parcel>();

            // Stops early when the page holds fewer rows than count, as on the last page.
            for (int i = 0; i < count; i++)
            {
                if (parcels.Count <= i)
                {
                    break;
                }

                retVal[i + skip] = parcels[i];
            }

            return retVal;
        }

        public IEnumerable<Parcel> GetNonDeletedParcels(string adressee, ISession session)
        {
            return session.CreateCriteria(typeof(Parcel))
                    .Add(Restrictions.Eq("ParcelIdentifier.Adressee", adressee))
                    .Add(Restrictions.Le("State", ParcelState.Archived))
                    .AddOrder(new Order("NotifyItem.Event.EventDate", false))
                    .List<Parcel>();
        }

        /// <summary>
        /// Adds one restriction for each recognised key whose value is not empty; unknown keys are
        /// ignored and a null dictionary leaves the criteria unchanged. Numeric filters go through
        /// int.Parse, so a non-numeric value throws FormatException.
        /// </summary>
        private ICriteria ApplyParcelCriteria(ICriteria criteria, Dictionary<string, string> filters)
        {
            if (filters == null)
            {
                return criteria;
            }

            foreach (var filter in filters)
            {
                if (!string.IsNullOrEmpty(filter.Value))
                {
                    switch (filter.Key)
                    {
                        case "AuthorId":
                            criteria = criteria.Add(Restrictions.Eq("NotifyItem.Event.AuthorId", int.Parse(filter.Value)));
                            break;
                        case "State":
                            // A value of -1 adds no state restriction.
                            if (filter.Value != "-1")
                            {
                                criteria = criteria.Add(Restrictions.Eq("State", (ParcelState)int.Parse(filter.Value)));
                            }
                            break;
                        case "Key":
                            // MatchMode.Anywhere makes this a substring match on the key.
                            criteria = criteria.Add(Restrictions.Like("ParcelIdentifier.Key", filter.Value, MatchMode.Anywhere));
                            break;
                        case "EventType":
                            // As with State, -1 adds no restriction.
                            if (filter.Value != "-1")
                            {
                                criteria = criteria.Add(Restrictions.Eq("NotifyItem.EventType", (EventType)int.Parse(filter.Value)));
                            }
                            break;
                        case "EventDate":
                            // The filter covers the whole calendar day of the parsed value: any
                            // time part is dropped and the range runs from 00:00:00 to 23:59:59
                            // inclusive.
                            DateTime date = DateTime.Parse(filter.Value);
                            criteria = criteria.Add(Restrictions.Between("NotifyItem.Event.EventDate", new DateTime(date.Year, date.Month, date.Day), new DateTime(date.Year, date.Month, date.Day, 23, 59, 59)));
                            break;
                        case "EntityIsn":
                            criteria = criteria.Add(Restrictions.Eq("NotifyItem.Event.EntityIsn", int.Parse(filter.Value)));
                            break;
                        case "SubEntityIsn":
                            criteria = criteria.Add(Restrictions.Eq("NotifyItem.Event.SubEntityIsn", int.Parse(filter.Value)));
                            break;
                        case "EntityNum":
                            criteria = criteria.Add(Restrictions.Like("NotifyItem.Event.EntityNum", filter.Value, MatchMode.Anywhere));
                            break;
                        default:
                            break;
                    }
                }
            }

            return criteria;
        }

        /// <summary>
        /// Counts rows by the Key part of the identifier under the same restrictions
        /// GetNonDeletedParcels uses, so the page array it sizes matches the filtered total.
        /// </summary>
        public int GetNonDeletedParcelsCount(string adressee, ISession session, Dictionary<string, string> filters)
        {
            ICriteria criteria = session.CreateCriteria(typeof(Parcel))
                        .Add(Restrictions.Eq("ParcelIdentifier.Adressee", adressee))
                        .Add(Restrictions.Le("State", ParcelState.Archived));
            criteria = ApplyParcelCriteria(criteria, filters);

            return criteria
            .SetProjection(Projections.Count("ParcelIdentifier.Key"))
            .UniqueResult<int>();
        }

        /// <summary>
        /// Returns collisions whose state is Extracted.
        /// </summary>
        public IEnumerable<Collision> GetCollisionsToSend(ISession session)
        {
            return session.CreateCriteria(typeof(Collision))
                .Add(Restrictions.Eq("State", ParcelState.Extracted))
                .List<Collision>();
        }

        #endregion

        #region CommonDB

        /// <summary>
        /// Save treats the object as new; failures are logged and rolled back and the caller gets
        /// no signal.
        /// </summary>
        public void SaveObject(IPersistent persistent)
        {
            using (ISession session = NHibernateHelper.OpenSession())
            {
                using (ITransaction tx = session.BeginTransaction(System.Data.IsolationLevel.Serializable))
                {
                    try
                    {
                        session.Save(persistent);
                        tx.Commit();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex.Message, ex);

                        try
                        {
                            tx.Rollback();
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Same as the overload above but inside the caller's session, which stays open afterwards.
        /// </summary>
        public void SaveObject(IPersistent persistent, ISession session)
        {
            using (ITransaction tx = session.BeginTransaction(System.Data.IsolationLevel.Serializable))
            {
                try
                {
                    session.Save(persistent);
                    tx.Commit();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message, ex);

                    try
                    {
                        tx.Rollback();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// A missing collision is not an error: the transaction still commits with nothing deleted.
        /// </summary>
        public void DeleteCollision(string id)
        {
            using (ISession session = NHibernateHelper.OpenSession())
            {
                using (ITransaction tx = session.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        Collision collision = GetCollision(id, session);
                        if (collision != null)
                        {
                            session.Delete(collision);
                        }
                        tx.Commit();

                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex.Message, ex);

                        try
                        {
                            tx.Rollback();
                        }
                        catch { }
                    }
                }
            }
        }

        public Collision GetCollision(string id, ISession session)
        {
            return session.Get<Collision>(id);
        }

        #endregion

        #region Statistics

        /// <summary>
        /// Counts distinct entity ids among the user's Sent records in the inclusive date range
        /// that are either not finished notifications or are inquiry answers. The count projection
        /// comes back as a list, and Sum unwraps it, giving 0 for an empty list.
        /// </summary>
        public int GetSentStatistics(User user, DateTime startDate, DateTime endDate, ISession session)
        {
            int retVal = session.CreateCriteria(typeof(StatisticsRecord))
                .Add(Restrictions.Eq("User", user))
                .Add(Restrictions.Eq("State", ParcelState.Sent))
                .Add(Restrictions.Or(
                        Restrictions.Eq("FinishedNotification", false),
                        Restrictions.Eq("InquiryAnswer", true)
                    ))
                .Add(Restrictions.Between("EventDate", startDate, endDate))
                .SetProjection(Projections.CountDistinct("EntityIsn"))
                .List<int>().Sum();

            return retVal;
        }

        /// <summary>
        /// A null bound leaves that side of the range open; given bounds are inclusive.
        /// </summary>
        public IEnumerable<StatisticsRecord> GetSentStatisticRecords(User user, DateTime? startDate, DateTime? endDate, ISession session)
        {
            ICriteria crit = session.CreateCriteria(typeof(StatisticsRecord))
                                        .Add(Restrictions.Eq("User", user));

            if (startDate.HasValue)
            {
                crit = crit.Add(Restrictions.Ge("EventDate", startDate));
            }

            if (endDate.HasValue)
            {
                crit = crit.Add(Restrictions.Le("EventDate", endDate));
            }

            return crit.List<StatisticsRecord>();
        }

        /// <summary>
        /// Walks the tree level by level: each call loads all children of the given nodes in one
        /// query, appends the leaves (IsNode false) to deps and recurses on the child nodes. Nodes
        /// found here are not added themselves, and a null or empty nodes list ends the recursion.
        /// For example, node A with child node B and leaf C, where B has leaf D, adds C on the
        /// first call and D on the second.
        /// </summary>
        private void AddChildDepartmens(List<Department> deps, List<Department> nodes, ISession session)
        {
            if (nodes != null && nodes.Count > 0)
            {
                var newDeps = session.CreateCriteria<Department>()
                    .Add(Restrictions.In("Parent", nodes.ToArray()))
                    .List<Department>();

                deps.AddRange(newDeps.Where(d => !d.IsNode));

                var newNodes = newDeps.Where(d => d.IsNode).ToList();

                AddChildDepartmens(deps, newNodes, session);
            }
        }

        /// <summary>
        /// Counts chiefs in the given departments, with a null list meaning no department
        /// restriction. Each non-empty filter becomes a substring Like on the property named by its
        /// key, so keys must be valid Chief property paths. The returned list of counts is summed,
        /// giving 0 when it is empty.
        /// </summary>
        public int GetChiefsCount(IList<Department> departments, ISession session, Dictionary<string, string> filters)
        {
            ICriteria criteria = session.CreateCriteria(typeof(Chief))
                 .SetProjection(Projections.Property("User_Id"));

            if (departments != null)
            {
                criteria = criteria.Add(Restrictions.In("Department", departments.ToArray()));
            }


            if (filters != null)
            {
                foreach (var filter in filters)
                {
                    if (!string.IsNullOrEmpty(filter.Value))
                    {
                        criteria = criteria.Add(Restrictions.Like(filter.Key, filter.Value, MatchMode.Anywhere));
                    }
                }
            }

            var res = criteria.SetProjection(Projections.RowCount())
              .List<int>();

            return res.Sum();
        }

        public IEnumerable<StatisticsData> GetChiefsStatistics(DateTime startDate, DateTime endDate, int? count, int? skip, Department department, string order, bool desc, ISession session, Dictionary<string, string> filters)
        {
            List<Department> departments = null;
            // A leaf department stands for itself; a node is replaced by its direct children, and
            // those that are nodes are expanded by AddChildDepartmens, so the list ends up holding
            // the direct children plus all leaf descendants below them. A null department applies
            // no department restriction.
            if (department != null)
            {
                departments = new List<Department>();
                if (department.IsNode)
                {
                    departments.AddRange(session.CreateCriteria<Department>()
                            .Add(Restrictions.Eq("Parent", department))
                            .List<Department>());
                }
                else
                {

                    departments.Add(department);
                }

                var nodes = departments.Where(node => node.IsNode).ToList();
                AddChildDepartmens(departments, nodes, session);
            }

            // The total from GetChiefsCount fixes the array length that the page is copied into.
            int totalCount = GetChiefsCount(departments, session, filters);
            StatisticsData[] retVal = new StatisticsData[totalCount];

            // The inner join drops records with no user. CreateCriteria returns the sub-criteria
            // for User, so restrictions added to it afterwards apply to the joined user.
            ICriteria criteria = session.CreateCriteria<StatisticsRecord>("Stat")
                                    .Add(Restrictions.Eq("State", ParcelState.Sent))
                                    .Add(Restrictions.Or(
                                            Restrictions.Eq("FinishedNotification", false),
                                            Restrictions.Eq("InquiryAnswer", true)))
                                    .Add(Restrictions.Between("EventDate", startDate, endDate))
                                    .CreateCriteria("User", "User", NHibernate.SqlCommand.JoinType.InnerJoin);

            // Each result row holds, in this order, user id, name, surname, email and the distinct
            // entity count; the copy loop below reads the columns by these positions.
            criteria = criteria.SetProjection(Projections.ProjectionList()
                                    .Add(Projections.GroupProperty("User.User_Id"), "UserId")
                                    .Add(Projections.GroupProperty("User.Name"), "Name")
                                    .Add(Projections.GroupProperty("User.Surname"), "Surname")
                                    .Add(Projections.GroupProperty("User.Email"), "Email")
                                    .Add(Projections.CountDistinct("Stat.EntityIsn"), "Stat"));

            if (departments != null)
            {
                criteria = criteria.Add(Restrictions.In("Department", departments.ToArray()));
            }

            // Filter keys are used as property names here and also on Chief in GetChiefsCount, so
            // a key must resolve in both queries.
            if (filters != null)
            {
                foreach (var filter in filters)
                {
                    if (!string.IsNullOrEmpty(filter.Value))
                    {
                        criteria = criteria.Add(Restrictions.Like(filter.Key, filter.Value, MatchMode.Anywhere));
                    }
                }
            }

            if (skip.HasValue)
            {
                criteria = criteria.SetFirstResult(skip.Value);
            }

            if (count.HasValue)
            {
                criteria = criteria.SetMaxResults(count.Value);
            }

            // With no order given the rows sort by Name; desc reverses either choice.
            if (string.IsNullOrEmpty(order))
                criteria = criteria.AddOrder(desc ? Order.Desc("Name") : Order.Asc("Name"));
            else
                criteria = criteria.AddOrder(desc ? Order.Desc(order) : Order.Asc(order));

            var stats = criteria.List();

            // Without count the loop runs up to totalCount, stopping once the returned rows run
            // out. Row i goes to slot i plus skip, so skip 20 with 10 rows fills slots 20 to 29.
            for (int i = 0; i < (count ?? totalCount); i++)
            {
                if (stats.Count <= i)
                {
                    break;
                }

                retVal[i + (skip ?? 0)] = new StatisticsData()
                {
                    UserId = (Guid)(((Object[])stats[i])[0]),
                    Name = (string)(((Object[])stats[i])[1]),
                    Surname = (string)(((Object[])stats[i])[2]),
                    Email = (string)(((Object[])stats[i])[3]),
                    Stat = (int)(((Object[])stats[i])[4])
                };
            }

            return retVal;
        }

        /// <summary>
        /// Unlike the parcel filters, each value goes to Like unchanged with no MatchMode and empty
        /// values are not skipped, so the caller must supply any wildcards.
        /// </summary>
        public int GetCollisionsCount(List<string> addressee, DateTime? startDate, DateTime? endDate, ISession session, Dictionary<string, string> filters)
        {
            ICriteria criteria = session.CreateCriteria<Collision>("Col")
                                    .Add(Restrictions.In("Adressee", addressee));

            if (startDate.HasValue)
            {
                criteria = criteria.Add(Restrictions.Ge("Changed", startDate));
            }

            if (endDate.HasValue)
            {
                criteria = criteria.Add(Restrictions.Le("Changed", endDate));
            }

            if (filters != null)
            {
                criteria = filters.Aggregate(criteria, (current, filter) => current.Add(Restrictions.Like(filter.Key, filter.Value)));
            }

            return criteria.SetProjection(Projections.Count("Id"))
                .UniqueResult<int>();
        }

        /// <summary>
        /// Builds the addressee set from the chief's email, every comma-separated entry of
        /// EmailCopies and MirrorEmails, and each worker's email; entries are not trimmed, so a
        /// space after a comma stays part of the address.
        /// </summary>
        public IEnumerable<Collision> GetChiefCollisions(Chief chief, DateTime? startDate, DateTime? endDate, int? count, int? skip, string order, bool desc, ISession session, Dictionary<string, string> filters)
        {
            List<string> mails = new List<string>() { chief.Email };
            if (!string.IsNullOrEmpty(chief.EmailCopies))
            {
                mails.AddRange(chief.EmailCopies.Split(','));
            }
            if (!string.IsNullOrEmpty(chief.MirrorEmails))
            {
                mails.AddRange(chief.MirrorEmails.Split(','));
            }

            mails.AddRange(chief.Workers.Select(w => w.Email));

            // Sizes the array with the same addressee, date and filter restrictions as the page
            // query below.
            int totalCount = GetCollisionsCount(mails, startDate, endDate, session, filters);
            Collision[] retVal = new Collision[totalCount];

            ICriteria criteria = session.CreateCriteria<Collision>("Col")
                                    .Add(Restrictions.In("Adressee", mails));

            if (startDate.HasValue)
            {
                criteria = criteria.Add(Restrictions.Ge("Changed", startDate));
            }

            if (endDate.HasValue)
            {
                criteria = criteria.Add(Restrictions.Le("Changed", endDate));
            }

            if (filters != null)
            {
                criteria = filters.Aggregate(criteria, (current, filter) => current.Add(Restrictions.Like(filter.Key, filter.Value)));
            }

            // A skip of 0 is handled like no skip; either way the page starts at slot 0.
            if (skip != null && skip != 0)
                criteria = criteria.SetFirstResult(skip.Value);

            if (count != null)
            {
                criteria = criteria.SetMaxResults(count.Value);
            }

            if (!string.IsNullOrEmpty(order))
            {
                if (desc) criteria = criteria.AddOrder(Order.Desc(order));
                else
                    criteria = criteria.AddOrder(Order.Asc(order));
            }
            else
            {
                // Without an explicit order the most recently changed collisions come first.
                criteria = criteria.AddOrder(Order.Desc("Changed"));
            }

            var cols = criteria.List<Collision>();

            // Copies the page into its absolute slots, the same way GetNonDeletedParcels does.
            for (int i = 0; i < (count ?? totalCount); i++)
            {
                if (cols.Count <= i)
                {
                    break;
                }
                retVal[i + (skip ?? 0)] = cols[i];
            }

            return retVal;
        }

        #endregion
    }
}
