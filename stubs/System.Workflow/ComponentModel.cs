// Stand-in for Windows Workflow Foundation 3's System.Workflow.ComponentModel (Mono has no WF3):
// the activity tree, dependency properties with ActivityBind, parameter bindings, the execution
// context, fault handlers, Suspend and TransactionScope. Only what the project's workflows and
// activities use. The scheduler that runs activities is in Runtime.cs.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;

namespace System.Workflow.ComponentModel
{
    public enum ActivityExecutionStatus { Initialized, Executing, Canceling, Closed, Compensating, Faulting }

    public sealed class DependencyProperty
    {
        public string Name { get; private set; }
        public Type PropertyType { get; private set; }
        public Type OwnerType { get; private set; }
        internal string Key { get { return OwnerType.FullName + "." + Name; } }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType)
        {
            // No registry is kept, so registering the same name twice for one owner type gives a
            // second property with the same Key. WF3 throws for such a duplicate.
            return new DependencyProperty { Name = name, PropertyType = propertyType, OwnerType = ownerType };
        }

        internal object DefaultValue
        {
            get { return PropertyType.IsValueType && Nullable.GetUnderlyingType(PropertyType) == null ? Activator.CreateInstance(PropertyType) : null; }
        }
    }

    /// <summary>Values and bindings of dependency properties, kept by property key so they serialize plainly.</summary>
    [Serializable]
    public abstract class DependencyObject
    {
        Dictionary<string, object> _values = new Dictionary<string, object>();
        Dictionary<string, ActivityBind> _binds = new Dictionary<string, ActivityBind>();

        /// <summary>The activity a binding on this object is resolved from.</summary>
        internal abstract Activity BindContext { get; }

        public object GetValue(DependencyProperty dp)
        {
            ActivityBind bind;
            if (_binds.TryGetValue(dp.Key, out bind))
                return bind.GetRuntimeValue(BindContext);
            object v;
            return _values.TryGetValue(dp.Key, out v) ? v : dp.DefaultValue;
        }

        public void SetValue(DependencyProperty dp, object value)
        {
            ActivityBind bind;
            if (_binds.TryGetValue(dp.Key, out bind))
                bind.SetRuntimeValue(BindContext, value);
            else
                _values[dp.Key] = value;
        }

        public void SetBinding(DependencyProperty dp, ActivityBind bind)
        {
            _binds[dp.Key] = bind;
        }

        public ActivityBind GetBinding(DependencyProperty dp)
        {
            ActivityBind bind;
            return _binds.TryGetValue(dp.Key, out bind) ? bind : null;
        }

        public bool IsBindingSet(DependencyProperty dp) { return _binds.ContainsKey(dp.Key); }

        internal object GetRaw(string key) { object v; return _values.TryGetValue(key, out v) ? v : null; }
        internal void SetRaw(string key, object value) { _values[key] = value; }
    }

    /// <summary>
    /// Binds a property to a member (Path) of another activity (Name). Name is looked for from the
    /// bound activity upwards: an ancestor of that name, or a custom activity whose own
    /// InitializeComponent gave it that name, then any activity of the workflow.
    /// </summary>
    [Serializable]
    public sealed class ActivityBind
    {
        public ActivityBind() { }
        public ActivityBind(string name) { Name = name; }
        public ActivityBind(string name, string path) { Name = name; Path = path; }
        public string Name { get; set; }
        public string Path { get; set; }

        internal static Activity FindActivity(Activity context, string name)
        {
            for (Activity a = context; a != null; a = a.Parent)
            {
                if (a.Name == name || a.DeclaredName == name) return a;
                CompositeActivity c = a as CompositeActivity;
                if (c != null && a.DeclaredName != null)
                {
                    Activity found = c.GetActivityByName(name);
                    if (found != null) return found;
                }
            }
            Activity root = context == null ? null : context.RootActivity;
            Activity r = root is CompositeActivity ? ((CompositeActivity)root).GetActivityByName(name) : null;
            if (r == null) throw new InvalidOperationException("ActivityBind: activity '" + name + "' not found from '" + (context == null ? "" : context.Name) + "'.");
            return r;
        }

        public object GetRuntimeValue(Activity context)
        {
            object target = FindActivity(context, Name);
            string[] parts = (Path ?? "").Split('.');
            foreach (string p in parts)
            {
                if (target == null) return null;
                target = MemberAccess.Get(target, p);
            }
            return target;
        }

        public void SetRuntimeValue(Activity context, object value)
        {
            object target = FindActivity(context, Name);
            string[] parts = (Path ?? "").Split('.');
            for (int i = 0; i < parts.Length - 1; i++)
                target = MemberAccess.Get(target, parts[i]);
            MemberAccess.Set(target, parts[parts.Length - 1], value);
        }
    }

    /// <summary>Reads and writes a field or property by name (any visibility, base classes included).</summary>
    internal static class MemberAccess
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        static MemberInfo Find(Type t, string name)
        {
            for (; t != null; t = t.BaseType)
            {
                PropertyInfo p = t.GetProperty(name, Flags);
                if (p != null && p.GetIndexParameters().Length == 0) return p;
                FieldInfo f = t.GetField(name, Flags);
                if (f != null) return f;
            }
            return null;
        }

        internal static object Get(object target, string name)
        {
            MemberInfo m = Find(target.GetType(), name);
            if (m == null) throw new MissingMemberException(target.GetType().FullName, name);
            return m is PropertyInfo ? ((PropertyInfo)m).GetValue(target, null) : ((FieldInfo)m).GetValue(target);
        }

        internal static void Set(object target, string name, object value)
        {
            MemberInfo m = Find(target.GetType(), name);
            if (m == null) throw new MissingMemberException(target.GetType().FullName, name);
            if (m is PropertyInfo) ((PropertyInfo)m).SetValue(target, value, null);
            else ((FieldInfo)m).SetValue(target, value);
        }
    }

    [Serializable]
    public sealed class WorkflowParameterBinding : DependencyObject
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(object), typeof(WorkflowParameterBinding));
        public WorkflowParameterBinding() { }
        public WorkflowParameterBinding(string parameterName) { ParameterName = parameterName; }
        public string ParameterName { get; set; }
        internal Activity Owner;
        internal override Activity BindContext { get { return Owner; } }
        public object Value { get { return GetValue(ValueProperty); } set { SetValue(ValueProperty, value); } }
    }

    [Serializable]
    public sealed class WorkflowParameterBindingCollection : KeyedCollection<string, WorkflowParameterBinding>
    {
        readonly Activity _owner;
        public WorkflowParameterBindingCollection(Activity owner) { _owner = owner; }
        protected override string GetKeyForItem(WorkflowParameterBinding item) { return item.ParameterName; }

        protected override void InsertItem(int index, WorkflowParameterBinding item)
        {
            item.Owner = _owner;
            // A binding added for a parameter that was made automatically replaces it.
            if (Contains(item.ParameterName))
            {
                int i = IndexOf(this[item.ParameterName]);
                SetItem(i, item);
                return;
            }
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, WorkflowParameterBinding item)
        {
            item.Owner = _owner;
            base.SetItem(index, item);
        }

        public WorkflowParameterBinding GetItem(string key) { return this[key]; }
    }

    [Serializable]
    public class Activity : DependencyObject
    {
        public static readonly DependencyProperty ActivityContextGuidProperty = DependencyProperty.Register("ActivityContextGuid", typeof(Guid), typeof(Activity));

        string _name;
        CompositeActivity _parent;
        internal string DeclaredName;
        internal ActivityExecutionStatus _status;
        internal bool _enabled = true;
        /// <summary>Run state of the workflow; set on the root only.</summary>
        internal System.Workflow.Runtime.WorkflowState WorkflowState;

        public Activity() { }
        public Activity(string name) { _name = name; }

        internal override Activity BindContext { get { return this; } }

        public string Name { get { return _name; } set { _name = value; } }
        public string QualifiedName { get { return _name; } }
        public string Description { get; set; }
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }
        public CompositeActivity Parent { get { return _parent; } set { _parent = value; } }
        public ActivityExecutionStatus ExecutionStatus { get { return _status; } }

        internal Activity RootActivity
        {
            get { Activity a = this; while (a.Parent != null) a = a.Parent; return a; }
        }

        public Guid WorkflowInstanceId
        {
            get
            {
                Activity root = RootActivity;
                return root.WorkflowState != null ? root.WorkflowState.InstanceId : System.Workflow.Runtime.WorkflowEnvironment.WorkflowInstanceId;
            }
        }

        protected internal virtual ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            return ActivityExecutionStatus.Closed;
        }

        /// <summary>Called for every activity of a workflow when it is created or loaded.</summary>
        protected internal virtual void OnActivityExecutionContextLoad(IServiceProvider provider) { }

        protected internal virtual void OnActivityExecutionContextUnload(IServiceProvider provider) { }

        /// <summary>A child closed (composites go on with their next step).</summary>
        internal virtual void OnChildClosed(ActivityExecutionContext ctx, Activity child) { }

        /// <summary>An item arrived on a queue this activity waits on.</summary>
        internal virtual void OnQueueItem(ActivityExecutionContext ctx, System.Workflow.Runtime.QueueSubscription sub, object item) { }

        /// <summary>Called just before the activity closes normally.</summary>
        internal virtual void OnClosing(ActivityExecutionContext ctx) { }

        public override string ToString() { return _name + " [" + GetType().FullName + "]"; }
    }

    [Serializable]
    public sealed class ActivityCollection : Collection<Activity>
    {
        readonly CompositeActivity _owner;
        public ActivityCollection(CompositeActivity owner) { _owner = owner; }
        protected override void InsertItem(int index, Activity item)
        {
            // Children can be added at any time here. WF3 throws unless the owning composite's
            // CanModifyActivities is true.
            item.Parent = _owner;
            base.InsertItem(index, item);
        }
        protected override void SetItem(int index, Activity item)
        {
            item.Parent = _owner;
            base.SetItem(index, item);
        }
        public Activity this[string name]
        {
            get { foreach (Activity a in this) if (a.Name == name) return a; return null; }
        }
    }

    [Serializable]
    public class CompositeActivity : Activity
    {
        readonly ActivityCollection _activities;
        bool _canModify;

        public CompositeActivity() { _activities = new ActivityCollection(this); }
        public CompositeActivity(string name) : base(name) { _activities = new ActivityCollection(this); }

        public ActivityCollection Activities { get { return _activities; } }

        /// <summary>Children that run in the normal flow (fault handlers and disabled ones excluded).</summary>
        public ReadOnlyCollection<Activity> EnabledActivities
        {
            get
            {
                List<Activity> list = new List<Activity>();
                foreach (Activity a in _activities)
                    if (a.Enabled && !(a is FaultHandlersActivity)) list.Add(a);
                return list.AsReadOnly();
            }
        }

        /// <summary>
        /// InitializeComponent sets it true and then false; the name the activity has at that
        /// moment is the one its own bindings use, even after a workflow renames it.
        /// </summary>
        protected internal bool CanModifyActivities
        {
            get { return _canModify; }
            set
            {
                _canModify = value;
                if (!value && DeclaredName == null) DeclaredName = Name;
            }
        }

        public Activity GetActivityByName(string activityQualifiedName)
        {
            return GetActivityByName(activityQualifiedName, false);
        }

        /// <summary>
        /// withinThisActivityOnly is passed along but never changes the search, which always
        /// descends into every nested composite. In WF3 the flag limits the search to this
        /// activity.
        /// </summary>
        public Activity GetActivityByName(string activityQualifiedName, bool withinThisActivityOnly)
        {
            foreach (Activity a in _activities)
            {
                if (a.Name == activityQualifiedName) return a;
                CompositeActivity c = a as CompositeActivity;
                if (c != null)
                {
                    Activity r = c.GetActivityByName(activityQualifiedName, withinThisActivityOnly);
                    if (r != null) return r;
                }
            }
            return null;
        }

        protected internal override void OnActivityExecutionContextLoad(IServiceProvider provider)
        {
            foreach (Activity a in _activities) a.OnActivityExecutionContextLoad(provider);
        }

        protected internal override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            return ActivityExecutionStatus.Closed;
        }
    }

    /// <summary>Passed to Execute; reaches the runtime's services and schedules work.</summary>
    public sealed class ActivityExecutionContext : IServiceProvider, IDisposable
    {
        internal readonly System.Workflow.Runtime.WorkflowExecutor Executor;
        internal ActivityExecutionContext(System.Workflow.Runtime.WorkflowExecutor executor) { Executor = executor; }

        public object GetService(Type serviceType) { return Executor.GetService(serviceType); }
        public T GetService<T>() { return (T)GetService(typeof(T)); }

        /// <summary>Schedules a child; its parent hears when it closes.</summary>
        public void ExecuteActivity(Activity activity) { Executor.ScheduleExecute(activity); }

        public void Dispose() { }
    }

    [Serializable]
    public sealed class FaultHandlersActivity : CompositeActivity
    {
        internal FaultHandlerActivity Selected;

        protected internal override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            if (Selected == null) return ActivityExecutionStatus.Closed;
            executionContext.ExecuteActivity(Selected);
            return ActivityExecutionStatus.Executing;
        }

        internal override void OnChildClosed(ActivityExecutionContext ctx, Activity child)
        {
            Selected = null;
            ctx.Executor.Close(this);
        }
    }

    [Serializable]
    public sealed class FaultHandlerActivity : System.Workflow.Activities.SequenceActivity
    {
        public Type FaultType { get; set; }
        public Exception Fault { get; internal set; }
    }

    /// <summary>Suspends the workflow instance with Error as the reason.</summary>
    [Serializable]
    public sealed class SuspendActivity : Activity
    {
        public static readonly DependencyProperty ErrorProperty = DependencyProperty.Register("Error", typeof(string), typeof(SuspendActivity));
        public SuspendActivity() { }
        public SuspendActivity(string name) : base(name) { }
        public string Error { get { return (string)GetValue(ErrorProperty); } set { SetValue(ErrorProperty, value); } }

        protected internal override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            executionContext.Executor.Suspend(Error);
            return ActivityExecutionStatus.Closed;
        }
    }

    [Serializable]
    public sealed class WorkflowTransactionOptions
    {
        public WorkflowTransactionOptions() { IsolationLevel = System.Transactions.IsolationLevel.Serializable; TimeoutDuration = TimeSpan.FromSeconds(30); }
        public System.Transactions.IsolationLevel IsolationLevel { get; set; }
        public TimeSpan TimeoutDuration { get; set; }
    }

    /// <summary>Runs its children in order; the instance is persisted when it closes (no ambient transaction here).</summary>
    [Serializable]
    public sealed class TransactionScopeActivity : System.Workflow.Activities.SequenceActivity
    {
        readonly WorkflowTransactionOptions _options = new WorkflowTransactionOptions();
        public WorkflowTransactionOptions TransactionOptions { get { return _options; } }

        internal override void OnClosing(ActivityExecutionContext ctx) { ctx.Executor.PersistOnClose = true; }
    }
}

namespace System.Workflow.ComponentModel.Design
{
    /// <summary>Named by the activities' Designer attributes; no designer runs here.</summary>
    public class ActivityDesigner { }
}

namespace System.Workflow.ComponentModel.Compiler
{
    public enum ValidationOption { None, Optional, Required }
}

namespace System.Workflow.ComponentModel.Serialization
{
    public sealed class WorkflowMarkupSerializationException : Exception
    {
        public WorkflowMarkupSerializationException(string message) : base(message) { }
    }
}
