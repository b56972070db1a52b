/*
 * Reads and writes the workflow service's tables through the ambient WorkContext.Current.Head,
 * mostly by named database commands and entity searches, scoping most queries to the service key
 * given at construction. Subscriptions move through a cycle across three methods:
 * AddSubscriptionEvent queues an event and turns Subscribed into Unsent, MarkSubscriptionAsSent
 * records the highest queued event and sets Sent, and ConfirmSubscription deletes the events up to
 * that mark and returns to Subscribed or Unsent. DbTran wraps a callback in a database transaction
 * so that callers can group several of these writes. The instance-limit checks search existing
 * instances by state and object before a new instance is created or started.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Workflow.Runtime;
using Briraria.Delo.Common;
using Briraria.Delo96.Api.Entities;

namespace Briraria.Delo96.WF.Services
{
    /// <summary>
    /// The suppression covers argument 0 of public methods, matching the many methods that
    /// dereference entity arguments without null checks.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0")]
    internal class DBAccessor
    {
        /// <summary>
        /// Stores the service key that most finders and commands below pass as their first or
        /// isn_service argument.
        /// </summary>
        internal DBAccessor(int isnService)
        {
            IsnService = isnService;
        }

        internal int IsnService { get; private set; }

        /// <summary>
        /// Returns true to commit and false to roll back the transaction opened by DbTran.
        /// </summary>
        internal delegate bool DbTranDelegate();

        /// <summary>
        /// Opens a transaction on the current Head, runs the callback, then commits on true and
        /// rolls back on false; if the callback throws, it rolls back and rethrows with the
        /// original stack, so the transaction is closed on every path.
        /// </summary>
        internal void DbTran(DbTranDelegate callback)
        {
            IHead head = WorkContext.Current.Head;
            head.BeginDbTran();
            try
            {
                if (callback())
                    head.Commit();
                else
                    head.Rollback();
            }
            catch
            {
                head.Rollback();
                throw;
            }
        }

        // wf_briraria_objects_map

        internal DataTable SelectBrirariaObjects()
        {
            DataTable result = new DataTable();
            // Head.Fill calls the helper's TakeResult callback to load the command's rows into the
            // new table, which is returned empty if nothing comes back.
            WorkContext.Current.Head.Fill("wf_briraria_objects_map", new DataTableFillHelper(result).TakeResult);
            return result;
        }

        // wf_process_config

        internal List<WF_PROCESS_CONFIG_Entity> WF_PROCESS_CONFIG_FindByInstanceId(byte[] instanceId)
        {
            List<WF_PROCESS_CONFIG_Entity> result = new List<WF_PROCESS_CONFIG_Entity>();
            // Arguments are positional: the service key first, then the raw instance id bytes.
            WorkContext.Current.Head.Fill("wf_process_config_find_by_wf_instance", result.TakeResult(), IsnService, instanceId);
            return result;
        }

        internal List<WF_PROCESS_CONFIG_Entity> WF_PROCESS_CONFIG_FindByInstanceId(Guid instanceId)
        {
            // Guid.ToByteArray gives the .NET byte layout, the same one InsertInstance and
            // Load_WF_INSTANCE use, so ids written and searched here agree.
            return WF_PROCESS_CONFIG_FindByInstanceId(instanceId.ToByteArray());
        }

        // evnt_queue_item

        internal List<EVNT_QUEUE_ITEM_Entity> EVNT_QUEUE_ITEM_FindByService()
        {
            List<EVNT_QUEUE_ITEM_Entity> result = new List<EVNT_QUEUE_ITEM_Entity>();
            // Returns the queued event items for this service; each carries the subscription and
            // event keys that DeleteQueueItem takes.
            WorkContext.Current.Head.Fill("evnt_queue_item_find_by_isn_service", result.TakeResult(), IsnService);
            return result;
        }

        // wf_process_config

        internal List<WF_PROCESS_CONFIG_Entity> WF_PROCESS_CONFIG_FindByKindObject(int kindObject)
        {
            List<WF_PROCESS_CONFIG_Entity> result = new List<WF_PROCESS_CONFIG_Entity>();
            WorkContext.Current.Head.Fill("wf_process_config_find_by_kind_object", result.TakeResult(), IsnService, kindObject);
            return result;
        }

        // wf_subscription

        internal List<WF_SUBSCRIPTION_Entity> WF_SUBSCRIPTION_FindByFilter(
            int kindObject, string objectId, string dueDocGroup, int kindEvent, string flags)
        {
            List<WF_SUBSCRIPTION_Entity> result = new List<WF_SUBSCRIPTION_Entity>();
            // All five filter values go to the command in this order after the service key, with
            // null strings passed as they are.
            WorkContext.Current.Head.Fill("wf_subscription_find_by_filter", result.TakeResult(), 
                IsnService, kindObject, objectId, dueDocGroup, kindEvent, flags);
            return result;
        }        

        // wf_instance

        internal List<WF_INSTANCE_Entity> WF_INSTANCE_FindByState(WF_INSTANCE_STATE state)
        {
            List<WF_INSTANCE_Entity> result = new List<WF_INSTANCE_Entity>();
            // The enum is passed as its int value; WF_SUBSCRIPTION_FindByState does the same for
            // subscription states.
            WorkContext.Current.Head.Fill("wf_instance_find_by_state", result.TakeResult(), IsnService, (int)state);
            return result;
        }

        // wf_subscription

        internal List<WF_SUBSCRIPTION_Entity> WF_SUBSCRIPTION_FindByState(WF_SUBSCRIPTION_STATE state)
        {
            List<WF_SUBSCRIPTION_Entity> result = new List<WF_SUBSCRIPTION_Entity>();
            WorkContext.Current.Head.Fill("wf_subscription_find_by_state", result.TakeResult(), IsnService, (int)state);
            return result;
        }

        // wf_instance

        internal List<WF_INSTANCE_Entity> WF_INSTANCE_FindWithRequestedAction()
        {
            List<WF_INSTANCE_Entity> result = new List<WF_INSTANCE_Entity>();
            WorkContext.Current.Head.Fill("wf_instance_find_with_requested_action", result.TakeResult(), IsnService);
            return result;
        }

        // wf_reset_subscription_and_instance_state

        internal void ResetSubscriptionAndInstanceState()
        {
            // Takes no arguments, not even the service key.
            WorkContext.Current.Head.Execute("wf_reset_subscription_and_instance_state");
        }        

        // wf_subscription

        internal void InsertSubscription(int isnInstance, string subscriptionId, int kindObject, string objectId,
            WF_SUBSCRIPTION_STATE state)
        {
            // Fills the fuller overload with kind event 2, due doc group "*" and no flag.
            InsertSubscription(isnInstance, subscriptionId, 2, kindObject, objectId, "*", null, state);
        }

        internal void InsertSubscription(int isnInstance, string subscriptionId, 
            int? kindEvent, int kindObject, string objectId, string due_docgroup, string flag, WF_SUBSCRIPTION_STATE state)
        {
            Changes changes = new Changes();
            // Builds a detached entity marked New so that Changes.Save inserts it;
            // ISN_LAST_SENT_EVENT starts null, the same value ConfirmSubscription leaves after a
            // confirmation.
            WF_SUBSCRIPTION_Entity subsc = EntityUpdateHelper.CreateEmpty<WF_SUBSCRIPTION_Entity>();
            subsc._State = EntityStateEnum.New;
            subsc.ISN_INSTANCE = isnInstance;
            subsc.SUBSCRIPTION_ID = subscriptionId;
            subsc.KIND_EVENT = kindEvent;
            subsc.KIND_OBJECT = kindObject;
            subsc.OBJECT_ID = objectId;
            subsc.DUE_DOCGROUP = due_docgroup;
            subsc.FLAG = flag;
            subsc.STATE = state;
            subsc.ISN_LAST_SENT_EVENT = null;
            changes.Put(subsc);
            changes.Save();            
        }

        // evnt_queue_item_delete

        internal void DeleteQueueItem(int isnSubscription, int isnEvent)
        {
            CmdArguments args = new CmdArguments();
            args.Add("isn_subscription", isnSubscription);
            args.Add("isn_event", isnEvent);
            // Unlike the finders, this command gets named arguments, so the names must match the
            // command's parameters.
            WorkContext.Current.Head.Execute("evnt_queue_item_delete", args);
        }

        internal void DeleteQueueItem(EVNT_QUEUE_ITEM_Entity eventItem)
        {
            // Uses only the subscription and event keys of the item.
            DeleteQueueItem(eventItem.ISN_SUBSCRIPTION, eventItem.ISN_EVENT);
        }

        // wf_instance_insert

        internal void InsertInstance(int isnProcessType, int? kindObject, string objectId)
        {
            CmdArguments args = new CmdArguments();
            args.Add("isn_service", IsnService);
            // Each inserted instance gets a new random id and starts in the Created state, so the
            // next StartNewWorkflows pass starts it.
            args.Add("instance_id", Guid.NewGuid().ToByteArray());
            args.Add("isn_process_type", isnProcessType);
            args.Add("kind_object", kindObject);
            args.Add("object_id", objectId);
            args.Add("state", (int)WF_INSTANCE_STATE.Created);
            WorkContext.Current.Head.Execute("wf_instance_insert", args);
        }

        /// <summary>
        /// Goes through ADD_WF_INSTANCE with no message or object id, only the process config key
        /// and the parameter string.
        /// </summary>
        internal void InsertInstance(int isnProcessConfig, string parms)
        {
            CmdArguments args = new CmdArguments();
            args.Add("aIsnProcessConfig", isnProcessConfig);
            args.Add("aMessage", null);
            args.Add("aObjectID", null);
            args.Add("aParams", parms);
            WorkContext.Current.Head.Execute("ADD_WF_INSTANCE", args);
        }

        // wf_instance_delete

        internal void DeleteInstance(int isnInstance)
        {
            CmdArguments args = new CmdArguments();
            args.Add("isn_service", IsnService);
            args.Add("isn_instance", isnInstance);
            // The delete is limited to this service as well as to the instance key.
            WorkContext.Current.Head.Execute("wf_instance_delete", args);
        }

        // wf_subscription

        internal void DeleteSubscription(int isnInstance, string subscriptionId)
        {
            // The entity carries only ISN_INSTANCE and SUBSCRIPTION_ID, the same pair the other
            // subscription methods use to address a row, and the Deleted state makes Save remove
            // it.
            Changes changes = new Changes();
            WF_SUBSCRIPTION_Entity subsc = EntityUpdateHelper.CreateEmpty<WF_SUBSCRIPTION_Entity>();
            subsc._State = EntityStateEnum.Deleted;
            subsc.ISN_INSTANCE = isnInstance;
            subsc.SUBSCRIPTION_ID = subscriptionId;
            changes.Put(subsc);
            changes.Save();            
        }

        // wf_instance_update

        internal int UpdateInstance(int isnInstance, byte[] instanceId, WF_INSTANCE_STATE state, string message)
        {
            // Loads the stored instance only to keep its current REQUESTED_ACTION; if no row
            // exists, nothing is updated and 0 is returned.
            var query = EntityHelper.Load<WF_INSTANCE_Entity>(new WF_INSTANCE_Ref(isnInstance));
            if (query == null)
                return 0;

            return UpdateInstance(isnInstance, instanceId, state, message, query.REQUESTED_ACTION);
        }

        internal int UpdateInstance(int isnInstance, byte[] instanceId, 
            WF_INSTANCE_STATE state, string message, WF_INSTANCE_ACTION action)
        {
            CmdArguments args = new CmdArguments();
            args.Add("isn_instance", isnInstance);
            args.Add("instance_id", instanceId);
            args.Add("state", (int)state);
            args.Add("message", message);
            args.Add("requested_action", action);
            // Returns the value Head.Execute gives back for the update.
            return WorkContext.Current.Head.Execute("wf_instance_update", args);
        }

        // evnt_subscription_update

        internal int UpdateEvntSubscription(int maxEventCount)
        {
            CmdArguments args = new CmdArguments();
            args.Add("isn_service", IsnService);
            args.Add("max_event_count", maxEventCount);
            // Passes the service key and the event count cap together, and returns whatever
            // Execute yields.
            return WorkContext.Current.Head.Execute("evnt_subscription_update", args);
        }

        // wf_instance_delete_completed_update

        internal int SetDeleteCompleted(byte[] instanceID, int deleteCompleted)
        {
            CmdArguments args = new CmdArguments();
            // LINQ ToArray passes a new array holding the same bytes instead of the caller's
            // array.
            args.Add("instance_id", instanceID.ToArray());
            args.Add("delete_completed", deleteCompleted);
            return WorkContext.Current.Head.Execute("wf_instance_delete_completed_update", args);
        }

        // dblock

        internal void GetDBLock(string id)
        {
            // Passes the id straight to Head.GetDBLock.
            WorkContext.Current.Head.GetDBLock(id);
        }

        internal WF_INSTANCE_Entity Load_WF_INSTANCE(Guid instanceId)
        {
            List<WF_INSTANCE_Entity> query = new List<WF_INSTANCE_Entity>();
            WorkContext.Current.Head.Fill("wf_instance_find_by_instance_id", query.TakeResult(), IsnService, instanceId.ToByteArray());

            // A service and instance id pair must match at most one row; two or more raise an
            // error naming both values instead of picking one.
            if (query.Count > 1)
            {
                throw AppTrace.Err(@"Найдено больше одной записи экземпляра процесса. 
IsnService = {0}, InstanceId = {1}.", IsnService, instanceId);
            }

            if (query.Count == 0)
                return null;

            return query[0];
        }

        // wf_instance_state_delete

        internal void DeleteInstanceState(Guid stateId)
        {
            CmdArguments args = new CmdArguments();
            args.Add("state_id", stateId.ToByteArray());
            WorkContext.Current.Head.Execute("wf_instance_state_delete", args);
        }

        // wf_instance_state_insert

        internal void InsertInstanceState(Guid stateId, int isnInstance, bool isScope, WorkflowStatus status,
            string errMessage, bool isBlocked, DateTime? nextTimer, byte[] stateData)
        {
            CmdArguments args = new CmdArguments();
            args.Add("state_id", stateId.ToByteArray());
            args.Add("isn_instance", isnInstance);
            // The flags are stored as 1 or 0, and the workflow status as its int value.
            args.Add("is_scope_state", isScope ? 1 : 0);
            args.Add("status", (int)status);
            // Messages are cut to their first 2000 characters, so 2500 characters become 2000; a
            // null message gives length 0 and is passed as null.
            args.Add("err_message", (errMessage ?? "").Length < 2000 ? errMessage : errMessage.Substring(0, 2000));
            args.Add("is_blocked", isBlocked ? 1 : 0);
            args.Add("next_timer", nextTimer);
            args.Add("state_data", stateData);
            WorkContext.Current.Head.Execute("wf_instance_state_insert", args);
        }

        // wf_subscription

        internal List<WF_SUBSCRIPTION_Entity> WF_SUBSCRIPTION_FindByInstance(int isnInstance)
        {
            List<WF_SUBSCRIPTION_Entity> result = new List<WF_SUBSCRIPTION_Entity>();
            // Filters by instance key only, with no service key.
            WorkContext.Current.Head.Fill("wf_subscription_find_by_instance", result.TakeResult(), isnInstance);
            return result;
        }

        // wf_instance_find_unblocked

        internal List<WF_INSTANCE_Entity> WF_INSTANCE_FindUnblocked()
        {
            List<WF_INSTANCE_Entity> result = new List<WF_INSTANCE_Entity>();
            // The command name says it finds unblocked and running instances, and it gets only the
            // service key.
            WorkContext.Current.Head.Fill("wf_instance_find_unblocked_and_running",
                result.TakeResult(), IsnService);
            return result;
        }

        // wf_instance_find_expired_timer        


        internal List<WF_INSTANCE_Entity> WF_INSTANCE_FindWithExpiredTimer()
        {
            List<WF_INSTANCE_Entity> result = new List<WF_INSTANCE_Entity>();
            // The cutoff passed to the command is the current UTC time.
            WorkContext.Current.Head.Fill("wf_instance_find_with_expired_timer", result.TakeResult(), IsnService, DateTime.UtcNow);
            return result;
        }

        // wf_instance

        internal bool IsCreatedInstanceLimitViolated(int isnProcessType, int? kindObject, string objectId)
        {
            SearchArguments instanceSearchParams = new SearchArguments();
            // Bind parameters are switched on for this search, as in
            // IsRunningInstanceLimitViolated.
            instanceSearchParams.UseBindParams = true;
            instanceSearchParams.AppendCriterion("WF_INSTANCE.WF_INSTANCE.ISN_SERVICE", IsnService.ToString());
            instanceSearchParams.AppendCriterion("WF_INSTANCE.WF_INSTANCE.ISN_PROCESS_TYPE", isnProcessType.ToString());
            // State 1 is the only state searched, the one the inline comment marks as being
            // created.
            instanceSearchParams.AppendCriterion("WF_INSTANCE.WF_INSTANCE.STATE", "1");//Создается
            instanceSearchParams.AppendCriterion("WF_INSTANCE.WF_INSTANCE.KIND_OBJECT", kindObject.ToString());
            instanceSearchParams.AppendCriterion("WF_INSTANCE.WF_INSTANCE.OBJECT_ID", objectId);
            // Any match counts, so one existing instance with the same service, process type, kind
            // and object makes this return true.
            var instances = EntityHelper.Search<WF_INSTANCE_Entity>(instanceSearchParams);
            return instances.Count > 0;
        }


        internal List<WF_INSTANCE_Entity> WF_INSTANCE_FindRunningByProcessType(int isnProcessType)
        {
            SearchArguments instanceSearchParams = new SearchArguments();
            instanceSearchParams.AppendCriterion("WF_INSTANCE.WF_INSTANCE.ISN_PROCESS_TYPE", isnProcessType.ToString());
            // The pipe separates the accepted state values; this list adds state 1 to the one in
            // IsRunningInstanceLimitViolated, and no service criterion is added.
            instanceSearchParams.AppendCriterion("WF_INSTANCE.WF_INSTANCE.STATE", "1|2|3|4|7|8");

            return EntityHelper.Search<WF_INSTANCE_Entity>(instanceSearchParams);                
        }

        internal bool IsRunningInstanceLimitViolated(WF_PROCESS_TYPE_Entity processType, int? kindObject, string objectId)
        {
            // A null limit type counts as 0, which means no limit, so the method returns false
            // without locking or searching.
            int limitType = processType.INSTANCE_LIMIT_TYPE == null ? 0 : (int)processType.INSTANCE_LIMIT_TYPE;
            if (limitType == 0)
                return false;

            // The process type lock is taken before counting, so callers running the same check in
            // a transaction can wait for each other instead of both seeing no running instance.
            WorkContext.Current.Head.Execute("wf_process_type_lock", processType.ISN_PROCESS_TYPE);

            SearchArguments instanceSearchParams = new SearchArguments();
            instanceSearchParams.UseBindParams = true;
            instanceSearchParams.AppendCriterion("WF_INSTANCE.WF_INSTANCE.ISN_PROCESS_TYPE", processType.ISN_PROCESS_TYPE.ToString());
            instanceSearchParams.AppendCriterion("WF_INSTANCE.WF_INSTANCE.STATE", "2|3|4|7|8");//Запущен или ожидает сообщения
            // The limit type widens the match step by step: 1 checks the process type only, 2 also
            // the object kind, and 3 also the object id. For example, type 2 with kind 5 counts
            // running instances of this process type with kind 5 and any object id.
            if (limitType >= 2)
                instanceSearchParams.AppendCriterion("WF_INSTANCE.WF_INSTANCE.KIND_OBJECT", kindObject.ToString());
            if (limitType == 3)
                instanceSearchParams.AppendCriterion("WF_INSTANCE.WF_INSTANCE.OBJECT_ID", objectId);

            var instances = EntityHelper.Search<WF_INSTANCE_Entity>(instanceSearchParams);
            return instances.Count > 0;
        }

        internal List<WF_PROCESS_CONFIG_Entity> WF_PROCESS_CONFIG_GetAll()
        {
            SearchArguments args = new SearchArguments();
            args.AppendCriterion("WF_PROCESS_CONFIG.WF_PROCESS_CONFIG.ISN_SERVICE", IsnService.ToString());
            // Also leaves out configs whose linked process type is marked deleted.
            args.AppendCriterion("WF_PROCESS_CONFIG.WF_PROCESS_TYPE.DELETED", 0.ToString());

            return EntityHelper.Search<WF_PROCESS_CONFIG_Entity>(args);
        }
   
        internal void WF_SUBSCRIPTION_Lock(int isnInstance, string subscriptionId)
        {
            // Takes the lock by the instance key and subscription id pair that the other
            // subscription methods also use.
            WorkContext.Current.Head.Execute("wf_subscription_lock", isnInstance, subscriptionId);
        }

        internal void WF_SUBSCRIPTION_Lock(WF_SUBSCRIPTION_Entity subscription)
        {
            WF_SUBSCRIPTION_Lock(subscription.ISN_INSTANCE, subscription.SUBSCRIPTION_ID);
        }

        internal void AddSubscriptionEvent(WF_SUBSCRIPTION_Entity subs, EVNT_QUEUE_ITEM_Entity eventItem)
        {
            Changes changes = new Changes();

            // Builds an update entity for the same subscription key and copies the caller's
            // ISN_LAST_SENT_EVENT into it.
            WF_SUBSCRIPTION_Entity wfSubs = EntityUpdateHelper.CreateEmpty<WF_SUBSCRIPTION_Entity>();
            wfSubs._State = EntityStateEnum.Updated;
            wfSubs.ISN_INSTANCE = subs.ISN_INSTANCE;
            wfSubs.SUBSCRIPTION_ID = subs.SUBSCRIPTION_ID;
            wfSubs.ISN_LAST_SENT_EVENT = subs.ISN_LAST_SENT_EVENT;

            // A Subscribed subscription becomes Unsent once it has an event; Unsent or Sent keep
            // their state, so events added after sending wait for ConfirmSubscription.
            if (subs.STATE == WF_SUBSCRIPTION_STATE.Subscribed)
                wfSubs.STATE = WF_SUBSCRIPTION_STATE.Unsent;
            else
                wfSubs.STATE = subs.STATE;

            changes.Put(wfSubs);
            
            // The new event row is a child of the update entity, so one Save writes the state
            // change and the event together.
            WF_SUBSCRIPTION_EVENT_Entity e = EntityUpdateHelper.AppendChild<WF_SUBSCRIPTION_EVENT_Entity>(wfSubs);
            e._State = EntityStateEnum.New;
            e.ISN_INSTANCE = subs.ISN_INSTANCE;
            e.SUBSCRIPTION_ID = subs.SUBSCRIPTION_ID;
            e.ISN_EVENT = eventItem.ISN_EVENT;
            // The event kind is stored as its int value; the other event fields are copied as they
            // are.
            e.KIND_EVENT = (int)eventItem.KIND_EVENT;
            e.KIND_OBJECT = eventItem.KIND_OBJECT;
            e.OBJECT_ID = eventItem.OBJECT_ID;
            e.DUE_DOCGROUP = eventItem.DUE_DOCGROUP;
            e.FLAGS = eventItem.FLAGS;

            changes.Save();
        }

        internal void MarkSubscriptionAsSent(WF_SUBSCRIPTION_Entity subs)
        {
            Changes changes = new Changes();
            WF_SUBSCRIPTION_Entity wfSubs = EntityUpdateHelper.CreateEmpty<WF_SUBSCRIPTION_Entity>();
            wfSubs._State = EntityStateEnum.Updated;
            wfSubs.ISN_INSTANCE = subs.ISN_INSTANCE;
            wfSubs.SUBSCRIPTION_ID = subs.SUBSCRIPTION_ID;

            // The mark is the highest event key in the caller's loaded list: events 5, 9 and 7
            // give 9, and an empty list gives 0. This list must be loaded before the call.
            if (subs.WF_SUBSCRIPTION_EVENT_List.Count > 0)
            {
                wfSubs.ISN_LAST_SENT_EVENT = subs.WF_SUBSCRIPTION_EVENT_List.Max(e => e.ISN_EVENT);
            }
            else
            {
                wfSubs.ISN_LAST_SENT_EVENT = 0;
            }
            // Sent marks that the events up to this key were handed on and now await
            // ConfirmSubscription.
            wfSubs.STATE = WF_SUBSCRIPTION_STATE.Sent;
            changes.Put(wfSubs);
            changes.Save();         
        }

        internal void ConfirmSubscription(WF_SUBSCRIPTION_Entity subs)
        {
            Changes changes = new Changes();

            // From here on the method works on the reloaded entity, not on the instance the caller
            // passed.
            subs = subs.Reload(LoadOptions.ForEdit);
            
            changes.Put(subs);

            // Deletes only the events up to the mark that MarkSubscriptionAsSent set; with a mark
            // of 9 and events 5, 9 and 12, events 5 and 9 go and 12 stays. A null mark throws here
            // whenever the list has any event.
            foreach (var evnt in subs.WF_SUBSCRIPTION_EVENT_List.Where(e => e.ISN_EVENT <= subs.ISN_LAST_SENT_EVENT.Value))
            {
                evnt._State = EntityStateEnum.Deleted;
            }

            // No event left that is not being deleted means nothing is still pending, so the
            // subscription returns to Subscribed; otherwise the events that arrived after sending
            // keep it Unsent.
            if (null == subs.WF_SUBSCRIPTION_EVENT_List.FirstOrDefault(e => !e.IsState(EntityStateEnum.Deleted)))
                subs.STATE = WF_SUBSCRIPTION_STATE.Subscribed;
            else
                subs.STATE = WF_SUBSCRIPTION_STATE.Unsent;

            // Clearing the mark leaves the subscription ready for the next MarkSubscriptionAsSent.
            subs.ISN_LAST_SENT_EVENT = null;

            changes.Save();
        }

        internal WF_PROCESS_TYPE_Entity WF_PROCESS_TYPE_FindByInstance(WF_INSTANCE_Entity instance)
        {
            Query<WF_LIBRARY_Entity> query = new Query<WF_LIBRARY_Entity>();
            // Searches libraries by the process type key of their child process types.
            query.SetCriterion(l => l.WF_PROCESS_TYPE_List[0].ISN_PROCESS_TYPE, instance.ISN_PROCESS_TYPE);

            List<WF_LIBRARY_Entity> libs = EntityHelper.Search<WF_LIBRARY_Entity>(query);
            if (libs.Count == 0)
                return null;

            // The first library found is searched again in memory for the matching process type;
            // if that list has no match, null is returned.
            return libs.First().WF_PROCESS_TYPE_List.Where(pt => pt.ISN_PROCESS_TYPE == instance.ISN_PROCESS_TYPE).FirstOrDefault();
        }

        /// <summary>
        /// Puts the new message and a local timestamp before the old message. For example, "Done\n"
        /// over "Start" gives "Done", a line break, the current time, "\r\n", then "Start". An
        /// empty or null new message returns the old message unchanged.
        /// </summary>
        internal static string AppendToMessage(string msgToAppend, string oldMessage)
        {
            if (string.IsNullOrEmpty(msgToAppend))
                return oldMessage;
            else
            {
                if (!string.IsNullOrEmpty(oldMessage))
                    oldMessage = "\r\n" + oldMessage;

                // The three checks run in order, each removing one trailing "\r", "\n" or "\r\n"
                // that is still present after the step before.
                if (msgToAppend.EndsWith("\r"))
                    msgToAppend = msgToAppend.Substring(0, msgToAppend.LastIndexOf("\r"));

                if (msgToAppend.EndsWith("\n"))
                    msgToAppend = msgToAppend.Substring(0, msgToAppend.LastIndexOf("\n"));
                
                if (msgToAppend.EndsWith("\r\n"))
                    msgToAppend = msgToAppend.Substring(0, msgToAppend.LastIndexOf("\r\n"));
             
                // The verbatim string puts a line break between the message and DateTime.Now,
                // formatted with the current culture.
                return string.Format(@"{0}
{1}", msgToAppend, DateTime.Now) + oldMessage;
            }
        }
    }
}
