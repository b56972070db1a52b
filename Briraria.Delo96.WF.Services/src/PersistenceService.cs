using System;
using System.Collections.Generic;
using System.Data;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime;
using System.Workflow.Runtime.DebugEngine;
using System.Workflow.Runtime.Hosting;
using Briraria.Delo;
using Briraria.Delo.App;
using Briraria.Delo.Common;
using Briraria.Delo96.Api.Entities;

namespace Briraria.Delo96.WF.Services
{
    /// <summary>
    /// Сервис сохранения и загрузки состояния рабочих процессов в системе Delo
    /// </summary>
    internal class PersistenceService : WorkflowPersistenceService
    {
        /// <summary>
        /// Псевдоним сервиса Workflow в IIS
        /// </summary>
        private string _alias;

        /// <summary>
        /// Доступ к функциоальности системы Delo
        /// </summary>
        private DBAccessor _dbAccessor;

        /// <summary>
        /// Доступ к функциоальности системы Delo
        /// </summary>
        private DBAccessor DBAccessor
        {
            get
            {
                // Set only by the constructor that takes isnService. With the alias-only
                // constructor, any path that reaches DBAccessor throws InvalidOperationException.
                if (_dbAccessor == null)
                {
                    Exception ex = AppTrace.Err("Идентификатор сервиса отсутствует.");
                    ex = new InvalidOperationException(ex.Message);
                    throw ex;
                }

                return _dbAccessor;
            }
            set
            {
                _dbAccessor = value;
            }
        }

        /// <summary>
        /// Определяет точку расширения, которая 
        /// загружает состояние рабочего процесса
        /// </summary>
        /// <remarks>
        /// событие возникает после того, как состояние рабочего процесса будет загружено. 
        /// Обработчики событий могут получить доступ к загружаемому состоянию, чтобы 
        /// считать информацию о свойствах и связанных подписках. 
        /// </remarks>
        public event WorkflowInstanceStateLoadHandler OnWorkflowInstanceStateLoaded;

        /// <summary>
        /// Делегируется при загрузке состояния
        /// экземпляра процесса
        /// </summary>
        /// <param name="activity">Активность загруженного процесса</param>
        public delegate void WorkflowInstanceStateLoadHandler(Activity activity);

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="alias">Псевдоним сервиса Workflow в IIS</param>
        public PersistenceService(string alias)
        {
            _alias = alias;
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="alias">Псевдоним сервиса Workflow в IIS</param>
        /// <param name="isnService">ISN объекта</param>
        public PersistenceService(string alias, int isnService)
        {
            _alias = alias;
            _dbAccessor = new DBAccessor(isnService);
        }

        /// <summary>
        /// Делегат для получения состояния
        /// и информации о созданном рабочем потоке
        /// </summary>
        /// <param name="stateId">Идентификатор состояния</param>
        /// <returns>Состояние и информация о рабочем процессе</returns>
        private delegate byte[] LoadStateDelegate(Guid stateId);

        /// <summary>
        /// Делегат для сохранения состояния рабочего процесса
        /// </summary>
        /// <param name="instanceId">ID экземпляра</param>
        /// <param name="stateId">ID состояния</param>
        /// <param name="stateData">Состояние</param>
        /// <param name="info">Информация об экземпляре процесса</param>
        private delegate void SaveStateDelegate(Guid instanceId, Guid stateId, byte[] stateData, StateInfo info);

        /// <summary>
        /// Сделать операцию загрузки асинхронной
        /// </summary>
        /// <param name="stateId">
        /// ID состояния при загрузке
        /// </param>
        /// <returns>
        /// Данные состояния
        /// </returns>
        private byte[] LoadState(Guid stateId)
        {
            // Each load or save opens its own context and drops it in finally, whatever the
            // outcome.
            Facade.Open(_alias);
            try
            {
                // The state row is keyed by the GUID bytes, so root states use the instance id and
                // sub-states use the context GUID.
                WF_INSTANCE_STATE_Entity state = EntityHelper.Load<WF_INSTANCE_STATE_Entity>(new WF_INSTANCE_STATE_Ref(stateId.ToByteArray()));
                if (state == null)
                {
                    // A missing state row becomes an InvalidOperationException.
                    // LoadWorkflowInstanceState marks it as "workflow not found".
                    Exception ex = AppTrace.Err("Данные о состоянии не найдены. StateId = {0}", stateId);
                    ex = new InvalidOperationException(ex.Message);
                    throw ex;
                }
                return state.STATE_DATA;
            } finally
            {
                WorkContext.DropCurrent();
            }
        }

        /// <summary>
        /// Сделать операцию сохранения асинхронной
        /// </summary>
        /// <param name="instanceId">
        /// ID экземпляра при сохранении
        /// </param>
        /// <param name="stateId">
        /// ID состояния при сохранении
        /// </param>
        /// <param name="stateData">
        /// состояние, подлежащее сохранению
        /// </param>
        /// <param name="info">
        /// информация об экземпляре процесса
        /// </param>
        private void SaveState(Guid instanceId, Guid stateId, byte[] stateData, StateInfo info)
        {
            Facade.Open(_alias);
            try
            {
                // All writes below happen in one database transaction. It is committed at the end
                // and rolled back on any exception, which is then rethrown.
                WorkContext.Current.Head.BeginDbTran();
                try
                {
                    // A named lock per instance makes concurrent saves of the same instance run
                    // one at a time. The "N" format gives 32 hex digits with no hyphens.
                    DBAccessor.GetDBLock("WF_INSTANCE_" + instanceId.ToString("N"));
                    WF_INSTANCE_Entity instance = DBAccessor.Load_WF_INSTANCE(instanceId);

                    // A state id that differs from the instance id is a completed-context
                    // sub-state. It is stored as Running and not blocked, next to the root state.
                    bool isSubState = (stateId != instanceId);
                    if (isSubState)
                    {
                        DBAccessor.InsertInstanceState(stateId, instance.ISN_INSTANCE, isSubState, WorkflowStatus.Running, null, false, null, stateData);
                    } 
                    else
                    {
                        // Instances flagged DELETE_COMPLETED are removed as a whole on completion,
                        // so no status update or subscription cleanup runs for them.
                        if (instance.DELETE_COMPLETED == 1 && info.Status == WorkflowStatus.Completed)
                        {
                            DBAccessor.DeleteInstance(instance.ISN_INSTANCE);
                        } 
                        else
                        {
                            // The root state is replaced: the old rows are deleted first. For
                            // Completed or Terminated, stateData is null, so no state row remains.
                            DBAccessor.DeleteInstanceState(instanceId);
                            if (stateData != null)
                                DBAccessor.InsertInstanceState(instanceId, instance.ISN_INSTANCE, isSubState, info.Status, info.ErrMessage, info.IsBlocked, info.NextTimer, stateData);

                            WF_INSTANCE_STATE newstate;
                            string msg = String.Empty;

                            switch (info.Status)
                            {
                                case WorkflowStatus.Completed:
                                    newstate = WF_INSTANCE_STATE.Completed;
                                    msg = "Успешное завершение.";
                                    break;
                                case WorkflowStatus.Running:
                                    newstate = WF_INSTANCE_STATE.Running;
                                    // The message is added only when the instance moves into
                                    // Running, so repeated saves do not fill MESSAGE with the same
                                    // line.
                                    if (instance.STATE != WF_INSTANCE_STATE.Running)
                                        msg = "Процесс выполняется.";
                                    break;
                                case WorkflowStatus.Suspended:
                                    newstate = WF_INSTANCE_STATE.Suspended;
                                    msg = info.ErrMessage;

                                    // The event-log and file entry is written immediately, so it
                                    // remains even if the transaction is later rolled back.
                                    WriteProcessFailureLog(instance, "Приостановлен", msg);
                                    break;
                                case WorkflowStatus.Terminated:
                                    newstate = WF_INSTANCE_STATE.Terminated;
                                    msg = info.ErrMessage;

                                    WriteProcessFailureLog(instance, "Прерван", msg);
                                    break;
                                default:
                                    // Any other status throws, which rolls back the whole save.
                                    throw AppTrace.Err("Неизвестное или недопустимое значение WorkflowStatus = {0}", info.Status);
                            }

                            DBAccessor.UpdateInstance(instance.ISN_INSTANCE, instance.INSTANCE_ID, newstate, DBAccessor.AppendToMessage(msg, instance.MESSAGE));
                            // При успешном завершении или прерывании процесса все активные подписки
                            // должны быть удалены
                            if (newstate == WF_INSTANCE_STATE.Completed || newstate == WF_INSTANCE_STATE.Terminated)
                            {
                                // Suspended instances keep their subscriptions, so they can still
                                // receive events after being resumed.
                                List<WF_SUBSCRIPTION_Entity> subscriptions = 
                                    DBAccessor.WF_SUBSCRIPTION_FindByInstance(instance.ISN_INSTANCE);

                                foreach (WF_SUBSCRIPTION_Entity e in subscriptions)
                                    DBAccessor.DeleteSubscription(e.ISN_INSTANCE, e.SUBSCRIPTION_ID);
                            }
                        }
                    }

                    
                    WorkContext.Current.Head.Commit();
                } catch
                {
                    WorkContext.Current.Head.Rollback();
                    throw;
                }
            } finally
            {
                WorkContext.DropCurrent();
            }
        }

        /// <summary>
        /// Reports a suspended or terminated instance. Example: "Прерван процесс 'X' (&lt;32 hex
        /// digits&gt;).\r\n&lt;message&gt;". When the process type is not found, the quoted name is
        /// left out.
        /// </summary>
        private void WriteProcessFailureLog(WF_INSTANCE_Entity instance, string failType, string msg)
        {
            WF_PROCESS_TYPE_Entity wfProcType = DBAccessor.WF_PROCESS_TYPE_FindByInstance(instance);

            string procName = wfProcType == null ? "" : " '" + wfProcType.PROCESS_TYPE_DESCRIPTION + "'";
            string failMsg = String.Format("{0} процесс{1} ({2}).\r\n{3}", failType, procName, new Guid(instance.INSTANCE_ID).ToString("N"), msg);

            Logger.Instance.Error(failMsg);
        }

        /// <summary>
        /// Загрузить состояние рабочего процесса с диска.
        /// В состоянии рабочего процесса сохранены все локальные 
        /// переменные и свойства каждого экземпляра рабочего процесса. 
        /// </summary>
        /// <remarks>Метод выполняется синхронно</remarks>
        /// <param name="scopeId">
        /// Идентификатор состояния рабочего процесса
        /// </param>
        /// <returns>код процесса</returns>
        protected override Activity LoadCompletedContextActivity(Guid scopeId, Activity outerActivity)
        {
            // BeginInvoke followed at once by EndInvoke runs LoadState on a thread-pool thread
            // while blocking the caller. EndInvoke rethrows any exception from LoadState.
            LoadStateDelegate del = new LoadStateDelegate(this.LoadState);
            IAsyncResult result = del.BeginInvoke(scopeId, null, null);
            byte[] s = del.EndInvoke(result);
            Activity activity = RestoreFromDefaultSerializedForm(s, outerActivity);
            return activity;
        }

        /// <summary>
        /// Загрузить состояние рабочего процесса с диска.
        /// В состоянии рабочего процесса сохранены все локальные 
        /// переменные и свойства каждого экземпляра рабочего процесса. 
        /// </summary>
        /// <remarks>Метод выполняется синхронно</remarks>
        /// <param name="instanceId">
        /// Идентификатор экземпляра загружаемого рабочего процесса
        /// </param>
        /// <returns>код процесса</returns>
        protected override Activity LoadWorkflowInstanceState(Guid instanceId)
        {
            LoadStateDelegate del = new LoadStateDelegate(LoadState);
            IAsyncResult result = del.BeginInvoke(instanceId, null, null);

            byte[] state;
            try
            {
                state = del.EndInvoke(result);
            }
            catch (InvalidOperationException e)
            {
                // The exception is tagged through Data and rethrown unchanged, so handlers can
                // tell a missing instance apart from other failures.
                e.Data["WorkflowNotFound"] = true;
                throw;
            }

            Activity activity = null;
            // If STATE_DATA is null, the loaded activity is null, and subscribers are still
            // notified with null.
            if (state != null)
                activity = RestoreFromDefaultSerializedForm(state, null);

            FireWorkflowInstanceStateLoaded(activity);
            return activity;
        }

        /// <summary>
        /// После загрузки состояния экземпляра процесса
        /// </summary>
        /// <param name="activity">
        /// Активность загруженного процесса
        /// </param>
        private void FireWorkflowInstanceStateLoaded(Activity activity)
        {
            if (OnWorkflowInstanceStateLoaded != null)
                OnWorkflowInstanceStateLoaded(activity);
        }

        /// <summary>
        /// Сохранить состояние рабочего процесса на диск.
        /// В состоянии рабочего процесса сохранены все локальные 
        /// переменные и свойства каждого экземпляра рабочего процесса. 
        /// </summary>
        /// <param name="activity">Активность сохраняемого процесса</param>
        /// <remarks>Метод выполняется синхронно</remarks>
        protected override void SaveCompletedContextActivity(Activity activity)
        {
            Guid instanceId = WorkflowEnvironment.WorkflowInstanceId;
            byte[] stateData = GetDefaultSerializedForm(activity);
            Guid stateId = (Guid)activity.GetValue(Activity.ActivityContextGuidProperty);

            SaveStateDelegate del = new SaveStateDelegate(this.SaveState);
            // info is null here. SaveState reads info only on the root-state branch, and a context
            // GUID different from the instance id always takes the sub-state branch.
            IAsyncResult result = del.BeginInvoke(instanceId, stateId, stateData, null, null, null);
            del.EndInvoke(result);
        }

        /// <summary>
        /// Status data for a root-state save. It is built only by SaveWorkflowInstanceState.
        /// </summary>
        private class StateInfo
        {
            public WorkflowStatus Status;
            public string ErrMessage;
            public bool IsBlocked;
            public DateTime? NextTimer;
        }

        /// <summary>
        /// Сохранить состояние рабочего процесса на диск.
        /// В состоянии рабочего процесса сохранены все локальные 
        /// переменные и свойства каждого экземпляра рабочего процесса. 
        /// </summary>
        /// <param name="rootActivity">активность, из которого состояние описывается</param>
        /// <param name="unlock">признак присутствия в процессе блокировки</param>
        protected override void SaveWorkflowInstanceState(Activity rootActivity, bool unlock)
        {
            if (rootActivity == null)
                throw new ArgumentNullException("rootActivity");

            StateInfo info = new StateInfo();
            info.Status = GetWorkflowStatus(rootActivity);

            info.ErrMessage = GetSuspendOrTerminateInfo(rootActivity);

            // For Completed and Terminated, the saved values are blocked, no timer, and no
            // serialized state.
            info.IsBlocked = true;
            info.NextTimer = null;

            byte[] stateData = null;
            if (info.Status != WorkflowStatus.Completed
                && info.Status != WorkflowStatus.Terminated)
            {
                info.IsBlocked = GetIsBlocked(rootActivity);
                info.NextTimer = this.GetNextTimer(rootActivity);
                stateData = WorkflowPersistenceService.GetDefaultSerializedForm(rootActivity);
            }

            Guid instanceId = WorkflowEnvironment.WorkflowInstanceId;
            Guid stateId = (Guid)rootActivity.GetValue(Activity.ActivityContextGuidProperty);

            // Root saves must use the instance id as the state id. Otherwise SaveState would file
            // the root as a sub-state.
            if (stateId != instanceId)
                throw new PersistenceException("Я думал, что ActivityContextGuid должен совпадать с InstanceId! :(");

            SaveStateDelegate del = new SaveStateDelegate(this.SaveState);
            IAsyncResult result = del.BeginInvoke(instanceId, stateId, stateData, info, null, null);
            del.EndInvoke(result);
        }
        /// <summary>
        /// Выгружать с диска ли рабочий процесс
        /// </summary>
        /// <param name="activity">
        /// Выгружаемый из памяти рабочий процесс
        /// </param>
        /// <returns>Выгружать ли рабочий процесс</returns>
        protected override bool UnloadOnIdle(Activity activity)
        {
            // Every idle instance is unloaded, so each idle point goes through
            // SaveWorkflowInstanceState and persists.
            return true;
        }

        /// <summary>
        /// Снять с рабочего процесса блокировку обработки в памяти
        /// </summary>
        /// <param name="rootActivity">
        /// Снимаемый из памяти рабочий процесс
        /// </param>
        protected override void UnlockWorkflowInstanceState(Activity rootActivity)
        {
        }

        /// <summary>
        /// Получить следующее время таймера
        /// </summary>
        /// <param name="rootActivity">Начальная активность</param>
        /// <returns>Таймер</returns>
        private DateTime? GetNextTimer(Activity rootActivity)
        {
            TimerEventSubscriptionCollection coll = (TimerEventSubscriptionCollection)rootActivity.GetValue(TimerEventSubscriptionCollection.TimerCollectionProperty);

            // Peek returns the subscription that expires first, or null when there are none. That
            // case is saved as no next timer.
            TimerEventSubscription subscription = coll.Peek();

            DateTime? dt = subscription != null
                ? (DateTime?)subscription.ExpiresAt
                : (DateTime?)null;

            return dt;
        }


    }
}
