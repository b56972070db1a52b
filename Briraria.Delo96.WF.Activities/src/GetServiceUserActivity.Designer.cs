namespace Briraria.Delo96.WF.Activities
{
    partial class GetServiceUserActivity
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
            System.Workflow.ComponentModel.ActivityBind activitybind1 = new System.Workflow.ComponentModel.ActivityBind();
            this.SetServiceUser = new System.Workflow.Activities.CodeActivity();
            this.LoadServiceUser = new GetEntityActivity();
            this.GetServiceUserIsn = new System.Workflow.Activities.CallExternalMethodActivity();
            // 
            // SetServiceUser
            // 
            this.SetServiceUser.Name = "SetServiceUser";
            this.SetServiceUser.ExecuteCode += new System.EventHandler(this.SetServiceUser_ExecuteCode);
            // 
            // LoadServiceUser
            // 
            this.LoadServiceUser.Entity = null;
            activitybind1.Name = "GetServiceUserActivity";
            activitybind1.Path = "ServiceUserRef";
            this.LoadServiceUser.Name = "LoadServiceUser";
            this.LoadServiceUser.SetBinding(GetEntityActivity.EntityRefProperty, ((System.Workflow.ComponentModel.ActivityBind)(activitybind1)));
            // 
            // GetServiceUserIsn
            // 
            this.GetServiceUserIsn.InterfaceType = typeof(Briraria.Delo.WF.IDeloService);
            this.GetServiceUserIsn.MethodName = "GetUserIsn";
            this.GetServiceUserIsn.Name = "GetServiceUserIsn";
            // 
            // GetServiceUserActivity
            // 
            this.Activities.Add(this.GetServiceUserIsn);
            this.Activities.Add(this.LoadServiceUser);
            this.Activities.Add(this.SetServiceUser);
            this.Name = "GetServiceUserActivity";
            this.CanModifyActivities = false;

        }

        #endregion

        private System.Workflow.Activities.CodeActivity SetServiceUser;
        private GetEntityActivity LoadServiceUser;
        private System.Workflow.Activities.CallExternalMethodActivity GetServiceUserIsn;
    }
}
