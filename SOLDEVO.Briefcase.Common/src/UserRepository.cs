/*
 * Wraps the application's database reads and writes in one class. Each method runs NHibernate
 * criteria, QueryOver or raw SQL on an ISession the caller passes in; a few overloads open and
 * dispose their own session through NHibernateHelper. Writes run in a Serializable transaction
 * that is committed on success; in most methods a failure is logged, the transaction is rolled
 * back, and no exception is rethrown. Many writers call session.Clear first, so entities the
 * caller loaded earlier in that session become detached. Chief, user and settings changes delete a
 * local Settings.xml cache that GetSettings rebuilds, and chief saves queue socket messages that
 * SaveMessage deduplicates before storing them.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using SOLDEVO.Briefcase.Common.DAL;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using NHibernate.Util;
using Projections = NHibernate.Criterion.Projections;
using Restrictions = NHibernate.Criterion.Restrictions;
using Task = SOLDEVO.Briefcase.Common.DAL.Task;
using System.Collections.Generic;
using System.Data;
using NHibernate.SqlCommand;
using log4net;

namespace SOLDEVO.Briefcase.Common
{
    /// <summary>
    /// Класс служб для работы с пользователями
    /// </summary>
    public class UserRepository
    {
        /// <summary>
        /// Логировщик системных сообщений
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(UserRepository));

        /// <summary>
        /// Удаляет локальный файл настроек общих (полученных с сервера)
        /// </summary>
        private void DeleteSettingsFile()
        {
            // The settings directory comes from NHibernateHelper. When that is null or empty, the
            // fixed fallback directory is used and created if missing. GetSettings uses the same
            // fallback, so both methods agree on where Settings.xml lives.
            var localDirPath = NHibernateHelper.GetSettingsPath();
            if (String.IsNullOrEmpty(localDirPath))
            {
                localDirPath = @"C:\Briefcase\Storage\Data";
                if (!System.IO.Directory.Exists(localDirPath))
                    System.IO.Directory.CreateDirectory(localDirPath);
            }

            // Deleting the cached Settings.xml forces the next GetSettings call to read the
            // database and write a fresh copy. A failed delete is only logged, so the old file can
            // keep serving until its ten-minute age limit in GetSettings runs out.
            var settingsFile = System.IO.Path.Combine(localDirPath, "Settings.xml");
            if (System.IO.File.Exists(settingsFile))
                try
                {
                    System.IO.File.Delete(settingsFile);
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                }
        }

        /// <summary>
        /// Синхронизация объекта с базой данных, если объекта нет в базе данных, то он будет добавлен, иначе обновлен
        /// </summary>
        /// <param name="persistent"></param>
        public void SaveObject(IPersistent persistent)
        {
            // A null object is ignored. This overload owns its session: it opens one, runs
            // SaveOrUpdate in a Serializable transaction and disposes the session. SaveOrUpdate
            // inserts a transient object and updates a detached one. The object is not attached to
            // any session when the method returns.
            if (persistent == null)
                return;

            using (var session = NHibernateHelper.OpenSession())
            {
                using (var transaction = session.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        session.SaveOrUpdate(persistent);
                        transaction.Commit();
                    }
                    catch (Exception e)
                    {
                        // The error is logged and a rollback is attempted, but nothing is
                        // rethrown, so callers see no exception. A rollback that itself throws is
                        // swallowed by the empty catch.
                        Logger.Error(e.Message, e);
                        try
                        {
                            transaction.Rollback();
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Синхронизация объекта с базой данных, если объекта нет в базе данных, то он будет добавлен, иначе обновлен
        /// </summary>
        /// <param name="persistent"></param>
        /// <param name="session"></param>
        public void SaveObject(IPersistent persistent, ISession session)
        {
            // Clear runs before the null check, so even a null argument evicts every entity the
            // caller loaded into this session. Clearing lets SaveOrUpdate attach the passed object
            // without meeting another instance with the same identifier already held by the
            // session.
            session.Clear();
            if (persistent == null)
                return;

            using (var transaction = session.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    session.SaveOrUpdate(persistent);
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Добавление объекта в базу данных 
        /// </summary>
        /// <param name="persistent"></param>
        /// <param name="session"></param>
        public void SaveNewObject(IPersistent persistent, ISession session)
        {
            // Save always treats the object as new and inserts it, whereas SaveObject chooses
            // between insert and update. As in SaveObject, the session is cleared even when the
            // argument is null.
            session.Clear();
            if (persistent == null)
                return;

            using (var transaction = session.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    session.Save(persistent);
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Finds a stored message that equals the given one on Receiver, Type, Text and Processed,
        /// and returns the first match or null. Sender, Priority, ParcelId and FilePart are not
        /// compared, so messages that differ only in those fields count as similar. The
        /// ReadUncommitted level lets the lookup also see rows that other transactions have not yet
        /// committed.
        /// </summary>
        public SocketMessage GetSimilarMessage(SocketMessage similarMessage, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                var criteria = session.CreateCriteria<SocketMessage>()
                           .Add(Restrictions.Eq("Receiver", similarMessage.Receiver))
                           .Add(Restrictions.Eq("Type", similarMessage.Type))
                           .Add(Restrictions.Eq("Text", similarMessage.Text))
                           .Add(Restrictions.Eq("Processed", similarMessage.Processed));
                var result = criteria.List<SocketMessage>().FirstOrDefault();
                return result;
            }
        }

        /// <summary>
        /// Добавление сообщения в базу данных для передачи адресату
        /// </summary>
        /// <param name="message"></param>
        /// <param name="session"></param>
        public void SaveMessage(SocketMessage message, ISession session)
        {
            // The message is logged before the null check. A null argument therefore produces a
            // debug entry with an empty value and then returns without saving.
            Logger.Debug("Mesasge: " + message);
            if (message == null)
                return;

            Logger.Debug("Mesasge processed: " + message.Processed);
            // An unprocessed message is stored only when no similar message exists, so a receiver
            // does not get the same notification twice. Processed messages skip this check. For
            // example, two unprocessed CHANGE/USERS messages for one receiver leave a single row.
            if (!message.Processed && GetSimilarMessage(message, session) != null)
                return;

            using (var transaction = session.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    // SaveOrUpdate handles both a newly built message and one loaded earlier whose
                    // fields were changed, in its own transaction. Failures are logged and
                    // swallowed.
                    session.SaveOrUpdate(message);
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Добавляет сообщение для главы и его помощников в базу данных для передачи адресату
        /// </summary>
        /// <param name="message"></param>
        /// <param name="chief"></param>
        /// <param name="session"></param>
        public void SaveMessageForChief(SocketMessage message, Chief chief, ISession session)
        {
            if (message == null)
                return;

            // The receiver list starts with the chief's primary address. The comma-separated copy
            // and mirror addresses follow, and then the address of each worker whose SendParcels
            // flag is set. Empty copy or mirror strings add nothing.
            var messageReceivers = new List<string> {chief.Email};

            if (!string.IsNullOrEmpty(chief.EmailCopies))
                messageReceivers.AddRange(chief.EmailCopies.Split(','));

            if (!string.IsNullOrEmpty(chief.MirrorEmails))
                messageReceivers.AddRange(chief.MirrorEmails.Split(','));

            // Only workers flagged with SendParcels receive a copy of the notification; workers
            // without the flag are left out.
            var mailedWorkers = chief.Workers.Where(w => w.SendParcels);
            if (mailedWorkers != null && mailedWorkers.Any())
                messageReceivers.AddRange(mailedWorkers.Select(w => w.Email));

            foreach (var messageReceiver in messageReceivers)
            {
                // Each receiver gets its own new message carrying the original's type, sender,
                // file part, parcel, priority and text, with Processed forced to false. Because
                // each copy is unprocessed, SaveMessage drops any copy that matches a stored row.
                // An address that appears twice, for example as primary and as mirror, is stored
                // once, because the second copy finds the first already committed.
                var mes = new SocketMessage
                {
                    Receiver = messageReceiver,
                    Type = message.Type,
                    Sender = message.Sender,
                    FilePart = message.FilePart,
                    ParcelId = message.ParcelId,
                    Priority = message.Priority,
                    Text = message.Text,
                    Processed = false
                };
                // Each copy is committed in its own transaction, so a failure on one receiver does
                // not prevent the others from being stored.
                SaveMessage(mes, session);
            }
        }

        /// <summary>
        /// Добавляет сообщение для пользователя (или помощников и главы) в базу данных для передачи адресату
        /// </summary>
        /// <param name="message"></param>
        /// <param name="user"></param>
        /// <param name="session"></param>
        public void SaveMessageForUser(SocketMessage message, User user, ISession session)
        {
            // A chief is fanned out to the chief, its copy and mirror addresses and its flagged
            // workers. For any other user, the passed message itself gets its Receiver overwritten
            // with the user's Email and is saved, so the caller's object is changed.
            if (user is Chief)
                SaveMessageForChief(message, user as Chief, session);
            else
            {
                message.Receiver = user.Email;
                SaveMessage(message, session);
            }
        }

        /// <summary>
        /// Удаление объетка из базы данных
        /// </summary>
        /// <param name="persistent"></param>
        /// <param name="session"></param>
        public void DeleteObject(IPersistent persistent, ISession session)
        {
            // Runs a single Delete in its own Serializable transaction; errors are logged and
            // swallowed. Unlike most deleters in this class it does not clear the session first,
            // so the object may be one already loaded in this session.
            using (var transaction = session.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    session.Delete(persistent);
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Удаляет из базы данных перечень объектов
        /// </summary>
        /// <param name="objects"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public void DeleteObjects(IEnumerable<IPersistent> objects, ISession session)
        {
            // All deletions share one transaction, so if any delete or the commit fails, none of
            // them persist. This writer rethrows after the rollback, so callers must handle the
            // exception. An empty sequence simply commits an empty transaction.
            using (var transaction = session.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    foreach (var persistent in objects)
                        session.Delete(persistent);

                    transaction.Commit();
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                    try
                    {
                        transaction.Rollback();
                    }
                    catch { }
                    throw;
                }
            }
        }

        /// <summary>
        /// Сохраняет главу
        /// </summary>
        /// <param name="chief"></param>
        /// <param name="session"></param>
        /// <param name="sendFldMsg"></param>
        public void SaveChief(Chief chief, ISession session, bool sendFldMsg)
        {
            // The cached settings file is removed before the save, so the next GetSettings call
            // rebuilds it from the database. The session is cleared so the passed chief can be
            // attached without clashing with an instance already loaded.
            DeleteSettingsFile();
            session.Clear();
            using (var transaction = session.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    session.SaveOrUpdate(chief);
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {
                    }
                }
            }

            // With count, department and filters all null, GetChiefs takes its unpaged path and
            // returns every chief. Each chief, the saved one included, is queued a CHANGE/USERS
            // message through SaveMessageForChief, which also reaches its copy, mirror and flagged
            // worker addresses. This broadcast runs even if the save above failed, because that
            // failure is only logged.
            var chiefsUser = GetChiefs(null, null, null, null, false, session);
            foreach (var ch in chiefsUser)
            {
                var message = new SocketMessage
                {
                    Receiver = ch.Email,
                    Type = "CHANGE",
                    Text = "USERS",
                    Priority = 0.5F
                };
                SaveMessageForChief(message, ch, session);
            }

            // Only when requested is the saved chief sent a CHANGE/FOLDERS message. The address
            // and worker list come from the passed chief object, not from a reload.
            if (sendFldMsg)
            {
                var message = new SocketMessage
                {
                    Receiver = chief.Email,
                    Type = "CHANGE",
                    Text = "FOLDERS",
                    Priority = 0.5F
                };
                SaveMessageForChief(message, chief, session);
            }
        }

        /// <summary>
        /// Сохраняет в базе перечень глав департаментов
        /// </summary>
        /// <param name="chiefs"></param>
        /// <param name="session"></param>
        public void AddChiefsRange(ICollection<Chief> chiefs, ISession session)
        {
            // All chiefs are saved in one transaction, so a failure on any of them leaves none
            // stored, and the error is only logged. Unlike SaveChief, this deletes no settings
            // file and queues no change messages.
            session.Clear();
            using (var transaction = session.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    foreach (var chief in chiefs)
                        session.SaveOrUpdate(chief);

                    transaction.Commit();
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Количество глав в департаменте с учетом фильтра
        /// </summary>
        /// <param name="departments"></param>
        /// <returns></returns>
        public int GetChiefsCount(IList<Department> departments, ISession session,
            Dictionary<string, string> filters = null)
        {
            // The count query uses the same department and filter restrictions as the GetChiefs
            // page query. The array it sizes therefore matches the number of rows that query can
            // return.
            var criteria = session.CreateCriteria(typeof (Chief))
                .SetProjection(Projections.Property("User_Id"));

            if (departments != null)
                criteria = criteria.Add(Restrictions.In("Department", departments.ToArray()));

            if (filters != null)
            {
                foreach (var filter in filters)
                {
                    // Each filter key is used as the property name, and its value is matched with
                    // LIKE %value%. Entries with a null or empty value are skipped. For example,
                    // {Name: "ov", Email: ""} restricts only Name.
                    if (!String.IsNullOrEmpty(filter.Value))
                        criteria = criteria.Add(Restrictions.Like(filter.Key, filter.Value, MatchMode.Anywhere));
                }
            }

            // The RowCount projection replaces the one set above, so the query yields the row
            // count. Sum turns the returned list into that number; for example, [42] becomes 42.
            var chiefIds = criteria.SetProjection(Projections.RowCount())
                                   .List<int>();
            return chiefIds.Sum();
        }

        /// <summary>
        /// Дата и время последнего изменения главы
        /// </summary>
        /// <returns></returns>
        public DateTime GetChiefsChagedDate(ISession session)
        {
            // Returns the largest Changed value over all chiefs, read through a Max projection and
            // UniqueResult inside a read transaction.
            DateTime changed;
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                var criteria = session.CreateCriteria<Chief>();
                criteria.SetProjection(Projections.Max("Changed"));
                changed = criteria.UniqueResult<DateTime>();
            }

            return changed;
        }

        /// <summary>
        /// Возвращает перечень всех глав
        /// </summary>
        /// <param name="session"></param>
        /// <param name="attemts">Количество выполненных попыток</param>
        /// <returns></returns>
        private IEnumerable<Chief> GetChiefs(ISession session, ref int attemts)
        {
            // Loads every chief and retries on failure. The counter is passed by reference through
            // the recursive calls. A first failure makes it 1 and a second makes it 2, and both
            // retry; a third makes it 3 and rethrows. At most three attempts are made, and each
            // failure is logged.
            try
            {
                using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                {
                    var criteria = session.CreateCriteria<Chief>();
                    var result = criteria.List<Chief>();
                    return result;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.Message, e);
                attemts++;
                if (attemts < 3)
                    return GetChiefs(session, ref attemts);

                throw;
            }
        }

        /// <summary>
        /// Возвращает перечень глав для департамента
        /// </summary>
        /// <param name="department">Фильтр по департаменту глав</param>
        /// <param name="order">Атрибут сортировки</param>
        /// <param name="desc">Обратная очередность сортировки</param>
        /// <returns></returns>
        public IEnumerable<Chief> GetChiefs(int? count, int? skip, Department department, string order,
                                            bool desc, ISession session, Dictionary<string, string> filters = null)
        {
            // With no count, department or filters given, skip, order and desc are ignored. The
            // unsorted full list from the retrying overload is returned instead of a paged array.
            if (count == null && department == null && filters == null)
            {
                int attemts = 0;
                return GetChiefs(session, ref attemts);
            }

            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                #region Common Variables
                // When a department is given, deps collects the departments whose chiefs should
                // match. A leaf department stands alone. A node contributes its direct children,
                // and AddChildDepartmens then adds the leaves found below any of those children
                // that are themselves nodes.
                List<Department> deps = null;
                if (department != null)
                {
                    deps = new List<Department>();
                    if (department.IsNode)
                        deps.AddRange(session.CreateCriteria<Department>()
                            .Add(Restrictions.Eq("Parent", department))
                            .List<Department>());
                    else deps.Add(department);
                    var nodes = deps.Where(node => node.IsNode).ToList();
                    AddChildDepartmens(deps, nodes, session);
                }
                // The total matching count sizes the result array. Callers get an array as long as
                // the whole result set, with only the requested page filled and every other slot
                // null.
                int userCount = GetChiefsCount(deps, session, filters);

                Chief[] chiefs = new Chief[userCount];
                #endregion

                var criteria = session.CreateCriteria<Chief>();

                if (deps != null)
                    criteria = criteria.Add(Restrictions.In("Department", deps.ToArray()));

                if (filters != null)
                {
                    foreach (var filter in filters)
                    {
                        if (!String.IsNullOrEmpty(filter.Value))
                            criteria = criteria.Add(Restrictions.Like(filter.Key, filter.Value, MatchMode.Anywhere));
                    }
                }

                // skip and count become the SQL offset and limit of the page query. The sort falls
                // back to Name when no order is given, and desc selects descending.
                if (skip != null)
                    criteria = criteria.SetFirstResult((int) skip);

                if (count != null)
                    criteria = criteria.SetMaxResults((int) count);

                if (order == null)
                    criteria = criteria.AddOrder(desc ? Order.Desc("Name") : Order.Asc("Name"));
                else
                    criteria = criteria.AddOrder(desc ? Order.Desc(order) : Order.Asc(order));

                var result = criteria.List<Chief>();

                // Page rows are placed at their absolute positions. For example, with 57 matching
                // chiefs, skip 20 and count 10, the array has 57 slots and query rows 0 to 9 land
                // in slots 20 to 29. Without count, resCount is the array length, and the loop
                // stops when the returned rows run out.
                int resCount = count ?? chiefs.Length;
                int resSkip = skip ?? 0;

                for (int i = 0; i < resCount; i++)
                {
                    if (result.Count <= i)
                        break;
                    chiefs[i + resSkip] = result[i];
                }

                return chiefs;
            }
        }

        /// <summary>
        /// Удаляет главу
        /// </summary>
        /// <param name="chief"></param>
        /// <param name="session"></param>
        public void RemoveChief(Chief chief, ISession session)
        {
            // Workers are deleted before their chief in the same transaction, so neither is
            // removed unless every delete and the commit succeed. The session is cleared first so
            // the passed chief and its worker collection can be attached for deletion.
            session.Clear();
            using (var transaction = session.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    foreach (var worker in chief.Workers)
                        session.Delete(worker);

                    session.Delete(chief);
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Чистит помощников чиновников которые удалены
        /// </summary>
        /// <param name="session"></param>
        public void CleanUnusedWorkers(ISession session)
        {
            session.Clear();
            using (var transaction = session.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    // Loads all chiefs and all workers, then deletes each worker that no chief
                    // lists in its Workers collection, matching by Id and skipping null entries.
                    // Every chief is scanned for each worker, so the work grows with the number of
                    // chiefs times the number of workers.
                    var chiefs = session.QueryOver<Chief>().List();
                    var workers = session.QueryOver<Worker>().List();

                    foreach (var worker in workers.Where(worker => !chiefs.Any(c => c.Workers.Any(w => w != null && w.Id == worker.Id))))
                        session.Delete(worker);

                    transaction.Commit();
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Возвращает главу по идентификатору пользователя
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public Chief GetChiefByUserId(int userId, ISession session)
        {
            // Matches the UserId property rather than the entity key, and returns the first hit or
            // null.
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                Chief chief = session.CreateCriteria(typeof(Chief)).Add(Restrictions.Eq("UserId", userId))
                    .List<Chief>().FirstOrDefault();
                return chief;
            }
        }

        /// <summary>
        /// Looks a chief up by its Id property through a criteria query rather than session.Get,
        /// and returns the first match or null.
        /// </summary>
        public Chief GetChiefById(int chiefId, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                Chief chief = session.CreateCriteria(typeof(Chief)).Add(Restrictions.Eq("Id", chiefId))
                    .List<Chief>().FirstOrDefault();
                return chief;
            }
        }

        /// <summary>
        /// Возвращает главу по его главному почтовому ящику
        /// </summary>
        /// <param name="email"></param>
        /// <returns></returns>
        public Chief GetChiefByPrimaryEmail(string email, ISession session)
        {
            // Matches only the primary Email, with no copy or mirror fallback, and starts no
            // transaction of its own before running the query.
            Chief chief = session.CreateCriteria(typeof(Chief)).Add(Restrictions.Eq("Email", email))
                .List<Chief>().FirstOrDefault();
            return chief;
        }
        
        /// <summary>
        /// Возвращает главу по его почтовому ящику
        /// </summary>
        /// <param name="email"></param>
        /// <returns></returns>
        public Chief GetChiefByEmail(string email, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                // The chief is looked up in three stages and returned at the first hit: exact
                // primary Email, then mirror addresses, then copy addresses.
                Chief chief = session.CreateCriteria(typeof(Chief)).Add(Restrictions.Eq("Email", email))
                    .List<Chief>().FirstOrDefault();
                if (chief != null)
                    return chief;

                // The LIKE %email% query only narrows the candidates, because it also matches rows
                // where the address appears inside a longer address. A chief is accepted only when
                // one of its comma-separated mirror entries, trimmed, equals the email ignoring
                // case.
                IList<Chief> chiefs =
                    session.CreateCriteria<Chief>()
                        .Add(Restrictions.Like("MirrorEmails", email, MatchMode.Anywhere))
                        .List<Chief>();
                chief = chiefs == null
                            ? null
                            : chiefs.FirstOrDefault(
                                c =>
                                c != null && !string.IsNullOrEmpty(c.MirrorEmails) &&
                                c.MirrorEmails.Split(',').Any(m => m.Trim().Equals(email, StringComparison.InvariantCultureIgnoreCase)));
                if (chief != null)
                    return chief;

                // Copy addresses are checked the same way, and only when neither the primary nor a
                // mirror address matched. If none match, null is returned.
                chiefs =
                    session.CreateCriteria<Chief>()
                        .Add(Restrictions.Like("EmailCopies", email, MatchMode.Anywhere))
                        .List<Chief>();
                chief = chiefs == null
                            ? null
                            : chiefs.FirstOrDefault(
                                c =>
                                c != null && !string.IsNullOrEmpty(c.EmailCopies) &&
                                c.EmailCopies.Split(',').Any(m => m.Trim().Equals(email, StringComparison.InvariantCultureIgnoreCase)));
                return chief;
            }
        }

        /// <summary>
        /// Сохраняет перечень рубрик
        /// </summary>
        /// <param name="rubrics"></param>
        /// <param name="session"></param>
        public void SaveRubrics(ICollection<Rubric> rubrics, ISession session)
        {
            // All rubrics are saved or updated in one transaction after the session is cleared. A
            // single failure leaves none of them stored and is only logged.
            session.Clear();
            using (var transaction = session.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    foreach (var rubric in rubrics)
                        session.SaveOrUpdate(rubric);
                    
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Сохраняет перечень групп документов
        /// </summary>
        /// <param name="documentGroups"></param>
        /// <param name="session"></param>
        public void SaveDocGroups(ICollection<DocumentGroup> documentGroups, ISession session)
        {
            // Document groups follow the same pattern as rubrics: the session is cleared, and
            // there is one all-or-nothing transaction whose errors are logged and swallowed.
            session.Clear();
            using (var transaction = session.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    foreach (var documentGroup in documentGroups)
                        session.SaveOrUpdate(documentGroup);

                    transaction.Commit();
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Возвращает перечень рубрик для определенного родителя
        /// </summary>
        /// <param name="parentId"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public ICollection<Rubric> GetRubrics(string parentId, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                // An empty or null parentId returns every rubric, not only the top-level ones. An
                // unknown parentId returns null. A known one returns its direct children, which
                // may be an empty list.
                if (string.IsNullOrEmpty(parentId))
                    return session.QueryOver<Rubric>().List();

                var rubric = session.CreateCriteria(typeof(Rubric)).Add(Restrictions.Eq("Id", parentId))
                    .UniqueResult<Rubric>();
                return rubric == null
                           ? null
                           : session.CreateCriteria(typeof (Rubric)).Add(Restrictions.Eq("Parent", rubric)).List<Rubric>();
            }
        }

        /// <summary>
        /// Возвращает перечень групп для определенного родителя
        /// </summary>
        /// <param name="parentId"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public ICollection<DocumentGroup> GetDocGroups(string parentId, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                // Same rules as GetRubrics: no parent id returns all groups, an unknown id returns
                // null, and otherwise the direct children are returned.
                if (string.IsNullOrEmpty(parentId))
                    return session.QueryOver<DocumentGroup>().List();

                var docGroup = session.CreateCriteria(typeof(DocumentGroup)).Add(Restrictions.Eq("Id", parentId))
                    .UniqueResult<DocumentGroup>();
                return docGroup == null
                           ? null
                           : session.CreateCriteria(typeof(DocumentGroup)).Add(Restrictions.Eq("Parent", docGroup)).List<DocumentGroup>();
            }
        }

        /// <summary>
        /// Возвращает указанную рубрику
        /// </summary>
        /// <param name="id"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public Rubric GetRubric(string id, ISession session)
        {
            // Get returns null when no rubric has this key.
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                return session.Get<Rubric>(id);
        }

        /// <summary>
        /// Возвращает указанную группу документов
        /// </summary>
        /// <param name="id"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public DocumentGroup GetDocGroup(string id, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                return session.Get<DocumentGroup>(id);
        }

        /// <summary>
        /// Возвращает параметры главы
        /// </summary>
        /// <param name="chief"></param>
        /// <returns></returns>
        public IEnumerable<ClientParameter> GetParameters(Chief chief, ISession session)
        {
            // Returns the ClientParameter rows whose Client is this chief.
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                return session.CreateCriteria<ClientParameter>().Add(Restrictions.Eq("Client", chief)).List<ClientParameter>();
        }

        /// <summary>
        /// Удаляет пользователя
        /// </summary>
        /// <param name="user"></param>
        /// <param name="session"></param>
        public void RemoveUser(User user, ISession session)
        {
            // A null user is ignored. The user's folder rows are removed with raw SQL by UserId
            // before the entity delete, inside the same transaction, so the folders disappear only
            // if the user is deleted too.
            if (user == null)
                return;

            DeleteSettingsFile();
            session.Clear();
            using (var transaction = session.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    session.CreateSQLQuery("Delete from BC_Folder where UserId = :Id").SetParameter("Id", user.UserId).ExecuteUpdate();
                    session.Delete(user);
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Преобразует главу в пользователя
        /// </summary>
        /// <param name="chief"></param>
        /// <param name="session"></param>
        public User CreateUserFromChief(Chief chief, ISession session)
        {
            // Clear runs before the null check, evicting whatever the caller loaded even when
            // chief is null.
            session.Clear();
            if (chief == null)
                return null;

            DeleteSettingsFile();
            var user = new User();
            // Copy fills the new user from the chief, and Id and UserId are then set explicitly so
            // the user keeps the chief's identifiers. The department is reloaded in this session
            // after the Clear, so the reference points to an attached entity.
            user.Copy(chief);
            user.Id = chief.Id;
            user.UserId = chief.UserId;
            if (chief.Department != null)
                user.Department = GetDepartment(chief.Department.Id, session);
            // The stored chief is reloaded by UserId. Its workers and its own record are then
            // removed, and the user is saved, all in one transaction. The new user object is
            // returned whatever the transaction outcome, since failures are only logged.
            var userChief = GetChiefByUserId(chief.UserId, session);

            using (var transaction = session.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    foreach (var worker in userChief.Workers)
                        session.Delete(worker);

                    // DeleteUser removes the chief's dependent rows and its group and role links,
                    // then the chief itself, before the user carrying the same identifiers is
                    // saved.
                    DeleteUser(userChief, session);
                    session.SaveOrUpdate(user);
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {
                    }
                }
            }
            return user;
        }

        /// <summary>
        /// Преобразует главу в пользователя
        /// </summary>
        /// <param name="chief"></param>
        public User CreateUserFromChief(Chief chief)
        {
            // Opens and disposes its own session, so the returned user is not attached to any
            // session.
            if (chief == null)
                return null;

            DeleteSettingsFile();
            var user = new User();
            user.Copy(chief);
            user.Id = chief.Id;
            user.UserId = chief.UserId;

            using (var session = NHibernateHelper.OpenSession())
            {
                if (chief.Department != null)
                    user.Department = GetDepartment(chief.Department.Id, session);
                var userChief = GetChiefByUserId(chief.UserId, session);

                // In this overload the delete and the save share one transaction. If the save
                // fails, the chief is kept and null is returned.
                using (var transaction = session.BeginTransaction(IsolationLevel.Serializable))
                {
                    try
                    {
                        // This overload deletes the chief entity directly instead of calling
                        // DeleteUser. The rows that DeleteUser removes with raw SQL, and the group
                        // and role links, are not touched here.
                        foreach (var worker in userChief.Workers)
                            session.Delete(worker);

                        session.Delete(userChief);
                        // Flush sends the deletes to the database before SaveOrUpdate. The chief
                        // row is therefore gone before the insert or update of the user that
                        // reuses its identifiers.
                        session.Flush();
                        session.SaveOrUpdate(user);
                        transaction.Commit();
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e.Message, e);
                        user = null;
                        try
                        {
                            transaction.Rollback();
                        }
                        catch
                        {
                        }
                    }
                }
            }

            return user;
        }

        /// <summary>
        /// Удаляет пользователя
        /// </summary>
        /// <param name="user"></param>
        /// <param name="session"></param>
        public void DeleteUser(User user, ISession session)
        {
            // Starts no transaction and does not clear the session, so it must run inside the
            // caller's transaction, as both conversion methods do. The raw SQL deletes execute at
            // once and are undone only by that transaction's rollback.
            if (user is Chief)
            {
                // For a chief, rows in Parcel, ProtocolRecord, StatisticsRecord and LogMessage
                // keyed by its User_Id are deleted with raw SQL. UniqueResult is what executes
                // each statement.
                session.CreateSQLQuery("Delete from Parcel where Chief=:Chief").SetParameter("Chief", user.User_Id).UniqueResult();
                session.CreateSQLQuery("Delete from ProtocolRecord where Commiter=:Chief").SetParameter("Chief", user.User_Id).UniqueResult();
                session.CreateSQLQuery("Delete from StatisticsRecord where UserId=:Chief").SetParameter("Chief", user.User_Id).UniqueResult();
                session.CreateSQLQuery("Delete from LogMessage where User_Id=:Chief").SetParameter("Chief", user.User_Id).UniqueResult();
            }
            // Each InvitedUser entry for this user is first removed from the meeting link tables
            // by its Uid. All InvitedUser rows of the user are then deleted, so no link row is
            // left pointing at a removed invitee.
            var invitedUsers = session.CreateCriteria<InvitedUser>().Add(Restrictions.Eq("User", user)).List<InvitedUser>();
            foreach (var invitedUser in invitedUsers)
            {
                session.CreateSQLQuery("Delete from MT_Invitees where elt=:id").SetParameter("id", invitedUser.Uid).UniqueResult();
                session.CreateSQLQuery("Delete from MT_Chairmen where elt=:id").SetParameter("id", invitedUser.Uid).UniqueResult();
                session.CreateSQLQuery("Delete from MT_Secretary where elt=:id").SetParameter("id", invitedUser.Uid).UniqueResult();
                session.CreateSQLQuery("Delete from MTP_Responsible where elt=:id").SetParameter("id", invitedUser.Uid).UniqueResult();
            }
            
            session.CreateSQLQuery("Delete from InvitedUser where Usr_Id=:Chief").SetParameter("Chief", user.User_Id).UniqueResult();

            // The user is removed from each group's and role's Users collection, and that group or
            // role is saved, so the link rows go before the user row. The user's own Groups and
            // Roles are cleared only after the loops, because clearing them inside a loop would
            // change the collection being enumerated.
            foreach (var userGroup in user.Groups)
            {
                userGroup.Users.Remove(user);
                session.Save(userGroup);
            }
            user.Groups.Clear();

            foreach (var userRole in user.Roles)
            {
                userRole.Users.Remove(user);
                session.Save(userRole);
            }
            user.Roles.Clear();
            
            session.Delete(user);
        }

        /// <summary>
        /// Преобразует пользователя в главу
        /// </summary>
        /// <param name="user"></param>
        /// <param name="session"></param>
        public User CreateChiefFromUser(User user, ISession session)
        {
            // A null user is returned as null, without deleting the settings file or clearing the
            // session.
            if (user == null)
                return user;

            DeleteSettingsFile();
            session.Clear();
            var chief = new Chief();
            chief.Copy(user);
            chief.Id = user.Id;
            chief.UserId = user.UserId;
            // When the user has a department, the chief gets the reloaded department and takes its
            // Name. The user's department reference is then set to null before DeleteUser removes
            // the user.
            if (user.Department != null)
            {
                chief.Department = GetDepartment(user.Department.Id, session);
                chief.Name = chief.Department.Name;
                user.Department = null;
            }
            
            using (var transaction = session.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    // DeleteUser and the Save of the new chief share one transaction. The method
                    // returns the new chief typed as User, whatever the commit outcome.
                    DeleteUser(user, session);
                    session.Save(chief);
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {
                    }
                }
            }
            return chief;
        }

        /// <summary>
        /// Сохраняет пользователя
        /// </summary>
        /// <param name="session"></param>
        public void SaveUser(User user, ISession session)
        {
            // Unlike most writers here, SaveUser does not clear the session, so the user may be an
            // entity already loaded in it. The Debug call reads user.Email first, so a null user
            // throws NullReferenceException.
            DeleteSettingsFile();
            Logger.Debug("Saving user: " + user.Email);
            using (var transaction = session.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    session.SaveOrUpdate(user);
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Сохраняет перечень подразделений в локальном справочнике подразделений
        /// </summary>
        /// <param name="departments"></param>
        /// <param name="session"></param>
        public void SaveDepartments(ICollection<Department> departments, ISession session)
        {
            // All departments are saved in one transaction after the session is cleared. Any
            // failure leaves none of them stored and is only logged.
            session.Clear();
            using (var transaction = session.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    foreach (var department in departments)
                        session.SaveOrUpdate(department);

                    transaction.Commit();
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Возвращает подразделения по идентификатору родителя из локального справочника
        /// </summary>
        /// <param name="parentId"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public ICollection<Department> GetDepartments(string parentId, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                // An empty parentId returns every department, an unknown one returns null, and a
                // known one returns its direct children.
                if (string.IsNullOrEmpty(parentId))
                    return session.QueryOver<Department>().List();

                var department = session.CreateCriteria(typeof(Department)).Add(Restrictions.Eq("Id", parentId))
                    .UniqueResult<Department>();
                return department == null
                           ? null
                           : session.CreateCriteria(typeof(Department)).Add(Restrictions.Eq("Parent", department)).List<Department>();
            }
        }

        /// <summary>
        /// Возвращает сотрудников подразделения
        /// </summary>
        /// <param name="department"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public User GetUserByDepartment(Department department, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                // The subquery selects the UserId of every user in the department. The outer query
                // loads the users with those UserIds.
                var workerIds =
                    DetachedCriteria.For<User>().SetProjection(Projections.Property("UserId"))
                        .Add(Restrictions.Eq("Department", department));

                var users = session.CreateCriteria(typeof(User))
                                   .Add(Subqueries.PropertyIn("UserId", workerIds)).List<User>().Where(u => !(u is Worker)).ToList();
                
                // Worker instances are dropped in memory after loading. Only the first remaining
                // user is returned, or null, even when the department has several users.
                return users.Count == 0 ? null : users.First();
            }
        }

        /// <summary>
        /// Возвращает департамент по идентификатору из локального справочника
        /// </summary>
        /// <param name="id"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public Department GetDepartment(int id, ISession session)
        {
            // Loads the department by its int key; Get returns null when none exists.
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                return session.Get<Department>(id);
        }

        /// <summary>
        /// Высчитывает список конечных подразделений для указанных
        /// (нужно для того, чтобы показывались только те сотрудники, которые непосредственно состоят в выбранном подразделении)
        /// </summary>
        /// <param name="deps">Список подразделений</param>
        /// <param name="nodes">Список подразделений из выбранных, которые являются групповыми (не конечными)</param>
        /// <param name="session"></param>
        private void AddChildDepartmens(List<Department> deps, List<Department> nodes, ISession session)
        {
            // Walks down the department tree one level per call. Each level loads all children of
            // the current nodes in one query, adds the leaves to deps and recurses on the children
            // that are nodes, stopping when a level has none. For example, nodes [A] with a leaf B
            // and a node C whose only child is leaf D add B, then D on the next call.
            if (nodes != null && nodes.Count > 0)
            {
                var children = session.CreateCriteria<Department>().Add(Restrictions.In("Parent", nodes.ToArray())).List<Department>();
                deps.AddRange(children.Where(d => !d.IsNode));
                var curNodes = children.Where(d => d.IsNode).ToList();
                AddChildDepartmens(deps, curNodes, session);
            }
        }

        /// <summary>
        /// Возвращает первого (непомощников) Пользователя по указанному почтовому адресу
        /// </summary>
        /// <param name="email"></param>
        /// <returns></returns>
        public User GetUserByEmail(string email, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                // Worker instances are excluded after loading, so a worker with the same address
                // does not hide the other user. The first remaining user is returned, or null.
                var users = session.CreateCriteria<User>()
                        .Add(Restrictions.Eq("Email", email)).List<User>().Where(u => !(u is Worker)).ToList();

                return users.Count == 0 ? null : users.First();
            }
        }

        /// <summary>
        /// Returns the first user with this Email of any type, workers included, or null.
        /// </summary>
        public User GetUserOrWorkerByEmail(string email, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                var users = session.CreateCriteria(typeof(User))
                        .Add(Restrictions.Eq("Email", email)).List<User>().ToList();

                return users.Count == 0 ? null : users.First();
            }
        }

        /// <summary>
        /// Возвращает первого (непомощников) Пользователя по указанному почтовому адресу
        /// </summary>
        /// <param name="email"></param>
        /// <returns></returns>
        public User GetUserByEmail(string email)
        {
            // Opens and disposes its own session and runs the query without a transaction. The
            // returned user is not attached to any session.
            using (var session = NHibernateHelper.OpenSession())
            {
                var users = session.CreateCriteria(typeof(User))
                        .Add(Restrictions.Eq("Email", email)).List<User>().Where(u => !(u is Worker)).ToList();

                return users.Count == 0 ? null : users.First();
            }
        }

        /// <summary>
        /// Loads every ExternalUser flagged IsAdmin in a session it opens and disposes, so the
        /// returned objects are not attached to any session.
        /// </summary>
        public IList<ExternalUser> GetAdmins()
        {
            using (var session = NHibernateHelper.OpenSession())
            {
                var admins = session.CreateCriteria(typeof(ExternalUser)).Add(Restrictions.Eq("IsAdmin", true)).List<ExternalUser>();
                return admins;
            }
        }

        /// <summary>
        /// Runs the same admin query on the caller's session, so the admins stay attached to it.
        /// </summary>
        public IList<ExternalUser> GetAdmins(ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                var admins = session.CreateCriteria(typeof(ExternalUser)).Add(Restrictions.Eq("IsAdmin", true)).List<ExternalUser>();
                return admins;
            }
        }

        /// <summary>
        /// Counts distinct UserId values among admin external users; any count above zero means at
        /// least one admin exists. The cast expects the projection to come back as an int.
        /// </summary>
        public bool AdminExists(ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                var c = session.CreateCriteria<ExternalUser>()
                    .SetProjection(Projections.CountDistinct("UserId")).Add(Restrictions.Eq("IsAdmin", true));
                bool ex = (int) c.UniqueResult() > 0;
                return ex;
            }
        }

        /// <summary>
        /// The int overload matches the UserId property; the Guid overload below loads by entity
        /// key through Get.
        /// </summary>
        public User GetUserById(int id, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                var users = session.CreateCriteria(typeof(User))
                                .Add(Restrictions.Eq("UserId", id)).List<User>();

                var user = users.FirstOrDefault();
                return user;
            }
        }

        /// <summary>
        /// Matches the Id property of User with the given int, and returns the first hit or null.
        /// </summary>
        public User GetUserByDepartmentId(int id, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                var users = session.CreateCriteria(typeof(User))
                                .Add(Restrictions.Eq("Id", id)).List<User>();

                var user = users.FirstOrDefault();
                return user;
            }
        }

        public User GetUserById(Guid id, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                var user = session.Get<User>(id);
                return user;
            }
        }

        /// <summary>
        /// Matches the Id property by criteria, without a transaction, and returns the first worker
        /// or null. The Guid overload below loads by key.
        /// </summary>
        public Worker GetWorkerById(int id, ISession session)
        {
            var worker = session.CreateCriteria<Worker>()
                            .Add(Restrictions.Eq("Id", id)).List<Worker>().FirstOrDefault();
            return worker;
        }

        public Worker GetWorkerById(Guid id, ISession session)
        {
            var worker = session.Get<Worker>(id);
            return worker;
        }

        /// <summary>
        /// Вычисляет количество сотрудников с учетом фильтра
        /// </summary>
        /// <param name="session"></param>
        /// <param name="workerIds"></param>
        /// <param name="departments"></param>
        /// <param name="filters"></param>
        /// <returns></returns>
        public int GetUsersCount(ISession session, Guid[] workerIds, IList<Department> departments,
            Dictionary<string, string> filters = null)
        {
            // Counts users whose User_Id is not among the given worker keys, optionally narrowed
            // by departments and LIKE filters. These are the same restrictions as the GetUsers
            // page query, so the array sized from this count lines up with that query's rows.
            var criteria = session.CreateCriteria(typeof (User))
                .SetProjection(Projections.Property("User_Id"))
                .Add(Restrictions.Not(Restrictions.In("User_Id", workerIds)));

            if (departments != null)
                criteria = criteria.Add(Restrictions.In("Department", departments.ToArray()));

            if (filters != null)
            {
                foreach (var filter in filters)
                {
                    if (!String.IsNullOrEmpty(filter.Value))
                        criteria = criteria.Add(Restrictions.Like(filter.Key, filter.Value, MatchMode.Anywhere));
                }
            }

            // RowCount yields one number per result row of the count query. The loop adds them up,
            // which for a plain count gives the single total.
            var userIds = criteria.SetProjection(Projections.RowCount()).List<int>();

            int users = 0;
            foreach (var userId in userIds)
                users += userId;

            return users;
        }

        /// <summary>
        /// Возвращает перечень пользователей
        /// </summary>
        /// <param name="count"></param>
        /// <param name="skip"></param>
        /// <param name="order">атрибут сортировки</param>
        /// <param name="desc">очередность сортировки</param>
        /// <param name="session"></param>
        /// <param name="department">Фильтр по подразделению пользователей</param>
        /// <returns></returns>
        public IEnumerable<User> GetUsers(int? count, int? skip, ref int page, Department department, string order, bool desc, ISession session,
            Guid? addedUserId = null, Dictionary<string, string> filters = null)
        {
            #region Common Variables
            // Collects the key of every Worker, so that both the count and the page query can
            // exclude workers by User_Id. This query and the count run before the read transaction
            // below begins.
            var workerIds = session.CreateCriteria(typeof(Worker)).SetProjection(Projections.Id()).List<Guid>().ToArray();

            List<Department> deps = null;
            if (department != null)
            {
                deps = new List<Department>();
                if (department.IsNode)
                    deps.AddRange(session.CreateCriteria<Department>()
                        .Add(Restrictions.Eq("Parent", department))
                        .List<Department>());
                else deps.Add(department);
                var nodes = deps.Where(node => node.IsNode).ToList();
                AddChildDepartmens(deps, nodes, session);
            }
            int userCount = GetUsersCount(session, workerIds, deps, filters);

            User[] users = new User[userCount];
            #endregion
            
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                var criteria = session.CreateCriteria<User>()
                                      .Add(Restrictions.Not(Restrictions.In("User_Id", workerIds)));

                if (deps != null)
                    criteria = criteria.Add(Restrictions.In("Department", deps.ToArray()));

                if (filters != null)
                {
                    foreach (var filter in filters)
                    {
                        if (!String.IsNullOrEmpty(filter.Value))
                            criteria = criteria.Add(Restrictions.Like(filter.Key, filter.Value, MatchMode.Anywhere));
                    }
                }

                bool skipped = false;
                // A skip of 0 is treated like no skip. Only a non-null, nonzero skip sets the
                // offset and marks the call as skipped. That flag in turn disables both the limit
                // and the search for addedUserId below.
                if (skip != null && (skip != 0 || skip == null))
                {
                    criteria = criteria.SetFirstResult((int) skip);
                    skipped = true;
                }

                // The limit applies only when count is given, no addedUserId is being located and
                // no offset was set. In the other cases the query returns every matching row from
                // the offset on.
                if (count != null && addedUserId == null && !skipped)
                    criteria = criteria.SetMaxResults((int) count);

                if (string.IsNullOrEmpty(order))
                    criteria = criteria.AddOrder(desc ? Order.Desc("Name") : Order.Asc("Name"));
                else
                    criteria = criteria.AddOrder(desc ? Order.Desc(order) : Order.Asc(order));
                
                // resCount is how many result rows are copied into the array; without count it is
                // the whole array length.
                int resCount = count ?? users.Length;
                var result = criteria.List<User>();

                // When an added user id is given and no offset was set, the method finds which
                // page holds that user, writes the page number through the ref parameter, and
                // returns the full sorted list instead of the array. The page size is count, or 20
                // when count is null.
                if (!skipped && addedUserId != null)
                {
                    var pageAdded = false;
                    var tmppagenon = 0;
                    while (!pageAdded)
                    {
                        tmppagenon += 1;
                        // Pages are scanned in order using the absolute index (page − 1) × size +
                        // i. With count 10 and the user at index 23, pages 1 and 2 miss and page 3
                        // hits at i = 3, so page becomes 3. When the id is absent, the scan stops
                        // once the index passes the end of the list, and page is the page where
                        // that happens.
                        for (int i = 0; i < (count ?? 20); i++)
                        {
                            if (result.Count < (count ?? 20) * (tmppagenon - 1) + i)
                            {
                                pageAdded = true;
                                break;
                            }
                            int curInd = (count ?? 20) * (tmppagenon - 1) + i;
                            if (result.Count > curInd && result[curInd].User_Id == addedUserId)
                            {
                                pageAdded = true;
                                break;
                            }
                        }
                    }
                    page = tmppagenon;

                    return result;
                }
                // With an offset, the page starts at skip. Otherwise it starts at (page − 1) ×
                // (count or 20), so a page of 3 with count 10 fills slots 20 to 29 of the array.
                var firstUserInd = skipped ? (int) skip : (page - 1)*(count ?? 20);
                for (int i = 0; i < resCount; i++)
                {
                    if (result.Count <= i)
                        break;
                    users[i + firstUserInd] = result[i];
                }

                return users;
            }
        }

        /// <summary>
        /// Возвращает перечень пользователей, которые  входят в перечень групп
        /// </summary>
        /// <returns></returns>
        public ICollection<User> GetUsersInGroups(ICollection<UserGroup> groups, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                // Users are gathered by querying Chief and ExternalUser separately, each joined on
                // Groups. DistinctRootEntity removes the duplicates the join produces when one
                // user belongs to several of the groups. Only these two types are queried.
                var users =
                    session.CreateCriteria<Chief>()
                           .CreateAlias("Groups", "g")
                           .Add(
                               Restrictions.In("g.Id",
                                               groups.Select(g => g.Id).ToList()))
                           .SetResultTransformer(Transformers.DistinctRootEntity)
                           .List<User>().ToList();
                users.AddRange(
                    session.CreateCriteria<ExternalUser>()
                           .CreateAlias("Groups", "g")
                           .Add(
                               Restrictions.In("g.Id",
                                               groups.Select(g => g.Id).ToList()))
                           .SetResultTransformer(Transformers.DistinctRootEntity)
                           .List<User>().ToList());
                return users;
            }
        }

        /// <summary>
        /// Возвращает фотографию пользователя
        /// </summary>
        /// <param name="user"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public UserPhoto GetUserPhoto(User user, ISession session)
        {
            // Returns the user's newest photo, ordering by Changed descending and taking the first
            // row. Returns null for a null user or when no photo exists.
            if (user == null)
                return null;

            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                return session.CreateCriteria(typeof(UserPhoto))
                              .Add(Restrictions.Eq("User", user))
                              .AddOrder(new Order("Changed", false))
                              .SetFirstResult(0)
                              .SetMaxResults(1).List<UserPhoto>().FirstOrDefault();
        }

        /// <summary>
        /// Возвращает дату последнего изменения фотографии пользователя
        /// </summary>
        /// <param name="user"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public DateTime GetUserPhotoTimestamp(User user, ISession session)
        {
            // A null user and a user without photos both yield DateTime.MinValue; the latter
            // because FirstOrDefault on an empty DateTime list returns the default value.
            if (user == null)
                return DateTime.MinValue;

            DateTime date;
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                date = session.CreateCriteria(typeof(UserPhoto))
                                .SetProjection(Projections.Property("Changed"))
                              .Add(Restrictions.Eq("User", user))
                              .AddOrder(new Order("Changed", false))
                              .SetFirstResult(0)
                              .SetMaxResults(1).List<DateTime>().FirstOrDefault();

            return date;
        }

        /// <summary>
        /// Сохраняет фотографии пользователя
        /// </summary>
        /// <param name="photo">фотография для сохранения</param>
        /// <param name="session"></param>
        public void SaveUserPhoto(UserPhoto photo, ISession session)
        {
            // When an older photo exists it receives the new image and is saved in place of the
            // photo passed in.
            var userPhoto = GetUserPhoto(photo.User, session) ?? photo;

            // The image is copied onto whichever object is saved. SaveObject clears the session
            // before SaveOrUpdate, so the photo loaded above is attached again and updated.
            userPhoto.Image = photo.Image;
            SaveObject(userPhoto, session);
        }

        /// <summary>
        /// Возвращает указанный профиль
        /// </summary>
        /// <param name="session"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public UserRole GetRole(ISession session, Guid id)
        {
            // Get returns null when no role has this key.
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                return session.Get<UserRole>(id);
        }

        /// <summary>
        /// Возвращает все профили
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        public IEnumerable<UserRole> GetRoles(ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                return session.QueryOver<UserRole>().List();
        }

        /// <summary>
        /// Возвращает перечень профилей указанного имени
        /// </summary>
        /// <param name="name"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public IEnumerable<UserRole> GetRolesByName(string name, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                return session.CreateCriteria(typeof(UserRole)).Add(Restrictions.Eq("Name", name)).List<UserRole>();
        }

        /// <summary>
        /// Возвращает перечень всех профилей по перечню имен
        /// </summary>
        /// <param name="names"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public IEnumerable<UserRole> GetRolesByNames(string[] names, ISession session)
        {
            // Returns every role whose Name is one of the given names, through an IN restriction.
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                return session.CreateCriteria(typeof(UserRole)).Add(Restrictions.In("Name", names)).List<UserRole>();
        }

        /// <summary>
        /// Возвращает указанную группу
        /// </summary>
        /// <param name="session"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public UserGroup GetGroup(ISession session, Guid id)
        {
            // Get returns null when no group has this key.
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                return session.Get<UserGroup>(id);
        }

        /// <summary>
        /// Возвращает все групы
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        public IEnumerable<UserGroup> GetGroups(ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                return session.QueryOver<UserGroup>().List();
        }

        /// <summary>
        /// Возвращает перечень групп указанного имени
        /// </summary>
        /// <param name="name"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public IEnumerable<UserGroup> GetGroupsByName(string name, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                return session.CreateCriteria(typeof(UserGroup)).Add(Restrictions.Eq("Name", name)).List<UserGroup>();
        }

        /// <summary>
        /// Возвращает перечень всех групп по перечню имен
        /// </summary>
        /// <param name="names"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public IEnumerable<UserGroup> GetGroupsByNames(string[] names, ISession session)
        {
            // Returns every group whose Name is one of the given names, through an IN restriction.
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                return session.CreateCriteria(typeof(UserGroup)).Add(Restrictions.In("Name", names)).List<UserGroup>();
        }

        /// <summary>
        /// Сохраняет общие настройки для устройств
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="session"></param>
        public void SaveSettings(MobileChiefSettings settings, ISession session)
        {
            // The cached Settings.xml is deleted first, so the next GetSettings call rebuilds the
            // cache from the database. The session is cleared before SaveOrUpdate.
            DeleteSettingsFile();
            session.Clear();
            using (var transaction = session.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    session.SaveOrUpdate(settings);
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns the settings with the highest Version, served from a local Settings.xml cache
        /// when that file was created less than ten minutes ago. An older file, or one that
        /// deserializes to null, is deleted. The database is then queried in a session opened here,
        /// and the result is written back as the new cache.
        /// </summary>
        public MobileChiefSettings GetSettings()
        {
            var localDirPath = NHibernateHelper.GetSettingsPath();
            string settingsFile = "";
            if (String.IsNullOrEmpty(localDirPath))
            {
                localDirPath = @"C:\Briefcase\Storage\Data";
            }
            try
            {
                if (!System.IO.Directory.Exists(localDirPath))
                    System.IO.Directory.CreateDirectory(localDirPath);

                settingsFile = System.IO.Path.Combine(localDirPath, "Settings.xml");

                if (System.IO.File.Exists(settingsFile))
                {
                    var info = new System.IO.FileInfo(settingsFile);
                    // Freshness is judged by the file's creation time: a file created at time T is
                    // served until T plus ten minutes, then removed and rebuilt even if nothing
                    // changed.
                    if (info.CreationTime.AddMinutes(10) > DateTime.Now)
                    {
                        var settings = Serializer.DeserializeFromFile<MobileChiefSettings>(settingsFile);
                        if (settings != null)
                            return settings;
                    }
                    System.IO.File.Delete(settingsFile);
                }
            }
            catch (Exception ex)
            {
                // File-system and deserialization errors are logged without the exception object
                // and fall through to the database read, so a cache problem does not stop settings
                // from loading.
                Logger.Error(ex.Message);
            }
            using (var session = NHibernateHelper.OpenSession())
            {
                using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                {
                    try
                    {
                        var result = session.CreateCriteria<MobileChiefSettings>()
                                            .AddOrder(Order.Desc("Version"))
                                            .SetFirstResult(0)
                                            .SetMaxResults(1).List<MobileChiefSettings>().FirstOrDefault();
                        // Writing the cache is best effort: serialization errors are ignored and
                        // the database result is still returned. settingsFile stays empty only if
                        // the block above failed before the path was combined, and then no file is
                        // written.
                        try
                        {
                            if (!String.IsNullOrEmpty(settingsFile))
                                Serializer.SerializeToFile(result, settingsFile);
                        }
                        catch (Exception) { }
                        return result;
                    }
                    catch (Exception e)
                    {
                        // A failed query rolls back the read transaction through
                        // session.Transaction, logs the error and returns null.
                        try
                        {
                            session.Transaction.Rollback();
                        }
                        catch
                        {
                        }
                        Logger.Error(e.Message, e);
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the highest-Version settings directly through the caller's session, without
        /// reading or refreshing the file cache.
        /// </summary>
        public MobileChiefSettings GetSettings(ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                return session.CreateCriteria<MobileChiefSettings>()
                              .AddOrder(new Order("Version", false))
                              .SetFirstResult(0)
                              .SetMaxResults(1).List<MobileChiefSettings>().FirstOrDefault();
            }
        }

        /// <summary>
        /// Возвращает перечень новостей для пользователя в указанные период
        /// </summary>
        /// <param name="user"></param>
        /// <param name="startDate">Если не указано, то без стартового диапазона</param>
        /// <param name="endDate">Если не указано, то без конечного диапазона</param>
        /// <returns></returns>
        public IEnumerable<News> GetNewsForUser(User user, DateTime? startDate, DateTime? endDate, ISession session, NewsTypes type = NewsTypes.News)
        {
            // новости указанным пользователям
            var criteria = session.CreateCriteria<News>();
            // The optional range on Changed is inclusive at both ends, and a null bound leaves
            // that side open. The group query below applies the same range.
            if (startDate.HasValue)
                criteria = criteria.Add(Restrictions.Ge("Changed", startDate));
            if (endDate.HasValue)
                criteria = criteria.Add(Restrictions.Le("Changed", endDate));

            // Finds news of the given type addressed directly to the user by joining the Users
            // collection on User_Id. DistinctRootEntity collapses rows duplicated by the join.
            var news = criteria.Add(Restrictions.Eq("Type", type))
                               .CreateAlias("Users", "u")
                               .Add(Restrictions.Eq("u.User_Id", user.User_Id))
                               .SetResultTransformer(Transformers.DistinctRootEntity)
                               .List<News>();

            //  новости пользователей состоящих в определенных группах
            if (user.Groups.Count > 0)
            {
                var newsGrp = session.CreateCriteria<News>();
                if (startDate.HasValue)
                    newsGrp = newsGrp.Add(Restrictions.Ge("Changed", startDate));
                if (endDate.HasValue)
                    newsGrp = newsGrp.Add(Restrictions.Le("Changed", endDate));

                var newsGroup = newsGrp.Add(Restrictions.Eq("Type", type))
                                       .CreateAlias("Groups", "g")
                                       .Add(Restrictions.In("g.Id", user.Groups.Select(g => g.Id).ToList()))
                                       .SetResultTransformer(Transformers.DistinctRootEntity)
                                       .List<News>();
                // Group news are added only when their Id is not already among the direct news, so
                // an item addressed both to the user and to one of the user's groups appears once.
                news = news.Concat(newsGroup.Where(g => news.All(n => n.Id != g.Id))).ToList();
            }

            // Unless the user is an admin external user or holds a role that can add or approve
            // news, only Approved and Withdrawn news remain. A user with no roles passes the All
            // check and is therefore filtered.
            if ((!(user is ExternalUser) || !(user as ExternalUser).IsAdmin) && 
                user.Roles.All(r => !r.CanAddNews && !r.CanApproveNews))
                news = news.Where(n => n.State == NewsStates.Approved || n.State == NewsStates.Withdrawn).ToList();

            // The combined list is sorted by Changed using DescDateComparer.
            return news.OrderBy(n => n.Changed, new DescDateComparer());
        }

        /// <summary>
        /// Возвращает список пользователей, которым адресована новость
        /// </summary>
        /// <param name="news"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public IEnumerable<User> GetNewsUsers(News news, ISession session)
        {
            // Starts with the users of the news item's groups, then adds directly addressed users
            // whose User_Id is not already present, so a user reached both ways is listed once.
            var users = new List<User>();
            users.AddRange(GetUsersInGroups(news.Groups, session));
            users.AddRange(news.Users.Where(u => users.All(nu => nu.User_Id != u.User_Id)));
            return users;
        }

        /// <summary>
        /// Возвращает перечень конвертируемых новостей
        /// </summary>
        /// <returns></returns>
        public IEnumerable<News> GetNewsToConvert(ISession session)
        {
            // Returns the news whose State is Preparing, without starting a transaction.
            var list = session.CreateCriteria<News>()
                              .Add(Restrictions.Eq("State", NewsStates.Preparing))
                              .List<News>();
            return list;
        }

        /// <summary>
        /// Возвращает перечень конвертируемых совещаний
        /// </summary>
        /// <returns></returns>
        public IEnumerable<Meeting> GetMeetingsToConvert(ISession session)
        {
            // Selects meetings by comparing their State with NewsStates.Preparing, the same value
            // used for news.
            var list = session.CreateCriteria<Meeting>()
                              .Add(Restrictions.Eq("State", NewsStates.Preparing))
                              .List<Meeting>();
            return list;
        }

        public News GetNewsById(Guid id, ISession session)
        {
            var news = session.Get<News>(id);
            return news;
        }

        /// <summary>
        /// There is no catch: a failing SaveOrUpdate or Commit propagates to the caller, and the
        /// using block disposes the uncommitted transaction.
        /// </summary>
        public void SaveAttachment(Attachment attachment, ISession session)
        {
            using (var transaction = session.BeginTransaction(IsolationLevel.Serializable))
            {
                session.SaveOrUpdate(attachment);
                transaction.Commit();
            }
        }

        public Attachment GetAttachment(Guid id, ISession session)
        {
            return session.Get<Attachment>(id);
        }

        public IEnumerable<Meeting> GetUserMeetings(User user, DateTime? startDate, DateTime? endDate, ISession session)
        {
            // Admin external users, and users holding a role that can add or approve meetings, get
            // every meeting sorted by Changed. The date range is ignored on this path, and the
            // meeting points' back-links are not set.
            if (user is ExternalUser && (user as ExternalUser).IsAdmin ||
                user.Roles.Any(r => r.CanAddMeetings || r.CanApproveMeetings))
                return session.QueryOver<Meeting>()
                              .List().OrderBy(n => n.Changed, new DescDateComparer());

            // Other users get only the meetings they are invited to, with Date inside the optional
            // inclusive range. DistinctRootEntity removes duplicates produced by the InvitedUsers
            // join.
            var criteria = session.CreateCriteria<Meeting>();
            if (startDate.HasValue)
                criteria = criteria.Add(Restrictions.Ge("Date", startDate));
            if (endDate.HasValue)
                criteria = criteria.Add(Restrictions.Le("Date", endDate));

            var meetings = criteria
                               .CreateAlias("InvitedUsers", "u")
                               .Add(Restrictions.Eq("u.User", user))
                               .SetResultTransformer(Transformers.DistinctRootEntity)
                               .List<Meeting>();

            // Each point's Meeting reference is set to the meeting that holds it, so code going
            // from a point back to its meeting reaches this same instance.
            foreach (var meeting in meetings)
                foreach (var point in meeting.MeetingPoints)
                    point.Meeting = meeting;

            return meetings.OrderBy(n => n.Changed, new DescDateComparer());
        }

        public Meeting GetMeeting(Guid id, ISession session)
        {
            var meeting = session.Get<Meeting>(id);
            return meeting;
        }

        /// <summary>
        /// Saves or updates one meeting point in its own transaction without clearing the session.
        /// Failures are logged and swallowed.
        /// </summary>
        public void SaveMeetingPoint(MeetingPoint meetingPoint, ISession session)
        {
            using (var transaction = session.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    session.SaveOrUpdate(meetingPoint);
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Removes meeting from DB
        /// </summary>
        /// <param name="meeting"></param>
        /// <param name="session"></param>
        public void RemoveMeeting(Meeting meeting, ISession session)
        {
            // A null meeting is ignored. The session is cleared so the passed meeting can be
            // attached for the delete.
            if (meeting == null)
                return;

            session.Clear();
            using (var transaction = session.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    session.Delete(meeting);
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Removes news from DB
        /// </summary>
        /// <param name="news"></param>
        /// <param name="session"></param>
        public void RemoveNews(News news, ISession session)
        {
            // A null news item is ignored. The session is cleared before the delete, as in
            // RemoveMeeting.
            if (news == null)
                return;

            session.Clear();
            using (var transaction = session.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    session.Delete(news);
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Возвращает перечень сообщений адресату
        /// </summary>
        /// <param name="adressee">адресат</param>
        /// <param name="includeProcessed">учитывать помеченные обработанными</param>
        /// <param name="asc">очередность</param>
        /// <param name="count">максимальное количество сообщений (0 - без ограничения)</param>
        /// <param name="session"></param>
        /// <returns></returns>
        public IEnumerable<SocketMessage> GetAvailableMessages(string adressee, bool includeProcessed, bool asc, int count, ISession session)
        {
            // Returns the messages for one receiver. Unless processed ones are wanted, only rows
            // that are neither processed nor received are returned. A nonzero count caps the list,
            // and zero means no cap.
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                var criteria = session.CreateCriteria(typeof(SocketMessage))
                                      .Add(Restrictions.Eq("Receiver", adressee));
                if (!includeProcessed)
                {
                    criteria = criteria.Add(Restrictions.Eq("Processed", false));
                    criteria = criteria.Add(Restrictions.Eq("Received", false));
                }
                if (count != 0)
                    criteria = criteria.SetMaxResults(count); //для уменьшения зацикливания на ошибках
                // In ascending mode, a message whose Sent time is under three minutes old is held
                // back, so it is offered again only once three minutes have passed. The remaining
                // messages come by Priority descending, then Count ascending, then Changed
                // ascending. Otherwise everything is listed by Changed, newest first.
                if (asc)
                    criteria = criteria.Add(Restrictions.Or(Restrictions.IsNull("Sent"), Restrictions.Lt("Sent", DateTime.Now.AddMinutes(-3))))
                                       .AddOrder(Order.Desc("Priority"))
                                       .AddOrder(Order.Asc("Count"))
                                       .AddOrder(Order.Asc("Changed"));
                else
                    criteria = criteria.AddOrder(Order.Desc("Changed"));
                var list = criteria.List<SocketMessage>();
                // For capped lists, the FilePart of each message of type SD is loaded while the
                // transaction is still open, so it can be read later without a further lazy load.
                if (count != 0)
                foreach (var message in list)
                    if (message.Type == "SD")
                        NHibernateUtil.Initialize(message.FilePart);
                return list;
            }
        }

        /// <summary>
        /// Возвращает перечень сообщений адресату висящих более 10 минут
        /// </summary>
        /// <param name="adressee"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public IEnumerable<SocketMessage> GetOldMessages(string adressee, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                // Old messages are those that were received but not processed and whose Changed
                // time is more than ten minutes ago, listed oldest first.
                var old =
                    session.CreateCriteria(typeof(SocketMessage))
                           .Add(Restrictions.Eq("Receiver", adressee))
                           .Add(Restrictions.Eq("Received", true))
                           .Add(Restrictions.Eq("Processed", false))
                           .Add(Restrictions.Lt("Changed", DateTime.Now.AddMinutes(-10)))
                           .AddOrder(Order.Asc("Changed"))
                           .List<SocketMessage>();
                return old;
            }
        }

        /// <summary>
        /// Получение сообщения с информацией о части файла по ее идентификатору
        /// </summary>
        /// <param name="id"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public IEnumerable<SocketMessage> GetMessageByFilePartId(string id, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                // Filters on the Id inside the FilePartId component of each message's FilePart. A
                // list is returned because several messages can refer to the same part id.
                var list =
                    session.CreateCriteria(typeof(SocketMessage))
                           .Add(Restrictions.Eq("FilePart.FilePartId.Id", id))
                           .List<SocketMessage>();

                return list;
            }
        }

        /// <summary>
        /// Удаляет сообщение
        /// </summary>
        /// <param name="message"></param>
        /// <param name="session"></param>
        public void RemoveMessage(SocketMessage message, ISession session)
        {
            if (message == null)
                return;

            // A null message is ignored. The session is cleared so the passed message can be
            // attached for the delete.
            session.Clear();
            using (var transaction = session.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    session.Delete(message);
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Удаляет сообщение
        /// </summary>
        /// <param name="id"></param>
        /// <param name="session"></param>
        public void RemoveMessage(string id, ISession session)
        {
            using (var transaction = session.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    // Deletes by Id with raw SQL, so no entity is loaded. An instance of this
                    // message already held by the session is not evicted and no longer matches the
                    // database.
                    session.CreateSQLQuery("Delete from SocketMessage where Id = :Id").SetParameter("Id", id).ExecuteUpdate();
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Помечает сообщение как полученное
        /// </summary>
        /// <param name="id"></param>
        /// <param name="session"></param>
        public void MarkMessageReceived(string id, ISession session)
        {
            using (var transaction = session.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    // Sets RECEIVED to 1 directly in SQL, bypassing the session, so an entity
                    // already loaded keeps its old Received value until reloaded. GetOldMessages
                    // picks the message up if it stays unprocessed for more than ten minutes.
                    session.CreateSQLQuery("Update SocketMessage SET RECEIVED=1 where Id = :Id").SetParameter("Id", id).ExecuteUpdate();
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Помечает сообщения как отосланное
        /// </summary>
        /// <param name="id">id message</param>
        /// <param name="sent">дата отправки сообщения(нужна для выявления проблем с обработкой сообщений на сервере)</param>
        /// <param name="session"></param>
        public void SetMessageSentDate(string id, DateTime sent, ISession session)
        {
            using (var transaction = session.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    // Stores the send time through SQL. In ascending mode, GetAvailableMessages
                    // uses this time to hold a message back for three minutes after it was sent.
                    session.CreateSQLQuery("Update SocketMessage SET Sent=:sent where Id = :Id").SetParameter("sent", sent).SetParameter("Id", id).ExecuteUpdate();
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Получает сообщения по id
        /// </summary>
        /// <param name="id"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public SocketMessage GetMessage(Guid id, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                return session.Get<SocketMessage>(id);
        }

        /// <summary>
        /// Получает последнее местоположение пользователя по его email
        /// </summary>
        /// <param name="email"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public UserGeoPosition GetLastPosition(string email, ISession session)
        {
            // Returns the latest position for the email, ordered by Changed descending and limited
            // to one row, or null when none exists.
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                var positions = session.CreateCriteria<UserGeoPosition>().Add(Restrictions.Eq("Email", email))
                                       .AddOrder(Order.Desc("Changed"))
                                       .SetFirstResult(0)
                                       .SetMaxResults(1).List<UserGeoPosition>();
                return positions.Count == 0 ? null : positions[0];
            }
        }

        /// <summary>
        /// Получает местоположение по его id
        /// </summary>
        /// <param name="id"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public UserGeoPosition GetPositionById(Guid id, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                return session.Get<UserGeoPosition>(id);
        }

        /// <summary>
        /// Получает местоположение по id запроса
        /// </summary>
        /// <param name="id"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public UserGeoPosition GetPositionByRequestId(Guid id, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                // Returns the first position whose RequestId matches, or null.
                var parts = session.CreateCriteria<UserGeoPosition>().Add(Restrictions.Eq("RequestId", id))
                                   .List<UserGeoPosition>();
                return parts.FirstOrDefault();
            }
        }

        /// <summary>
        /// Возвращает перечень кусочков файлов по указанному адресу
        /// </summary>
        /// <param name="adressee"></param>
        /// <param name="asc">очередность</param>
        /// <param name="session"></param>
        /// <returns></returns>
        public IEnumerable<FilePart> GetAvailableFileParts(string adressee, bool asc, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                // Lists the unsent file parts for the addressee stored in the FilePartId
                // component, ordered by Changed in the requested direction.
                var criteria = session.CreateCriteria<FilePart>()
                                      .Add(Restrictions.Eq("FilePartId.Addressee", adressee));
                criteria = criteria.Add(Restrictions.Eq("Sent", false));
                return criteria.AddOrder(asc ? Order.Asc("Changed") : Order.Desc("Changed"))
                               .List<FilePart>();
            }
        }

        /// <summary>
        /// Возвращает перечень кусочков файлов по указанному адресу отосланные более 10 минут
        /// </summary>
        /// <param name="adressee"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public IEnumerable<FilePart> GetOldFileParts(string adressee, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                // Returns parts sent more than ten minutes ago, oldest first. This uses the same
                // ten-minute threshold as GetOldMessages.
                var parts =
                    session.CreateCriteria<FilePart>().Add(Restrictions.Eq("FilePartId.Addressee", adressee))
                           .Add(Restrictions.Eq("Sent", true))
                           .Add(Restrictions.Lt("Changed", DateTime.Now.AddMinutes(-10))).AddOrder(Order.Asc("Changed"))
                           .List<FilePart>();
                return parts;
            }
        }

        /// <summary>
        /// Удаляет часть файла
        /// </summary>
        /// <param name="filePart"></param>
        /// <param name="session"></param>
        public void RemoveFilePart(FilePart filePart, ISession session)
        {
            // A null part is ignored. The session is cleared before the delete so the passed part
            // can be attached.
            if (filePart == null)
                return;

            session.Clear();
            using (var transaction = session.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    session.Delete(filePart);
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Получает части файла по его исходному id
        /// </summary>
        /// <param name="id"></param>
        /// <param name="adressee"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public IEnumerable<FilePart> GetFilePartsBySourceId(string id, string adressee, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                // Matches both SourceId and the addressee inside the FilePartId component, so
                // parts of the same source for other addressees are excluded.
                return session.CreateCriteria<FilePart>().Add(Restrictions.Eq("SourceId", id))
                              .Add(Restrictions.Eq("FilePartId.Addressee", adressee))
                              .List<FilePart>();
            }
        }

        /// <summary>
        /// Получение количества записей в протоколе событий
        /// </summary>
        /// <param name="commiter">пользователь-исполнитель действия (null если все)</param>
        /// <param name="startDate">начальная дата с которой выполняется выборка протокола (null если нет ограничения)</param>
        /// <param name="endDate">конечная дата по которую выполняется выборка протокола (null если нет ограничения)</param>
        /// <param name="session"></param>
        /// <returns></returns>
        public int GetProtocolRecordsCount(User commiter, DateTime? startDate, DateTime? endDate, string keyFilter,
            string addressFilter, string infoFilter, string actionFilter, string typeFilter, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                // Builds the same restrictions as GetProtocolRecords, so this count sizes that
                // method's array to match its query.
                var criteria = session.CreateCriteria(typeof(ProtocolRecord)).SetProjection(Projections.Property("Id"));

                if (commiter != null)
                    criteria = criteria.Add(Restrictions.Eq("Commiter", commiter));

                if (startDate != null)
                    criteria = criteria.Add(Restrictions.Ge("Changed", startDate));

                // The end date covers its whole day because Changed is compared with the start of
                // the following day. An endDate at midnight of day D keeps rows up to the end of
                // D. This holds only when endDate carries no time of day.
                if (endDate != null)
                    criteria = criteria.Add(Restrictions.Lt("Changed", endDate.Value.AddDays(1)));

                // The key filter matches as a prefix (LIKE value%). The address filter must match
                // exactly, while the action and extended-info filters match anywhere in the text.
                if (!string.IsNullOrEmpty(keyFilter))
                    criteria = criteria.Add(Restrictions.Like("MessageKey", keyFilter, MatchMode.Start));

                if (!string.IsNullOrEmpty(addressFilter))
                    criteria = criteria.Add(Restrictions.Eq("Address", addressFilter));

                if (!string.IsNullOrEmpty(actionFilter))
                    criteria = criteria.Add(Restrictions.Like("Action", actionFilter, MatchMode.Anywhere));

                // A type filter of "-1" means any type. Other values are parsed as integers and
                // cast to ProtocolType, so a non-numeric filter throws FormatException.
                if (!string.IsNullOrEmpty(typeFilter) && typeFilter != "-1")
                    criteria = criteria.Add(Restrictions.Eq("Type", (ProtocolType)int.Parse(typeFilter)));

                if (!string.IsNullOrEmpty(infoFilter))
                    criteria = criteria.Add(Restrictions.Like("ExtendedInfo", infoFilter, MatchMode.Anywhere));

                var countIds = criteria.SetProjection(Projections.RowCount())
                                          .List<int>();
                int count = countIds.Sum();
                return count;
            }
        }

        /// <summary>
        /// Получение записей протокола событий
        /// </summary>
        /// <param name="count"></param>
        /// <param name="skip"></param>
        /// <param name="commiter">пользователь-исполнитель действия (null если все)</param>
        /// <param name="startDate">начальная дата с которой выполняется выборка протокола (null если нет ограничения)</param>
        /// <param name="endDate">конечная дата по которую выполняется выборка протокола (null если нет ограничения)</param>
        /// <param name="session"></param>
        /// <returns></returns>
		public IEnumerable<ProtocolRecord> GetProtocolRecords(int? count, int? skip, User commiter, DateTime? startDate, 
            DateTime? endDate, string keyFilter, string addressFilter, string infoFilter, string actionFilter, string typeFilter, 
            ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                // The record array is sized by the count query over the same filters. Callers get
                // one slot per matching record, with only the requested page filled and the rest
                // null.
                var records =
                    new ProtocolRecord[
                        GetProtocolRecordsCount(commiter, startDate, endDate, keyFilter, addressFilter, infoFilter, actionFilter, typeFilter, session)];
                var criteria = session.CreateCriteria<ProtocolRecord>();
                if (commiter != null)
                    criteria = criteria.Add(Restrictions.Eq("Commiter", commiter));
                if (startDate != null)
                    criteria = criteria.Add(Restrictions.Ge("Changed", startDate));
                if (endDate != null)
                    criteria = criteria.Add(Restrictions.Lt("Changed", endDate.Value.AddDays(1)));
                if (!string.IsNullOrEmpty(keyFilter))
                    criteria = criteria.Add(Restrictions.Like("MessageKey", keyFilter, MatchMode.Start));
                if (!string.IsNullOrEmpty(addressFilter))
                    criteria = criteria.Add(Restrictions.Eq("Address", addressFilter));
                if (!string.IsNullOrEmpty(actionFilter))
                    criteria = criteria.Add(Restrictions.Like("Action", actionFilter, MatchMode.Anywhere));
                if (!string.IsNullOrEmpty(typeFilter) && typeFilter != "-1")
                    criteria = criteria.Add(Restrictions.Eq("Type", (ProtocolType)int.Parse(typeFilter)));
                if (!string.IsNullOrEmpty(infoFilter))
                    criteria = criteria.Add(Restrictions.Like("ExtendedInfo", infoFilter, MatchMode.Anywhere));
                if (skip != null)
                    criteria = criteria.SetFirstResult((int) skip);
                if (count != null)
                    criteria = criteria.SetMaxResults((int) count);
                criteria = criteria.AddOrder(Order.Desc("Changed"));
                var result = criteria.List<ProtocolRecord>();

                // For example, 120 matching records with skip 40 and count 20 give an array of 120
                // slots. Slots 40 to 59 are filled from the 20 rows returned, newest Changed
                // first.
                var resCount = count ?? records.Length;
                var resSkip = skip ?? 0;

                for (var i = 0; i < resCount; i++)
                {
                    if (result.Count <= i)
                        break;
                    records[i + resSkip] = result[i];
                }

                return records;
            }
        }

        /// <summary>
        /// Получение количества записей в лог-сообщений
        /// </summary>
        /// <param name="commiter">пользователь-исполнитель действия (null если все)</param>
        /// <param name="startDate">начальная дата с которой выполняется выборка протокола (null если нет ограничения)</param>
        /// <param name="endDate">конечная дата по которую выполняется выборка протокола (null если нет ограничения)</param>
        /// <param name="session"></param>
        /// <returns></returns>
        public int GetGetLogMessagesCount(User commiter, DateTime? startDate, DateTime? endDate, string addressFilter,
            string msgFilter, string funcFilter, string logLvlFilter, ISession session)
        {
            // Counts log messages with the same restrictions as GetLogMessages, without opening a
            // transaction. GetLogMessages calls it inside its own read transaction.
            var criteria = session.CreateCriteria(typeof (LogMessage)).SetProjection(Projections.Property("Id"));

            if (commiter != null)
                criteria = criteria.Add(Restrictions.Eq("User", commiter));

            if (startDate != null)
                criteria = criteria.Add(Restrictions.Ge("DateAndTime", startDate));

            // The end date covers its whole day, as in the protocol queries. A log level filter of
            // "-1" means any level; other values are parsed and cast to LogLevel.
            if (endDate != null)
                criteria = criteria.Add(Restrictions.Lt("DateAndTime", endDate.Value.AddDays(1)));

            if (!string.IsNullOrEmpty(addressFilter))
                criteria = criteria.Add(Restrictions.Eq("Email", addressFilter));

            if (!string.IsNullOrEmpty(funcFilter))
                criteria = criteria.Add(Restrictions.Like("Function", funcFilter, MatchMode.Anywhere));

            if (!string.IsNullOrEmpty(logLvlFilter) && logLvlFilter != "-1")
                criteria = criteria.Add(Restrictions.Eq("LogLevel", (LogLevel) int.Parse(logLvlFilter)));

            if (!string.IsNullOrEmpty(msgFilter))
                criteria = criteria.Add(Restrictions.Like("LogMsg", msgFilter, MatchMode.Anywhere));

            var countIds = criteria.SetProjection(Projections.RowCount())
                                      .List<int>();
            int count = countIds.Sum();
            return count;
        }

        public LogMessage GetLogMessage(Guid id, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                return session.Get<LogMessage>(id);
        }

        /// <summary>
        /// Получение записей лога
        /// </summary>
        /// <param name="count"></param>
        /// <param name="skip"></param>
        /// <param name="commiter">пользователь-исполнитель действия (null если все)</param>
        /// <param name="startDate">начальная дата с которой выполняется выборка протокола (null если нет ограничения)</param>
        /// <param name="endDate">конечная дата по которую выполняется выборка протокола (null если нет ограничения)</param>
        /// <param name="session"></param>
        /// <returns></returns>
        public IEnumerable<LogMessage> GetLogMessages(int? count, int? skip, User commiter, DateTime? startDate,
            DateTime? endDate, string addressFilter, string msgFilter, string funcFilter, string logLvlFilter, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                // The array is sized by the matching count. The requested page is placed at its
                // skip offset, newest DateAndTime first, and the other slots are left null.
                var records =
                    new LogMessage[
                        GetGetLogMessagesCount(commiter, startDate, endDate, addressFilter, msgFilter, funcFilter, logLvlFilter, session)];
                var criteria = session.CreateCriteria<LogMessage>();
                if (commiter != null)
                    criteria = criteria.Add(Restrictions.Eq("User", commiter));
                if (startDate != null)
                    criteria = criteria.Add(Restrictions.Ge("DateAndTime", startDate));
                if (endDate != null)
                    criteria = criteria.Add(Restrictions.Lt("DateAndTime", endDate.Value.AddDays(1)));
                if (!string.IsNullOrEmpty(addressFilter))
                    criteria = criteria.Add(Restrictions.Eq("Email", addressFilter));
                if (!string.IsNullOrEmpty(funcFilter))
                    criteria = criteria.Add(Restrictions.Like("Function", funcFilter, MatchMode.Anywhere));
                if (!string.IsNullOrEmpty(logLvlFilter) && logLvlFilter != "-1")
                    criteria = criteria.Add(Restrictions.Eq("LogLevel", (LogLevel) int.Parse(logLvlFilter)));
                if (!string.IsNullOrEmpty(msgFilter))
                    criteria = criteria.Add(Restrictions.Like("LogMsg", msgFilter, MatchMode.Anywhere));
                if (skip != null)
                    criteria = criteria.SetFirstResult((int) skip);
                if (count != null)
                    criteria = criteria.SetMaxResults((int)count);
                criteria = criteria.AddOrder(Order.Desc("DateAndTime"));
                var result = criteria.List<LogMessage>();

                var resCount = count ?? records.Length;
                var resSkip = skip ?? 0;

                for (var i = 0; i < resCount; i++)
                {
                    if (result.Count <= i)
                        break;
                    records[i + resSkip] = result[i];
                }

                return records;
            }
        }

        /// <summary>
        /// Возвращает вид визирования по его идентификатору
        /// </summary>
        /// <param name="id"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public VisaKind GetVisaTypefById(string id, ISession session)
        {
            // Returns the first visa kind whose Id matches, or null.
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                var visas = session.CreateCriteria(typeof(VisaKind))
                                .Add(Restrictions.Eq("Id", id))
                                .List<VisaKind>();

                var visa = visas.FirstOrDefault();

                return visa;
            }
        }

        /// <summary>
        /// Возвращает перечень всех видов визирования
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        public IEnumerable<VisaKind> GetVisaTypes(ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                return session.QueryOver<VisaKind>().List();
        }

        /// <summary>
        /// Возвращает все типы параметров
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        public IEnumerable<ParameterType> GetParameterTypes(ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                return session.QueryOver<ParameterType>().List();
        }

        /// <summary>
        /// Возвращает указанный тип параметра
        /// </summary>
        /// <param name="id"></param>
        /// <param name="session"></param>
        /// <returns></returns>
        public ParameterType GetParameterType(Guid id, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                return session.Get<ParameterType>(id);
        }

        /// <summary>
        /// Возвращает перечень версий клиентов
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        public IEnumerable<ClientVersion> GetClientVersions(ISession session)
        {
            // order by version number - for effective search newer version
            // for operations server
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                return session.QueryOver<ClientVersion>().OrderBy(c => c.VersionNumber).Desc.List();
        }

        /// <summary>
        /// Возвращает версию клиента из базы
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public ClientVersion GetClientVersion(string id, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                return session.Get<ClientVersion>(id);
        }

        public IEnumerable<UserDictionary> GetDictionary(int userId, string dictionaryType, ISession session, bool exactUserId)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                // The user's entries for this dictionary type come first, ordered by Weight
                // ascending.
                var data =
                    session.CreateCriteria<UserDictionary>()
                           .Add(Restrictions.Eq("UserId", userId))
                           .Add(Restrictions.Eq("DictionaryType", dictionaryType))
                           .AddOrder(Order.Asc("Weight"))
                           .List<UserDictionary>();
                // When the user has no entries and exactUserId is false, the rows stored under
                // UserId -99 are tried. If those are also empty and the user is not 0 itself, the
                // rows under UserId 0 are used. With exactUserId set, only the user's own rows are
                // returned, possibly none. For example, user 5 with no rows of its own and none
                // under -99 gets the UserId 0 rows.
                if (!data.Any() && !exactUserId)
                     data =
                    session.CreateCriteria<UserDictionary>()
                           .Add(Restrictions.Eq("UserId", -99))
                           .Add(Restrictions.Eq("DictionaryType", dictionaryType))
                           .AddOrder(Order.Asc("Weight"))
                           .List<UserDictionary>();
                if (!data.Any() && userId != 0 && !exactUserId)
                    data =
                   session.CreateCriteria<UserDictionary>()
                          .Add(Restrictions.Eq("UserId", 0))
                          .Add(Restrictions.Eq("DictionaryType", dictionaryType))
                          .AddOrder(Order.Asc("Weight"))
                          .List<UserDictionary>();
                
                return data;
            }
        }

        /// <summary>
        /// Loads the document by its string key with the requested lock mode, inside a read
        /// transaction.
        /// </summary>
        public SOLDEVO.Briefcase.Common.DAL.Document GetDocument(string lid, LockMode lockMode, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                return session.Get<SOLDEVO.Briefcase.Common.DAL.Document>(lid, lockMode);
        }

        /// <summary>
        /// Loads the DeloFile rows of the document and returns them typed as DeloEntity. The task,
        /// visa and approval methods below follow the same pattern for their own types.
        /// </summary>
        public IEnumerable<DeloEntity> GetDocumentFiles(SOLDEVO.Briefcase.Common.DAL.Document document, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                return session.CreateCriteria<DeloFile>()
                    .Add(Restrictions.Eq("Document", document)).List<DeloEntity>();
        }

        public IEnumerable<DeloEntity> GetDocumentTasks(SOLDEVO.Briefcase.Common.DAL.Document document, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                return session.CreateCriteria<Task>()
                    .Add(Restrictions.Eq("Document", document)).List<DeloEntity>();
        }

        /// <summary>
        /// The Task key is a string, so the int is converted with ToString before Get.
        /// </summary>
        public SOLDEVO.Briefcase.Common.DAL.Task GetTask(int lid, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                return session.Get<SOLDEVO.Briefcase.Common.DAL.Task>(lid.ToString());
        }

        public IEnumerable<DeloEntity> GetDocumentVisas(SOLDEVO.Briefcase.Common.DAL.Document document, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                return session.CreateCriteria<Visa>()
                    .Add(Restrictions.Eq("Document", document)).List<DeloEntity>();
        }

        public IEnumerable<DeloEntity> GetDocumentApprovals(SOLDEVO.Briefcase.Common.DAL.Document document, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                return session.CreateCriteria<Approval>()
                    .Add(Restrictions.Eq("Document", document)).List<DeloEntity>();
        }

        /// <summary>
        /// Returns the links whose Document is this document. GetLinksToDocument instead matches
        /// the DocumentID property against a given id.
        /// </summary>
        public IEnumerable<SOLDEVO.Briefcase.Common.DAL.Link> GetDocumentLinks(SOLDEVO.Briefcase.Common.DAL.Document document, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                return session.CreateCriteria<Link>()
                    .Add(Restrictions.Eq("Document", document)).List<Link>();
        }

        public IEnumerable<SOLDEVO.Briefcase.Common.DAL.Link> GetLinksToDocument(string entityIsn, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                return session.CreateCriteria<Link>()
                    .Add(Restrictions.Eq("DocumentID", entityIsn)).List<Link>();
        }

        /// <summary>
        /// Returns the folders of one UserId, ordered by the Order property.
        /// </summary>
        public IEnumerable<Folder> GetFolders(int userId, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                return session.CreateCriteria<Folder>()
                    .Add(Restrictions.Eq("UserId", userId)).AddOrder(Order.Asc("Order")).List<Folder>();
        }

        public Folder GetFolder(int lid, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                return session.Get<Folder>(lid);
        }

        public List<Folder> GetFoldersForUser(User user, ISession session)
        {
            // A chief whose FolderBase is Rubricator gets the shared folders stored under UserId 0
            // whose RubricId equals its rubric's Id. Otherwise a chief gets its own folders plus
            // those of each of its workers, a worker gets only its own, and any other user gets an
            // empty list.
            if (user is Chief && ((Chief)user).FolderBase == FolderBase.Rubricator && ((Chief)user).FolderBase != null)
                return GetFolders(0, session).Where(f => f.RubricId == ((Chief)user).Rubric.Id).ToList();
            var folders = new List<Folder>();
            var users = new List<User>();
            if (user is Chief)
            {
                users.Add(user);
                users.AddRange(((Chief)user).Workers.Select(w => (User)w));
            }
            else if (user is Worker)
                users.Add(user);
            foreach (var u in users)
            {
                // One query runs per user, and folders are appended in the order the users were
                // added, the chief first.
                var fold = GetFolders(u.UserId, session);
                folders.AddRange(fold);
            }
            return folders;
        }

        public void DeleteProtocols(DateTime date, ISession session)
        {
            // Deletes protocol records older than the date with raw SQL and no transaction of its
            // own; UniqueResult is what runs the statement.
            session.CreateSQLQuery("Delete from ProtocolRecord where Changed < :Date").SetParameter("Date", date).UniqueResult();
        }

        public void DeleteLogs(DateTime date, ISession session)
        {
            // Deletes log messages whose Changed value is before the date, using the same raw SQL
            // pattern as DeleteProtocols.
            session.CreateSQLQuery("Delete from LogMessage where Changed < :Date").SetParameter("Date", date).UniqueResult();
        }

        public void DeleteStat(DateTime date, ISession session)
        {
            // Deletes statistics records older than the date, using the same raw SQL pattern as
            // DeleteProtocols.
            session.CreateSQLQuery("Delete from StatisticsRecord where Changed < :Date").SetParameter("Date", date).UniqueResult();
        }

        /// <summary>
        /// Save device state information to db
        /// </summary>
        /// <param name="state">device state information</param>
        /// <param name="session"></param>
        public void SaveDeviceState(DeviceState state, ISession session)
        {
            // Pruning and saving share one transaction. Every row for the email except the 10
            // newest by CHANGED is deleted, then the new state is saved. Right after a save the
            // email has at most 11 rows; for example, 14 stored rows are cut to 10, and the new
            // one makes 11.
            using (var transaction = session.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    //Keep only 10 actual device state by e-mail
                    var deleteExpr = session.Connection.ConnectionString.Contains("Oracle")
                        ? "DELETE FROM DEVICESTATE WHERE Email = :Email AND ID NOT IN (SELECT ID FROM DEVICESTATE WHERE Email = :Email AND ROWNUM <= 10 ORDER BY CHANGED DESC)"
                        : "DELETE FROM DEVICESTATE WHERE Email = :Email AND ID NOT IN (SELECT TOP 10 ID FROM DEVICESTATE WHERE Email = :Email ORDER BY CHANGED DESC)";
                    // The SQL form is chosen by a substring of the connection string: one form
                    // limits the subquery with ROWNUM, the other with TOP 10. Both bind the :Email
                    // parameter twice.
                    session.CreateSQLQuery(deleteExpr)
                        .SetParameter("Email", state.Email)
                        .ExecuteUpdate();
                    session.Save(state);
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                    try
                    {
                        transaction.Rollback();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Gets actual device state by e-mail
        /// </summary>
        /// <param name="email">user e-mail</param>
        /// <param name="session"></param>
        /// <returns>Returns null if nothing found</returns>
        public DeviceState GetDeviceState(string email, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                // Returns the newest state for the email, or null when none exists.
                return session
                    .CreateCriteria<DeviceState>()
                    .Add(Restrictions.Eq("Email", email))
                    .AddOrder(Order.Desc("Changed"))
                    .SetMaxResults(1)
                    .List<DeviceState>()
                    .FirstOrDefault();
            }
        }

        /// <summary>
        /// Gets all device state rows
        /// </summary>
        /// <param name="email">user e-mail</param>
        /// <param name="session"></param>
        /// <returns></returns>
        public IList<DeviceState> GetDeviceStates(string email, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                // Returns all stored states for the email, newest first. SaveDeviceState keeps
                // this list to at most 11 rows after each save.
                return session
                    .CreateCriteria<DeviceState>()
                    .Add(Restrictions.Eq("Email", email))
                    .AddOrder(Order.Desc("Changed"))
                    .List<DeviceState>();
            }
        }

        public IList<FilePart> GetFileParts(string id, ISession session)
        {
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
            {
                // Returns all parts that share the given id, ordered by Index inside the
                // FilePartId component so they come back in sequence.
                var parts =
                    session.CreateCriteria<FilePart>().Add(Restrictions.Eq("FilePartId.Id", id)).AddOrder(Order.Asc("FilePartId.Index"))
                           .List<FilePart>();
                return parts;
            }
        }

        public FilePart GetFilePart(FilePartId id, ISession session)
        {
            // Loads one part by its composite FilePartId key; Get returns null when none exists.
            using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                return session.Get<FilePart>(id);
        }
    }
}
