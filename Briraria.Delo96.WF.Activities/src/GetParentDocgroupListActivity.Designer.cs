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
	[System.ComponentModel.Designer(typeof(System.Workflow.ComponentModel.Design.ActivityDesigner), typeof(System.ComponentModel.Design.IDesigner))]
	partial class GetParentDocgroupListActivity
	{		
		#region Workflow Designer generated code

		#region Main Component Initialization

		/// <summary>
		/// This method is required for Visual Designer support.
		/// </summary>
		[System.Diagnostics.DebuggerNonUserCode]
		private void InitializeComponent()
		{
            this.CanModifyActivities = true;
            System.Workflow.ComponentModel.ActivityBind activitybind3 = new System.Workflow.ComponentModel.ActivityBind();
            System.Workflow.ComponentModel.ActivityBind activitybind4 = new System.Workflow.ComponentModel.ActivityBind();
            System.Workflow.Activities.CodeCondition codecondition1 = new System.Workflow.Activities.CodeCondition();
            this.GetDocgroupProperties = new System.Workflow.Activities.CodeActivity();
            this.getEntityActivity1 = new global::Briraria.Delo96.WF.Activities.GetEntityActivity();
            this.CreateDOCGROUP_CL_Ref = new System.Workflow.Activities.CodeActivity();
            this.sequenceActivity1 = new System.Workflow.Activities.SequenceActivity();
            this.WhileDueIsNotNull = new System.Workflow.Activities.WhileActivity();
            this.CreateList = new System.Workflow.Activities.CodeActivity();
            // 
            // GetDocgroupProperties
            // 
            this.GetDocgroupProperties.Name = "GetDocgroupProperties";
            this.GetDocgroupProperties.ExecuteCode += new System.EventHandler(this.GetDocgroupProperties_ExecuteCode);
            // 
            // getEntityActivity1
            // 
            activitybind3.Name = "GetParentDocgroupListActivity";
            activitybind3.Path = "docgroup";
            activitybind4.Name = "GetParentDocgroupListActivity";
            activitybind4.Path = "docgroupRef";
            this.getEntityActivity1.Name = "getEntityActivity1";
            this.getEntityActivity1.SetBinding(global::Briraria.Delo96.WF.Activities.GetEntityActivity.EntityProperty, ((System.Workflow.ComponentModel.ActivityBind)(activitybind3)));
            this.getEntityActivity1.SetBinding(global::Briraria.Delo96.WF.Activities.GetEntityActivity.EntityRefProperty, ((System.Workflow.ComponentModel.ActivityBind)(activitybind4)));
            // 
            // CreateDOCGROUP_CL_Ref
            // 
            this.CreateDOCGROUP_CL_Ref.Name = "CreateDOCGROUP_CL_Ref";
            this.CreateDOCGROUP_CL_Ref.ExecuteCode += new System.EventHandler(this.CreateDOCGROUP_CL_Ref_ExecuteCode);
            // 
            // sequenceActivity1
            // 
            this.sequenceActivity1.Activities.Add(this.CreateDOCGROUP_CL_Ref);
            this.sequenceActivity1.Activities.Add(this.getEntityActivity1);
            this.sequenceActivity1.Activities.Add(this.GetDocgroupProperties);
            this.sequenceActivity1.Name = "sequenceActivity1";
            // 
            // WhileDueIsNotNull
            // 
            this.WhileDueIsNotNull.Activities.Add(this.sequenceActivity1);
            codecondition1.Condition += new System.EventHandler<System.Workflow.Activities.ConditionalEventArgs>(this.DueIsNotNull);
            this.WhileDueIsNotNull.Condition = codecondition1;
            this.WhileDueIsNotNull.Name = "WhileDueIsNotNull";
            // 
            // CreateList
            // 
            this.CreateList.Name = "CreateList";
            this.CreateList.ExecuteCode += new System.EventHandler(this.CreateList_ExecuteCode);
            // 
            // GetParentDocgroupListActivity
            // 
            this.Activities.Add(this.CreateList);
            this.Activities.Add(this.WhileDueIsNotNull);
            this.Name = "GetParentDocgroupListActivity";
            this.CanModifyActivities = false;

		}
        #endregion

        private System.Workflow.Activities.CodeActivity GetDocgroupProperties;

        private global::Briraria.Delo96.WF.Activities.GetEntityActivity getEntityActivity1;

        private System.Workflow.Activities.CodeActivity CreateDOCGROUP_CL_Ref;

        private System.Workflow.Activities.SequenceActivity sequenceActivity1;

        private System.Workflow.Activities.CodeActivity CreateList;

        private System.Workflow.Activities.WhileActivity WhileDueIsNotNull;













		#endregion
    }
}
