namespace Briraria.Delo96.WF.Activities
{
    partial class RecallAllPrjVisaSignActivity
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
            System.Workflow.ComponentModel.ActivityBind activitybind1 = new System.Workflow.ComponentModel.ActivityBind();
            System.Workflow.ComponentModel.ActivityBind activitybind2 = new System.Workflow.ComponentModel.ActivityBind();
            System.Workflow.Activities.CodeCondition codecondition2 = new System.Workflow.Activities.CodeCondition();
            this.processFaultActivity1 = new Briraria.Delo96.WF.Activities.ProcessFaultActivity();
            this.SetSucceeded = new System.Workflow.Activities.CodeActivity();
            this.RECALL_PRJVS = new System.Workflow.Activities.CallExternalMethodActivity();
            this.FaultHandler_AllErrors = new System.Workflow.ComponentModel.FaultHandlerActivity();
            this.ElseNoMoreRepIsn = new System.Workflow.Activities.IfElseBranchActivity();
            this.IfRepIsnExists = new System.Workflow.Activities.IfElseBranchActivity();
            this.FaultHandlers_SafeSequence = new System.Workflow.ComponentModel.FaultHandlersActivity();
            this.CheckRepIsnExists = new System.Workflow.Activities.IfElseActivity();
            this.GetRepIsn = new System.Workflow.Activities.CodeActivity();
            this.GetPrj = new Briraria.Delo96.WF.Activities.GetEntityActivity();
            this.SafeSequence = new System.Workflow.Activities.SequenceActivity();
            this.WhileNotSucceeded = new System.Workflow.Activities.WhileActivity();
            this.ResetSuccessFlag = new System.Workflow.Activities.CodeActivity();
            this.GetPrjRef = new System.Workflow.Activities.CodeActivity();
            // 
            // processFaultActivity1
            // 
            this.processFaultActivity1.Name = "processFaultActivity1";
            // 
            // SetSucceeded
            // 
            this.SetSucceeded.Name = "SetSucceeded";
            this.SetSucceeded.ExecuteCode += new System.EventHandler(this.SetSucceeded_ExecuteCode);
            // 
            // RECALL_PRJVS
            // 
            this.RECALL_PRJVS.InterfaceType = typeof(Briraria.Delo.WF.IDeloApi);
            this.RECALL_PRJVS.MethodName = "Execute";
            this.RECALL_PRJVS.Name = "RECALL_PRJVS";
            workflowparameterbinding1.ParameterName = "procName";
            workflowparameterbinding1.Value = "RECALL_PRJVS";
            this.RECALL_PRJVS.ParameterBindings.Add(workflowparameterbinding1);
            this.RECALL_PRJVS.MethodInvoking += new System.EventHandler(this.RECALL_PRJVS_MethodInvoking);
            // 
            // FaultHandler_AllErrors
            // 
            this.FaultHandler_AllErrors.Activities.Add(this.processFaultActivity1);
            this.FaultHandler_AllErrors.FaultType = typeof(System.Exception);
            this.FaultHandler_AllErrors.Name = "FaultHandler_AllErrors";
            // 
            // ElseNoMoreRepIsn
            // 
            this.ElseNoMoreRepIsn.Activities.Add(this.SetSucceeded);
            this.ElseNoMoreRepIsn.Name = "ElseNoMoreRepIsn";
            // 
            // IfRepIsnExists
            // 
            this.IfRepIsnExists.Activities.Add(this.RECALL_PRJVS);
            codecondition1.Condition += new System.EventHandler<System.Workflow.Activities.ConditionalEventArgs>(this.RepIsnExists);
            this.IfRepIsnExists.Condition = codecondition1;
            this.IfRepIsnExists.Name = "IfRepIsnExists";
            // 
            // FaultHandlers_SafeSequence
            // 
            this.FaultHandlers_SafeSequence.Activities.Add(this.FaultHandler_AllErrors);
            this.FaultHandlers_SafeSequence.Name = "FaultHandlers_SafeSequence";
            // 
            // CheckRepIsnExists
            // 
            this.CheckRepIsnExists.Activities.Add(this.IfRepIsnExists);
            this.CheckRepIsnExists.Activities.Add(this.ElseNoMoreRepIsn);
            this.CheckRepIsnExists.Name = "CheckRepIsnExists";
            // 
            // GetRepIsn
            // 
            this.GetRepIsn.Name = "GetRepIsn";
            this.GetRepIsn.ExecuteCode += new System.EventHandler(this.GetRepIsn_ExecuteCode);
            // 
            // GetPrj
            // 
            activitybind1.Name = "RecallAllPrjVisaSignActivity";
            activitybind1.Path = "_prj";
            activitybind2.Name = "RecallAllPrjVisaSignActivity";
            activitybind2.Path = "_prjRef";
            this.GetPrj.Name = "GetPrj";
            this.GetPrj.SetBinding(Briraria.Delo96.WF.Activities.GetEntityActivity.EntityProperty, activitybind1);
            this.GetPrj.SetBinding(Briraria.Delo96.WF.Activities.GetEntityActivity.EntityRefProperty, activitybind2);
            // 
            // SafeSequence
            // 
            this.SafeSequence.Activities.Add(this.GetPrj);
            this.SafeSequence.Activities.Add(this.GetRepIsn);
            this.SafeSequence.Activities.Add(this.CheckRepIsnExists);
            this.SafeSequence.Activities.Add(this.FaultHandlers_SafeSequence);
            this.SafeSequence.Name = "SafeSequence";
            // 
            // WhileNotSucceeded
            // 
            this.WhileNotSucceeded.Activities.Add(this.SafeSequence);
            codecondition2.Condition += new System.EventHandler<System.Workflow.Activities.ConditionalEventArgs>(this.NotSucceeded);
            this.WhileNotSucceeded.Condition = codecondition2;
            this.WhileNotSucceeded.Name = "WhileNotSucceeded";
            // 
            // ResetSuccessFlag
            // 
            this.ResetSuccessFlag.Name = "ResetSuccessFlag";
            this.ResetSuccessFlag.ExecuteCode += new System.EventHandler(this.ResetSuccessFlag_ExecuteCode);
            // 
            // GetPrjRef
            // 
            this.GetPrjRef.Name = "GetPrjRef";
            this.GetPrjRef.ExecuteCode += new System.EventHandler(this.GetPrjRef_ExecuteCode);
            // 
            // RecallAllPrjVisaSignActivity
            // 
            this.Activities.Add(this.GetPrjRef);
            this.Activities.Add(this.ResetSuccessFlag);
            this.Activities.Add(this.WhileNotSucceeded);
            this.Name = "RecallAllPrjVisaSignActivity";
            this.CanModifyActivities = false;

        }

        #endregion

        private Briraria.Delo96.WF.Activities.ProcessFaultActivity processFaultActivity1;

        private System.Workflow.Activities.CodeActivity SetSucceeded;

        private System.Workflow.Activities.CallExternalMethodActivity RECALL_PRJVS;

        private System.Workflow.ComponentModel.FaultHandlerActivity FaultHandler_AllErrors;

        private System.Workflow.Activities.IfElseBranchActivity ElseNoMoreRepIsn;

        private System.Workflow.Activities.IfElseBranchActivity IfRepIsnExists;

        private System.Workflow.ComponentModel.FaultHandlersActivity FaultHandlers_SafeSequence;

        private System.Workflow.Activities.IfElseActivity CheckRepIsnExists;

        private System.Workflow.Activities.CodeActivity GetRepIsn;

        private Briraria.Delo96.WF.Activities.GetEntityActivity GetPrj;

        private System.Workflow.Activities.SequenceActivity SafeSequence;

        private System.Workflow.Activities.WhileActivity WhileNotSucceeded;

        private System.Workflow.Activities.CodeActivity ResetSuccessFlag;

        private System.Workflow.Activities.CodeActivity GetPrjRef;
    }
}
