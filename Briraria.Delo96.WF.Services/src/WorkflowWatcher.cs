/*
 * Periodically checks a workflow service record in the database and starts or stops a
 * WorkflowManager hosted in its own AppDomain to match it. Startup reads the alias and service
 * name from configuration and fires the first check at once. Each TimerExpired run loads the
 * record, requires it to be enabled, accepted by OnServiceValidating, the database open and the
 * Workflow subsystem licensed, then writes the resulting state back and re-arms a one-shot timer.
 * Shutdown only signals; the timer callback does the actual teardown, with transitions guarded by
 * _stateLock.
 */
using System;
using System.Configuration;
using System.Threading;
using System.Workflow.Runtime.Hosting;
using Briraria.Delo.Common;
using Briraria.Delo.Common.Config;
using Briraria.Delo.Diagnostics;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo96.Api.License;
using System.Linq;
using Briraria.Delo96.Api;

namespace Briraria.Delo96.WF.Services
{
	public class WorkflowWatcher
	{
		private string _wfAlias;
		private string _serviceName;
		/// <summary>
		/// Re-arm delay in milliseconds, set to 15000 in Startup.
		/// </summary>
		private int _timerInterval;
		private string _systemServiceName;
		/// <summary>
		/// One-shot timer: ChangeTimer passes period -1, so callbacks never overlap and each must
		/// be re-armed explicitly.
		/// </summary>
		private System.Threading.Timer _timer;
		/// <summary>
		/// Set together with _wfMgr in CreateAndStartWFManager and cleared together with it in
		/// StopAndFreeWFManager.
		/// </summary>
		private AppDomain _wfDomain;
		private WorkflowManager _wfMgr;

		#region private enum WatcherState

		private enum WatcherState
		{
			/// <summary>
			/// На момент проверки состояния службы
			/// </summary>
			Created,

			/// <summary>
			/// Ожидаем завершения
			/// </summary>
			Idle,

			/// <summary>
			/// Работаем
			/// </summary>
			Working,

			/// <summary>
			/// Получили сигнал об остановке
			/// </summary>
			StopSignalled,

			/// <summary>
			/// Останавливаемся
			/// </summary>
			Stopping,

			/// <summary>
			/// Остановлены
			/// </summary>
			Stopped
		}

		#endregion

		/// <summary>
		/// Normal cycle is Created -&gt; Idle -&gt; Working -&gt; Idle; Shutdown sets
		/// StopSignalled, the next callback moves to Stopping, and the callback's end sets Stopped.
		/// </summary>
		private WatcherState _state = WatcherState.Created;
		private object _stateLock = new object();

		#region public delegate bool ServiceValidationHandler(string host, int port, string name);

		public delegate bool ServiceValidationHandler(string host, int port, string name);

		#endregion

		public event ServiceValidationHandler OnServiceValidating;

		public void Startup(string systemServiceName)
		{
			DeloTraceContext.RequestKey = TraceRequestKey.WorkflowHost;
			try
			{
				// Only a fresh watcher can start; a second Startup, or one after Shutdown, throws.
				if (_state != WatcherState.Created)
					throw AppTrace.Err("Сервис подсистемы управления процессами уже был запущен и находится в состоянии '{0}'.", _state);

				CustomAppSettings initCustomAppSettings = (CustomAppSettings)ConfigurationManager.GetSection("CustomAppSettings");
				_wfAlias = initCustomAppSettings.GetConfigValue("DeloWF.Alias");
				_serviceName = initCustomAppSettings.GetConfigValue("DeloWF.ServiceName");
				_systemServiceName = systemServiceName;

				ServiceState = WF_SERVICE_STATE.Idle;
				_timerInterval = 15000; // 15 s
				_timer = new System.Threading.Timer(TimerExpired);
				_state = WatcherState.Idle;
				// Due time 0 runs the first check immediately on a timer thread.
				ChangeTimer(0);
			}
			catch (Exception ex)
			{
				Logger.Instance.Error("Ошибка при инициализация сервиса...", ex);
				throw;
			}
			finally
			{
				// Clears the key so it does not stay on the caller's thread.
				DeloTraceContext.RequestKey = null;
			}
		}

		private void ChangeTimer(int interval)
		{
			_timer.Change(interval, -1);
		}

		public void Shutdown()
		{
			DeloTraceContext.RequestKey = TraceRequestKey.WorkflowHost;
			try
			{
				lock (_stateLock)
				{
					if (_state == WatcherState.Stopping || _state == WatcherState.Stopped)
						throw AppTrace.Err("Сервис подсистемы управления процессами уже был остановлен и находится в состоянии '{0}'.", _state);
					// Остановились или не тормозили вообще - уходим не тормознув
					if (_state == WatcherState.Created)
					{
						// Startup has not run yet, so there is no timer to signal.
						_state = WatcherState.Stopped;
						return;
					}
					// Ожиданием занимаемся - переводим вычисления -> остановка
					if (_state == WatcherState.Idle)
						ChangeTimer(0);
					// If a callback is Working, it sees StopSignalled at its end and re-arms with
					// 0, so teardown happens on the next tick; Shutdown does not wait, and IsDown
					// reports completion.
					_state = WatcherState.StopSignalled;
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.Error("Ошибка при остановке сервиса...", ex);
				throw;
			}
			finally
			{
				DeloTraceContext.RequestKey = null;
			}
		}

		public bool IsDown
		{
			get { return _state == WatcherState.Stopped || _state == WatcherState.Created; }
		}

		public bool IsShuttingDown
		{
			get { return _state == WatcherState.StopSignalled || _state == WatcherState.Stopping; }
		}

		/// <summary>
		/// In-memory mirror of the state written to the record: Idle after Startup, then Starting,
		/// Running, Stopping or Idle from the callback.
		/// </summary>
		public WF_SERVICE_STATE ServiceState { get; private set; }

		private void TimerExpired(object state)
		{
			DeloTraceContext.RequestKey = TraceRequestKey.WorkflowHost;

			lock (_stateLock)
			{
				// Нормальное завершение цикла ожидания
				if (_state == WatcherState.Idle)
					_state = WatcherState.Working;
				// Стоим на подлете
				else if (_state == WatcherState.StopSignalled)
					_state = WatcherState.Stopping;
				// Уже остановились
				else if (_state == WatcherState.Stopping)
					return;
			}

			try
			{
				// Captured by LoadService so the catch below can restore the record if the check
				// fails midway.
				WF_SERVICE_STATE? originalState = default(WF_SERVICE_STATE?);
				WF_SERVICE_Entity service = null;

				Briraria.Delo.App.Facade.Open(_wfAlias);
				try
				{
					service = LoadService(out originalState);

					// Stays true unless every condition passes, so stopping, disabled, rejected,
					// closed or unlicensed all lead to teardown.
					var forceStopped = true;

					if (_state != WatcherState.Stopping
						&& ServiceEnabled(service)
						&& !DbClosed())
					{
						var sysParms = SysContext.Current.SYS_PARMS;
						var licensed = false;
						// A license error is checked before the subsystem license; either case is
						// only logged.
						if (!string.IsNullOrEmpty(sysParms.LicenseError))
							Logger.Instance.Error("Нарушение лицензии: " + sysParms.LicenseError);
						else if (!sysParms.Licensed(DeloSubSystem.Workflow))
							Logger.Instance.Error("Отсутствует лицензия на подсистему \"Управление процессами\".");
						else
							licensed = true;

						if (licensed)
						{
							// First passing check creates the manager; the record goes Starting
							// then Running, and if creation throws the catch restores
							// originalState.
							if (_wfMgr == null)
							{
								ServiceState = WF_SERVICE_STATE.Starting;
								SetServiceState(service, WF_SERVICE_STATE.Starting);

								_wfMgr = CreateAndStartWFManager();

								SetServiceState(service, WF_SERVICE_STATE.Running);
							}
							else if (service.STATE != WF_SERVICE_STATE.Running) // на всякий случай...
							{
								SetServiceState(service, WF_SERVICE_STATE.Running);
							}

							ServiceState = WF_SERVICE_STATE.Running;

							forceStopped = false;
						}
						else
						{
							// Writes ENABLED = 0, so later checks fail ServiceEnabled until the
							// record is re-enabled.
							SetServiceDisabled(service);
						}
					}

					if (forceStopped)
					{
						if (_wfMgr != null)
						{
							ServiceState = WF_SERVICE_STATE.Stopping;
							SetServiceState(service, WF_SERVICE_STATE.Stopping);

							// Passes true only during shutdown; an ordinary disable stops with
							// false.
							StopAndFreeWFManager(_state == WatcherState.Stopping);

							SetServiceState(service, WF_SERVICE_STATE.Idle);
						}
						else if (service != null && service.STATE != WF_SERVICE_STATE.Idle)
						{
							SetServiceState(service, WF_SERVICE_STATE.Idle);
						}

						ServiceState = WF_SERVICE_STATE.Idle;
					}
				}
				catch
				{
					// originalState is null when no record was found, making this a no-op.
					SetServiceState(service, originalState);
					throw;
				}
				finally
				{
					WorkContext.DropCurrent();
				}
			}
			catch (Exception ex)
			{
				// Logged and swallowed so the state update below still runs and the timer is
				// re-armed.
				const string errForLog = "При проверке статуса сервиса произошла ошибка";
				AppTrace.Err(errForLog + ":\r\n{0}", ex);
				Logger.Instance.Error(errForLog, ex);
			}

			lock (_stateLock)
			{
				// Все циклы завершены успешно теперь ожидаем
				if (_state == WatcherState.Working)
				{
					ChangeTimer(_timerInterval);
					_state = WatcherState.Idle;
				}
				// То что пришел сигнал об остановке то уже сигнализировали тут
				else if (_state == WatcherState.StopSignalled)
				{
					// Shutdown arrived mid-check: fire again at once so the next callback enters
					// Stopping and tears down.
					ChangeTimer(0);
				}
				// Остановились
				else
				{
					// Reached after a Stopping pass has finished its teardown.
					_state = WatcherState.Stopped;
				}
			}

			DeloTraceContext.RequestKey = null;
		}

		private bool DbClosed()
		{
			return SysContext.Current.SYS_PARMS.SystemParms.DB_CLOSED != 0;
		}

		private bool ServiceEnabled(WF_SERVICE_Entity service)
		{
			// Не включили его, или не обнаружили?
			return service != null && service.ENABLED == 1;
		}

		private void SetServiceState(WF_SERVICE_Entity service, WF_SERVICE_STATE? state)
		{
			if (service == null || state == null)
				return;

			// Reloads by Ref for editing, so the write applies to a fresh copy, not the searched
			// instance.
			service = EntityHelper.LoadForEdit<WF_SERVICE_Entity>(service.Ref);
			if (service == null)
				return;

			service.STATE = state.Value;
			UpdateService(service);
		}

		private void SetServiceDisabled(WF_SERVICE_Entity service)
		{
			if (service == null)
				return;

			service = EntityHelper.LoadForEdit<WF_SERVICE_Entity>(service.Ref);
			if (service == null)
				return;

			service.ENABLED = 0;
			UpdateService(service);
		}

		/// <summary>
		/// Sends all four fields on every update, so STATE and ENABLED changes share one command.
		/// </summary>
		private void UpdateService(WF_SERVICE_Entity service)
		{
			CmdArguments arguments = new CmdArguments();
			arguments.Add("isn_service", service.ISN_SERVICE);
			arguments.Add("display_name", service.DISPLAY_NAME);
			arguments.Add("state", service.STATE);
			arguments.Add("enabled", service.ENABLED);

			WorkContext.Current.Head.Execute("wf_service_update", arguments);
		}

		private void StopAndFreeWFManager(bool force)
		{
			// The runtime is stopped before its domain is unloaded; the proxy would be unusable
			// after Unload.
			_wfMgr.StopRuntime(force);
			_wfMgr = null;
			AppDomain.Unload(_wfDomain);
			_wfDomain = null;
		}

		private WorkflowManager CreateAndStartWFManager()
		{
			// A new domain per start, so unloading it discards everything the runtime loaded.
			_wfDomain = AppDomain.CreateDomain("WFDomain");
			try
			{
				var wfMgr = AppDomainHelper.CreateInAppDomain<WorkflowManager>(_wfDomain, null);

				wfMgr.StartRuntime(_systemServiceName);

				return wfMgr;
			}
			catch
			{
				// Unloads on failure so no orphaned domain remains and _wfDomain stays consistent
				// with _wfMgr.
				AppDomain.Unload(_wfDomain);
				_wfDomain = null;
				throw;
			}
		}

		private WF_SERVICE_Entity LoadService(out WF_SERVICE_STATE? originalState)
		{
			originalState = null;

			Query<WF_SERVICE_Entity> query = new Query<WF_SERVICE_Entity>();
			query.TextCriterion(wfs => wfs.DISPLAY_NAME, _serviceName, true);
			// Only records with SERVICE_HOST set qualify, and only the first match is used.
			query.SetCriterion(wfs => wfs.SERVICE_HOST, "=isnotnull");

			var service = EntityHelper.Search(query).FirstOrDefault();
			if (service != null)
			{
				originalState = service.STATE;
				// A missing port defaults to 80.
				var port = service.SERVICE_PORT.HasValue ? service.SERVICE_PORT.Value : 80;
				// A rejected record is treated as not found, though originalState is already set.
				service = OnServiceValidatingFire(service.SERVICE_HOST, port, service.DISPLAY_NAME) ? service : null;
			}

			return service;
		}

		public void UpdateWFDomainConfigurationCache()
		{
			// No-op while the runtime is not running.
			if (_wfMgr != null)
				_wfMgr.UpdateServiceParms();
		}

		private bool OnServiceValidatingFire(string host, int port, string name)
		{
			// With no subscriber the service is rejected, so the runtime never starts; with
			// several handlers, only the last one's result counts.
			bool valid = false;
			if (OnServiceValidating != null)
				valid = OnServiceValidating(host, port, name);
			return valid;
		}
	}
}
