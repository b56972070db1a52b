// Stand-in for Windows Workflow Foundation 3's System.Workflow.Runtime (+ .Hosting) (Mono has no
// WF3): the runtime with its services and events, workflow instances, the scheduler that runs the
// activity tree step by step (so an idle instance can be persisted and loaded again), timers,
// correlation, and the persistence service's hooks with the tree binary-serialized.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime.Hosting;
using System.Xml;

namespace System.Workflow.ComponentModel
{
    /// <summary>
    /// Runs workflow instances one queued step at a time. Each loaded instance gets a
    /// WorkflowExecutor, whose work queue, queue subscriptions and status live in a WorkflowState
    /// on the root activity. Because of that, the whole tree can be saved through the persistence
    /// service by ActivityTreeSerializer and loaded again by id. WorkflowInstance handles take
    /// Runtime.Sync, find or load the executor, and have the scheduler service run RunLoop. A
    /// one-second timer delivers expired timers, and host events arrive through DeliverEvent.
    /// Persist lets go of Sync while it saves, so other paths wait on the Saving flag instead.
    /// </summary>
    [Serializable]
    public class WorkflowTerminatedException : Exception
    {
        public WorkflowTerminatedException() { }
        public WorkflowTerminatedException(string message) : base(message) { }
        protected WorkflowTerminatedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}

namespace System.Workflow.Runtime
{
    public enum WorkflowStatus { Running, Completed, Suspended, Terminated, Created }

    public static class WorkflowEnvironment
    {
        [ThreadStatic] static Guid _current;
        /// <summary>The instance whose work (or persistence) runs on this thread; Guid.Empty elsewhere.</summary>
        public static Guid WorkflowInstanceId { get { return _current; } }
        internal static Guid Enter(Guid id) { Guid prev = _current; _current = id; return prev; }
    }

    [Serializable]
    public sealed class CorrelationToken
    {
        public CorrelationToken() { }
        public CorrelationToken(string name) { Name = name; }
        public string Name { get; set; }
        public string OwnerActivityName { get; set; }

        Activity Owner(Activity context)
        {
            try { return OwnerActivityName == null ? context.RootActivity : ActivityBind.FindActivity(context, OwnerActivityName); }
            catch (InvalidOperationException) { return context.RootActivity; }
        }

        internal object GetValue(Activity context) { return Owner(context).GetRaw("correlation:" + Name); }
        internal void SetValue(Activity context, object value) { Owner(context).SetRaw("correlation:" + Name, value); }
        /// <summary>
        /// This always gives false in this stub, whereas in WF3 it reports whether the correlation
        /// token has been initialized.
        /// </summary>
        public bool Initialized { get { return false; } }
    }

    [Serializable]
    public class TimerEventSubscription
    {
        public TimerEventSubscription(Guid workflowInstanceId, DateTime expiresAt) : this(Guid.NewGuid(), workflowInstanceId, expiresAt) { }
        public TimerEventSubscription(Guid timerId, Guid workflowInstanceId, DateTime expiresAt)
        {
            SubscriptionId = timerId; WorkflowInstanceId = workflowInstanceId; ExpiresAt = expiresAt; QueueName = "timer:" + timerId.ToString("N");
        }
        public Guid SubscriptionId { get; private set; }
        public Guid WorkflowInstanceId { get; private set; }
        /// <summary>UTC.</summary>
        public DateTime ExpiresAt { get; private set; }
        public string QueueName { get; private set; }
    }

    [Serializable]
    public class TimerEventSubscriptionCollection : IEnumerable<TimerEventSubscription>
    {
        public static readonly DependencyProperty TimerCollectionProperty = DependencyProperty.Register("TimerCollection", typeof(TimerEventSubscriptionCollection), typeof(TimerEventSubscriptionCollection));
        readonly List<TimerEventSubscription> _list = new List<TimerEventSubscription>();

        public int Count { get { return _list.Count; } }

        /// <summary>The subscription that expires first, or null.</summary>
        public TimerEventSubscription Peek()
        {
            TimerEventSubscription first = null;
            foreach (TimerEventSubscription t in _list) if (first == null || t.ExpiresAt < first.ExpiresAt) first = t;
            return first;
        }

        public void Add(TimerEventSubscription item) { _list.Add(item); }
        public void Remove(Guid timerSubscriptionId) { _list.RemoveAll(t => t.SubscriptionId == timerSubscriptionId); }
        internal void RemoveQueue(string queueName) { _list.RemoveAll(t => t.QueueName == queueName); }
        public IEnumerator<TimerEventSubscription> GetEnumerator() { return _list.GetEnumerator(); }
        Collections.IEnumerator Collections.IEnumerable.GetEnumerator() { return _list.GetEnumerator(); }
    }

    /// <summary>An activity waiting on a queue (an external event or a timer).</summary>
    [Serializable]
    public sealed class QueueSubscription
    {
        internal string Queue;
        internal Activity Target;
        internal Activity EventActivity;
    }

    [Serializable]
    internal sealed class WorkItem
    {
        internal const int Execute = 0, ChildClosed = 1, QueueItem = 2;
        internal int Kind;
        internal Activity Target;
        internal Activity Child;
        internal QueueSubscription Subscription;
        internal object Item;
    }

    /// <summary>Run state kept on the root activity, so it is persisted with the tree.</summary>
    [Serializable]
    internal sealed class WorkflowState
    {
        internal Guid InstanceId;
        internal WorkflowStatus Status = WorkflowStatus.Created;
        internal string Info;
        internal bool Completed;
        internal List<WorkItem> Queue = new List<WorkItem>();
        internal List<QueueSubscription> Subscriptions = new List<QueueSubscription>();
    }

    /// <summary>Runs one loaded instance: a queue of work items executed one at a time.</summary>
    internal sealed class WorkflowExecutor
    {
        internal readonly WorkflowRuntime Runtime;
        internal readonly Activity Root;
        internal readonly WorkflowState State;
        internal readonly ActivityExecutionContext Context;
        internal bool Running, StopRequested, Unloaded, SuspendPending, PersistOnClose, Saving;
        internal Thread RunnerThread;

        internal WorkflowExecutor(WorkflowRuntime runtime, Activity root)
        {
            Runtime = runtime; Root = root; State = root.WorkflowState;
            Context = new ActivityExecutionContext(this);
        }

        internal Guid InstanceId { get { return State.InstanceId; } }
        internal WorkflowInstance Handle { get { return new WorkflowInstance(Runtime, InstanceId); } }
        internal object GetService(Type t) { return Runtime.GetService(t); }

        internal TimerEventSubscriptionCollection Timers
        {
            get { return (TimerEventSubscriptionCollection)Root.GetValue(TimerEventSubscriptionCollection.TimerCollectionProperty); }
        }

        void Enqueue(WorkItem w) { lock (Runtime.Sync) State.Queue.Add(w); }

        internal void ScheduleExecute(Activity a) { Enqueue(new WorkItem { Kind = WorkItem.Execute, Target = a }); }

        internal void Close(Activity a)
        {
            a.OnClosing(Context);
            a._status = ActivityExecutionStatus.Closed;
            if (a == Root) State.Completed = true;
            else Enqueue(new WorkItem { Kind = WorkItem.ChildClosed, Target = a.Parent, Child = a });
        }

        internal void Suspend(string error)
        {
            lock (Runtime.Sync)
            {
                State.Status = WorkflowStatus.Suspended;
                State.Info = error;
                SuspendPending = true;
            }
        }

        internal string CreateTimer(TimeSpan timeout)
        {
            TimerEventSubscription t = new TimerEventSubscription(InstanceId, DateTime.UtcNow + timeout);
            lock (Runtime.Sync) Timers.Add(t);
            return t.QueueName;
        }

        internal void Subscribe(Activity target, string queue, Activity eventActivity)
        {
            lock (Runtime.Sync) State.Subscriptions.Add(new QueueSubscription { Queue = queue, Target = target, EventActivity = eventActivity });
        }

        internal void Unsubscribe(Activity target)
        {
            lock (Runtime.Sync)
                foreach (QueueSubscription s in State.Subscriptions.FindAll(x => x.Target == target)) RemoveSubscription(s);
        }

        void RemoveSubscription(QueueSubscription s)
        {
            State.Subscriptions.Remove(s);
            Timers.RemoveQueue(s.Queue);
        }

        /// <summary>Hands an item to the activity waiting on the queue; false when none waits.</summary>
        internal bool Deliver(Predicate<string> queueMatch, object item)
        {
            QueueSubscription s = State.Subscriptions.Find(x => queueMatch(x.Queue));
            if (s == null) return false;
            RemoveSubscription(s);
            State.Queue.Add(new WorkItem { Kind = WorkItem.QueueItem, Target = s.Target, Subscription = s, Item = item });
            return true;
        }

        internal void FireExpiredTimers()
        {
            DateTime now = DateTime.UtcNow;
            foreach (TimerEventSubscription t in new List<TimerEventSubscription>(Timers))
                if (t.ExpiresAt <= now) { string q = t.QueueName; Timers.Remove(t.SubscriptionId); Deliver(x => x == q, t); }
        }

        static bool Within(Activity a, Activity scope)
        {
            for (; a != null; a = a.Parent) if (a == scope) return true;
            return false;
        }

        /// <summary>Stops everything running under scope (scope itself included).</summary>
        void CancelWithin(Activity scope)
        {
            lock (Runtime.Sync)
            {
                foreach (QueueSubscription s in State.Subscriptions.FindAll(x => Within(x.Target, scope))) RemoveSubscription(s);
                State.Queue.RemoveAll(w => Within(w.Target, scope));
            }
            CompositeActivity c = scope as CompositeActivity;
            if (c != null)
                foreach (Activity a in c.Activities)
                {
                    if (a._status != ActivityExecutionStatus.Initialized && a._status != ActivityExecutionStatus.Closed)
                        a._status = ActivityExecutionStatus.Closed;
                    CancelWithin(a);
                }
        }

        /// <summary>The nearest FaultHandlers whose FaultType matches take the fault; with none, the instance terminates.</summary>
        void Fault(Activity a, Exception ex)
        {
            for (Activity p = a; p != null; p = p.Parent)
            {
                CancelWithin(p);
                CompositeActivity c = p as CompositeActivity;
                if (c != null && p._status != ActivityExecutionStatus.Faulting)
                {
                    foreach (Activity h in c.Activities)
                    {
                        FaultHandlersActivity fhs = h as FaultHandlersActivity;
                        if (fhs == null) continue;
                        foreach (Activity x in fhs.EnabledActivities)
                        {
                            FaultHandlerActivity handler = x as FaultHandlerActivity;
                            if (handler == null || (handler.FaultType != null && !handler.FaultType.IsInstanceOfType(ex))) continue;
                            p._status = ActivityExecutionStatus.Faulting;
                            handler.Fault = ex;
                            fhs.Selected = handler;
                            ScheduleExecute(fhs);
                            return;
                        }
                    }
                }
                p._status = ActivityExecutionStatus.Closed;
            }
            Terminate(ex);
        }

        void RunItem(WorkItem w)
        {
            try
            {
                switch (w.Kind)
                {
                    case WorkItem.Execute:
                        w.Target._status = ActivityExecutionStatus.Executing;
                        if (w.Target.Execute(Context) == ActivityExecutionStatus.Closed) Close(w.Target);
                        break;
                    case WorkItem.ChildClosed:
                        if (w.Target._status == ActivityExecutionStatus.Faulting) Close(w.Target);
                        else if (w.Target._status == ActivityExecutionStatus.Executing) w.Target.OnChildClosed(Context, w.Child);
                        break;
                    default:
                        if (w.Target._status == ActivityExecutionStatus.Executing) w.Target.OnQueueItem(Context, w.Subscription, w.Item);
                        break;
                }
            }
            catch (Exception ex)
            {
                Fault(w.Target, ex);
            }
        }

        /// <summary>Asks the scheduler service to run the queue (on load, start, resume, delivery).</summary>
        internal void Schedule()
        {
            if (Running || Unloaded || State.Status != WorkflowStatus.Running) return;
            Running = true;
            Runtime.Scheduler.Schedule(RunLoop, InstanceId);
        }

        void RunLoop(object unused)
        {
            Guid prev = WorkflowEnvironment.Enter(InstanceId);
            lock (Runtime.Sync) RunnerThread = Thread.CurrentThread;
            try
            {
                while (true)
                {
                    WorkItem w;
                    lock (Runtime.Sync)
                    {
                        if (StopRequested || Unloaded || State.Completed || State.Status != WorkflowStatus.Running || State.Queue.Count == 0) break;
                        w = State.Queue[0];
                        State.Queue.RemoveAt(0);
                    }
                    RunItem(w);
                    if (PersistOnClose)
                    {
                        PersistOnClose = false;
                        lock (Runtime.Sync) if (!Unloaded) Persist(false);
                    }
                }
                lock (Runtime.Sync) AfterRun();
            }
            catch (Exception ex)
            {
                lock (Runtime.Sync)
                {
                    Runtime.RaiseServicesException(InstanceId, ex);
                    if (!Unloaded) { Unloaded = true; Runtime.RemoveLoaded(this); Runtime.Fire("WorkflowAborted", new WorkflowEventArgs(Handle)); }
                }
            }
            finally
            {
                lock (Runtime.Sync)
                {
                    Running = false;
                    RunnerThread = null;
                    Monitor.PulseAll(Runtime.Sync);
                    if (!StopRequested && !State.Completed && State.Queue.Count > 0) Schedule();
                }
                WorkflowEnvironment.Enter(prev);
            }
        }

        internal void AfterRun()
        {
            if (Unloaded || StopRequested) return;
            if (State.Completed)
            {
                State.Status = WorkflowStatus.Completed;
                Persist(true);
                Unloaded = true;
                Runtime.RemoveLoaded(this);
                Runtime.Fire("WorkflowCompleted", new WorkflowCompletedEventArgs(Handle));
                return;
            }
            if (SuspendPending)
            {
                SuspendPending = false;
                Runtime.Fire("WorkflowSuspended", new WorkflowSuspendedEventArgs(Handle, State.Info));
                return;
            }
            if (State.Status == WorkflowStatus.Running && State.Queue.Count == 0)
            {
                Runtime.Fire("WorkflowIdled", new WorkflowEventArgs(Handle));
                WorkflowPersistenceService ps = Runtime.Persistence;
                if (!Unloaded && ps != null && ps.UnloadOnIdle(Root)) UnloadCore();
            }
        }

        /// <summary>Waits (under Runtime.Sync) until the runner thread is between work items.</summary>
        internal void WaitStopped()
        {
            while (Saving) Monitor.Wait(Runtime.Sync);
            if (!Running || RunnerThread == Thread.CurrentThread) return;
            StopRequested = true;
            while (Running || Saving) Monitor.Wait(Runtime.Sync);
            StopRequested = false;
        }

        /// <summary>
        /// Saves the instance (the caller holds Runtime.Sync). The store may wait for a host
        /// transaction whose thread in turn waits for Runtime.Sync, so, as Monitor.Wait does, the
        /// save lets go of that lock and takes it back after; meanwhile the instance is Saving and
        /// no other thread touches it (FindLoaded and WaitStopped wait, TimerTick passes it by).
        /// </summary>
        internal void Persist(bool unlock)
        {
            WorkflowPersistenceService ps = Runtime.Persistence;
            if (ps == null) return;
            Saving = true;
            int held = 0;
            for (; Monitor.IsEntered(Runtime.Sync); held++) Monitor.Exit(Runtime.Sync);
            Guid prev = WorkflowEnvironment.Enter(InstanceId);
            try { ps.SaveWorkflowInstanceState(Root, unlock); }
            finally
            {
                WorkflowEnvironment.Enter(prev);
                for (; held > 0; held--) Monitor.Enter(Runtime.Sync);
                Saving = false;
                Monitor.PulseAll(Runtime.Sync);
            }
            Runtime.Fire("WorkflowPersisted", new WorkflowEventArgs(Handle));
        }

        internal void UnloadCore()
        {
            if (Unloaded) return;
            Persist(true);
            Unloaded = true;
            Runtime.RemoveLoaded(this);
            Root.OnActivityExecutionContextUnload(Context);
            Runtime.Fire("WorkflowUnloaded", new WorkflowEventArgs(Handle));
        }

        internal void Terminate(Exception ex)
        {
            lock (Runtime.Sync)
            {
                State.Status = WorkflowStatus.Terminated;
                State.Info = ex.Message;
                State.Queue.Clear();
                foreach (QueueSubscription s in State.Subscriptions.ToArray()) RemoveSubscription(s);
                Persist(true);
                Unloaded = true;
                Runtime.RemoveLoaded(this);
                Runtime.Fire("WorkflowTerminated", new WorkflowTerminatedEventArgs(Handle, ex));
            }
        }
    }

    /// <summary>A handle to an instance by id; its calls reach the loaded instance, loading it when needed.</summary>
    public sealed class WorkflowInstance
    {
        readonly WorkflowRuntime _runtime;
        readonly Guid _id;
        internal WorkflowInstance(WorkflowRuntime runtime, Guid id) { _runtime = runtime; _id = id; }

        public Guid InstanceId { get { return _id; } }
        public WorkflowRuntime WorkflowRuntime { get { return _runtime; } }

        public void Start()
        {
            lock (_runtime.Sync)
            {
                WorkflowExecutor ex = _runtime.GetExecutor(_id);
                if (ex.State.Status != WorkflowStatus.Created) throw new InvalidOperationException("The workflow instance has already been started.");
                ex.State.Status = WorkflowStatus.Running;
                ex.ScheduleExecute(ex.Root);
                _runtime.Fire("WorkflowStarted", new WorkflowEventArgs(this));
                ex.Schedule();
            }
        }

        public void Terminate(string error)
        {
            lock (_runtime.Sync)
            {
                WorkflowExecutor ex = _runtime.GetExecutor(_id);
                ex.WaitStopped();
                ex.Terminate(new WorkflowTerminatedException(error));
            }
        }

        public void Suspend(string error)
        {
            lock (_runtime.Sync)
            {
                WorkflowExecutor ex = _runtime.GetExecutor(_id);
                if (ex.State.Status != WorkflowStatus.Running) return;
                ex.WaitStopped();
                ex.Suspend(error);
                ex.SuspendPending = false;
                _runtime.Fire("WorkflowSuspended", new WorkflowSuspendedEventArgs(this, error));
            }
        }

        public void Resume()
        {
            lock (_runtime.Sync)
            {
                WorkflowExecutor ex = _runtime.GetExecutor(_id);
                if (ex.State.Status != WorkflowStatus.Suspended) return;
                ex.State.Status = WorkflowStatus.Running;
                ex.State.Info = null;
                _runtime.Fire("WorkflowResumed", new WorkflowEventArgs(this));
                ex.Schedule();
            }
        }

        /// <summary>Persists the instance and removes it from memory (after the current step).</summary>
        public void Unload()
        {
            lock (_runtime.Sync)
            {
                WorkflowExecutor ex = _runtime.FindLoaded(_id);
                if (ex == null) return;
                ex.WaitStopped();
                ex.UnloadCore();
            }
        }

        public Activity GetWorkflowDefinition()
        {
            lock (_runtime.Sync) return _runtime.GetExecutor(_id).Root;
        }

        public override bool Equals(object obj) { WorkflowInstance o = obj as WorkflowInstance; return o != null && o._id == _id; }
        public override int GetHashCode() { return _id.GetHashCode(); }
    }

    public class WorkflowRuntimeEventArgs : EventArgs
    {
        internal WorkflowRuntimeEventArgs(bool isStarted) { IsStarted = isStarted; }
        public bool IsStarted { get; private set; }
    }

    public class WorkflowEventArgs : EventArgs
    {
        internal WorkflowEventArgs(WorkflowInstance instance) { WorkflowInstance = instance; }
        public WorkflowInstance WorkflowInstance { get; private set; }
    }

    public class WorkflowCompletedEventArgs : WorkflowEventArgs
    {
        /// <summary>
        /// This is always an empty dictionary in this stub; in WF3 it holds the values of the
        /// workflow's public properties when the instance completes.
        /// </summary>
        internal WorkflowCompletedEventArgs(WorkflowInstance instance) : base(instance) { OutputParameters = new Dictionary<string, object>(); }
        public Dictionary<string, object> OutputParameters { get; private set; }
    }

    public class WorkflowSuspendedEventArgs : WorkflowEventArgs
    {
        internal WorkflowSuspendedEventArgs(WorkflowInstance instance, string error) : base(instance) { Error = error; }
        public string Error { get; private set; }
    }

    public class WorkflowTerminatedEventArgs : WorkflowEventArgs
    {
        internal WorkflowTerminatedEventArgs(WorkflowInstance instance, Exception exception) : base(instance) { Exception = exception; }
        public Exception Exception { get; private set; }
    }

    public class ServicesExceptionNotHandledEventArgs : EventArgs
    {
        internal ServicesExceptionNotHandledEventArgs(Exception exception, Guid instanceId) { Exception = exception; WorkflowInstanceId = instanceId; }
        public Exception Exception { get; private set; }
        public Guid WorkflowInstanceId { get; private set; }
    }

    public class WorkflowRuntime : IServiceProvider, IDisposable
    {
        internal readonly object Sync = new object();
        readonly List<object> _services = new List<object>();
        readonly Dictionary<Guid, WorkflowExecutor> _loaded = new Dictionary<Guid, WorkflowExecutor>();
        Timer _timer;

        public event EventHandler<WorkflowRuntimeEventArgs> Started, Stopped;
        public event EventHandler<ServicesExceptionNotHandledEventArgs> ServicesExceptionNotHandled;
        public event EventHandler<WorkflowEventArgs> WorkflowAborted, WorkflowCreated, WorkflowIdled, WorkflowLoaded,
            WorkflowPersisted, WorkflowResumed, WorkflowStarted, WorkflowUnloaded;
        public event EventHandler<WorkflowCompletedEventArgs> WorkflowCompleted;
        public event EventHandler<WorkflowSuspendedEventArgs> WorkflowSuspended;
        public event EventHandler<WorkflowTerminatedEventArgs> WorkflowTerminated;

        public bool IsStarted { get; private set; }

        internal void Raise<T>(EventHandler<T> handler, T e) where T : EventArgs
        {
            if (handler != null) handler(this, e);
        }

        internal void Fire(string eventName, EventArgs e)
        {
            Delegate d = (Delegate)typeof(WorkflowRuntime).GetField(eventName, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(this);
            if (d == null) return;
            try { d.DynamicInvoke(this, e); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        internal void RaiseServicesException(Guid id, Exception ex)
        {
            Raise(ServicesExceptionNotHandled, new ServicesExceptionNotHandledEventArgs(ex, id));
        }

        public void AddService(object service)
        {
            lock (Sync)
            {
                if (_services.Contains(service)) return;
                _services.Add(service);
                WorkflowRuntimeService rs = service as WorkflowRuntimeService;
                if (rs != null) rs.SetRuntime(this);
            }
        }

        public void RemoveService(object service) { lock (Sync) _services.Remove(service); }

        public object GetService(Type serviceType)
        {
            lock (Sync)
                foreach (object s in _services) if (serviceType.IsInstanceOfType(s)) return s;
            return null;
        }

        public T GetService<T>() { return (T)GetService(typeof(T)); }

        internal WorkflowPersistenceService Persistence { get { return GetService<WorkflowPersistenceService>(); } }
        internal WorkflowSchedulerService Scheduler
        {
            get
            {
                WorkflowSchedulerService s = GetService<WorkflowSchedulerService>();
                if (s == null) AddService(s = new DefaultWorkflowSchedulerService());
                return s;
            }
        }

        public void StartRuntime()
        {
            lock (Sync)
            {
                if (IsStarted) return;
                IsStarted = true;
                foreach (object s in _services.ToArray()) { WorkflowRuntimeService rs = s as WorkflowRuntimeService; if (rs != null) rs.Start(); }
                _timer = new Timer(TimerTick, null, 1000, 1000);
            }
            Raise(Started, new WorkflowRuntimeEventArgs(true));
        }

        /// <summary>Unloads (persists) every loaded instance, then stops the services.</summary>
        public void StopRuntime()
        {
            lock (Sync)
            {
                if (!IsStarted) return;
                if (_timer != null) { _timer.Dispose(); _timer = null; }
                foreach (WorkflowExecutor ex in new List<WorkflowExecutor>(_loaded.Values))
                {
                    ex.WaitStopped();
                    if (ex.State.Status == WorkflowStatus.Created) { ex.Unloaded = true; RemoveLoaded(ex); }
                    else ex.UnloadCore();
                }
                foreach (object s in _services.ToArray()) { WorkflowRuntimeService rs = s as WorkflowRuntimeService; if (rs != null) rs.Stop(); }
                IsStarted = false;
            }
            Raise(Stopped, new WorkflowRuntimeEventArgs(false));
        }

        void TimerTick(object state)
        {
            lock (Sync)
                foreach (WorkflowExecutor ex in new List<WorkflowExecutor>(_loaded.Values))
                {
                    if (ex.Unloaded || ex.Saving) continue;
                    ex.FireExpiredTimers();
                    if (ex.State.Queue.Count > 0) ex.Schedule();
                }
        }

        public WorkflowInstance CreateWorkflow(Type workflowType) { return CreateWorkflow(workflowType, null, Guid.NewGuid()); }
        public WorkflowInstance CreateWorkflow(Type workflowType, Dictionary<string, object> namedArgumentValues) { return CreateWorkflow(workflowType, namedArgumentValues, Guid.NewGuid()); }

        public WorkflowInstance CreateWorkflow(Type workflowType, Dictionary<string, object> namedArgumentValues, Guid instanceId)
        {
            if (workflowType == null) throw new ArgumentNullException("workflowType");
            if (!IsStarted) StartRuntime();
            lock (Sync)
            {
                if (_loaded.ContainsKey(instanceId)) throw new InvalidOperationException("A workflow with id " + instanceId + " is already loaded.");
                Activity root = (Activity)Activator.CreateInstance(workflowType);
                if (namedArgumentValues != null)
                    foreach (KeyValuePair<string, object> kv in namedArgumentValues) MemberAccess.Set(root, kv.Key, kv.Value);
                root.WorkflowState = new WorkflowState { InstanceId = instanceId };
                root.SetValue(Activity.ActivityContextGuidProperty, instanceId);
                root.SetValue(TimerEventSubscriptionCollection.TimerCollectionProperty, new TimerEventSubscriptionCollection());
                WorkflowExecutor ex = new WorkflowExecutor(this, root);
                Guid prev = WorkflowEnvironment.Enter(instanceId);
                try { root.OnActivityExecutionContextLoad(ex.Context); }
                finally { WorkflowEnvironment.Enter(prev); }
                _loaded[instanceId] = ex;
                Raise(WorkflowCreated, new WorkflowEventArgs(ex.Handle));
                return ex.Handle;
            }
        }

        /// <summary>
        /// The instance, loaded from the persistence service when it is not in memory. One loaded
        /// with nothing it can run now (waiting, or suspended) is persisted and unloaded again at
        /// once, as an idle instance would be.
        /// </summary>
        public WorkflowInstance GetWorkflow(Guid instanceId)
        {
            lock (Sync)
            {
                bool loaded = FindLoaded(instanceId) != null;
                WorkflowExecutor ex = GetExecutor(instanceId);
                try
                {
                    if (!loaded && !ex.Running && ex.State.Status == WorkflowStatus.Suspended)
                        ex.UnloadCore();
                    else if (!loaded && !ex.Running && ex.State.Queue.Count == 0 && ex.State.Status == WorkflowStatus.Running)
                        ex.AfterRun();
                }
                catch (Exception e)
                {
                    // The store refused the save: the loaded copy is dropped (aborted), the stored one stays.
                    ex.Unloaded = true;
                    RemoveLoaded(ex);
                    RaiseServicesException(instanceId, e);
                    Fire("WorkflowAborted", new WorkflowEventArgs(ex.Handle));
                }
                return ex.Handle;
            }
        }

        public ReadOnlyCollection<WorkflowInstance> GetLoadedWorkflows()
        {
            lock (Sync)
            {
                List<WorkflowInstance> list = new List<WorkflowInstance>();
                foreach (WorkflowExecutor ex in _loaded.Values) list.Add(ex.Handle);
                return list.AsReadOnly();
            }
        }

        /// <summary>The loaded instance, or null; one being saved is waited for (under Sync).</summary>
        internal WorkflowExecutor FindLoaded(Guid id)
        {
            WorkflowExecutor ex;
            while (_loaded.TryGetValue(id, out ex) && ex.Saving) Monitor.Wait(Sync);
            return ex;
        }

        internal void RemoveLoaded(WorkflowExecutor ex)
        {
            WorkflowExecutor cur;
            if (_loaded.TryGetValue(ex.InstanceId, out cur) && cur == ex) _loaded.Remove(ex.InstanceId);
        }

        internal WorkflowExecutor GetExecutor(Guid id)
        {
            WorkflowExecutor ex = FindLoaded(id);
            if (ex != null) return ex;
            WorkflowPersistenceService ps = Persistence;
            if (ps == null) throw new InvalidOperationException("Workflow with id \"" + id + "\" not found in state persistence store.");
            Activity root;
            Guid prev = WorkflowEnvironment.Enter(id);
            try
            {
                root = ps.LoadWorkflowInstanceState(id);
                if (root == null) throw new InvalidOperationException("Workflow with id \"" + id + "\" has no state to load.");
                ex = new WorkflowExecutor(this, root);
                root.OnActivityExecutionContextLoad(ex.Context);
            }
            finally { WorkflowEnvironment.Enter(prev); }
            _loaded[id] = ex;
            Raise(WorkflowLoaded, new WorkflowEventArgs(ex.Handle));
            ex.FireExpiredTimers();
            if (ex.State.Queue.Count > 0) ex.Schedule();
            return ex;
        }

        /// <summary>An event raised by a host service, for the instance its arguments name.</summary>
        /// <remarks>
        /// The raiser may hold resources that a save in progress waits for (a host transaction),
        /// so a delivery that can't get at the instance within a few seconds (it is being saved)
        /// fails and is retried by the raiser instead of waiting for ever.
        /// </remarks>
        internal void DeliverEvent(Guid instanceId, string queue, object correlation, object item)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(3);
            if (!Monitor.TryEnter(Sync, 3000))
                throw new EventDeliveryFailedException("Event \"" + queue + "\" on instance " + instanceId + ": the runtime is busy; try again.");
            try
            {
                WorkflowExecutor ex;
                TimeSpan left;
                while (_loaded.TryGetValue(instanceId, out ex) && ex.Saving)
                    if ((left = until - DateTime.UtcNow) <= TimeSpan.Zero || !Monitor.Wait(Sync, left))
                        throw new EventDeliveryFailedException("Event \"" + queue + "\" on instance " + instanceId + ": the instance is busy saving; try again.");
                ex = GetExecutor(instanceId);
                string full = correlation == null ? null : queue + "|" + correlation;
                bool ok = ex.Deliver(q => q == queue || q == full || (full == null && q.StartsWith(queue + "|")), item);
                if (!ok) throw new EventDeliveryFailedException("Event \"" + queue + "\" on instance " + instanceId + " had no waiting activity.");
                ex.Schedule();
            }
            finally { Monitor.Exit(Sync); }
        }

        public void Dispose()
        {
            if (IsStarted) StopRuntime();
        }
    }
}

namespace System.Workflow.Runtime.Hosting
{
    public enum WorkflowRuntimeServiceState { Stopped, Starting, Started, Stopping }

    public abstract class WorkflowRuntimeService
    {
        WorkflowRuntime _runtime;
        protected WorkflowRuntime Runtime { get { return _runtime; } }
        public WorkflowRuntimeServiceState State { get; private set; }
        internal void SetRuntime(WorkflowRuntime runtime) { _runtime = runtime; }
        protected internal virtual void Start() { State = WorkflowRuntimeServiceState.Started; OnStarted(); }
        protected internal virtual void Stop() { State = WorkflowRuntimeServiceState.Stopped; OnStopped(); }
        protected virtual void OnStarted() { }
        protected virtual void OnStopped() { }
    }

    public abstract class WorkflowSchedulerService : WorkflowRuntimeService
    {
        protected internal abstract void Schedule(WaitCallback callback, Guid workflowInstanceId);
    }

    /// <summary>Runs instances on the thread pool.</summary>
    public class DefaultWorkflowSchedulerService : WorkflowSchedulerService
    {
        protected internal override void Schedule(WaitCallback callback, Guid workflowInstanceId)
        {
            // Every callback goes straight to the thread pool with no limit. WF3's default
            // scheduler caps how many instances run at once (MaxSimultaneousWorkflows), and this
            // stub has no such cap.
            ThreadPool.QueueUserWorkItem(callback);
        }
    }

    /// <summary>Runs an instance only when the host calls RunWorkflow, on the host's thread.</summary>
    public class ManualWorkflowSchedulerService : WorkflowSchedulerService
    {
        readonly Dictionary<Guid, List<WaitCallback>> _pending = new Dictionary<Guid, List<WaitCallback>>();
        public ManualWorkflowSchedulerService() { }
        /// <summary>
        /// useActiveTimers is ignored here, so queued runs, timer-driven ones included, happen only
        /// when the host calls RunWorkflow. In WF3, passing true makes the service run expired
        /// timers on its own threads.
        /// </summary>
        public ManualWorkflowSchedulerService(bool useActiveTimers) { }

        protected internal override void Schedule(WaitCallback callback, Guid workflowInstanceId)
        {
            lock (_pending)
            {
                if (!_pending.ContainsKey(workflowInstanceId)) _pending[workflowInstanceId] = new List<WaitCallback>();
                _pending[workflowInstanceId].Add(callback);
            }
        }

        public bool RunWorkflow(Guid workflowInstanceId)
        {
            List<WaitCallback> list;
            lock (_pending)
            {
                if (!_pending.TryGetValue(workflowInstanceId, out list)) return false;
                _pending.Remove(workflowInstanceId);
            }
            foreach (WaitCallback cb in list) cb(null);
            return true;
        }
    }

    [Serializable]
    public class PersistenceException : SystemException
    {
        public PersistenceException() { }
        public PersistenceException(string message) : base(message) { }
        public PersistenceException(string message, Exception inner) : base(message, inner) { }
        protected PersistenceException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// The hooks the runtime calls: save on idle (when UnloadOnIdle says so), unload, completion,
    /// termination and TransactionScope close; load on GetWorkflow.
    /// </summary>
    public abstract class WorkflowPersistenceService : WorkflowRuntimeService
    {
        protected internal abstract void SaveWorkflowInstanceState(Activity rootActivity, bool unlock);
        protected internal abstract Activity LoadWorkflowInstanceState(Guid instanceId);
        protected internal abstract void UnlockWorkflowInstanceState(Activity rootActivity);
        protected internal abstract void SaveCompletedContextActivity(Activity activity);
        protected internal abstract Activity LoadCompletedContextActivity(Guid scopeId, Activity outerActivity);
        protected internal abstract bool UnloadOnIdle(Activity activity);

        protected static byte[] GetDefaultSerializedForm(Activity activity) { return ActivityTreeSerializer.Serialize(activity); }

        /// <summary>
        /// outerActivity is ignored, so the bytes come back as a standalone tree. WF3 instead
        /// restores them with outerActivity as the outer activity of the restored one.
        /// </summary>
        protected static Activity RestoreFromDefaultSerializedForm(byte[] activityBytes, Activity outerActivity) { return ActivityTreeSerializer.Deserialize(activityBytes); }

        protected static WorkflowStatus GetWorkflowStatus(Activity rootActivity) { return rootActivity.WorkflowState.Status; }

        /// <summary>True when the instance has no pending work (it waits for an event or timer).</summary>
        protected static bool GetIsBlocked(Activity rootActivity)
        {
            WorkflowState s = rootActivity.WorkflowState;
            return s.Queue.Count == 0 || s.Status != WorkflowStatus.Running;
        }

        protected static string GetSuspendOrTerminateInfo(Activity rootActivity) { return rootActivity.WorkflowState.Info; }
    }

    /// <summary>
    /// Binary form of an activity tree. Activities need not be [Serializable]: their fields
    /// ([NonSerialized] ones left out) are written per activity, references to activities as
    /// indexes, delegates as (target, method) entries; XmlDocuments travel as text.
    /// </summary>
    internal static class ActivityTreeSerializer
    {
        static List<FieldInfo> Fields(Type type)
        {
            List<Type> chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType) chain.Insert(0, t);
            List<FieldInfo> list = new List<FieldInfo>();
            foreach (Type t in chain)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized) list.Add(f);
            return list;
        }

        static void Collect(Activity a, List<Activity> all)
        {
            all.Add(a);
            CompositeActivity c = a as CompositeActivity;
            if (c != null) foreach (Activity x in c.Activities) Collect(x, all);
        }

        internal static byte[] Serialize(Activity root)
        {
            List<Activity> all = new List<Activity>();
            Collect(root, all);
            Type[] types = new Type[all.Count];
            object[][] payload = new object[all.Count][];
            for (int i = 0; i < all.Count; i++)
            {
                types[i] = all[i].GetType();
                List<FieldInfo> fields = Fields(types[i]);
                payload[i] = new object[fields.Count];
                for (int j = 0; j < fields.Count; j++)
                {
                    object v = fields[j].GetValue(all[i]);
                    Delegate d = v as Delegate;
                    if (d != null)
                    {
                        List<DelegateEntry> entries = new List<DelegateEntry>();
                        foreach (Delegate x in d.GetInvocationList())
                            entries.Add(new DelegateEntry { Target = x.Target, DeclaringType = x.Method.DeclaringType, Method = x.Method.Name });
                        v = entries.ToArray();
                    }
                    payload[i][j] = v;
                }
            }
            using (MemoryStream ms = new MemoryStream())
            {
                new BinaryFormatter().Serialize(ms, types);
                new BinaryFormatter(new Selector(all), new StreamingContext(StreamingContextStates.Persistence)).Serialize(ms, payload);
                return ms.ToArray();
            }
        }

        internal static Activity Deserialize(byte[] bytes)
        {
            using (MemoryStream ms = new MemoryStream(bytes))
            {
                Type[] types = (Type[])new BinaryFormatter().Deserialize(ms);
                Activity[] all = new Activity[types.Length];
                for (int i = 0; i < types.Length; i++) all[i] = (Activity)FormatterServices.GetUninitializedObject(types[i]);
                object[][] payload = (object[][])new BinaryFormatter(new Selector(null), new StreamingContext(StreamingContextStates.Persistence, all)).Deserialize(ms);
                for (int i = 0; i < all.Length; i++)
                {
                    List<FieldInfo> fields = Fields(types[i]);
                    for (int j = 0; j < fields.Count; j++)
                    {
                        object v = payload[i][j];
                        DelegateEntry[] entries = v as DelegateEntry[];
                        if (entries != null && typeof(Delegate).IsAssignableFrom(fields[j].FieldType)) v = DelegateEntry.Build(fields[j].FieldType, entries);
                        fields[j].SetValue(all[i], v);
                    }
                }
                return all[0];
            }
        }

        [Serializable]
        sealed class DelegateEntry
        {
            internal object Target;
            internal Type DeclaringType;
            internal string Method;

            internal static Delegate Build(Type delegateType, DelegateEntry[] entries)
            {
                Type[] sig = Array.ConvertAll(delegateType.GetMethod("Invoke").GetParameters(), p => p.ParameterType);
                Delegate result = null;
                foreach (DelegateEntry e in entries)
                {
                    MethodInfo m = e.DeclaringType.GetMethod(e.Method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, sig, null);
                    result = Delegate.Combine(result, m.IsStatic ? Delegate.CreateDelegate(delegateType, m) : Delegate.CreateDelegate(delegateType, e.Target, m));
                }
                return result;
            }
        }

        /// <summary>Stands for an activity of the tree by its index.</summary>
        [Serializable]
        sealed class ActivityRef : IObjectReference, ISerializable
        {
            readonly int _index;
            ActivityRef(SerializationInfo info, StreamingContext context) { _index = info.GetInt32("i"); }
            public object GetRealObject(StreamingContext context) { return ((Activity[])context.Context)[_index]; }
            public void GetObjectData(SerializationInfo info, StreamingContext context) { info.AddValue("i", _index); }
        }

        sealed class Selector : ISurrogateSelector, ISerializationSurrogate
        {
            readonly Dictionary<Activity, int> _index = new Dictionary<Activity, int>();
            ISurrogateSelector _next;

            internal Selector(List<Activity> all)
            {
                if (all != null) for (int i = 0; i < all.Count; i++) _index[all[i]] = i;
            }

            public void ChainSelector(ISurrogateSelector selector) { _next = selector; }
            public ISurrogateSelector GetNextSelector() { return _next; }

            public ISerializationSurrogate GetSurrogate(Type type, StreamingContext context, out ISurrogateSelector selector)
            {
                selector = this;
                if (typeof(Activity).IsAssignableFrom(type) || typeof(XmlDocument).IsAssignableFrom(type)) return this;
                selector = null;
                return null;
            }

            public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
            {
                XmlDocument doc = obj as XmlDocument;
                if (doc != null) { info.AddValue("xml", doc.OuterXml); return; }
                int i;
                if (!_index.TryGetValue((Activity)obj, out i)) throw new SerializationException("Activity " + ((Activity)obj).Name + " is not part of the workflow tree being saved.");
                info.SetType(typeof(ActivityRef));
                info.AddValue("i", i);
            }

            public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
            {
                XmlDocument doc = new XmlDocument();
                string xml = info.GetString("xml");
                if (!string.IsNullOrEmpty(xml)) doc.LoadXml(xml);
                return doc;
            }
        }
    }
}

namespace System.Workflow.Runtime.DebugEngine
{
    /// <summary>Named by the engine's usings; no debugger attaches here.</summary>
    public interface IWorkflowDebuggerService { }
}
