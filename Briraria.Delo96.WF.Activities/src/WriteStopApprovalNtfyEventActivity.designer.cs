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
    public partial class WriteStopApprovalNtfyEventActivity {
        #region Designer generated code
        
        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent() {
            this.CanModifyActivities = true;
            System.Workflow.ComponentModel.WorkflowParameterBinding workflowparameterbinding2 = new System.Workflow.ComponentModel.WorkflowParameterBinding();
            System.Workflow.Activities.CodeCondition codecondition1 = new System.Workflow.Activities.CodeCondition();
            this.processFaultActivity1 = new Briraria.Delo96.WF.Activities.ProcessFaultActivity();
            this.FaultHandler_AllErrors = new System.Workflow.ComponentModel.FaultHandlerActivity();
            this.FaultHandlers_SafeSequence = new System.Workflow.ComponentModel.FaultHandlersActivity();
            this.SetSucceeded = new System.Workflow.Activities.CodeActivity();
            this.NTFY_ADD_EVENT = new System.Workflow.Activities.CallExternalMethodActivity();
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
            // NTFY_ADD_EVENT
            // 
            this.NTFY_ADD_EVENT.InterfaceType = typeof(Briraria.Delo.WF.IDeloApi);
            this.NTFY_ADD_EVENT.MethodName = "Execute";
            this.NTFY_ADD_EVENT.Name = "NTFY_ADD_EVENT";
            workflowparameterbinding2.ParameterName = "procName";
            workflowparameterbinding2.Value = "NTFY_ADD_EVENT";
            this.NTFY_ADD_EVENT.ParameterBindings.Add(workflowparameterbinding2);
            this.NTFY_ADD_EVENT.MethodInvoking += new System.EventHandler(this.NTFY_ADD_EVENT_MethodInvoking);
            // 
            // SafeSequence
            // 
            this.SafeSequence.Activities.Add(this.NTFY_ADD_EVENT);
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
            // WriteStopApprovalNtfyEventActivity
            // 
            this.Activities.Add(this.ResetSuccessFlag);
            this.Activities.Add(this.WhileNotSucceeded);
            this.Name = "WriteStopApprovalNtfyEventActivity";
            this.CanModifyActivities = false;

        }

        #endregion

        private CallExternalMethodActivity NTFY_ADD_EVENT;

        private SequenceActivity SafeSequence;

        private ProcessFaultActivity processFaultActivity1;

        private FaultHandlerActivity FaultHandler_AllErrors;

        private FaultHandlersActivity FaultHandlers_SafeSequence;

        private CodeActivity SetSucceeded;

        private WhileActivity WhileNotSucceeded;

        private CodeActivity ResetSuccessFlag;
    }
}
