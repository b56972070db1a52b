namespace SOLDEVO.Briefcase.WF.Activities
{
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

    public partial class SendCollisionActivity
    {
        #region Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.CanModifyActivities = true;
            this.RemoveMessage = new System.Workflow.Activities.CodeActivity();
            this.CreateCollisionNotify = new System.Workflow.Activities.CodeActivity();
            // 
            // RemoveMessage
            // 
            this.RemoveMessage.Name = "RemoveMessage";
            this.RemoveMessage.ExecuteCode += new System.EventHandler(this.RemoveMessage_ExecuteCode);
            // 
            // CreateCollisionNotify
            // 
            this.CreateCollisionNotify.Name = "CreateCollisionNotify";
            this.CreateCollisionNotify.ExecuteCode += new System.EventHandler(this.CreateCollisionNotify_ExecuteCode);
            // 
            // SendCollisionActivity
            // 
            this.Activities.Add(this.CreateCollisionNotify);
            this.Activities.Add(this.RemoveMessage);
            this.Name = "SendCollisionActivity";
            this.CanModifyActivities = false;

        }

        #endregion

        private CodeActivity RemoveMessage;

        private CodeActivity CreateCollisionNotify;
    }
}
