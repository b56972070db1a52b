// Stand-in for Windows Workflow Foundation 3's System.Workflow.Activities (Mono has no WF3): the
// activities the project's workflows build (Sequence, Code, IfElse, While, Listen/EventDriven,
// Delay, HandleExternalEvent, CallExternalMethod, Replicator in sequence mode, the sequential
// workflow root), conditions, and the external data exchange between host services and instances.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime;
using System.Workflow.Runtime.Hosting;

namespace System.Workflow.Activities
{
    [Serializable]
    public class SequenceActivity : CompositeActivity
    {
        int _next;

        public SequenceActivity() { }
        public SequenceActivity(string name) : base(name) { }

        protected internal override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            _next = 0;
            return ExecuteNext(executionContext);
        }

        internal ActivityExecutionStatus ExecuteNext(ActivityExecutionContext ctx)
        {
            var list = EnabledActivities;
            if (_next >= list.Count) return ActivityExecutionStatus.Closed;
            ctx.ExecuteActivity(list[_next++]);
            return ActivityExecutionStatus.Executing;
        }

        internal override void OnChildClosed(ActivityExecutionContext ctx, Activity child)
        {
            if (ExecuteNext(ctx) == ActivityExecutionStatus.Closed) ctx.Executor.Close(this);
        }
    }

    [Serializable]
    public class SequentialWorkflowActivity : SequenceActivity
    {
        public event EventHandler Initialized;
        public event EventHandler Completed;

        public SequentialWorkflowActivity() { }
        public SequentialWorkflowActivity(string name) : base(name) { }

        protected internal override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            if (Initialized != null) Initialized(this, EventArgs.Empty);
            return base.Execute(executionContext);
        }

        internal override void OnClosing(ActivityExecutionContext ctx)
        {
            if (Completed != null) Completed(this, EventArgs.Empty);
        }
    }

    [Serializable]
    public sealed class EventDrivenActivity : SequenceActivity { }

    [Serializable]
    public sealed class CodeActivity : Activity
    {
        public CodeActivity() { }
        public CodeActivity(string name) : base(name) { }
        public event EventHandler ExecuteCode;

        protected internal override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            // With no ExecuteCode handler, the activity simply closes here. WF3 rejects a
            // CodeActivity whose ExecuteCode is not set when the workflow is validated.
            if (ExecuteCode != null) ExecuteCode(this, EventArgs.Empty);
            return ActivityExecutionStatus.Closed;
        }
    }

    [Serializable]
    public class ConditionalEventArgs : EventArgs
    {
        public ConditionalEventArgs() { }
        public ConditionalEventArgs(bool result) { Result = result; }
        public bool Result { get; set; }
    }

    [Serializable]
    public abstract class ActivityCondition
    {
        public abstract bool Evaluate(Activity activity, IServiceProvider provider);
    }

    /// <summary>Raises Condition with the activity that owns the condition as sender.</summary>
    [Serializable]
    public class CodeCondition : ActivityCondition
    {
        public event EventHandler<ConditionalEventArgs> Condition;

        public override bool Evaluate(Activity activity, IServiceProvider provider)
        {
            ConditionalEventArgs e = new ConditionalEventArgs();
            if (Condition != null) Condition(activity, e);
            return e.Result;
        }
    }

    [Serializable]
    public sealed class IfElseBranchActivity : SequenceActivity
    {
        public ActivityCondition Condition { get; set; }
    }

    [Serializable]
    public sealed class IfElseActivity : CompositeActivity
    {
        protected internal override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            foreach (Activity a in EnabledActivities)
            {
                IfElseBranchActivity branch = a as IfElseBranchActivity;
                if (branch == null) continue;
                if (branch.Condition == null || branch.Condition.Evaluate(branch, executionContext))
                {
                    executionContext.ExecuteActivity(branch);
                    return ActivityExecutionStatus.Executing;
                }
            }
            return ActivityExecutionStatus.Closed;
        }

        internal override void OnChildClosed(ActivityExecutionContext ctx, Activity child) { ctx.Executor.Close(this); }
    }

    /// <summary>Runs its one child again while Condition holds (the same child each time).</summary>
    [Serializable]
    public sealed class WhileActivity : CompositeActivity
    {
        public ActivityCondition Condition { get; set; }

        protected internal override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            return Next(executionContext);
        }

        ActivityExecutionStatus Next(ActivityExecutionContext ctx)
        {
            var list = EnabledActivities;
            if (list.Count == 0 || Condition == null || !Condition.Evaluate(this, ctx)) return ActivityExecutionStatus.Closed;
            // The same child object runs on every pass, so values it set on one pass are still
            // there on the next. WF3 runs each pass on a fresh copy of the child in a new
            // execution context. A null Condition ends the loop at once here, while WF3 requires
            // Condition to be set.
            ctx.ExecuteActivity(list[0]);
            return ActivityExecutionStatus.Executing;
        }

        internal override void OnChildClosed(ActivityExecutionContext ctx, Activity child)
        {
            if (Next(ctx) == ActivityExecutionStatus.Closed) ctx.Executor.Close(this);
        }
    }

    /// <summary>Activities that can start an EventDriven branch of a Listen.</summary>
    internal interface IEventSource
    {
        string GetQueueName(WorkflowExecutor executor);
        object Pending { get; set; }
    }

    /// <summary>Waits for the first event among its EventDriven branches, then runs that branch only.</summary>
    [Serializable]
    public sealed class ListenActivity : CompositeActivity
    {
        protected internal override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            foreach (Activity branch in EnabledActivities)
            {
                var first = ((CompositeActivity)branch).EnabledActivities[0];
                executionContext.Executor.Subscribe(this, ((IEventSource)first).GetQueueName(executionContext.Executor), first);
            }
            return ActivityExecutionStatus.Executing;
        }

        internal override void OnQueueItem(ActivityExecutionContext ctx, QueueSubscription sub, object item)
        {
            ctx.Executor.Unsubscribe(this);
            ((IEventSource)sub.EventActivity).Pending = item;
            ctx.ExecuteActivity(sub.EventActivity.Parent);
        }

        internal override void OnChildClosed(ActivityExecutionContext ctx, Activity child) { ctx.Executor.Close(this); }
    }

    [Serializable]
    public sealed class DelayActivity : Activity, IEventSource
    {
        public static readonly DependencyProperty TimeoutDurationProperty = DependencyProperty.Register("TimeoutDuration", typeof(TimeSpan), typeof(DelayActivity));
        object _pending;

        public DelayActivity() { }
        public DelayActivity(string name) : base(name) { }
        public TimeSpan TimeoutDuration { get { return (TimeSpan)GetValue(TimeoutDurationProperty); } set { SetValue(TimeoutDurationProperty, value); } }
        object IEventSource.Pending { get { return _pending; } set { _pending = value; } }

        string IEventSource.GetQueueName(WorkflowExecutor executor) { return executor.CreateTimer(TimeoutDuration); }

        protected internal override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            if (_pending != null) { _pending = null; return ActivityExecutionStatus.Closed; }
            executionContext.Executor.Subscribe(this, executionContext.Executor.CreateTimer(TimeoutDuration), this);
            return ActivityExecutionStatus.Executing;
        }

        internal override void OnQueueItem(ActivityExecutionContext ctx, QueueSubscription sub, object item) { ctx.Executor.Close(this); }
    }

    [Serializable]
    public sealed class HandleExternalEventActivity : Activity, IEventSource
    {
        WorkflowParameterBindingCollection _bindings;
        object _pending;

        public HandleExternalEventActivity() { _bindings = new WorkflowParameterBindingCollection(this); }
        public Type InterfaceType { get; set; }
        public string EventName { get; set; }
        public CorrelationToken CorrelationToken { get; set; }
        public WorkflowParameterBindingCollection ParameterBindings { get { return _bindings; } }
        public event EventHandler<ExternalDataEventArgs> Invoked;
        object IEventSource.Pending { get { return _pending; } set { _pending = value; } }

        string IEventSource.GetQueueName(WorkflowExecutor executor)
        {
            object corr = CorrelationToken == null ? null : CorrelationToken.GetValue(this);
            return ExternalDataExchangeService.QueueName(InterfaceType, EventName, corr);
        }

        protected internal override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            if (_pending != null)
            {
                object item = _pending;
                _pending = null;
                Deliver(item);
                return ActivityExecutionStatus.Closed;
            }
            executionContext.Executor.Subscribe(this, ((IEventSource)this).GetQueueName(executionContext.Executor), this);
            return ActivityExecutionStatus.Executing;
        }

        internal override void OnQueueItem(ActivityExecutionContext ctx, QueueSubscription sub, object item)
        {
            Deliver(item);
            ctx.Executor.Close(this);
        }

        void Deliver(object item)
        {
            // Only an "e" binding is filled, and a "sender" binding is left untouched. WF3 also
            // copies the event's sender into that binding.
            if (_bindings.Contains("e")) _bindings["e"].Value = item;
            if (Invoked != null) Invoked(this, item as ExternalDataEventArgs);
        }
    }

    /// <summary>
    /// Calls MethodName of the host service registered for InterfaceType. Bindings for every
    /// parameter and "(ReturnValue)" are made as soon as both are known; ref/out parameters and the
    /// return value are copied back to their bindings.
    /// </summary>
    [Serializable]
    public class CallExternalMethodActivity : Activity
    {
        WorkflowParameterBindingCollection _bindings;
        Type _interfaceType;
        string _methodName;

        public CallExternalMethodActivity() { _bindings = new WorkflowParameterBindingCollection(this); }
        public CallExternalMethodActivity(string name) : base(name) { _bindings = new WorkflowParameterBindingCollection(this); }

        public Type InterfaceType { get { return _interfaceType; } set { _interfaceType = value; MakeBindings(); } }
        public string MethodName { get { return _methodName; } set { _methodName = value; MakeBindings(); } }
        public CorrelationToken CorrelationToken { get; set; }
        public WorkflowParameterBindingCollection ParameterBindings { get { return _bindings; } }
        public event EventHandler MethodInvoking;
        public event EventHandler MethodInvoked;

        MethodInfo Method
        {
            get { return _interfaceType == null || _methodName == null ? null : _interfaceType.GetMethod(_methodName); }
        }

        void MakeBindings()
        {
            MethodInfo m = Method;
            if (m == null) return;
            foreach (ParameterInfo p in m.GetParameters())
                if (!_bindings.Contains(p.Name)) _bindings.Add(new WorkflowParameterBinding(p.Name));
            if (m.ReturnType != typeof(void) && !_bindings.Contains("(ReturnValue)"))
                _bindings.Add(new WorkflowParameterBinding("(ReturnValue)"));
        }

        protected internal override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            if (MethodInvoking != null) MethodInvoking(this, EventArgs.Empty);

            MethodInfo m = Method;
            if (m == null) throw new InvalidOperationException("Method '" + _methodName + "' not found on " + _interfaceType);
            object service = executionContext.GetService(_interfaceType);
            if (service == null) throw new InvalidOperationException("No service for " + _interfaceType.FullName + " was added to the ExternalDataExchangeService.");

            ParameterInfo[] ps = m.GetParameters();
            object[] args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                Type t = ps[i].ParameterType.IsByRef ? ps[i].ParameterType.GetElementType() : ps[i].ParameterType;
                object v = _bindings.Contains(ps[i].Name) && !ps[i].IsOut ? _bindings[ps[i].Name].Value : null;
                if (v == null && t.IsValueType && Nullable.GetUnderlyingType(t) == null) v = Activator.CreateInstance(t);
                args[i] = v;
            }

            // The token is set from the correlation parameters on every call whenever a
            // CorrelationToken is given. WF3 initializes the correlation only for methods marked
            // with CorrelationInitializer.
            if (CorrelationToken != null)
            {
                foreach (string corr in ExternalDataExchangeService.CorrelationNames(_interfaceType))
                    for (int i = 0; i < ps.Length; i++)
                        if (ps[i].Name == corr) CorrelationToken.SetValue(this, args[i]);
            }

            object result = m.Invoke(service, args);

            for (int i = 0; i < ps.Length; i++)
                if (ps[i].ParameterType.IsByRef && _bindings.Contains(ps[i].Name)) _bindings[ps[i].Name].Value = args[i];
            if (m.ReturnType != typeof(void) && _bindings.Contains("(ReturnValue)")) _bindings["(ReturnValue)"].Value = result;

            if (MethodInvoked != null) MethodInvoked(this, EventArgs.Empty);
            return ActivityExecutionStatus.Closed;
        }
    }

    public enum ExecutionType { Sequence, Parallel }

    public sealed class ReplicatorChildEventArgs : EventArgs
    {
        public ReplicatorChildEventArgs(object instanceData, Activity activity) { InstanceData = instanceData; Activity = activity; }
        public object InstanceData { get; private set; }
        public Activity Activity { get; private set; }
    }

    /// <summary>
    /// Runs its one child once per item of InitialChildData, one after another (the same child
    /// each time; ChildInitialized sets it up for the item).
    /// </summary>
    [Serializable]
    public sealed class ReplicatorActivity : CompositeActivity
    {
        public static readonly DependencyProperty InitialChildDataProperty = DependencyProperty.Register("InitialChildData", typeof(IList), typeof(ReplicatorActivity));
        List<object> _items;
        int _index;

        /// <summary>
        /// This is set but never read: children always run one after another, even when Parallel is
        /// chosen. WF3 runs them side by side in that mode.
        /// </summary>
        public ExecutionType ExecutionType { get; set; }
        public IList InitialChildData { get { return (IList)GetValue(InitialChildDataProperty); } set { SetValue(InitialChildDataProperty, value); } }
        public object CurrentChildData { get { return _items != null && _index < _items.Count ? _items[_index] : null; } }
        public event EventHandler Initialized;
        public event EventHandler Completed;
        public event EventHandler<ReplicatorChildEventArgs> ChildInitialized;
        public event EventHandler<ReplicatorChildEventArgs> ChildCompleted;

        protected internal override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            if (Initialized != null) Initialized(this, EventArgs.Empty);
            _items = new List<object>();
            IList data = InitialChildData;
            if (data != null) foreach (object o in data) _items.Add(o);
            _index = 0;
            return Next(executionContext);
        }

        ActivityExecutionStatus Next(ActivityExecutionContext ctx)
        {
            var list = EnabledActivities;
            if (_index >= _items.Count || list.Count == 0)
            {
                if (Completed != null) Completed(this, EventArgs.Empty);
                return ActivityExecutionStatus.Closed;
            }
            if (ChildInitialized != null) ChildInitialized(this, new ReplicatorChildEventArgs(_items[_index], list[0]));
            // The one child object is reused for every item, so ReplicatorChildEventArgs.Activity
            // is always that same child. WF3 creates a separate child instance for each item.
            ctx.ExecuteActivity(list[0]);
            return ActivityExecutionStatus.Executing;
        }

        internal override void OnChildClosed(ActivityExecutionContext ctx, Activity child)
        {
            if (ChildCompleted != null) ChildCompleted(this, new ReplicatorChildEventArgs(_items[_index], child));
            _index++;
            if (Next(ctx) == ActivityExecutionStatus.Closed) ctx.Executor.Close(this);
        }
    }

    [AttributeUsage(AttributeTargets.Interface)]
    public sealed class ExternalDataExchangeAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Interface, AllowMultiple = true)]
    public sealed class CorrelationParameterAttribute : Attribute
    {
        public CorrelationParameterAttribute(string name) { Name = name; }
        public string Name { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Event)]
    public sealed class CorrelationInitializerAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Event | AttributeTargets.Delegate, AllowMultiple = true)]
    public sealed class CorrelationAliasAttribute : Attribute
    {
        public CorrelationAliasAttribute(string name, string path) { Name = name; Path = path; }
        public string Name { get; private set; }
        public string Path { get; private set; }
    }

    [Serializable]
    public class ExternalDataEventArgs : EventArgs
    {
        public ExternalDataEventArgs() { }
        public ExternalDataEventArgs(Guid instanceId) { InstanceId = instanceId; }
        public Guid InstanceId { get; set; }
        public bool WaitForIdle { get; set; }
        public string Identity { get; set; }
    }

    [Serializable]
    public class EventDeliveryFailedException : Exception
    {
        public EventDeliveryFailedException(string message) : base(message) { }
        public EventDeliveryFailedException(string message, Exception inner) : base(message, inner) { }
        protected EventDeliveryFailedException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    /// <summary>
    /// Registers host services for CallExternalMethod, and carries the events of their
    /// [ExternalDataExchange] interfaces to the HandleExternalEvent activities of the instance
    /// named by ExternalDataEventArgs.InstanceId (loading it when it is unloaded).
    /// </summary>
    public class ExternalDataExchangeService : WorkflowRuntimeService
    {
        readonly List<object> _services = new List<object>();

        public void AddService(object service)
        {
            if (service == null) throw new ArgumentNullException("service");
            _services.Add(service);
            Runtime.AddService(service);
            foreach (Type iface in service.GetType().GetInterfaces())
            {
                if (iface.GetCustomAttributes(typeof(ExternalDataExchangeAttribute), false).Length == 0) continue;
                foreach (EventInfo ev in iface.GetEvents())
                {
                    Type argsType = ev.EventHandlerType.GetMethod("Invoke").GetParameters()[1].ParameterType;
                    EventSink sink = new EventSink { Owner = this, Interface = iface, Event = ev };
                    MethodInfo handler = typeof(EventSink).GetMethod("Handle").MakeGenericMethod(argsType);
                    ev.AddEventHandler(service, Delegate.CreateDelegate(ev.EventHandlerType, sink, handler));
                }
            }
        }

        /// <summary>
        /// Only drops the object from the list GetService searches. The event handlers AddService
        /// attached stay on it, and it stays added to the runtime, whereas WF3 detaches those
        /// handlers.
        /// </summary>
        public void RemoveService(object service) { _services.Remove(service); }

        public object GetService(Type serviceType)
        {
            foreach (object s in _services) if (serviceType.IsInstanceOfType(s)) return s;
            return null;
        }

        internal static string QueueName(Type iface, string eventName, object correlation)
        {
            string name = iface.FullName + "." + eventName;
            return correlation == null ? name : name + "|" + correlation;
        }

        internal static IEnumerable<string> CorrelationNames(Type iface)
        {
            foreach (CorrelationParameterAttribute a in iface.GetCustomAttributes(typeof(CorrelationParameterAttribute), false))
                yield return a.Name;
        }

        sealed class EventSink
        {
            internal ExternalDataExchangeService Owner;
            internal Type Interface;
            internal EventInfo Event;

            public void Handle<T>(object sender, T e)
            {
                ExternalDataEventArgs args = e as ExternalDataEventArgs;
                if (args == null) throw new EventDeliveryFailedException("Event arguments of " + Event.Name + " must derive from ExternalDataEventArgs.");
                object corr = null;
                foreach (string name in CorrelationNames(Interface))
                {
                    string path = name;
                    foreach (CorrelationAliasAttribute alias in Event.GetCustomAttributes(typeof(CorrelationAliasAttribute), false))
                        if (alias.Name == name) path = alias.Path.StartsWith("e.") ? alias.Path.Substring(2) : alias.Path;
                    PropertyInfo p = args.GetType().GetProperty(path, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    if (p != null) corr = p.GetValue(args, null);
                }
                // WaitForIdle and Identity on the arguments are never read here, so delivery never
                // waits for the instance to go idle. WF3 honors WaitForIdle.
                Owner.Runtime.DeliverEvent(args.InstanceId, QueueName(Interface, Event.Name, null), corr, args);
            }
        }
    }
}
