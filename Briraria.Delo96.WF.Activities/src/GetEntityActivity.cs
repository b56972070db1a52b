/*
 * Loads one entity through the external IDeloApi.Load method, passing EntityRef as the entityRef
 * argument and writing the return value into Entity through the bindings set in
 * InitializeComponent. The flag is cleared first. A while loop then repeats the guarded sequence
 * of the call and SetSucceeded for as long as NotSucceeded reports no success. Any Exception
 * thrown there goes to ProcessFaultActivity; if that handler completes, success stays false and
 * Load is called again, with no retry limit here.
 */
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

using Briraria.Delo.Common;
using Briraria.Delo96.Api;

namespace Briraria.Delo96.WF.Activities
{
	[Designer(typeof(ActivityDesigner), typeof(IDesigner))]
	public class GetEntityActivity : SequenceActivity
	{
        /// <summary>
        /// Supplies the reference to load and is read by the Load call's entityRef binding;
        /// SendPrjRegActivity binds it to its own field.
        /// </summary>
        public static readonly DependencyProperty EntityRefProperty
            = DependencyProperty.Register("EntityRef", typeof(EntityBaseRef), typeof(GetEntityActivity));

        public EntityBaseRef EntityRef
        {
            get { return (EntityBaseRef)base.GetValue(GetEntityActivity.EntityRefProperty); }
            set { base.SetValue(GetEntityActivity.EntityRefProperty, value); }
        }

        /// <summary>
        /// Receives the Load return value through the (ReturnValue) binding, so it is written only
        /// by a call that returns without faulting.
        /// </summary>
        public static readonly DependencyProperty EntityProperty
            = DependencyProperty.Register("Entity", typeof(EntityBase), typeof(GetEntityActivity));

        public EntityBase Entity
        {
            get { return (EntityBase)base.GetValue(GetEntityActivity.EntityProperty); }
            set { base.SetValue(GetEntityActivity.EntityProperty, value); }
        }

        bool success;

        private CodeActivity SetSucceeded;
        private ProcessFaultActivity processFaultActivity1;
        private FaultHandlerActivity FaultHandler_AllErrors;
        private FaultHandlersActivity FaultHandlers_SafeSequence;
        private CallExternalMethodActivity callLoad;
        private SequenceActivity SafeSequence;
        private WhileActivity WhileNotSucceeded;
        private CodeActivity ResetSuccessFlag;

        public GetEntityActivity()
        {
            InitializeComponent();
        }

        #region Designer generated code

        /// <summary>
        /// This method is required for Visual Designer support - do not modify
        /// the contents with the code editor.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.CanModifyActivities = true;
            System.Workflow.ComponentModel.ActivityBind activitybind1 = new System.Workflow.ComponentModel.ActivityBind();
            System.Workflow.ComponentModel.WorkflowParameterBinding workflowparameterbinding1 = new System.Workflow.ComponentModel.WorkflowParameterBinding();
            System.Workflow.ComponentModel.ActivityBind activitybind2 = new System.Workflow.ComponentModel.ActivityBind();
            System.Workflow.ComponentModel.WorkflowParameterBinding workflowparameterbinding2 = new System.Workflow.ComponentModel.WorkflowParameterBinding();
            System.Workflow.Activities.CodeCondition codecondition1 = new System.Workflow.Activities.CodeCondition();
            this.processFaultActivity1 = new Briraria.Delo96.WF.Activities.ProcessFaultActivity();
            this.FaultHandler_AllErrors = new System.Workflow.ComponentModel.FaultHandlerActivity();
            this.FaultHandlers_SafeSequence = new System.Workflow.ComponentModel.FaultHandlersActivity();
            this.SetSucceeded = new System.Workflow.Activities.CodeActivity();
            this.callLoad = new System.Workflow.Activities.CallExternalMethodActivity();
            this.SafeSequence = new System.Workflow.Activities.SequenceActivity();
            this.WhileNotSucceeded = new System.Workflow.Activities.WhileActivity();
            this.ResetSuccessFlag = new System.Workflow.Activities.CodeActivity();
            // 
            // processFaultActivity1
            // 
            this.processFaultActivity1.Name = "processFaultActivity1";
            // 
            // FaultHandler_AllErrors
            // 
            this.FaultHandler_AllErrors.Activities.Add(this.processFaultActivity1);
            this.FaultHandler_AllErrors.FaultType = typeof(System.Exception);
            this.FaultHandler_AllErrors.Name = "FaultHandler_AllErrors";
            // 
            // FaultHandlers_SafeSequence
            // 
            this.FaultHandlers_SafeSequence.Activities.Add(this.FaultHandler_AllErrors);
            this.FaultHandlers_SafeSequence.Name = "FaultHandlers_SafeSequence";
            // 
            // SetSucceeded
            // 
            this.SetSucceeded.Name = "SetSucceeded";
            this.SetSucceeded.ExecuteCode += new System.EventHandler(this.SetSucceeded_ExecuteCode);
            // 
            // callLoad
            // 
            this.callLoad.InterfaceType = typeof(Briraria.Delo.WF.IDeloApi);
            this.callLoad.MethodName = "Load";
            this.callLoad.Name = "callLoad";
            activitybind1.Name = "GetEntityActivity";
            activitybind1.Path = "Entity";
            workflowparameterbinding1.ParameterName = "(ReturnValue)";
            workflowparameterbinding1.SetBinding(System.Workflow.ComponentModel.WorkflowParameterBinding.ValueProperty, activitybind1);
            activitybind2.Name = "GetEntityActivity";
            activitybind2.Path = "EntityRef";
            workflowparameterbinding2.ParameterName = "entityRef";
            workflowparameterbinding2.SetBinding(System.Workflow.ComponentModel.WorkflowParameterBinding.ValueProperty, activitybind2);
            this.callLoad.ParameterBindings.Add(workflowparameterbinding1);
            this.callLoad.ParameterBindings.Add(workflowparameterbinding2);
            // 
            // SafeSequence
            // 
            this.SafeSequence.Activities.Add(this.callLoad);
            this.SafeSequence.Activities.Add(this.SetSucceeded);
            this.SafeSequence.Activities.Add(this.FaultHandlers_SafeSequence);
            this.SafeSequence.Name = "SafeSequence";
            // 
            // WhileNotSucceeded
            // 
            this.WhileNotSucceeded.Activities.Add(this.SafeSequence);
            codecondition1.Condition += new System.EventHandler<System.Workflow.Activities.ConditionalEventArgs>(this.NotSucceeded);
            this.WhileNotSucceeded.Condition = codecondition1;
            this.WhileNotSucceeded.Name = "WhileNotSucceeded";
            // 
            // ResetSuccessFlag
            // 
            this.ResetSuccessFlag.Name = "ResetSuccessFlag";
            this.ResetSuccessFlag.ExecuteCode += new System.EventHandler(this.ResetSuccessFlag_ExecuteCode);
            // 
            // GetEntityActivity
            // 
            this.Activities.Add(this.ResetSuccessFlag);
            this.Activities.Add(this.WhileNotSucceeded);
            this.Name = "GetEntityActivity";
            this.CanModifyActivities = false;

        }

        #endregion

        private void ResetSuccessFlag_ExecuteCode(object sender, EventArgs e)
        {
            success = false;
        }

        private void NotSucceeded(object sender, ConditionalEventArgs e)
        {
            e.Result = !success;
        }

        /// <summary>
        /// Reached only when Load returned without throwing, because it follows the call in the
        /// same sequence.
        /// </summary>
        private void SetSucceeded_ExecuteCode(object sender, EventArgs e)
        {
            success = true;
        }
	}
}
