/*
 * Bridges a database of process instances, subscriptions and event queue items with a Windows
 * Workflow runtime by polling on a one-shot timer. The constructor hooks the runtime's Started and
 * WorkflowSuspended events, and RuntimeStarted resets leftover states, remembers instances to
 * reload and arms the timer. Each tick runs under _stateLock in a fixed order: reload start
 * filters from process configs, apply requested actions, turn queued events and jobs into new
 * instance rows, start created instances, notify subscribed instances through ObjectChanged, load
 * instances that need the runtime, then rearm unless a stop was requested. The public interface
 * methods run inside workflow instances: each takes the current instance id, switches the trace
 * context, opens the alias, works with the database and drops the work context in a finally block.
 * StopTimer sets _stopping so loops end early, then disables the timer under the lock.
 */
namespace Briraria.Delo96.WF.Services {
	using System;
	using System.Security.Permissions;
	using System.Workflow.Runtime;
    using Briraria.Delo;
    using App = Briraria.Delo.App;
    using Briraria.Delo.Common;
    using System.Workflow.ComponentModel;
    using Briraria.Delo.WF;
	using Briraria.Delo96.Api;
	using System.Threading;
	using Briraria.Delo96.Api.Entities;
	using Briraria.Delo96.Api.Entities.Helpers;
	using System.Data;
	using System.Xml;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.XPath;
    using Briraria.Delo96.Api.WF;
    using System.Reflection;
    using Briraria.Delo.Diagnostics;
    using System.Security.Principal;
    using Briraria.Delo96.Api.ApplicationSteps.DocStep;
    using Briraria.Delo96.Api.ApplicationSteps.ShareStep;

    // Реализация сервиса DeloService.
    // Отвечает за проверку наличия сообщений в БД и запись сообщений в БД.
    public class DeloService : IDeloService, IDeloApi, IDeloEvents {
        // Блокировка на доступ к полям класса.
        private object _stateLock = new object();

        // Ссылка на среду исполнения процессов.
        WorkflowRuntime _runtime;
        // Таймер, по сигналам которого проверяется наличие изменений в БД.
        private Timer _timer;
        // Задержка перед первой проверкой наличия изменений.
        private TimeSpan _timerDelay;
        // Интервал между проверками наличия изменений.
        private TimeSpan _timerInterval;
        // Имя алиаса для доступа к БД.
        private string _aliasName;
        // Идентификатор пользователя - агента.
        private int _agentUserIsn;
        // Данные для доступа к БД.
        private DBAccessor _dba;
        // Таблица с перечнем объектов системы.
        private System.Data.DataTable _briraria_objects;
        // Указывает, была ли закончена остановка службы.
        private bool _stopped = false;
        // Указывает, что была запрошена остановка службы.
        private bool _stopping = false;
        // Список фильтров запуска процессов по заданию.
        List<StartJobFilter> _startJobFilters = new List<StartJobFilter>();
        // Список фильтров запуска процессов по событию.
        List<StartEventFilter> _startEventFilters = new List<StartEventFilter>();
        // Список экземпляров процессов, требующих проверки на неблокированность.
        List<WF_INSTANCE_Entity> _unblockedInstanceList;
        /// <summary>
        /// Fallback id bytes that UpdateInstanceMessageAndResetAction uses to build a lock name
        /// when an instance row has no INSTANCE_ID yet.
        /// </summary>
        static byte[] EmptyGuidBytes;

        static DeloService() {
            EmptyGuidBytes = Guid.Empty.ToByteArray();
        }

		/// <summary>
		/// The runtime must not be started yet. RuntimeStarted is attached here and does the
		/// startup work, so a runtime that had already started would never raise Started for it and
		/// the timer would never be armed.
		/// </summary>
		public DeloService(WorkflowRuntime runtime, TimeSpan timerDelay, TimeSpan timerInterval, string aliasName, int isnService, int agentUserIsn) {
			if (runtime.IsStarted)
				throw AppTrace.Err("Среда исполнения процессов не должна быть запущена до создания сервиса DeloService.");

			_runtime = runtime;
			_runtime.Started += new EventHandler<WorkflowRuntimeEventArgs>(RuntimeStarted);
			// Suspended instances are unloaded from memory right away instead of staying resident;
			// ProcessRequestedActions brings one back with GetWorkflow when a resume or terminate
			// is requested.
			_runtime.WorkflowSuspended += new EventHandler<WorkflowSuspendedEventArgs>(WorkflowSuspended);

            // Created without a due time, so it does not fire until ChangeTimer is called from
            // RuntimeStarted.
            _timer = new Timer(TimerExpired);
			_timerDelay = timerDelay;
			_timerInterval = timerInterval;
			_aliasName = aliasName;
            _agentUserIsn = agentUserIsn;

			// One accessor serves every database call of the service, from the timer thread and
			// from the workflow threads calling the interface methods.
			_dba = new DBAccessor(isnService);
		}

		/// <summary>
		/// Runs once when the runtime starts. It resets subscription and instance state left by an
		/// earlier failure, keeps the instances returned by WF_INSTANCE_FindUnblocked for the first
		/// tick, and schedules the first check after _timerDelay.
		/// </summary>
		void RuntimeStarted(object sender, WorkflowRuntimeEventArgs e) {
     	    DeloTraceContext.RequestKey = "DeloService";
			App.Facade.Open(_aliasName);
			try {
                // Сбросить статус выполнения в ноль для подписок, которые не были обработаны из-за сбоя во время прошлой работы движка,
                // чтобы была возможность отправить сообщения и об этих подпсках.
                _dba.ResetSubscriptionAndInstanceState();

                // Consumed and cleared by LoadUnblockedInstances on the first tick.
                _unblockedInstanceList = _dba.WF_INSTANCE_FindUnblocked();
			}
			finally {
				// The work context opened by App.Facade.Open is dropped even if the reset fails,
				// so the runtime thread does not keep it.
				WorkContext.DropCurrent();
			}

			// Armed only after the reset and the query have returned.
			ChangeTimer(_timerDelay);
		}

		/// <summary>
		/// _stopping is set before taking the lock, so a tick already running sees it inside its
		/// loops and ends early; the lock then waits for that tick to finish. Disabling the timer
		/// and setting _stopped under the lock means a callback that was already queued returns at
		/// once without touching the database.
		/// </summary>
		internal void StopTimer() {
            _stopping = true;

            lock (_stateLock) {
                // A due time of -1 milliseconds is Timeout.Infinite, which disables the timer.
                ChangeTimer(TimeSpan.FromMilliseconds(-1));
                _stopped = true;
            }
		}

		/// <summary>
		/// Unload hands the suspended instance to the persistence store and removes it from memory,
		/// so GetWorkflow can load it again later by its id.
		/// </summary>
		void WorkflowSuspended(object sender, WorkflowSuspendedEventArgs e) {
			e.WorkflowInstance.Unload();
		}

		/// <summary>
		/// Timer callback. The whole tick holds _stateLock, so ticks never overlap and StopTimer
		/// waits for a running tick. LoadAutoStartConfig comes first because ProcessDeloEvents and
		/// ProcessDeloJobs match against the filters it rebuilds, and the steps that insert
		/// instance rows run before StartNewWorkflows, which reads instances in the Created state.
		/// </summary>
		private void TimerExpired(object state) {
			lock (_stateLock) {
				// A callback queued before StopTimer disabled the timer ends here.
				if (_stopped) {
					return;
				}

                DeloTraceContext.RequestKey = "DeloService";

				try {
					AppTrace.Verbose("Проверка наличия изменений в БД. {0}", DateTime.Now);
					App.Facade.Open(_aliasName);
					try {
                        LoadAutoStartConfig();
                        ProcessRequestedActions();
                        ProcessDeloEvents();
                        ProcessDeloJobs();
                        StartNewWorkflows();
                        FireObjectChangedEvents();
                        LoadUnblockedInstances();
                        LoadInstancesWithExpiredTimers();
					}
					finally {
						WorkContext.DropCurrent();
					}
				}
				catch (Exception e) {
                    var msg = "При проверке наличия изменений в БД произошла ошибка";
                    AppTrace.Err(msg + ":\r\n{0}", e);
                    Logger.Instance.Error(msg, e);
				}

				// The timer is one-shot, so the next tick starts _timerInterval after this one
				// ends, not after it began; after a stop request it stays disarmed.
				if (!_stopping) {
					ChangeTimer(_timerInterval);
				}
                else {
                    AppTrace.Warn("Проверка наличия изменений в БД преравана, т.к. был выполнен запрос на остановку службы.");
                }

                // Clears the request key set at the start of the tick so the timer thread does not
                // carry it into later trace output.
                DeloTraceContext.RequestKey = null;
			}
		}

		/// <summary>
		/// Period -1 (Timeout.Infinite) makes each call schedule a single callback; TimerExpired
		/// rearms the timer itself.
		/// </summary>
		private void ChangeTimer(TimeSpan interval) {
			_timer.Change(interval, TimeSpan.FromMilliseconds(-1));
		}

		#region IDeloService Members

        /// <summary>
        /// Saves the trace context fields when created and writes them back on Dispose, so a using
        /// block can switch the thread to an instance's trace context and restore whatever was set
        /// before, including for nested entries.
        /// </summary>
        class DeloTraceContextCookie: IDisposable {
            string _requestKey;
            string _userName;

            public DeloTraceContextCookie() {
                _requestKey = DeloTraceContext.RequestKey;
                _userName = DeloTraceContext.UserName;
            }

            public void Dispose() {
                DeloTraceContext.RequestKey = _requestKey;
                DeloTraceContext.UserName = _userName;
            }
        }

        /// <summary>
        /// Switches the trace context to the calling workflow instance, using its id in "N" form
        /// (32 hex digits, no hyphens) as the user name. Dispose the returned cookie to restore the
        /// previous values.
        /// </summary>
        internal static IDisposable DeloTraceContextEnter(Guid instanceId) {
            var cookie = new DeloTraceContextCookie();
            DeloTraceContext.RequestKey = "WorkflowInstance";
            DeloTraceContext.UserName = instanceId.ToString("N");
            return cookie;
        }

		/// <summary>
		/// Returns the configuration XML of the calling instance's process. It reads under the
		/// named lock WF_CONFIG_UPDATE_LOCK, the same one LoadAutoStartConfig takes, and falls back
		/// to an empty Configuration root when no row is found; with several rows only the first is
		/// used.
		/// </summary>
		public XmlDocument GetConfig() {
			var instanceId = WorkflowEnvironment.WorkflowInstanceId;
            using (DeloTraceContextEnter(instanceId)) {
				App.Facade.Open(_aliasName);

                try {
                    XmlDocument xdoc = new XmlDocument();
                    List<WF_PROCESS_CONFIG_Entity> configList = null;
                    _dba.DbTran(() => {
                        _dba.GetDBLock("WF_CONFIG_UPDATE_LOCK");
                        configList = _dba.WF_PROCESS_CONFIG_FindByInstanceId(instanceId);
                        return true;
                    });
                    if (configList.Count == 0) {
                        xdoc.LoadXml("<Configuration/>");
                    }
                    else {
                        xdoc.LoadXml(configList[0].CONTENTS);
                    }
                    return xdoc;
                }
				catch (Exception e) {
					AppTrace.Err("При чтении конфигурации процесса возникла ошибка:\r\n{0}", e);
					throw;
				}
				finally {
					WorkContext.DropCurrent();
				}
			}
		}


        /// <summary>
        /// String form of GetConfig: the same locked read, but it returns an empty string instead
        /// of an empty root element when no configuration row exists.
        /// </summary>
        public string GetConfigString() {
            var instanceId = WorkflowEnvironment.WorkflowInstanceId;
            using (DeloTraceContextEnter(instanceId)) {
                App.Facade.Open(_aliasName);

                try {
                    List<WF_PROCESS_CONFIG_Entity> configList = null;
                    _dba.DbTran(() => {
                        _dba.GetDBLock("WF_CONFIG_UPDATE_LOCK");
                        configList = _dba.WF_PROCESS_CONFIG_FindByInstanceId(instanceId);
                        return true;
                    });
                    return configList.Count == 0 ? string.Empty : configList.First().CONTENTS;
                }
                catch (Exception e) {
                    AppTrace.Err("При чтении конфигурации процесса возникла ошибка:\r\n{0}", e);
                    throw;
                }
                finally {
                    WorkContext.DropCurrent();
                }
            }
        }

		/// <summary>
		/// Parses the calling instance's PARAMS. It returns null, not an empty document, when
		/// PARAMS is null or empty; invalid XML makes LoadXml throw, and that exception is logged
		/// and rethrown.
		/// </summary>
		public XmlDocument GetParams() {
			var instanceId = WorkflowEnvironment.WorkflowInstanceId;
            using (DeloTraceContextEnter(instanceId)) {
				App.Facade.Open(_aliasName);

				try {
					XmlDocument xdoc = null;
					WF_INSTANCE_Entity instance = _dba.Load_WF_INSTANCE(instanceId);
					if (!string.IsNullOrEmpty(instance.PARAMS)) {
						xdoc = new XmlDocument();
						xdoc.LoadXml(instance.PARAMS);
					}

					return xdoc;
				}
				catch (Exception e) {
					AppTrace.Err("При чтении параметров процесса возникла ошибка:\r\n{0}", e);
					throw;
				}
				finally {
					WorkContext.DropCurrent();
				}
			}
        }

        /// <summary>
        /// Raw PARAMS of the calling instance, with null mapped to an empty string.
        /// </summary>
        public string GetParamsString() {
            var instanceId = WorkflowEnvironment.WorkflowInstanceId;
            using (DeloTraceContextEnter(instanceId)) {
                App.Facade.Open(_aliasName);

                try {
                    WF_INSTANCE_Entity instance = _dba.Load_WF_INSTANCE(instanceId);
                    return instance.PARAMS ?? string.Empty;
                }
                catch (Exception e) {
                    AppTrace.Err("При чтении параметров процесса возникла ошибка:\r\n{0}", e);
                    throw;
                }
                finally {
                    WorkContext.DropCurrent();
                }
            }
        }

		/// <summary>
		/// The agent user isn set in the constructor, which UpdateParms can replace.
		/// </summary>
		public int GetUserIsn() {
			return _agentUserIsn;
		}

        #endregion

        #region IDeloApi Members

        /// <summary>
        /// Stores the delete-completed flag for the calling instance, keyed by the instance id
        /// bytes, and returns what DBAccessor.SetDeleteCompleted returns.
        /// </summary>
        public int SetDeleteCompleted(int deleteCompleted) {
            var instanceId = WorkflowEnvironment.WorkflowInstanceId;
            using (DeloTraceContextEnter(instanceId)) {
                App.Facade.Open(_aliasName);

				try {
					return _dba.SetDeleteCompleted(WorkflowEnvironment.WorkflowInstanceId.ToByteArray(), deleteCompleted);
				}
				catch (Exception e) {
					AppTrace.Err("При отметке флага удаления процесса возникла ошибка:\r\n{0}", e);
					throw;
				}
				finally {
					WorkContext.DropCurrent();
				}
			}
		}

		/// <summary>
		/// Creator isn (INS_WHO) of the calling instance's row; null when the row has none.
		/// </summary>
		public int? GetCreatorIsn() {
            var instanceId = WorkflowEnvironment.WorkflowInstanceId;
            using (DeloTraceContextEnter(instanceId)) {
				App.Facade.Open(_aliasName);

				try {
					return _dba.Load_WF_INSTANCE(WorkflowEnvironment.WorkflowInstanceId).INS_WHO;
				}
				catch (Exception e) {
					AppTrace.Err("При чтении создателя процесса возникла ошибка:\r\n{0}", e);
					throw;
				}
				finally {
					WorkContext.DropCurrent();
				}
			}
		}

		/// <summary>
		/// Loads an entity as the agent user. A given reference is loaded directly. A null
		/// reference means the object the calling instance is bound to, rebuilt from its
		/// KIND_OBJECT and OBJECT_ID by CreateEntityRef.
		/// </summary>
		public EntityBase Load(EntityBaseRef entityRef) {
            var instanceId = WorkflowEnvironment.WorkflowInstanceId;
            using (DeloTraceContextEnter(instanceId)) {
                App.Facade.Open(_aliasName);

				try {
					App.Facade.SetUserIsn(_agentUserIsn);
					if (entityRef != null)
						return EntityHelper.Load<EntityBase>(entityRef);

					WF_INSTANCE_Entity instance = _dba.Load_WF_INSTANCE(instanceId);
					// An instance not bound to an object has no KIND_OBJECT, so there is nothing
					// to load.
					if (!instance.KIND_OBJECT.HasValue)
						throw AppTrace.Err("Процесс не связан с конкретным экземпляром объекта БД Дело.");

					return EntityHelper.Load<EntityBase>(CreateEntityRef(instance.KIND_OBJECT.Value, instance.OBJECT_ID));
				}
				catch (Exception e) {
					AppTrace.Err("При загрузке сущности возникла ошибка:\r\nСсылка:{0}\r\n{1}", entityRef != null ? entityRef.ToString() : "null", e);
					throw;
				}
				finally {
					WorkContext.DropCurrent();
				}
			}
		}

		/// <summary>
		/// Runs a search as the agent user and returns a list of the entity's own list type.
		/// args.Result names the entity type. The search fills a first list through
		/// EntityFillHelper.TakeResult, then each hit is loaded again by its reference into a
		/// second list of the same type, and that second list is returned.
		/// </summary>
		public System.Collections.IList Search(ref SearchArguments args) {
            var instanceId = WorkflowEnvironment.WorkflowInstanceId;
            using (DeloTraceContextEnter(instanceId)) {
                App.Facade.Open(_aliasName);

                try {
					string entityName = args.Result;
                    // An empty Result leaves no entity type from which to build the lists.
                    if (string.IsNullOrEmpty(entityName)) throw AppTrace.Err("Не известный тип результата поиска. Result = {0}", args.Result);
					Type entityType = EntitiesFactory.GetEntityType(entityName);
					Type listType = EntitiesFactory.GetListType(entityName);
					System.Collections.IList list = (System.Collections.IList) Activator.CreateInstance(listType);

					App.Facade.SetUserIsn(_agentUserIsn);
					WorkContext.Current.Head.Search(new EntityFillHelper(list, entityType).TakeResult, args);

					System.Collections.IList result = (System.Collections.IList) Activator.CreateInstance(listType);
					foreach (EntityBase entity in list)
					{
						result.Add(EntityHelper.Load<EntityBase>(entity.Ref));
					}
					return result;
				}
				catch (Exception e) {
					AppTrace.Err("При поиске сущностей возникла ошибка:\r\n{0}", e);
					throw;
				}
				finally {
					WorkContext.DropCurrent();
				}
			}
		}

		/// <summary>
		/// Same as ExecuteImpersonated, run as the agent user.
		/// </summary>
		public void Execute(string procName, ref CmdArguments args) {
			ExecuteImpersonated(procName, ref args, _agentUserIsn);
		}

        /// <summary>
        /// Runs the named procedure as the given user, in the calling instance's trace context.
        /// </summary>
        public void ExecuteImpersonated(string procName, ref CmdArguments args, int isnUser) {
			var instanceId = WorkflowEnvironment.WorkflowInstanceId;
			using (DeloTraceContextEnter(instanceId)) {
                App.Facade.Open(_aliasName);

				try {
                    App.Facade.SetUserIsn(isnUser);
                    ProcHelper.Execute(procName, args);
				}
				catch(Exception e) {
					AppTrace.Err("При выполнении команды возникла ошибка:\r\n{0}", e);
					throw;
				}
				finally {
					WorkContext.DropCurrent();
				}
			}
		}

        /// <summary>
        /// Reads the values stored under id through CUSTOM_STORAGE_Helper.
        /// </summary>
        public List<string> LoadCustomStorage(string id) {
            var instanceId = WorkflowEnvironment.WorkflowInstanceId;
            using (DeloTraceContextEnter(instanceId)) {
                App.Facade.Open(_aliasName);

                try {
                    return CUSTOM_STORAGE_Helper.Load(id);
                }
                catch (Exception e) {
                    AppTrace.Err("При чтении из спецхранилища значений возникла ошибка:\r\n{0}", e);
                    throw;
                }
                finally {
                    WorkContext.DropCurrent();
                }
            }
        }

        /// <summary>
        /// Stores values under id for an owner object. When no owner is given, the calling
        /// instance's process type is used. GetObjectKindAndId turns the owner reference into the
        /// kind and key pair.
        /// </summary>
        public List<string> SaveCustomStorage(string id, IEnumerable<string> values, EntityBaseRef ownerRef) {
            var instanceId = WorkflowEnvironment.WorkflowInstanceId;
            using (DeloTraceContextEnter(instanceId)) {
                App.Facade.Open(_aliasName);

                try {
                    // Если владелец не задан, взять владельцем тип текущего процесса.
                    if (ownerRef == null) {
                        var instance = _dba.Load_WF_INSTANCE(instanceId);
                        ownerRef = instance.WF_PROCESS_TYPE_Ref;
                    }

                    // Получить KIND_OBJECT, OBJECT_ID из owner-ссылки.
                    var kindAndId = GetObjectKindAndId(ownerRef);
                    return CUSTOM_STORAGE_Helper.Save(id, values, kindAndId.ObjectKind, kindAndId.ObjectId);
                }
                catch (Exception e) {
                    AppTrace.Err("При записи в спецхранилище значений возникла ошибка:\r\n{0}", e);
                    throw;
                }
                finally {
                    WorkContext.DropCurrent();
                }
            }           
        }

        /// <summary>
        /// Object kind number and key text as written to subscription and storage rows. An int key
        /// is kept as "ISN#" plus the number, for example "ISN#42".
        /// </summary>
        class ObjectKindAndId {
            public int ObjectKind { get; set; }
            public string ObjectId { get; set; }
        }

		/// <summary>
		/// Subscribes the calling instance to changes of one object. In one transaction it loads
		/// the current entity and compares it with the caller's copy. If the caller gave no copy,
		/// the object no longer loads, or SameAs fails, the subscription starts as SentChange, so
		/// the next FireObjectChangedEvents notifies the instance right away; otherwise it starts
		/// as Pending. A second subscription with the same id for the same instance is refused.
		/// </summary>
		public void Subscribe(EntityBaseRef entityRef, EntityBase entity, string subscriptionId) {
			var instanceId = WorkflowEnvironment.WorkflowInstanceId;
            using (DeloTraceContextEnter(instanceId)) {
				App.Facade.Open(_aliasName);
				try {
					_dba.DbTran(delegate {
						EntityBase actualEntity = EntityHelper.Load<EntityBase>(entityRef);
						WF_SUBSCRIPTION_STATE subsState = WF_SUBSCRIPTION_STATE.Pending;
						if (entity == null || actualEntity == null || !actualEntity.SameAs(entity))
							subsState = WF_SUBSCRIPTION_STATE.SentChange;

						WF_INSTANCE_Entity instanceEntity = _dba.Load_WF_INSTANCE(instanceId);
						CheckSubscriptionNotExists(instanceEntity.ISN_INSTANCE, subscriptionId);

						ObjectKindAndId objectData = GetObjectKindAndId(entityRef);
						_dba.InsertSubscription(instanceEntity.ISN_INSTANCE, subscriptionId, objectData.ObjectKind, objectData.ObjectId, subsState);
						return true;
					});
				}
				catch (Exception e) {
					AppTrace.Err("При подписке на события возникла ошибка:\r\n{0}", e);
					throw;
				}
				finally {
					WorkContext.DropCurrent();
				}
			}
		}

		/// <summary>
		/// Subscribes the calling instance to queue events that match a filter. KIND_OBJECT is
		/// required, OBJECT_ID and DUE_DOCGROUP exclude each other, and a missing OBJECT_ID or
		/// DUE_DOCGROUP is stored as "*".
		/// </summary>
		public void SubscribeForEvent(IDictionary<string, string> eventFilter, string subscriptionId) {
			var instanceId = WorkflowEnvironment.WorkflowInstanceId;
            using (DeloTraceContextEnter(instanceId)) {
				App.Facade.Open(_aliasName);
				try {
					_dba.DbTran(delegate {
						// A DeloEventFilter is used as is; any other dictionary is wrapped in one.
						DeloEventFilter filter = eventFilter as DeloEventFilter;
						if (filter == null)
							filter = new DeloEventFilter(eventFilter);

						WF_INSTANCE_Entity instanceEntity = _dba.Load_WF_INSTANCE(instanceId);
						CheckSubscriptionNotExists(instanceEntity.ISN_INSTANCE, subscriptionId);

						// KIND_EVENT is given by enum member name and parsed into EVNT_QUEUE_KIND;
						// a name that is not a member makes Enum.Parse throw. When the criterion
						// is absent, null is stored.
						int? kindEvent = filter.IsKindEventNull ? null : (int?)(int)Enum.Parse(typeof(EVNT_QUEUE_KIND), filter.KindEvent);
						if (filter.IsKindObjectNull)
							throw AppTrace.Err("В фильтре подписки на события отсутствует критерий KIND_OBJECT.");

						if (!filter.IsObjectIdNull && !filter.IsDueDocgroupNull)
							throw AppTrace.Err("В фильтре подписки на события не могут быть заданы одновременно критерии OBJECT_ID и DUE_DOCGROUP.");

						// The object name must match exactly one BRIRARIA_OBJECTS row, or
						// GetBrirariaObjectRow throws.
						DataRow kindObjectRow = GetBrirariaObjectRow("object_name = '" + filter.KindObject + "'");
						int kindObject = Convert.ToInt32(kindObjectRow["isn_briraria_objects"]);

						_dba.InsertSubscription(instanceEntity.ISN_INSTANCE, subscriptionId, kindEvent, kindObject,
							filter.IsObjectIdNull ? "*" : filter.ObjectId,
							filter.IsDueDocgroupNull ? "*" : filter.DueDocgroup,
							filter.Flag, WF_SUBSCRIPTION_STATE.Pending);

						return true;
					});
				}
				catch (Exception e) {
					AppTrace.Err("При подписке на события возникла ошибка:\r\n{0}", e);
					throw;
				}
				finally {
					WorkContext.DropCurrent();
				}
			}
		}

		/// <summary>
		/// Loads the subscription by instance and subscription id and throws if it exists; it is
		/// called before an insert so ids stay unique per instance.
		/// </summary>
		private void CheckSubscriptionNotExists(int isnInstance, string subscriptionId) {
			WF_SUBSCRIPTION_Ref subsRef = new WF_SUBSCRIPTION_Ref(isnInstance, subscriptionId);
			WF_SUBSCRIPTION_Entity subsEntity = EntityHelper.Load<WF_SUBSCRIPTION_Entity>(subsRef);
			if (subsEntity != null)
				throw AppTrace.Err("Подписка на события с таким идентификатором у этого экземпляра уже есть. subscriptionId={0}.", subscriptionId);
		}

		/// <summary>
		/// Deletes the calling instance's subscription after locking it and checking that it
		/// exists; a missing id throws.
		/// </summary>
		public void Unsubscribe(string subscriptionId) {
			var instanceId = WorkflowEnvironment.WorkflowInstanceId;
            using (DeloTraceContextEnter(instanceId)) {
				App.Facade.Open(_aliasName);

				try {
					_dba.DbTran(delegate {
						WF_INSTANCE_Entity instanceEntity = _dba.Load_WF_INSTANCE(instanceId);
						CheckSubscriptionExistsAndLock(instanceEntity.ISN_INSTANCE, subscriptionId);
						_dba.DeleteSubscription(instanceEntity.ISN_INSTANCE, subscriptionId);
						return true;
					});
				}
				catch (Exception e) {
					AppTrace.Err("При отказе от подписки на события возникла ошибка:\r\n{0}", e);
					throw;
				}
				finally {
					WorkContext.DropCurrent();
				}
			}
		}

		/// <summary>
		/// Confirms receipt of an event for the calling instance's subscription, using the same
		/// lock-then-check step as Unsubscribe.
		/// </summary>
		public void Confirm(string subscriptionId) {
			var instanceId = WorkflowEnvironment.WorkflowInstanceId;
            using (DeloTraceContextEnter(instanceId)) {
				App.Facade.Open(_aliasName);

				try {
					_dba.DbTran(delegate {
						WF_INSTANCE_Entity instanceEntity = _dba.Load_WF_INSTANCE(instanceId);
						WF_SUBSCRIPTION_Entity subsEntity = CheckSubscriptionExistsAndLock(instanceEntity.ISN_INSTANCE, subscriptionId);
						_dba.ConfirmSubscription(subsEntity);
						return true;
					});
				}
				catch (Exception e) {
					AppTrace.Err("При подтверждении получения события возникла ошибка:\r\n{0}", e);
					throw;
				}
				finally {
					WorkContext.DropCurrent();
				}
			}
		}

		/// <summary>
		/// Returns the subscription after locking it, and throws if no such subscription exists.
		/// </summary>
		private WF_SUBSCRIPTION_Entity CheckSubscriptionExistsAndLock(int isnInstance, string subscriptionId) {
			// Блокировка записи ПК "Подписка процесса на сообщения" на время проверки существования записи и работы с ней.
			_dba.WF_SUBSCRIPTION_Lock(isnInstance, subscriptionId);

			// Loaded after the lock is taken, so the existence check sees the row as it stands
			// while the lock is held.
			WF_SUBSCRIPTION_Ref subsRef = new WF_SUBSCRIPTION_Ref(isnInstance, subscriptionId);
			WF_SUBSCRIPTION_Entity subsEntity = EntityHelper.Load<WF_SUBSCRIPTION_Entity>(subsRef);
			if (subsEntity == null)
				throw AppTrace.Err("Подписка на события с таким идентификатором у этого экземпляра отсутствует. subscriptionId={0}.", subscriptionId);
			return subsEntity;
		}

		#endregion

		#region IDeloEvents Members

		/// <summary>
		/// Raised from the timer thread by FireObjectChanged, with a null sender.
		/// </summary>
		public event EventHandler<ObjectEventArgs> ObjectChanged;

		/// <summary>
		/// Delivers one subscription's events to its instance under that instance's trace context.
		/// The handler is copied to a local before the null check, so a concurrent unsubscribe
		/// cannot null it between the check and the call. Errors are logged and rethrown, and
		/// FireObjectChangedEvents catches them.
		/// </summary>
		private void FireObjectChanged(Guid instanceId, WF_SUBSCRIPTION_Entity subs) {
			using (DeloTraceContextEnter(instanceId)) {
				try {
					EventHandler<ObjectEventArgs> objectChanged = ObjectChanged;
					if (objectChanged != null) {
						// Carries the instance id, the subscription id and the subscription's
						// accumulated event list.
						DeloObjectEventArgs args = new DeloObjectEventArgs(
							instanceId,
							subs.SUBSCRIPTION_ID,
							subs.WF_SUBSCRIPTION_EVENT_List
						);
						objectChanged(null, args);
					}
				}
				catch (Exception e) {
					AppTrace.Err("При отправке сообщения в процесс произошла ошибка:\r\n{0}", e);
					throw;
				}
			}
		}

		#endregion

		/// <summary>
		/// Loads into the runtime, through GetWorkflow, the instances that
		/// WF_INSTANCE_FindUnblocked found at startup. It runs on the first tick only, because the
		/// list is set to null afterwards, also when a stop request ended the loop early.
		/// </summary>
		private void LoadUnblockedInstances() {
			if(_stopping)
				return;

			if(_unblockedInstanceList == null)
				return;

			foreach(WF_INSTANCE_Entity instance in _unblockedInstanceList)
			{
				if(_stopping)
				{
					break;
				}
				_runtime.GetWorkflow(new Guid(instance.INSTANCE_ID));
			}
			_unblockedInstanceList = null;
		}

		/// <summary>
		/// On each tick, loads into the runtime, through GetWorkflow, every instance the database
		/// reports with an expired timer.
		/// </summary>
		private void LoadInstancesWithExpiredTimers() {
		    if (_stopping)
		        return;

		    List<WF_INSTANCE_Entity> instanceList = _dba.WF_INSTANCE_FindWithExpiredTimer();
		    foreach (WF_INSTANCE_Entity instance in instanceList) {
		        if (_stopping) {
		            break;
		        }
		        _runtime.GetWorkflow(new Guid(instance.INSTANCE_ID));
		    }
		}

		#region Загрузка конфигурации запуска процессов

		/// <summary>
		/// Rebuilds both start filter lists from scratch on each tick. All configs are read under
		/// WF_CONFIG_UPDATE_LOCK in a transaction, and configs with empty CONTENTS are skipped. A
		/// config whose XML or attributes are rejected throws out of the tick, so the remaining
		/// steps of that tick are skipped.
		/// </summary>
		private void LoadAutoStartConfig() {
			_startEventFilters.Clear();
            _startJobFilters.Clear();
            List<WF_PROCESS_CONFIG_Entity> configList = null;
            _dba.DbTran(delegate {
                _dba.GetDBLock("WF_CONFIG_UPDATE_LOCK");
                configList = _dba.WF_PROCESS_CONFIG_GetAll();
                return true;
            });
            foreach (WF_PROCESS_CONFIG_Entity config in configList) {
                if (string.IsNullOrEmpty(config.CONTENTS)) continue;
                LoadStartEventFilters(config);
                LoadStartJobFilters(config);
            }
        }

		/// <summary>
		/// Condition for starting a process when a queue event arrives; ProcessConfig is the
		/// process to start.
		/// </summary>
		class StartEventFilter {
			public WF_PROCESS_CONFIG_Entity ProcessConfig { get; set; }
			public EVNT_QUEUE_KIND EventKind { get; set; }
			public int ObjectKind { get; set; }
			public string ObjectId { get; set; }
			public string DueDocgroup { get; set; }
			public string Flag { get; set; }

			/// <summary>
			/// Every set criterion must hold. EventKind always has to match, while an ObjectKind of
			/// 0 and an empty ObjectId, DueDocgroup or Flag match anything. DueDocgroup matches as
			/// a case-insensitive prefix. Flag is already wrapped in commas and the event FLAGS get
			/// wrapped too, so only whole entries match: ",B," matches FLAGS "A,B" (",A,B,") but
			/// not "AB" (",AB,").
			/// </summary>
			internal bool Matches(EVNT_QUEUE_ITEM_Entity eventItem) {
				if (EventKind != eventItem.KIND_EVENT)
					return false;

				if (ObjectKind != 0 && ObjectKind != eventItem.KIND_OBJECT)
					return false;

				if (!string.IsNullOrEmpty(ObjectId) && ObjectId != eventItem.OBJECT_ID)
					return false;

				if (!string.IsNullOrEmpty(DueDocgroup) && (eventItem.DUE_DOCGROUP == null
					|| !eventItem.DUE_DOCGROUP.StartsWith(DueDocgroup, StringComparison.InvariantCultureIgnoreCase)))
					return false;

				if (!string.IsNullOrEmpty(Flag) && ("," + eventItem.FLAGS + ",").IndexOf(Flag, StringComparison.InvariantCultureIgnoreCase) == -1)
					return false;

				return true;
			}
		}

		/// <summary>
		/// Job start definition: the process config, plus the job id that goes into the new
		/// instance's params.
		/// </summary>
		class StartJobFilter {
			public WF_PROCESS_CONFIG_Entity ProcessConfig { get; set; }
			public string ID { get; set; }
		}

		/// <summary>
		/// Applies each queued event in its own transaction: it creates new instances from matching
		/// start filters, records the event for matching subscriptions, then deletes the item, so
		/// an item disappears only together with its effects. A stop request ends the loop between
		/// items.
		/// </summary>
		private void ProcessDeloEvents() {
			if(_stopping)
				return;

			List<EVNT_QUEUE_ITEM_Entity> eventItemList = _dba.EVNT_QUEUE_ITEM_FindByService();
			foreach(EVNT_QUEUE_ITEM_Entity eventItem in eventItemList) {
                if (_stopping) {
                    break;
                }
                // Items of object kinds 1, 4 and 7 that lack DUE_DOCGROUP get it filled in from
                // the loaded entity before matching, so docgroup filters can apply to them.
                if (eventItem.DUE_DOCGROUP == null && 
                    (eventItem.KIND_OBJECT == 1  || eventItem.KIND_OBJECT == 4  || eventItem.KIND_OBJECT == 7)) {
                    EntityBase entity = EntityHelper.Load<EntityBase>(CreateEntityRef(eventItem.KIND_OBJECT, eventItem.OBJECT_ID));
                    if (entity != null)
                        eventItem.SetVal("DUE_DOCGROUP", GetObjectDueDocgroup(entity));
                }
				_dba.DbTran(delegate {
					RegisterNewInstances(eventItem);
					MarkSubscriptionsAsPending(eventItem);
					_dba.DeleteQueueItem(eventItem);
					return true;
				});
			}
			if (eventItemList.Count > 1)
				_dba.UpdateEvntSubscription(eventItemList.Count);
		}

		/// <summary>
		/// Builds start filters from one config. Each OnEvent element gives a filter from its
		/// attributes: kind_event must be 1 or 2, kind_object is resolved by object name to its
		/// number, flag is wrapped in commas for Matches, and unknown attributes are ignored. An
		/// OnEvent element without attributes throws.
		/// </summary>
		private void LoadStartEventFilters(WF_PROCESS_CONFIG_Entity config) {
            XPathDocument doc = new XPathDocument(new System.IO.StringReader(config.CONTENTS));
            XPathNavigator nav = doc.CreateNavigator();

            // OnEvent
            XPathNodeIterator iter = nav.Select("/Configuration/Start/OnEvent");
            while (iter.MoveNext()) {
                StartEventFilter filter = new StartEventFilter();
                filter.ProcessConfig = config;

                XPathNavigator elemNavClone = iter.Current.Clone();
                if (!elemNavClone.MoveToFirstAttribute())
                    throw AppTrace.Err("Элемент конфигурационного файла OnEvent не содержит ни одного атрибута. ISN_PROCESS_TYPE={0}.", config.ISN_PROCESS_CONFIG);

                do {
                    if (elemNavClone.Name == "kind_event") {
                        int kindEvent;
                        if (!int.TryParse(elemNavClone.Value, out kindEvent) || (kindEvent != 1 && kindEvent != 2))
                            throw AppTrace.Err("Элемент конфигурационного файла OnEvent содержит недопустимое значение в атрибуте kind_event. ISN_PROCESS_TYPE={0}, kind_event='{1}'", config.ISN_PROCESS_CONFIG, elemNavClone.Value);
                        filter.EventKind = (EVNT_QUEUE_KIND)kindEvent;
                    }
                    else if (elemNavClone.Name == "kind_object") {
                        DataRow objectRow = GetBrirariaObjectRow("object_name = '" + elemNavClone.Value + "'");
                        filter.ObjectKind = Convert.ToInt32(objectRow["isn_briraria_objects"]);
                    }
                    else if (elemNavClone.Name == "object_id") {
                        filter.ObjectId = elemNavClone.Value;
                    }
                    else if (elemNavClone.Name == "due_docgroup") {
                        filter.DueDocgroup = elemNavClone.Value;
                    }
                    else if (elemNavClone.Name == "flag") {
                        filter.Flag = "," + elemNavClone.Value + ",";
                    }
                } while (elemNavClone.MoveToNextAttribute());

                _startEventFilters.Add(filter);                
            }

            // StartForDocgroup
            var iter2 = nav.Select("/Configuration/StartForDocgroup/Docgroup");
            while (iter2.MoveNext()) {
                StartEventFilter filter = new StartEventFilter();
                filter.ProcessConfig = config;
                filter.EventKind = EVNT_QUEUE_KIND.Create;
                if (config.KIND_OBJECT != null)
                    filter.ObjectKind = config.KIND_OBJECT.Value;
                filter.DueDocgroup = iter2.Current.Value.Split('-')[0];
                _startEventFilters.Add(filter);                
            }
        }

		/// <summary>
		/// Inserts one instance row for each start filter that matches the event. Several matching
		/// filters of the same config give several attempts, and each attempt is skipped when
		/// IsCreatedInstanceLimitViolated reports that the process type's limit for this object is
		/// reached.
		/// </summary>
		private void RegisterNewInstances(EVNT_QUEUE_ITEM_Entity eventItem) {
			int recKind = eventItem.KIND_OBJECT;
			string recId = eventItem.OBJECT_ID;

			IEnumerable<WF_PROCESS_CONFIG_Entity> processConfigList = _startEventFilters.Where(f => f.Matches(eventItem)).Select(f => f.ProcessConfig);
			foreach(WF_PROCESS_CONFIG_Entity config in processConfigList)
			{
				var processType = EntityHelper.Load<WF_PROCESS_TYPE_Entity>(config.WF_PROCESS_TYPE_Ref);
				var limitExceeded = _dba.IsCreatedInstanceLimitViolated(processType.ISN_PROCESS_TYPE, recKind, recId);
				if (limitExceeded)
				{
					continue;
				}
				_dba.InsertInstance(config.ISN_PROCESS_TYPE, eventItem.KIND_OBJECT, eventItem.OBJECT_ID);
			}
		}

		/// <summary>
		/// Docgroup of an entity: documents and projects have their own, a resolution takes its
		/// document's, and other entities give null.
		/// </summary>
		private string GetObjectDueDocgroup(EntityBase entity) {
			if (entity is DOC_RC_Entity) {
				return ((DOC_RC_Entity)entity).DUE_DOCGROUP;
			}
			else if (entity is RESOLUTION_Entity) {
				DOC_RC_Entity doc = EntityHelper.Load<DOC_RC_Entity>(((RESOLUTION_Entity)entity).DOC_Ref);
				return doc.DUE_DOCGROUP;
			}
			else if (entity is PRJ_RC_Entity) {
				return ((PRJ_RC_Entity)entity).DUE_DOCGROUP;
			}
			else
				return null;
		}

        /// <summary>
        /// Adds the event to every subscription that matches its object, docgroup, kind and flags.
        /// Each subscription is locked and reloaded first, and one deleted in the meantime, for
        /// example by Unsubscribe, is skipped.
        /// </summary>
        private void MarkSubscriptionsAsPending(EVNT_QUEUE_ITEM_Entity eventItem) {
            List<WF_SUBSCRIPTION_Entity> subsList = _dba.WF_SUBSCRIPTION_FindByFilter(eventItem.KIND_OBJECT, eventItem.OBJECT_ID,
                eventItem.DUE_DOCGROUP, (int)eventItem.KIND_EVENT, eventItem.FLAGS);
            foreach (WF_SUBSCRIPTION_Entity subs in subsList)
            {
                _dba.WF_SUBSCRIPTION_Lock(subs);
                WF_SUBSCRIPTION_Entity actualSubs = EntityHelper.Load<WF_SUBSCRIPTION_Entity>(subs.Ref);
                if (actualSubs == null)
                {
                    continue;
                }
                _dba.AddSubscriptionEvent(actualSubs, eventItem);
            }
        }

		/// <summary>
		/// On every tick, runs each job filter in its own transaction; RegisterNewInstances decides
		/// whether a new instance is needed.
		/// </summary>
		private void ProcessDeloJobs() {
			if(_stopping)
				return;

			foreach(StartJobFilter jobItem in _startJobFilters) {
				_dba.DbTran(delegate {
					RegisterNewInstances(jobItem);
					return true;
				});
			}
		}

		/// <summary>
		/// Builds job filters from Start/Job elements. The id attribute name is matched
		/// case-insensitively and its value must not be empty. A Job element without any attribute
		/// throws, and one without an id attribute keeps ID null.
		/// </summary>
		private void LoadStartJobFilters(WF_PROCESS_CONFIG_Entity config) {
			XPathDocument doc = new XPathDocument(new System.IO.StringReader(config.CONTENTS));
			XPathNavigator nav = doc.CreateNavigator();

			// Job
			XPathNodeIterator iter = nav.Select("/Configuration/Start/Job");
			while (iter.MoveNext()) {
				StartJobFilter filter = new StartJobFilter();
				filter.ProcessConfig = config;

				XPathNavigator elemNavClone = iter.Current.Clone();
				if (!elemNavClone.MoveToFirstAttribute())
					throw AppTrace.Err("Элемент конфигурационного файла Job не содержит ни одного атрибута. ISN_PROCESS_TYPE={0}.", config.ISN_PROCESS_CONFIG);

				do {
					if (string.Compare(elemNavClone.Name, "id", true) == 0) {
						if (string.IsNullOrEmpty(elemNavClone.Value))
							throw AppTrace.Err("Элемент конфигурационного файла Job содержит пустое значение в атрибуте id. ISN_PROCESS_TYPE={0}.", config.ISN_PROCESS_CONFIG);
						filter.ID = elemNavClone.Value;
					}
				} while (elemNavClone.MoveToNextAttribute());

				_startJobFilters.Add(filter);
			}
        }

        /// <summary>
        /// Creates an instance for a job unless one is already running. For id "daily" the params
        /// text is &lt;?xml
        /// version="1.0"?&gt;&lt;params&gt;&lt;id&gt;daily&lt;/id&gt;&lt;/params&gt;. A running
        /// instance of the same process type whose PARAMS start with that text, ignoring case,
        /// counts as the job already running. The named lock JOB_CREATE_LOCK# plus the process type
        /// isn serializes this check per process type.
        /// </summary>
        private void RegisterNewInstances(StartJobFilter jobItem) {
			string parms = string.Format(@"<?xml version=""1.0""?><params><id>{0}</id></params>", jobItem.ID);
        	var processType = EntityHelper.Load<WF_PROCESS_TYPE_Entity>(jobItem.ProcessConfig.WF_PROCESS_TYPE_Ref);
			_dba.GetDBLock(string.Format("JOB_CREATE_LOCK#{0}", processType.ISN_PROCESS_TYPE));
			bool wfiExists = _dba.WF_INSTANCE_FindRunningByProcessType(processType.ISN_PROCESS_TYPE)
				.Where(wfi => (wfi.PARAMS ?? string.Empty).ToLower().StartsWith(parms.ToLower())).Count() > 0;
			if (wfiExists) return;
            _dba.InsertInstance(jobItem.ProcessConfig.ISN_PROCESS_CONFIG, parms);
        }

        #endregion

        #region Workflow Instance Control

		// Запуск новых экземпляров процессов.
		private void StartNewWorkflows() {
			// Starts instances in the Created state. An instance without INSTANCE_ID first gets a
			// new Guid stored, and its DELETE_COMPLETED is synced with the process type, with null
			// counting as 0. Only instances with no runtime state record, or with one still in
			// status Created, are started, each in its own transaction.
			if(_stopping)
				return;

			List<WF_INSTANCE_Entity> instanceList = _dba.WF_INSTANCE_FindByState(WF_INSTANCE_STATE.Created);
			foreach(WF_INSTANCE_Entity instance in instanceList) {
				if(_stopping) {
					break;
				}

				DBAccessor.DbTranDelegate startNewWorkflow = null;

				WF_INSTANCE_STATE_Entity instanceState = null;
				// A stored id may already have a runtime state record; if its status is past
				// Created, the instance is not started again.
				if(instance.INSTANCE_ID != null)
					instanceState = EntityHelper.Load<WF_INSTANCE_STATE_Entity>(new WF_INSTANCE_STATE_Ref(instance.INSTANCE_ID));
				else {
					byte[] id = Guid.NewGuid().ToByteArray();
					_dba.UpdateInstance(instance.ISN_INSTANCE, id, instance.STATE, instance.MESSAGE);
					instance.INSTANCE_ID = id;
				}
				WF_PROCESS_TYPE_Entity processType = EntityHelper.Load<WF_PROCESS_TYPE_Entity>(instance.WF_PROCESS_TYPE_Ref);
				int deleteCompleted = processType.DELETE_COMPLETED ?? 0;
				if (instance.DELETE_COMPLETED != deleteCompleted) {
					_dba.SetDeleteCompleted(instance.INSTANCE_ID, deleteCompleted);
					instance.DELETE_COMPLETED = deleteCompleted;
				}
				if(instanceState == null || instanceState.STATUS == WorkflowStatus.Created)
					_dba.DbTran(startNewWorkflow ?? (startNewWorkflow = delegate {
						StartNewWorkflow(instance, processType);
						return true;
					}));
			}
		}

        /// <summary>
        /// Takes a named lock per instance id, the same name UpdateInstanceMessageAndResetAction
        /// uses, and starts the instance unless IsRunningInstanceLimitViolated reports the limit as
        /// reached. Under the limit, the row becomes Running before the runtime instance is
        /// created. Over the limit, the row stays Created and gets the queued note, added only when
        /// the message does not already start with it, so repeated ticks do not stack it.
        /// </summary>
        private void StartNewWorkflow(WF_INSTANCE_Entity instance, WF_PROCESS_TYPE_Entity processType) {
			// Блокировка записи процесса PK_WF_INSTANCE на время запуска процесса.
			_dba.GetDBLock("WF_INSTANCE_" + new Guid(instance.INSTANCE_ID).ToString("N"));
			try {
				bool limitExceeded = _dba.IsRunningInstanceLimitViolated(processType, instance.KIND_OBJECT, instance.OBJECT_ID);
				if(!limitExceeded) {
					_dba.UpdateInstance(instance.ISN_INSTANCE, instance.INSTANCE_ID, WF_INSTANCE_STATE.Running,
						DBAccessor.AppendToMessage("Процесс запущен.", instance.MESSAGE));

					CreateWorkflowInstance(new Guid(instance.INSTANCE_ID), processType);
				}
				else {
					if(!(instance.MESSAGE ?? "").StartsWith("Процесс поставлен в очередь на запуск.")) 
					{
						_dba.UpdateInstance(instance.ISN_INSTANCE, instance.INSTANCE_ID, WF_INSTANCE_STATE.Created,
							DBAccessor.AppendToMessage("Процесс поставлен в очередь на запуск.", instance.MESSAGE));
					}
				}
			}
			catch (Exception e) {
				// A failed start is logged and the row is set back to Created with the error
				// appended, so a later tick tries again; nothing is rethrown.
				AppTrace.Err("При запуске нового процесса произошла ошибка:\r\n{0}", e);
				string msgToAppend = string.Format("При запуске нового процесса произошла ошибка:\r\n{0}", e.Message);
				_dba.UpdateInstance(instance.ISN_INSTANCE, instance.INSTANCE_ID, WF_INSTANCE_STATE.Created,
					DBAccessor.AppendToMessage(msgToAppend, instance.MESSAGE));
			}
		}

        /// <summary>
        /// Creates and starts the runtime instance with the same Guid as the database row, so later
        /// GetWorkflow calls by that id find it; no workflow parameters are passed.
        /// </summary>
        private void CreateWorkflowInstance(Guid instanceId, WF_PROCESS_TYPE_Entity processType) {
        	WF_LIBRARY_Entity libraryEntity = EntityHelper.Load<WF_LIBRARY_Entity>(processType.WF_LIBRARY_Ref);

			// Сформировать полное имя класса процесса.
			// Формат WF_PROCESS_TYPE.PROCESS_TYPE_NAME: <ProcessTypeNameSpace>.<ProcessTypeName>.
			// Формат WF_LIBRARY.STRONG_NAME: <AssemblyName>, Version=<Version>, Culture=<Culture>, PublicKeyToken=<PublicKeyToken>
			// Итоговое полное имя: <ProcessTypeNameSpace>.<ProcessTypeName>, <AssemblyName>, Version=<Version>, Culture=<Culture>, PublicKeyToken=<PublicKeyToken>
            string processTypeName = processType.PROCESS_TYPE_NAME + ", " + libraryEntity.STRONG_NAME;
        	// Type.GetType resolves the assembly-qualified name built from the process type and
        	// library rows.
        	Type processTypeType = Type.GetType(processTypeName);
            Dictionary<string, object> parms = new Dictionary<string, object>();
			WorkflowInstance instance = _runtime.CreateWorkflow(processTypeType, parms, instanceId);
            instance.Start();
        }

        #endregion

        #region Object Changed Event Firing

        /// <summary>
        /// Notifies the instances of subscriptions in the SentChange state. Each subscription runs
        /// in its own transaction: lock, reload, skip if deleted, fire ObjectChanged, then
        /// MarkSubscriptionAsSent. A failed delivery is not marked, so its state is not changed
        /// here and a later tick finds it again.
        /// </summary>
        private void FireObjectChangedEvents() {
			if(_stopping)
				return;

			List<WF_SUBSCRIPTION_Entity> subsList = _dba.WF_SUBSCRIPTION_FindByState(WF_SUBSCRIPTION_STATE.SentChange);
			foreach(WF_SUBSCRIPTION_Entity subscription in subsList) {
				if(_stopping) {
					break;
				}
				_dba.DbTran(delegate {
					_dba.WF_SUBSCRIPTION_Lock(subscription);
					WF_SUBSCRIPTION_Entity actualSubscription = EntityHelper.Load<WF_SUBSCRIPTION_Entity>(subscription.Ref);
					if (actualSubscription == null)
						return true;

					WF_INSTANCE_Entity instance = EntityHelper.Load<WF_INSTANCE_Entity>(new WF_INSTANCE_Ref(actualSubscription.ISN_INSTANCE));
					try {
						FireObjectChanged(new Guid(instance.INSTANCE_ID), actualSubscription);
						_dba.MarkSubscriptionAsSent(actualSubscription);
						return true;
					}
					catch (Exception e) {
						// Не бросать исключение, чтобы не прерывалось выполнение транзакции из-за ошибки при отправке сообщения
						// одним из процессов. Это нужно, чтобы остальные процессы успели получить свои сообщения.
						AppTrace.Err("При отправке сообщения об изменениях произошла ошибка:\r\n{0}", e);
						return false;
					}
				});
			}
		}

		#endregion

		#region Requested Action Handling

		/// <summary>
		/// Applies the action requested on each instance row. Delete works only in Failed,
		/// Terminated, Created, ProccessingFailed or Suspended; Terminate only in
		/// ProccessingFailed, Idle, Running, Suspended or Resumed; Resume only in Suspended. A
		/// refused or failed action appends a message and resets the requested action through
		/// UpdateInstanceMessageAndResetAction.
		/// </summary>
		private void ProcessRequestedActions() {
			if(_stopping)
				return;

			List<WF_INSTANCE_Entity> instanceList = _dba.WF_INSTANCE_FindWithRequestedAction();
			foreach(WF_INSTANCE_Entity instance in instanceList) {
				if(_stopping) {
					break;
				}

				if(instance.REQUESTED_ACTION == WF_INSTANCE_ACTION.Delete) {
					try {
						if(instance.STATE == WF_INSTANCE_STATE.Failed || instance.STATE == WF_INSTANCE_STATE.Terminated || 
							instance.STATE == WF_INSTANCE_STATE.Created || instance.STATE == WF_INSTANCE_STATE.ProccessingFailed || 
							instance.STATE == WF_INSTANCE_STATE.Suspended) {
							// After a successful delete there is no row left to reset.
							_dba.DeleteInstance(instance.ISN_INSTANCE);
						}
						else {
							throw AppTrace.Err("Нельзя удалять процесс в этом состоянии. State = {0}", instance.STATE);
						}
					}
					catch(Exception e) {
						Exception ex = e;
						string actionResult = string.Format("При попытке удалить процесс возникла ошибка:\r\n{0}", ex.Message);
						UpdateInstanceMessageAndResetAction(instance, actionResult);
					}
				}
				else if(instance.REQUESTED_ACTION == WF_INSTANCE_ACTION.Terminate) {
					if(instance.STATE == WF_INSTANCE_STATE.ProccessingFailed || 
						instance.STATE == WF_INSTANCE_STATE.Idle || 
						instance.STATE == WF_INSTANCE_STATE.Running || 
						instance.STATE == WF_INSTANCE_STATE.Suspended || 
						instance.STATE == WF_INSTANCE_STATE.Resumed) {
						Guid instanceId = new Guid(instance.INSTANCE_ID);
						try {
							WorkflowInstance workInstance = _runtime.GetWorkflow(instanceId);
							workInstance.Terminate("Процесс прерван по запросу системного технолога.");
						}
						catch(Exception e) {
							Exception ex2 = e;
							string actionResult2 = string.Format("При попытке прервать процесс возникла ошибка:\r\n{0}", ex2.Message);
							UpdateInstanceMessageAndResetAction(instance, actionResult2);
						}
					}
					else
					{
						// A Terminate request in any other state just clears the request, with no
						// message text passed.
						UpdateInstanceMessageAndResetAction(instance, null);
					}
				}
				else if (instance.REQUESTED_ACTION == WF_INSTANCE_ACTION.Resume) {
					try {
						if (instance.STATE == WF_INSTANCE_STATE.Suspended) {
							// The row is marked Resumed with the request cleared before the
							// runtime resumes the instance; GetWorkflow loads it again if it was
							// unloaded on suspension.
							_dba.UpdateInstance(instance.ISN_INSTANCE, instance.INSTANCE_ID, WF_INSTANCE_STATE.Resumed,
								DBAccessor.AppendToMessage("Попытка продолжить выполнение процесса.", instance.MESSAGE),
								WF_INSTANCE_ACTION.None);
							Guid instanceId = new Guid(instance.INSTANCE_ID);
							WorkflowInstance workInstance = _runtime.GetWorkflow(instanceId);
								workInstance.Resume();
						}
						else {
							throw AppTrace.Err("Нельзя продолжить выполнение процесса в этом состоянии. State = {0}", instance.STATE);
						}
					}
					catch (Exception e) {
						Exception ex3 = e;
						string actionResult3 = string.Format("При попытке продолжить выполнение процесса возникла ошибка:\r\n{0}", ex3.Message);
						UpdateInstanceMessageAndResetAction(instance, actionResult3);
					}
				}
				else {
					// Unknown actions are logged and cleared.
					string infoMessage = string.Format("Запрошено недопустимое действие над процессом. RequestedAction = {0}", instance.REQUESTED_ACTION);
					AppTrace.Err(infoMessage);
					UpdateInstanceMessageAndResetAction(instance, infoMessage);
				}
			}
		}

		/// <summary>
		/// Appends a message and clears the requested action while keeping the state. Under the
		/// per-instance lock it reloads the row and does nothing if the row was deleted meanwhile.
		/// The reload replaces the captured instance variable, so the update is based on current
		/// values.
		/// </summary>
		private void UpdateInstanceMessageAndResetAction(WF_INSTANCE_Entity instance, string msgToAppend) {
			_dba.DbTran(delegate {
				_dba.GetDBLock("WF_INSTANCE_" + new Guid(instance.INSTANCE_ID ?? EmptyGuidBytes).ToString("N"));
				instance = EntityHelper.Load<WF_INSTANCE_Entity>(instance.Ref);
				if (instance == null)
					return true;

				_dba.UpdateInstance(instance.ISN_INSTANCE, instance.INSTANCE_ID, instance.STATE,
					DBAccessor.AppendToMessage(msgToAppend, instance.MESSAGE),
					WF_INSTANCE_ACTION.None);
				return true;
			});
		}

		#region IDeloService Members

		/// <summary>
		/// The new interval applies from the next rearm in TimerExpired, and the new user isn
		/// applies to interface calls made after this one.
		/// </summary>
		public void UpdateParms(TimeSpan timerInterval, int agentUserIsn) {
			_timerInterval = timerInterval;
			_agentUserIsn = agentUserIsn;
		}

		#endregion

		#endregion

        #region Helper Methods

        /// <summary>
        /// BRIRARIA_OBJECTS is loaded once and cached for the service's lifetime. The filter must
        /// match exactly one row, otherwise an error is thrown.
        /// </summary>
        private DataRow GetBrirariaObjectRow(string filter) {
            if (_briraria_objects == null) {
                _briraria_objects = _dba.SelectBrirariaObjects();
            }
            DataRow[] rows = _briraria_objects.Select(filter);
            if (rows.Length != 1)
                throw AppTrace.Err("Должна быть найдена только 1 запись в таблице BRIRARIA_OBJECTS. Filter: {0}, Count: {1}", filter, rows.Length);
            return rows[0];
        }

		/// <summary>
		/// Maps a reference to its object kind number and key text. The objects row found by entity
		/// name gives the number and the name of the key column, whose value is read from the
		/// reference. An int key 42 becomes "ISN#42", and a string key is kept as is.
		/// CreateEntityRef reverses this.
		/// </summary>
		private ObjectKindAndId GetObjectKindAndId(EntityBaseRef entityRef) {
			DataRow row = GetBrirariaObjectRow("object_name = '" + entityRef.GetEntityName() + "'");
			int objectKind = Convert.ToInt32(row["isn_briraria_objects"]);
			string keyColumn = (string)row["key_name"];
			if (string.IsNullOrEmpty(keyColumn))
				throw AppTrace.Err("В таблице briraria_object нет описания первичного ключа для данной таблицы. Name = {0}.", entityRef.GetEntityName());

			object key = entityRef[keyColumn];
			if (key is int)
				key = "ISN#" + key.ToString();

			return new ObjectKindAndId {
				ObjectId = (string)key,
				ObjectKind = objectKind
			};
		}

		/// <summary>
		/// Rebuilds a reference from a kind number and key text by choosing one of the reference
		/// type's constructors. An empty OBJECT_ID uses the parameterless one, "ISN#42" uses the
		/// int one with 42, and any other text uses the string one. A reference type without the
		/// needed constructor throws.
		/// </summary>
		private EntityBaseRef CreateEntityRef(int KIND_OBJECT, string OBJECT_ID) {
            DataRow row = GetBrirariaObjectRow("isn_briraria_objects = " + KIND_OBJECT.ToString());

            Type refType = EntitiesFactory.GetRefType((string)row["object_name"]);

            Type[] ctorParamType;
            object[] ctorParamValue;
		    if (string.IsNullOrEmpty(OBJECT_ID))
            {
                ctorParamType = new Type[] { };
                ctorParamValue = new object[] { };
            } else if (OBJECT_ID.StartsWith("ISN#")) {
                ctorParamType = new Type[] { typeof(int) };
                ctorParamValue = new object[] { Convert.ToInt32(OBJECT_ID.Substring(4)) };
            } else {
                ctorParamType = new Type[] { typeof(string) };
                ctorParamValue = new object[] { OBJECT_ID };
            }

			var refCtor = refType.GetConstructor(ctorParamType);
            if(refCtor == null)
				throw AppTrace.Err("Не найден конструктор для создания ссылки на объект. EntityRefType = {0}. CtorParamType = {1}", refType.AssemblyQualifiedName, ctorParamType.Length > 0 ? ctorParamType[0].Name : string.Empty);

            return (EntityBaseRef)refCtor.Invoke(ctorParamValue);
        }

        #endregion
    }
}
