namespace Briraria.Delo96.WF.Activities {
    using System;
    using System.ComponentModel;
    using System.ComponentModel.Design;
    using System.Workflow.ComponentModel.Compiler;
    using System.Workflow.ComponentModel.Serialization;
    using System.Workflow.ComponentModel;
    using System.Workflow.ComponentModel.Design;
    using System.Workflow.Runtime;
    using System.Workflow.Activities;
    using System.Workflow.Activities.Rules;

    // NOTE: During the builds development cycle, if you change the markup, the resulting change may not appear in the designer until after the next successful build. After a successful build, the updated markup is reloaded and changes to the workflow will be rendered to the designer.
    [System.ComponentModel.Designer(typeof(System.Workflow.ComponentModel.Design.ActivityDesigner), typeof(System.ComponentModel.Design.IDesigner))]
    public partial class WaitForEntityChangeActivity {
        #region Designer generated code
        
        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent() {
            this.CanModifyActivities = true;
            System.Workflow.ComponentModel.ActivityBind activitybind1 = new System.Workflow.ComponentModel.ActivityBind();
            System.Workflow.Runtime.CorrelationToken correlationtoken2 = new System.Workflow.Runtime.CorrelationToken();
            System.Workflow.Runtime.CorrelationToken correlationtoken1 = new System.Workflow.Runtime.CorrelationToken();
            System.Workflow.Activities.CodeCondition codecondition1 = new System.Workflow.Activities.CodeCondition();
            System.Workflow.ComponentModel.ActivityBind activitybind3 = new System.Workflow.ComponentModel.ActivityBind();
            System.Workflow.ComponentModel.WorkflowParameterBinding workflowparameterbinding2 = new System.Workflow.ComponentModel.WorkflowParameterBinding();
            System.Workflow.ComponentModel.ActivityBind activitybind2 = new System.Workflow.ComponentModel.ActivityBind();
            System.Workflow.ComponentModel.WorkflowParameterBinding workflowparameterbinding1 = new System.Workflow.ComponentModel.WorkflowParameterBinding();
            this.delayActivity1 = new System.Workflow.Activities.DelayActivity();
            this.ObjectChanged1 = new System.Workflow.Activities.HandleExternalEventActivity();
            this.eventDrivenActivity2 = new System.Workflow.Activities.EventDrivenActivity();
            this.eventDrivenActivity1 = new System.Workflow.Activities.EventDrivenActivity();
            this.ObjectChanged2 = new System.Workflow.Activities.HandleExternalEventActivity();
            this.listenActivity1 = new System.Workflow.Activities.ListenActivity();
            this.ElseTimeoutEmpty = new System.Workflow.Activities.IfElseBranchActivity();
            this.IfTimeoutNotEmpty = new System.Workflow.Activities.IfElseBranchActivity();
            this.Unsubscribe = new System.Workflow.Activities.CallExternalMethodActivity();
            this.PersistState = new System.Workflow.ComponentModel.TransactionScopeActivity();
            this.CheckTimeout = new System.Workflow.Activities.IfElseActivity();
            this.Subscribe = new System.Workflow.Activities.CallExternalMethodActivity();
            // 
            // delayActivity1
            // 
            this.delayActivity1.Name = "delayActivity1";
            activitybind1.Name = "WaitForEntityChangeActivity";
            activitybind1.Path = "TimeoutDuration";
            this.delayActivity1.SetBinding(System.Workflow.Activities.DelayActivity.TimeoutDurationProperty, ((System.Workflow.ComponentModel.ActivityBind)(activitybind1)));
            // 
            // correlationtoken2
            // 
            correlationtoken2.Name = "C1";
            correlationtoken2.OwnerActivityName = "WaitForEntityChangeActivity";
            // 
            // ObjectChanged1
            // 
            this.ObjectChanged1.CorrelationToken = correlationtoken2;
            this.ObjectChanged1.EventName = "ObjectChanged";
            this.ObjectChanged1.InterfaceType = typeof(Briraria.Delo.WF.IDeloEvents);
            this.ObjectChanged1.Name = "ObjectChanged1";
            // 
            // eventDrivenActivity2
            // 
            this.eventDrivenActivity2.Activities.Add(this.delayActivity1);
            this.eventDrivenActivity2.Name = "eventDrivenActivity2";
            // 
            // eventDrivenActivity1
            // 
            this.eventDrivenActivity1.Activities.Add(this.ObjectChanged1);
            this.eventDrivenActivity1.Name = "eventDrivenActivity1";
            // 
            // correlationtoken1
            // 
            correlationtoken1.Name = "C1";
            correlationtoken1.OwnerActivityName = "WaitForEntityChangeActivity";
            // 
            // ObjectChanged2
            // 
            this.ObjectChanged2.CorrelationToken = correlationtoken1;
            this.ObjectChanged2.EventName = "ObjectChanged";
            this.ObjectChanged2.InterfaceType = typeof(Briraria.Delo.WF.IDeloEvents);
            this.ObjectChanged2.Name = "ObjectChanged2";
            // 
            // listenActivity1
            // 
            this.listenActivity1.Activities.Add(this.eventDrivenActivity1);
            this.listenActivity1.Activities.Add(this.eventDrivenActivity2);
            this.listenActivity1.Name = "listenActivity1";
            // 
            // ElseTimeoutEmpty
            // 
            this.ElseTimeoutEmpty.Activities.Add(this.ObjectChanged2);
            this.ElseTimeoutEmpty.Name = "ElseTimeoutEmpty";
            // 
            // IfTimeoutNotEmpty
            // 
            this.IfTimeoutNotEmpty.Activities.Add(this.listenActivity1);
            codecondition1.Condition += new System.EventHandler<System.Workflow.Activities.ConditionalEventArgs>(this.IsTimeoutNotEmpty);
            this.IfTimeoutNotEmpty.Condition = codecondition1;
            this.IfTimeoutNotEmpty.Name = "IfTimeoutNotEmpty";
            // 
            // Unsubscribe
            // 
            this.Unsubscribe.CorrelationToken = correlationtoken2;
            this.Unsubscribe.InterfaceType = typeof(Briraria.Delo.WF.IDeloEvents);
            this.Unsubscribe.MethodName = "Unsubscribe";
            this.Unsubscribe.Name = "Unsubscribe";
            activitybind3.Name = "WaitForEntityChangeActivity";
            activitybind3.Path = "subscriptionId";
            workflowparameterbinding2.ParameterName = "subscriptionId";
            workflowparameterbinding2.SetBinding(System.Workflow.ComponentModel.WorkflowParameterBinding.ValueProperty, ((System.Workflow.ComponentModel.ActivityBind)(activitybind3)));
            this.Unsubscribe.ParameterBindings.Add(workflowparameterbinding2);
            // 
            // PersistState
            // 
            this.PersistState.Name = "PersistState";
            this.PersistState.TransactionOptions.IsolationLevel = System.Transactions.IsolationLevel.Serializable;
            // 
            // CheckTimeout
            // 
            this.CheckTimeout.Activities.Add(this.IfTimeoutNotEmpty);
            this.CheckTimeout.Activities.Add(this.ElseTimeoutEmpty);
            this.CheckTimeout.Name = "CheckTimeout";
            // 
            // Subscribe
            // 
            this.Subscribe.CorrelationToken = correlationtoken2;
            this.Subscribe.InterfaceType = typeof(Briraria.Delo.WF.IDeloEvents);
            this.Subscribe.MethodName = "Subscribe";
            this.Subscribe.Name = "Subscribe";
            activitybind2.Name = "WaitForEntityChangeActivity";
            activitybind2.Path = "Entity";
            workflowparameterbinding1.ParameterName = "entity";
            workflowparameterbinding1.SetBinding(System.Workflow.ComponentModel.WorkflowParameterBinding.ValueProperty, ((System.Workflow.ComponentModel.ActivityBind)(activitybind2)));
            this.Subscribe.ParameterBindings.Add(workflowparameterbinding1);
            this.Subscribe.MethodInvoking += new System.EventHandler(this.Subscribe_MethodInvoking);
            // 
            // WaitForEntityChangeActivity
            // 
            this.Activities.Add(this.Subscribe);
            this.Activities.Add(this.CheckTimeout);
            this.Activities.Add(this.PersistState);
            this.Activities.Add(this.Unsubscribe);
            this.Name = "WaitForEntityChangeActivity";
            this.CanModifyActivities = false;

        }

        #endregion

        private CallExternalMethodActivity Subscribe;

        private TransactionScopeActivity PersistState;

        private IfElseActivity CheckTimeout;

        private IfElseBranchActivity ElseTimeoutEmpty;

        private IfElseBranchActivity IfTimeoutNotEmpty;

        private ListenActivity listenActivity1;

        private EventDrivenActivity eventDrivenActivity1;

        private EventDrivenActivity eventDrivenActivity2;

        private HandleExternalEventActivity ObjectChanged1;

        private HandleExternalEventActivity ObjectChanged2;

        private DelayActivity delayActivity1;

        private CallExternalMethodActivity Unsubscribe;
    }
}
