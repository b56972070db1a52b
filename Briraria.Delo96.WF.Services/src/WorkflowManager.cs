/*
 * Hosts a Windows Workflow Foundation runtime as a remotable object. StartRuntime rereads
 * CustomAppSettings and opens the facade for the configured alias. It then builds the runtime with
 * persistence and external data exchange services, registers DeloService for timed processing and
 * starts it. ExecuteUpgrade builds a runtime with manual scheduling instead, passes a
 * WorkflowUpgradeHelper to a method found by reflection, and stops again. The runtime and service
 * fields are shared by these paths and reset by ClearFields after a stop or failure, while
 * IsRuntimeActive changes only through the runtime's Started and Stopped events and blocks a
 * second start.
 */
using System;
using System.Collections.Generic;
using System.Workflow.Runtime;
using System.Workflow.Runtime.Hosting;
using System.Workflow.Activities;
using System.Configuration;
using Briraria.Delo.Common;
using Briraria.Delo.Common.Config;
using Briraria.Delo96.Api.WF;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo.Diagnostics;

namespace Briraria.Delo96.WF.Services
{
    /// <summary>
    /// Derives from MarshalByRefObject so callers in another AppDomain reach it through a remoting
    /// proxy; InitializeLifetimeService below keeps that proxy from expiring.
    /// </summary>
    public class WorkflowManager : MarshalByRefObject
    {
        /// <summary>
        /// Null until CreateRuntime runs and again after ClearFields; StopRuntime dereferences it
        /// without a check, so it may only be called while a runtime exists.
        /// </summary>
        WorkflowRuntime _runtime;
        /// <summary>
        /// Created only by StartRuntime's service callback; DeloService is added to it after
        /// InitializeRuntime has put it into the runtime.
        /// </summary>
        ExternalDataExchangeService _externalDataExchange;
        /// <summary>
        /// Non-null only after a successful StartRuntime; UpdateServiceParms refuses to run without
        /// it and StopRuntime stops its timer.
        /// </summary>
        DeloService _delo;
        /// <summary>
        /// StartRuntime binds it to the service ISN read from the database, ExecuteUpgrade only to
        /// the alias; ExecuteUpgrade also gives it to WorkflowUpgradeHelper.
        /// </summary>
        PersistenceService _persistence;

        /// <summary>
        /// Filled by GetDeloServiceParams, together with _timerInterval, and passed on to
        /// DeloService at start or in UpdateServiceParms.
        /// </summary>
        int _userIsn;
        TimeSpan _timerInterval;

        private static Dictionary<string, System.Reflection.Assembly> _wfAssemblies = new Dictionary<string, System.Reflection.Assembly>();


        /// <summary>
        /// Lets each entry point choose which services go into the runtime; it is invoked after
        /// CreateRuntime, so it may set fields that later steps read.
        /// </summary>
        private delegate List<WorkflowRuntimeService> RuntimeServiceInitializationDelegate();
        /// <summary>
        /// Order matters: the trace initializer and assembly resolver are set up first, then the
        /// runtime and its event handlers, then the callback's services are added before the caller
        /// starts the runtime.
        /// </summary>
        private void InitializeRuntime(RuntimeServiceInitializationDelegate callback)
        {
            // The delegate is kept for later use and enters a DeloService trace context for
            // whichever workflow instance is running when it is invoked.
            WFAppTrace.SetDeloTraceContextInitializer(delegate()
            {
                return DeloService.DeloTraceContextEnter(WorkflowEnvironment.WorkflowInstanceId);
            });

            DeloTraceContext.RequestKey = "WorkflowHost";
            try
            {
                CustomAppSettings settings = GetAppSettings();
                // DeloWF.DebugLibraryDir is optional; when absent, null goes to the resolver.
                string debugLibraryDir = settings.GetConfigValue("DeloWF.DebugLibraryDir", null);

                WFAssemblyResolver assemblyResolver = new WFAssemblyResolver(debugLibraryDir);
                assemblyResolver.Initialize();

                CreateRuntime();

                List<WorkflowRuntimeService> wfRuntimeServices = callback();

                wfRuntimeServices.ForEach(delegate(WorkflowRuntimeService wfRuntimeService)
                {
                    _runtime.AddService(wfRuntimeService);
                });
            }
            finally
            {
                // The request key is reset even when setup throws, so later traces on this thread
                // are not tagged as host traces.
                DeloTraceContext.RequestKey = null;
            }
        }

        /// <summary>
        /// Запуск рантайма для дела
        /// </summary>
        /// <param name="systemServiceName"></param>
        public void StartRuntime(string systemServiceName)
        {
            Logger.SetSource(systemServiceName);

            // Captured by the callback below and assigned only when InitializeRuntime runs it; it
            // stays 0 until then and is read again when DeloService is constructed.
            int isnService = 0;
            try
            {
                RuntimeServiceInitializationDelegate callback = null;
                {
                    // Only the Started event sets this flag, so a runtime that was built but never
                    // started does not block a new attempt.
                    if (IsRuntimeActive)
                        throw AppTrace.Err("Среда выполнения процессов уже запущена.");

                    CustomAppSettings settings = GetAppSettings();
                    string wfAlias = settings.GetConfigValue("DeloWF.Alias");
                    string serviceName = settings.GetConfigValue("DeloWF.ServiceName");

                    // Явно открываем, так как мы не в контексте вызова SOAP
                    // сервиса и фасад не может сам открыть соединение, чтобы считать
                    // значение умолчания будет обращаться к web.config-у для
                    // рассчета alias-а, который будет пуст.
                    Briraria.Delo.App.Facade.Open(wfAlias);

                    try
                    {
                        if (callback == null)
                            callback = delegate()
                            {
                                List<WorkflowRuntimeService> wfRuntimeServices = new List<WorkflowRuntimeService>();

                                //Загружаем данные сервиса
                                WF_SERVICE_Entity _Service = LoadService(serviceName);
                                // LoadService returns null when the lookup finds no row.
                                if (_Service == null)
                                    throw AppTrace.Err("В параметре ServiceName задано не существующее в БД значение. DeloWF.ServiceName = \"{0}\"", serviceName);

                                isnService = _Service.ISN_SERVICE;

                                _persistence = new PersistenceService(wfAlias, isnService);
                                wfRuntimeServices.Add(_persistence);

                                _externalDataExchange = new ExternalDataExchangeService();
                                wfRuntimeServices.Add(_externalDataExchange);

                                return wfRuntimeServices;
                            };

                        InitializeRuntime(callback);

                        //Получаем остальные параметры запуска
                        string sTimerDelay = settings.GetConfigValue("DeloWF.TimerDelay");
                        TimeSpan timerDelay;
                        // Expects TimeSpan text, e.g. "00:00:30" parses to a 30-second delay.
                        if (!TimeSpan.TryParse(sTimerDelay, out timerDelay))
                            throw AppTrace.Err("Неверный формат параметра DeloWF.TimerDelay =\"{0}\"", sTimerDelay);

                        // Queries the database for the user ISN, so it must run while the facade
                        // opened above is still current.
                        GetDeloServiceParams(settings);

                        _delo = new DeloService(_runtime, timerDelay, _timerInterval, wfAlias, isnService, _userIsn);
                        // Must follow InitializeRuntime, which has already added the exchange
                        // service to the runtime.
                        _externalDataExchange.AddService(_delo);

                        // Starting raises Started, which sets IsRuntimeActive to true.
                        _runtime.StartRuntime();
                    }
                    finally
                    {
                        // The work context is dropped whether the start succeeded or failed.
                        WorkContext.DropCurrent();
                    }
                }
            }
            catch (Exception e)
            {
                // A partly built runtime is disposed and the fields cleared so a later
                // StartRuntime begins afresh; the bare throw keeps the original stack trace.
                AppTrace.Err("При запуске среды исполнения возникла ошибка:\r\n{0}", e.Message);
                if (_runtime != null)
                {
                    _runtime.Dispose();
                    ClearFields();
                }
                throw;
            }
        }

        /// <summary>
        /// Builds a separate runtime for one upgrade pass, hands a helper to typeName.methodName,
        /// then stops the runtime again; it refuses to run while another runtime is active.
        /// </summary>
        public void ExecuteUpgrade(string typeName, string methodName)
        {
            try
            {
                RuntimeServiceInitializationDelegate callback = null;
                {
                    if (IsRuntimeActive)
                        throw AppTrace.Err("Среда выполнения процессов уже запущена.");

                    CustomAppSettings settings = GetAppSettings();
                    string wfAlias = settings.GetConfigValue("DeloWF.Alias");
                    Briraria.Delo.App.Facade.Open(wfAlias);
                    try
                    {
                        if (callback == null)
                            callback = delegate()
                            {
                                List<WorkflowRuntimeService> wfRuntimeServices = new List<WorkflowRuntimeService>();

                                _persistence = new PersistenceService(wfAlias);
                                wfRuntimeServices.Add(_persistence);

                                // With false, the scheduler does not fire timers on its own;
                                // instances run only on the thread that asks the runtime for them.
                                ManualWorkflowSchedulerService manualWorkflowSchedulerService = new ManualWorkflowSchedulerService(false);
                                wfRuntimeServices.Add(manualWorkflowSchedulerService);
                                return wfRuntimeServices;
                            };

                        InitializeRuntime(callback);
                        // Started before the helper is created, since the helper loads instances
                        // through this runtime.
                        _runtime.StartRuntime();

                        WorkflowUpgradeHelper helper = new WorkflowUpgradeHelper(_runtime, _persistence);

                        // typeName must be resolvable by Type.GetType, and the type needs a public
                        // parameterless constructor; the method must be public and take one
                        // argument that accepts the helper.
                        Type type = Type.GetType(typeName);

                        System.Reflection.MethodInfo method = type.GetMethod(methodName);
                        object obj = Activator.CreateInstance(type);
                        method.Invoke(obj, new object[] { helper });


                        // Passing false waits until no workflows remain loaded before stopping,
                        // disposing and clearing the fields.
                        StopRuntime(false);
                    }
                    finally
                    {
                        WorkContext.DropCurrent();
                    }
                }
            }
            catch (Exception e)
            {
                AppTrace.Err("Во время обновления процессов возникла ошибка:\r\n{0}", e.Message);
                if (_runtime != null)
                {
                    _runtime.Dispose();
                    ClearFields();
                }
                throw;
            }
        }

        /// <summary>
        /// Загружаем данные сервиса по имени сервиса 
        /// если не нашли возвращаем null
        /// </summary>
        /// <param name="serviceName"></param>
        /// <returns></returns>
        WF_SERVICE_Entity LoadService(string serviceName)
        {
            // The stored query fills the list with each matching row; when several match, only the
            // first is used.
            List<WF_SERVICE_Entity> serviceList = new List<WF_SERVICE_Entity>();

            WorkContext.Current.Head.Fill(
                "wf_service_find_by_service_name", 
                EntityFillHelper.Create(serviceList).TakeResult, 
                serviceName);

            if (serviceList.Count == 0) return null;

            return serviceList[0];
        }

        /// <summary>
        /// Очищаем ссылки на системные объекты для последующего
        /// создания рантайма
        /// </summary>
        void ClearFields()
        {
            // IsRuntimeActive is left alone here; only the runtime's Stopped event clears it.
            _runtime = null;
            _externalDataExchange = null;
            _delo = null;
            _persistence = null;
        }

        /// <summary>
        /// Создаем рантайм и подписываемся на отладочные события
        /// </summary>
        void CreateRuntime()
        {
            // Handlers are attached before any service is added or the runtime started, so the
            // Started event and the first workflow events are caught.
            _runtime = new WorkflowRuntime();

            _runtime.Started += new EventHandler<WorkflowRuntimeEventArgs>(RuntimeStarted);
            _runtime.Stopped += new EventHandler<WorkflowRuntimeEventArgs>(RuntimeStopped);
            _runtime.ServicesExceptionNotHandled += new EventHandler<ServicesExceptionNotHandledEventArgs>(RuntimeServicesExceptionNotHandled);

            _runtime.WorkflowAborted += new EventHandler<WorkflowEventArgs>(WorkflowAborted);
            _runtime.WorkflowCompleted += new EventHandler<WorkflowCompletedEventArgs>(WorkflowCompleted);
            _runtime.WorkflowCreated += new EventHandler<WorkflowEventArgs>(WorkflowCreated);
            _runtime.WorkflowIdled += new EventHandler<WorkflowEventArgs>(WorkflowIdled);
            _runtime.WorkflowLoaded += new EventHandler<WorkflowEventArgs>(WorkflowLoaded);
            _runtime.WorkflowPersisted += new EventHandler<WorkflowEventArgs>(WorkflowPersisted);
            _runtime.WorkflowResumed += new EventHandler<WorkflowEventArgs>(WorkflowResumed);
            _runtime.WorkflowStarted += new EventHandler<WorkflowEventArgs>(WorkflowStarted);
            _runtime.WorkflowSuspended += new EventHandler<WorkflowSuspendedEventArgs>(WorkflowSuspended);
            _runtime.WorkflowTerminated += new EventHandler<WorkflowTerminatedEventArgs>(WorkflowTerminated);
            _runtime.WorkflowUnloaded += new EventHandler<WorkflowEventArgs>(WorkflowUnloaded);
        }

        #region Обработчики отладочных событий

        /// <summary>
        /// Активен ли рантайм на данный момент
        /// </summary>
        bool _isRuntimeActive = false;
        /// <summary>
        /// Активен ли рантайм на данный момент
        /// </summary>
        public bool IsRuntimeActive { get { return _isRuntimeActive; } private set { _isRuntimeActive = value; } }

        /// <summary>
        /// Each of these handlers tags its trace with the host request key, logs the event with the
        /// instance id, and then clears the key.
        /// </summary>
        void WorkflowUnloaded(object sender, WorkflowEventArgs e)
        {
            DeloTraceContext.RequestKey = "WorkflowHost";
            AppTrace.Info("Процесс выгружен из памяти. InstanceId = {0}.", e.WorkflowInstance.InstanceId);
            DeloTraceContext.RequestKey = null;
        }

        void WorkflowTerminated(object sender, WorkflowTerminatedEventArgs e)
        {
            DeloTraceContext.RequestKey = "WorkflowHost";
            AppTrace.Info("Процесс завершен аварийно. InstanceId = {0}.\r\nИсключение:\r\n{1}", e.WorkflowInstance.InstanceId, e.Exception);
            DeloTraceContext.RequestKey = null;

            // Also logs the failure inside the instance's own trace context, so it shows up in
            // that workflow's trace as an error.
            using (DeloService.DeloTraceContextEnter(e.WorkflowInstance.InstanceId))
                AppTrace.Err("Процесс завершен аварийно.\r\nИсключение:\r\n{0}", e.Exception);
        }

        void WorkflowSuspended(object sender, WorkflowSuspendedEventArgs e)
        {
            DeloTraceContext.RequestKey = "WorkflowHost";
            AppTrace.Info("Процесс приостановлен. InstanceId = {0}.\r\nПричина:\r\n{1}", e.WorkflowInstance.InstanceId, e.Error);
            DeloTraceContext.RequestKey = null;

            // Also written to the instance's own trace context, there as a warning.
            using (DeloService.DeloTraceContextEnter(e.WorkflowInstance.InstanceId))
                AppTrace.Warn("Процесс приостановлен.\r\nПричина:\r\n{0}", e.Error);
        }

        void WorkflowStarted(object sender, WorkflowEventArgs e)
        {
            DeloTraceContext.RequestKey = "WorkflowHost";
            AppTrace.Info("Процесс запущен. InstanceId = {0}.", e.WorkflowInstance.InstanceId);
            DeloTraceContext.RequestKey = null;
        }

        void WorkflowResumed(object sender, WorkflowEventArgs e)
        {
            DeloTraceContext.RequestKey = "WorkflowHost";
            AppTrace.Info("Процесс продолжен после приостановки. InstanceId = {0}.", e.WorkflowInstance.InstanceId);
            DeloTraceContext.RequestKey = null;
        }

        void WorkflowPersisted(object sender, WorkflowEventArgs e)
        {
            DeloTraceContext.RequestKey = "WorkflowHost";
            AppTrace.Info("Процесс сохранен в хранилище. InstanceId = {0}.", e.WorkflowInstance.InstanceId);
            DeloTraceContext.RequestKey = null;
        }

        void WorkflowLoaded(object sender, WorkflowEventArgs e)
        {
            DeloTraceContext.RequestKey = "WorkflowHost";
            AppTrace.Info("Процесс загружен. InstanceId = {0}.", e.WorkflowInstance.InstanceId);
            DeloTraceContext.RequestKey = null;
        }

        void WorkflowIdled(object sender, WorkflowEventArgs e)
        {
            DeloTraceContext.RequestKey = "WorkflowHost";
            AppTrace.Info("Процесс в состоянии простоя. InstanceId = {0}.", e.WorkflowInstance.InstanceId);
            DeloTraceContext.RequestKey = null;
        }

        void WorkflowCreated(object sender, WorkflowEventArgs e)
        {
            DeloTraceContext.RequestKey = "WorkflowHost";
            AppTrace.Info("Процесс создан. InstanceId = {0}.", e.WorkflowInstance.InstanceId);
            DeloTraceContext.RequestKey = null;
        }

        void WorkflowCompleted(object sender, WorkflowCompletedEventArgs e)
        {
            DeloTraceContext.RequestKey = "WorkflowHost";
            AppTrace.Info("Процесс завершен. InstanceId = {0}.", e.WorkflowInstance.InstanceId);
            DeloTraceContext.RequestKey = null;
        }

        void WorkflowAborted(object sender, WorkflowEventArgs e)
        {
            DeloTraceContext.RequestKey = "WorkflowHost";
            AppTrace.Info("Процесс прерван. InstanceId = {0}.", e.WorkflowInstance.InstanceId);
            DeloTraceContext.RequestKey = null;
        }

        void RuntimeStopped(object sender, WorkflowRuntimeEventArgs e)
        {
            DeloTraceContext.RequestKey = "WorkflowHost";
            AppTrace.Info("Среда исполнения процессов остановлена.");
            DeloTraceContext.RequestKey = null;
            // Lets StartRuntime or ExecuteUpgrade run again after a stop.
            IsRuntimeActive = false;
        }

        void RuntimeStarted(object sender, WorkflowRuntimeEventArgs e)
        {
            DeloTraceContext.RequestKey = "WorkflowHost";
            AppTrace.Info("Среда исполнения процессов запущена.");
            DeloTraceContext.RequestKey = null;
            IsRuntimeActive = true;
        }

        void RuntimeServicesExceptionNotHandled(object sender, ServicesExceptionNotHandledEventArgs e)
        {
            DeloTraceContext.RequestKey = "WorkflowHost";
            // Logged at Info level only; the runtime keeps running.
            AppTrace.Info("Возникла ошибка в сервисе среды исполнения. InstanceId = {0}.\r\nИсключение:\r\n{1}", e.WorkflowInstanceId, e.Exception);
            DeloTraceContext.RequestKey = null;
        }

        #endregion

        /// <summary>
        /// Остановка рантайма для дела
        /// </summary>
        public void StopRuntime(bool force)
        {
            // DeloService's timer is stopped first; with force false the method polls once a
            // second, with no time limit, until no workflow is loaded, then stops and disposes the
            // runtime.
            DeloTraceContext.RequestKey = "WorkflowHost";
            if (_delo != null)
                _delo.StopTimer();

            if (!force)
                while (_runtime.GetLoadedWorkflows().Count > 0)
                    System.Threading.Thread.Sleep(1000);

            _runtime.StopRuntime();
            _runtime.Dispose();
            ClearFields();
            DeloTraceContext.RequestKey = null;
        }

        /// <summary>
        /// Переопределяем метод, чтобы класс жил бесконечно.
        /// Иначе через 5 минут он убьется и мы потеряем к нему ссылку.
        /// </summary>
        /// <returns></returns>
        public override object InitializeLifetimeService()
        {
            return null;
        }


        /// <summary>
        /// Rereads DeloWF.UserId and DeloWF.TimerInterval and stores them in _userIsn and
        /// _timerInterval; it needs an open facade because it queries the database.
        /// </summary>
        void GetDeloServiceParams(CustomAppSettings settings)
        {
            string userId = settings.GetConfigValue("DeloWF.UserId");
            string timerInterval = settings.GetConfigValue("DeloWF.TimerInterval");

            // Вычисляем значение интервала одного сеанса процессинга
            if (!TimeSpan.TryParse(timerInterval, out _timerInterval))
                throw AppTrace.Err("Неверный формат параметра DeloWF.TimerInterval =\"{0}\"", timerInterval);

            object userIsn = WorkContext.Current.Head.FetchScalar("wf_get_user_isn_by_user_id", userId);
            // Both a missing row (null) and a database NULL count as an unknown user.
            if (userIsn == null || userIsn is DBNull)
                throw AppTrace.Err("В параметре UserId задано не существующее в БД значение. DeloWF.UserId = \"{0}\"", userId);

            // Convert.ToInt32 accepts any numeric scalar, e.g. a decimal 42 becomes 42; a value
            // beyond Int32 throws OverflowException.
            _userIsn = Convert.ToInt32(userIsn);
        }

        CustomAppSettings GetAppSettings()
        {
            // Перечитываем секцию. 
            ConfigurationManager.RefreshSection("CustomAppSettings");
            // The refresh above makes config edits count on the next start or UpdateServiceParms
            // without restarting the process.
            return (CustomAppSettings)ConfigurationManager.GetSection("CustomAppSettings");
        }

        /// <summary>
        /// Applies a new timer interval and user to a running DeloService; if that fails, the
        /// runtime is disposed and the fields are cleared, so StartRuntime must be called again.
        /// </summary>
        public void UpdateServiceParms()
        {
            if (_delo == null)
                throw AppTrace.Err("Класс DeloService не инициализирован.");

            CustomAppSettings settings = GetAppSettings();
            string wfAlias = settings.GetConfigValue("DeloWF.Alias");
            Briraria.Delo.App.Facade.Open(wfAlias);
            try
            {
                try
                {
                    GetDeloServiceParams(settings);
                    _delo.UpdateParms(_timerInterval, _userIsn);
                }
                catch (Exception e)
                {
                    AppTrace.Err("При обновлении конфигурационных параметров среды исполнения возникла ошибка:\r\n{0}", e.Message);
                    if (_runtime != null)
                    {
                        _runtime.Dispose();
                        ClearFields();
                    }
                    throw;
                }
            }
            finally
            {
                // The work context opened for this update is dropped on both success and failure.
                WorkContext.DropCurrent();
            }
        }
    }
}
