/* ********************************************************
 * ****  ОТМЕНА РУЧНОЙ МОДИФИКАЦИИ ФАЙЛА  *****************
 * ********************************************************
 * 
 * Данный файл был сгенерирован программой BpmBuilder.
 * Любые действия, выполненные вручную в ЭТОМ файле, могут
 * привести к некорректному выполнению действий, и будут автоматически
 * отменены.
 * 
 * Данный файл содержит в себе визуальную модель тела
 * программы Workflow. Для внесения изменений в данный файл
 * необходимо использовать интегрированный продукт BpmBuilder. 
 **/
namespace Briraria.Delo96.WF.Activities
{
	[global::System.ComponentModel.Designer(typeof(global::System.Workflow.ComponentModel.Design.ActivityDesigner), typeof(global::System.ComponentModel.Design.IDesigner))]
	partial class SendAllPrjVisaSignActivity
	{		
		#region Workflow Designer generated code

		#region Main Component Initialization

		/// <summary>
		/// This method is required for Visual Designer support.
		/// </summary>
		[global::System.Diagnostics.DebuggerNonUserCode]
		private void InitializeComponent()
		{
            this.CanModifyActivities = true;
            global::System.Workflow.ComponentModel.ActivityBind activitybind10 = new global::System.Workflow.ComponentModel.ActivityBind();
            global::System.Workflow.ComponentModel.ActivityBind activitybind11 = new global::System.Workflow.ComponentModel.ActivityBind();
            global::System.Workflow.ComponentModel.WorkflowParameterBinding workflowparameterbinding3 = new global::System.Workflow.ComponentModel.WorkflowParameterBinding();
            global::System.Workflow.Activities.CodeCondition codecondition3 = new global::System.Workflow.Activities.CodeCondition();
            global::System.Workflow.Activities.CodeCondition codecondition4 = new global::System.Workflow.Activities.CodeCondition();
            this.processFaultActivity1 = new global::Briraria.Delo96.WF.Activities.ProcessFaultActivity();
            this.SEND_PRJVISASIGN = new global::System.Workflow.Activities.CallExternalMethodActivity();
            this.FaultHandler_AllErrors = new global::System.Workflow.ComponentModel.FaultHandlerActivity();
            this.IfRepIsnsNotEmpty = new System.Workflow.Activities.IfElseBranchActivity();
            this.getEntityActivity1 = new global::Briraria.Delo96.WF.Activities.GetEntityActivity();
            this.FaultHandlers_SafeSequence = new global::System.Workflow.ComponentModel.FaultHandlersActivity();
            this.SetSucceeded = new global::System.Workflow.Activities.CodeActivity();
            this.CheckRepIsnsCount = new System.Workflow.Activities.IfElseActivity();
            this.ForEachRepDue = new System.Workflow.Activities.ReplicatorActivity();
            this.GetPrj = new global::Briraria.Delo96.WF.Activities.GetEntityActivity();
            this.SafeSequence = new global::System.Workflow.Activities.SequenceActivity();
            this.WhileNotSucceeded = new global::System.Workflow.Activities.WhileActivity();
            this.ResetSuccessFlag = new global::System.Workflow.Activities.CodeActivity();
            this.GetPrjRef = new global::System.Workflow.Activities.CodeActivity();
            // 
            // processFaultActivity1
            // 
            this.processFaultActivity1.Name = "processFaultActivity1";
            // 
            // SEND_PRJVISASIGN
            // 
            this.SEND_PRJVISASIGN.InterfaceType = typeof(Briraria.Delo.WF.IDeloApi);
            this.SEND_PRJVISASIGN.MethodName = "Execute";
            this.SEND_PRJVISASIGN.Name = "SEND_PRJVISASIGN";
            workflowparameterbinding3.ParameterName = "procName";
            workflowparameterbinding3.Value = "SEND_PRJVISASIGN";
            this.SEND_PRJVISASIGN.ParameterBindings.Add(workflowparameterbinding3);
            this.SEND_PRJVISASIGN.MethodInvoking += new System.EventHandler(this.SEND_PRJVISASIGN_MethodInvoking);
            // 
            // FaultHandler_AllErrors
            // 
            this.FaultHandler_AllErrors.Activities.Add(this.processFaultActivity1);
            this.FaultHandler_AllErrors.FaultType = typeof(global::System.Exception);
            this.FaultHandler_AllErrors.Name = "FaultHandler_AllErrors";
            // 
            // IfRepIsnsNotEmpty
            // 
            this.IfRepIsnsNotEmpty.Activities.Add(this.SEND_PRJVISASIGN);
            codecondition3.Condition += new System.EventHandler<global::System.Workflow.Activities.ConditionalEventArgs>(this.RepIsnsNotEmpty);
            this.IfRepIsnsNotEmpty.Condition = codecondition3;
            this.IfRepIsnsNotEmpty.Name = "IfRepIsnsNotEmpty";
            // 
            // getEntityActivity1
            // 
            this.getEntityActivity1.Entity = null;
            this.getEntityActivity1.EntityRef = null;
            this.getEntityActivity1.Name = "getEntityActivity1";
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
            // CheckRepIsnsCount
            // 
            this.CheckRepIsnsCount.Activities.Add(this.IfRepIsnsNotEmpty);
            this.CheckRepIsnsCount.Name = "CheckRepIsnsCount";
            // 
            // ForEachRepDue
            // 
            this.ForEachRepDue.Activities.Add(this.getEntityActivity1);
            this.ForEachRepDue.ExecutionType = System.Workflow.Activities.ExecutionType.Sequence;
            this.ForEachRepDue.Name = "ForEachRepDue";
            this.ForEachRepDue.ChildInitialized += new global::System.EventHandler<global::System.Workflow.Activities.ReplicatorChildEventArgs>(this.ForEachRepDue_ChildInitialized);
            this.ForEachRepDue.ChildCompleted += new global::System.EventHandler<global::System.Workflow.Activities.ReplicatorChildEventArgs>(this.ForEachRepDue_ChildCompleted);
            this.ForEachRepDue.Initialized += new System.EventHandler(this.ForEachRepDue_Initialized);
            // 
            // GetPrj
            // 
            activitybind10.Name = "SendAllPrjVisaSignActivity";
            activitybind10.Path = "_prj";
            activitybind11.Name = "SendAllPrjVisaSignActivity";
            activitybind11.Path = "_prjRef";
            this.GetPrj.Name = "GetPrj";
            this.GetPrj.SetBinding(global::Briraria.Delo96.WF.Activities.GetEntityActivity.EntityProperty, ((global::System.Workflow.ComponentModel.ActivityBind)(activitybind10)));
            this.GetPrj.SetBinding(global::Briraria.Delo96.WF.Activities.GetEntityActivity.EntityRefProperty, ((global::System.Workflow.ComponentModel.ActivityBind)(activitybind11)));
            // 
            // SafeSequence
            // 
            this.SafeSequence.Activities.Add(this.GetPrj);
            this.SafeSequence.Activities.Add(this.ForEachRepDue);
            this.SafeSequence.Activities.Add(this.CheckRepIsnsCount);
            this.SafeSequence.Activities.Add(this.SetSucceeded);
            this.SafeSequence.Activities.Add(this.FaultHandlers_SafeSequence);
            this.SafeSequence.Name = "SafeSequence";
            // 
            // WhileNotSucceeded
            // 
            this.WhileNotSucceeded.Activities.Add(this.SafeSequence);
            codecondition4.Condition += new System.EventHandler<global::System.Workflow.Activities.ConditionalEventArgs>(this.NotSucceeded);
            this.WhileNotSucceeded.Condition = codecondition4;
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
            // SendAllPrjVisaSignActivity
            // 
            this.Activities.Add(this.GetPrjRef);
            this.Activities.Add(this.ResetSuccessFlag);
            this.Activities.Add(this.WhileNotSucceeded);
            this.Name = "SendAllPrjVisaSignActivity";
            this.CanModifyActivities = false;

		}

		#endregion

        private global::Briraria.Delo96.WF.Activities.ProcessFaultActivity processFaultActivity1;

        private global::System.Workflow.Activities.CallExternalMethodActivity SEND_PRJVISASIGN;

        private global::System.Workflow.ComponentModel.FaultHandlerActivity FaultHandler_AllErrors;

        private global::System.Workflow.Activities.CodeActivity SetSucceeded;

        private global::Briraria.Delo96.WF.Activities.GetEntityActivity getEntityActivity1;

        private global::System.Workflow.Activities.ReplicatorActivity ForEachRepDue;

        private global::System.Workflow.Activities.CodeActivity GetPrjRef;

        private global::Briraria.Delo96.WF.Activities.GetEntityActivity GetPrj;

        private global::System.Workflow.Activities.IfElseBranchActivity IfRepIsnsNotEmpty;

        private global::System.Workflow.Activities.IfElseActivity CheckRepIsnsCount;

        private global::System.Workflow.ComponentModel.FaultHandlersActivity FaultHandlers_SafeSequence;

        private global::System.Workflow.Activities.SequenceActivity SafeSequence;

        private global::System.Workflow.Activities.WhileActivity WhileNotSucceeded;

        private global::System.Workflow.Activities.CodeActivity ResetSuccessFlag;





























		#endregion
    }
}
