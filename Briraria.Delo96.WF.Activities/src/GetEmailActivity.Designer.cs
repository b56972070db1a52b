using System;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using System.ComponentModel;
using System.ComponentModel.Design;

namespace Briraria.Delo96.WF.Activities
{
	partial class GetEmailActivity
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
			this.ReceiveEmail = new System.Workflow.Activities.CodeActivity();
			// 
			// ReceiveEmail
			// 
			this.ReceiveEmail.Name = "ReceiveEmail";
			this.ReceiveEmail.ExecuteCode += new System.EventHandler(this.ReceiveEmail_ExecuteCode);
			// 
			// GetEmailActivity
			// 
			this.Activities.Add(this.ReceiveEmail);
			this.Name = "GetEmailActivity";
			this.CanModifyActivities = false;

		}
		#endregion

		private System.Workflow.Activities.CodeActivity ReceiveEmail;
	}
}
