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

    public partial class SendInitPackageActivity
    {
        #region Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("", "")]
        private void InitializeComponent()
        {
            this.CanModifyActivities = true;
            System.Workflow.ComponentModel.ActivityBind activitybind1 = new System.Workflow.ComponentModel.ActivityBind();
            this.SendNotification = new SendNotificationActivity();
            this.NotifyAdded = new System.Workflow.Activities.ReplicatorActivity();
            this.GetEvents = new System.Workflow.Activities.CodeActivity();
            // 
            // SendNotification
            // 
            activitybind1.Name = "SendInitPackageActivity";
            activitybind1.Path = "DictionariesOnly";
            this.SendNotification.Name = "SendNotification";
            this.SendNotification.NotifyItem = null;
            this.SendNotification.SendNotificationEmail_LastErrorText1 = null;
            this.SendNotification.SendNotificationEmail_SuspendOnError1 = false;
            this.SendNotification.Settings = null;
            this.SendNotification.SetBinding(SOLDEVO.Briefcase.WF.Activities.SendNotificationActivity.DictionariesOnlyProperty, activitybind1);
            // 
            // NotifyAdded
            // 
            this.NotifyAdded.Activities.Add(this.SendNotification);
            this.NotifyAdded.ExecutionType = System.Workflow.Activities.ExecutionType.Sequence;
            this.NotifyAdded.Name = "NotifyAdded";
            this.NotifyAdded.ChildInitialized += new System.EventHandler<System.Workflow.Activities.ReplicatorChildEventArgs>(this.NotifyAdded_ChildInitialized);
            this.NotifyAdded.ChildCompleted += new System.EventHandler<System.Workflow.Activities.ReplicatorChildEventArgs>(this.NotifyAdded_ChildCompleted);
            this.NotifyAdded.Initialized += new System.EventHandler(this.NotifyAdded_Initialized);
            // 
            // GetEvents
            // 
            this.GetEvents.Name = "GetEvents";
            this.GetEvents.ExecuteCode += new System.EventHandler(this.GetEvents_ExecuteCode);
            // 
            // SendInitPackageActivity
            // 
            this.Activities.Add(this.GetEvents);
            this.Activities.Add(this.NotifyAdded);
            this.Name = "SendInitPackageActivity";
            this.CanModifyActivities = false;

        }

        #endregion

        private System.Workflow.Activities.ReplicatorActivity NotifyAdded;

        private SendNotificationActivity SendNotification;

        private System.Workflow.Activities.CodeActivity GetEvents;

    }
}
