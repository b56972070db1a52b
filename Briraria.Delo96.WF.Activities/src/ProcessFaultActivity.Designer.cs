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
	partial class ProcessFaultActivity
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
            global::System.Workflow.ComponentModel.ActivityBind activitybind6 = new global::System.Workflow.ComponentModel.ActivityBind();
            global::System.Workflow.Activities.CodeCondition codecondition2 = new global::System.Workflow.Activities.CodeCondition();
            this.Suspend = new global::System.Workflow.ComponentModel.SuspendActivity();
            this.GetErrorMessage = new global::System.Workflow.Activities.CodeActivity();
            this.Delay = new global::System.Workflow.Activities.DelayActivity();
            this.Else = new System.Workflow.Activities.IfElseBranchActivity();
            this.IfRetriableError = new System.Workflow.Activities.IfElseBranchActivity();
            this.CheckFaultData = new System.Workflow.Activities.IfElseActivity();
            this.GetFault = new global::System.Workflow.Activities.CodeActivity();
            // 
            // Suspend
            // 
            activitybind6.Name = "ProcessFaultActivity";
            activitybind6.Path = "Error";
            this.Suspend.Name = "Suspend";
            this.Suspend.SetBinding(global::System.Workflow.ComponentModel.SuspendActivity.ErrorProperty, ((global::System.Workflow.ComponentModel.ActivityBind)(activitybind6)));
            // 
            // GetErrorMessage
            // 
            this.GetErrorMessage.Name = "GetErrorMessage";
            this.GetErrorMessage.ExecuteCode += new System.EventHandler(this.GetErrorMessage_ExecuteCode);
            // 
            // Delay
            // 
            this.Delay.Name = "Delay";
            this.Delay.TimeoutDuration = System.TimeSpan.Parse("00:00:00");
            // 
            // Else
            // 
            this.Else.Activities.Add(this.GetErrorMessage);
            this.Else.Activities.Add(this.Suspend);
            this.Else.Name = "Else";
            // 
            // IfRetriableError
            // 
            this.IfRetriableError.Activities.Add(this.Delay);
            codecondition2.Condition += new global::System.EventHandler<global::System.Workflow.Activities.ConditionalEventArgs>(this.IsRetriableError);
            this.IfRetriableError.Condition = codecondition2;
            this.IfRetriableError.Name = "IfRetriableError";
            // 
            // CheckFaultData
            // 
            this.CheckFaultData.Activities.Add(this.IfRetriableError);
            this.CheckFaultData.Activities.Add(this.Else);
            this.CheckFaultData.Name = "CheckFaultData";
            // 
            // GetFault
            // 
            this.GetFault.Name = "GetFault";
            this.GetFault.ExecuteCode += new System.EventHandler(this.GetFault_ExecuteCode);
            // 
            // ProcessFaultActivity
            // 
            this.Activities.Add(this.GetFault);
            this.Activities.Add(this.CheckFaultData);
            this.Name = "ProcessFaultActivity";
            this.CanModifyActivities = false;

		}

		#endregion

        private global::System.Workflow.ComponentModel.SuspendActivity Suspend;

        private global::System.Workflow.Activities.CodeActivity GetErrorMessage;

        private global::System.Workflow.Activities.DelayActivity Delay;

        private global::System.Workflow.Activities.IfElseBranchActivity Else;

        private global::System.Workflow.Activities.IfElseBranchActivity IfRetriableError;

        private global::System.Workflow.Activities.IfElseActivity CheckFaultData;

        private global::System.Workflow.Activities.CodeActivity GetFault;




		#endregion
    }
}
