namespace Briraria.Delo96.WF.Activities
{
    partial class AddPrjVisaSignActivity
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
            System.Workflow.ComponentModel.ActivityBind activitybind1 = new System.Workflow.ComponentModel.ActivityBind();
            System.Workflow.ComponentModel.ActivityBind activitybind2 = new System.Workflow.ComponentModel.ActivityBind();
            System.Workflow.Activities.CodeCondition codecondition1 = new System.Workflow.Activities.CodeCondition();
            System.Workflow.ComponentModel.ActivityBind activitybind3 = new System.Workflow.ComponentModel.ActivityBind();
            System.Workflow.ComponentModel.ActivityBind activitybind4 = new System.Workflow.ComponentModel.ActivityBind();
            System.Workflow.Activities.CodeCondition codecondition2 = new System.Workflow.Activities.CodeCondition();
            this.processFaultActivity1 = new ProcessFaultActivity();
            this.ADD_PRJVISASIGN = new System.Workflow.Activities.CallExternalMethodActivity();
            this.GetPersonEntity = new GetEntityActivity();
            this.CreatePersonRef = new System.Workflow.Activities.CodeActivity();
            this.FaultHandler_AllErrors = new System.Workflow.ComponentModel.FaultHandlerActivity();
            this.IfNotPersonExists = new System.Workflow.Activities.IfElseBranchActivity();
            this.FaultHandlers_SafeSequence = new System.Workflow.ComponentModel.FaultHandlersActivity();
            this.SetSucceeded = new System.Workflow.Activities.CodeActivity();
            this.CheckPersonExists = new System.Workflow.Activities.IfElseActivity();
            this.GetPrjEntity = new GetEntityActivity();
            this.SafeSequence = new System.Workflow.Activities.SequenceActivity();
            this.WhileNotSucceeded = new System.Workflow.Activities.WhileActivity();
            this.ResetSuccessFlag = new System.Workflow.Activities.CodeActivity();
            // 
            // processFaultActivity1
            // 
            this.processFaultActivity1.Name = "processFaultActivity1";
            // 
            // ADD_PRJVISASIGN
            // 
            this.ADD_PRJVISASIGN.InterfaceType = typeof(Briraria.Delo.WF.IDeloApi);
            this.ADD_PRJVISASIGN.MethodName = "Execute";
            this.ADD_PRJVISASIGN.Name = "ADD_PRJVISASIGN";
            workflowparameterbinding1.ParameterName = "procName";
            workflowparameterbinding1.Value = "ADD_PRJVISASIGN";
            this.ADD_PRJVISASIGN.ParameterBindings.Add(workflowparameterbinding1);
            this.ADD_PRJVISASIGN.MethodInvoking += new System.EventHandler(this.ADD_PRJVISASIGN_MethodInvoking);
            // 
            // GetPersonEntity
            // 
            activitybind1.Name = "AddPrjVisaSignActivity";
            activitybind1.Path = "Person";
            activitybind2.Name = "AddPrjVisaSignActivity";
            activitybind2.Path = "PersonRef";
            this.GetPersonEntity.Name = "GetPersonEntity";
            this.GetPersonEntity.SetBinding(GetEntityActivity.EntityProperty, ((System.Workflow.ComponentModel.ActivityBind)(activitybind1)));
            this.GetPersonEntity.SetBinding(GetEntityActivity.EntityRefProperty, ((System.Workflow.ComponentModel.ActivityBind)(activitybind2)));
            // 
            // CreatePersonRef
            // 
            this.CreatePersonRef.Name = "CreatePersonRef";
            this.CreatePersonRef.ExecuteCode += new System.EventHandler(this.CreatePersonRef_ExecuteCode);
            // 
            // FaultHandler_AllErrors
            // 
            this.FaultHandler_AllErrors.Activities.Add(this.processFaultActivity1);
            this.FaultHandler_AllErrors.FaultType = typeof(System.Exception);
            this.FaultHandler_AllErrors.Name = "FaultHandler_AllErrors";
            // 
            // IfNotPersonExists
            // 
            this.IfNotPersonExists.Activities.Add(this.CreatePersonRef);
            this.IfNotPersonExists.Activities.Add(this.GetPersonEntity);
            this.IfNotPersonExists.Activities.Add(this.ADD_PRJVISASIGN);
            codecondition1.Condition += new System.EventHandler<System.Workflow.Activities.ConditionalEventArgs>(this.IsNotPersonExists);
            this.IfNotPersonExists.Condition = codecondition1;
            this.IfNotPersonExists.Name = "IfNotPersonExists";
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
            // CheckPersonExists
            // 
            this.CheckPersonExists.Activities.Add(this.IfNotPersonExists);
            this.CheckPersonExists.Name = "CheckPersonExists";
            // 
            // GetPrjEntity
            // 
            activitybind3.Name = "AddPrjVisaSignActivity";
            activitybind3.Path = "Prj";
            activitybind4.Name = "AddPrjVisaSignActivity";
            activitybind4.Path = "PrjRef";
            this.GetPrjEntity.Name = "GetPrjEntity";
            this.GetPrjEntity.SetBinding(GetEntityActivity.EntityRefProperty, ((System.Workflow.ComponentModel.ActivityBind)(activitybind4)));
            this.GetPrjEntity.SetBinding(GetEntityActivity.EntityProperty, ((System.Workflow.ComponentModel.ActivityBind)(activitybind3)));
            // 
            // SafeSequence
            // 
            this.SafeSequence.Activities.Add(this.GetPrjEntity);
            this.SafeSequence.Activities.Add(this.CheckPersonExists);
            this.SafeSequence.Activities.Add(this.SetSucceeded);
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
            // AddPrjVisaSignActivity
            // 
            this.Activities.Add(this.ResetSuccessFlag);
            this.Activities.Add(this.WhileNotSucceeded);
            this.Name = "AddPrjVisaSignActivity";
            this.CanModifyActivities = false;

        }

        #endregion

        private System.Workflow.Activities.CallExternalMethodActivity ADD_PRJVISASIGN;
        private GetEntityActivity GetPrjEntity;
        private GetEntityActivity GetPersonEntity;
        private System.Workflow.Activities.CodeActivity CreatePersonRef;
        private System.Workflow.Activities.IfElseBranchActivity IfNotPersonExists;
        private System.Workflow.Activities.IfElseActivity CheckPersonExists;
        private ProcessFaultActivity processFaultActivity1;
        private System.Workflow.ComponentModel.FaultHandlerActivity FaultHandler_AllErrors;
        private System.Workflow.ComponentModel.FaultHandlersActivity FaultHandlers_SafeSequence;
        private System.Workflow.Activities.CodeActivity SetSucceeded;
        private System.Workflow.Activities.SequenceActivity SafeSequence;
        private System.Workflow.Activities.WhileActivity WhileNotSucceeded;
        private System.Workflow.Activities.CodeActivity ResetSuccessFlag;
    }
}
