namespace Briraria.Delo96.WF.Activities
{
    partial class WriteProtActivity
    {
        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.CanModifyActivities = true;
            System.Workflow.ComponentModel.WorkflowParameterBinding workflowparameterbinding1 = new System.Workflow.ComponentModel.WorkflowParameterBinding();
            System.Workflow.Activities.CodeCondition codecondition1 = new System.Workflow.Activities.CodeCondition();
            this.processFaultActivity1 = new Briraria.Delo96.WF.Activities.ProcessFaultActivity();
            this.FaultHandler_AllErrors = new System.Workflow.ComponentModel.FaultHandlerActivity();
            this.FaultHandlers_SafeSequence = new System.Workflow.ComponentModel.FaultHandlersActivity();
            this.SetSucceeded = new System.Workflow.Activities.CodeActivity();
            this.WRITE_PROT = new System.Workflow.Activities.CallExternalMethodActivity();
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
            // WRITE_PROT
            // 
            this.WRITE_PROT.InterfaceType = typeof(Briraria.Delo.WF.IDeloApi);
            this.WRITE_PROT.MethodName = "Execute";
            this.WRITE_PROT.Name = "WRITE_PROT";
            workflowparameterbinding1.ParameterName = "procName";
            workflowparameterbinding1.Value = "WRITE_PROT";
            this.WRITE_PROT.ParameterBindings.Add(workflowparameterbinding1);
            this.WRITE_PROT.MethodInvoking += new System.EventHandler(this.WRITE_PROT_MethodInvoking);
            // 
            // SafeSequence
            // 
            this.SafeSequence.Activities.Add(this.WRITE_PROT);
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
            // WriteProtActivity
            // 
            this.Activities.Add(this.ResetSuccessFlag);
            this.Activities.Add(this.WhileNotSucceeded);
            this.Name = "WriteProtActivity";
            this.CanModifyActivities = false;

        }

        #endregion

        private Briraria.Delo96.WF.Activities.ProcessFaultActivity processFaultActivity1;

        private System.Workflow.ComponentModel.FaultHandlerActivity FaultHandler_AllErrors;

        private System.Workflow.ComponentModel.FaultHandlersActivity FaultHandlers_SafeSequence;

        private System.Workflow.Activities.CodeActivity SetSucceeded;

        private System.Workflow.Activities.CallExternalMethodActivity WRITE_PROT;

        private System.Workflow.Activities.SequenceActivity SafeSequence;

        private System.Workflow.Activities.WhileActivity WhileNotSucceeded;

        private System.Workflow.Activities.CodeActivity ResetSuccessFlag;
    }
}
