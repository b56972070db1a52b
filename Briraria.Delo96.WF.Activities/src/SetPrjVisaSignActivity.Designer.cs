namespace Briraria.Delo96.WF.Activities
{
	using Briraria.Delo.WF;
	using Briraria.Delo96.Api.Entities;
	using Briraria.Delo.Common;
	using global::System;
	using global::System.Collections;
	using global::System.Collections.Generic;
	using global::System.ComponentModel;
	using global::System.ComponentModel.Design;
	using global::System.ComponentModel.Design.Serialization;
	using global::System.Drawing;
	using global::System.Linq;
	using global::System.Reflection;
	using global::System.Workflow.Activities;
	using global::System.Workflow.Activities.Rules;
	using global::System.Workflow.ComponentModel;
	using global::System.Workflow.ComponentModel.Compiler;
	using global::System.Workflow.ComponentModel.Design;
	using global::System.Workflow.ComponentModel.Serialization;
	using global::System.Workflow.Runtime;

	[Designer(typeof(ActivityDesigner), typeof(IDesigner))]
	public class SetPrjVisaSignActivity : global::System.Workflow.Activities.SequenceActivity
	{
		public static readonly DependencyProperty PrjRefProperty = DependencyProperty.Register("PrjRef", typeof(Briraria.Delo96.Api.Entities.PRJ_RC_Ref), typeof(SetPrjVisaSignActivity));
		public Briraria.Delo96.Api.Entities.PRJ_RC_Ref PrjRef
		{
			get { return (Briraria.Delo96.Api.Entities.PRJ_RC_Ref)this.GetValue(PrjRefProperty); }
			set { this.SetValue(PrjRefProperty, value); }
		}
		
		public static readonly DependencyProperty DueProperty = DependencyProperty.Register("Due", typeof(string), typeof(SetPrjVisaSignActivity));
		public string Due
		{
			get { return (string)this.GetValue(DueProperty); }
			set { this.SetValue(DueProperty, value); }
		}
		
		public static readonly DependencyProperty RepDateProperty = DependencyProperty.Register("RepDate", typeof(System.DateTime), typeof(SetPrjVisaSignActivity));
		public System.DateTime RepDate
		{
			get { return (System.DateTime)this.GetValue(RepDateProperty); }
			set { this.SetValue(RepDateProperty, value); }
		}
		
		public static readonly DependencyProperty SignOrVisaTypeProperty = DependencyProperty.Register("SignOrVisaType", typeof(int), typeof(SetPrjVisaSignActivity));
		public int SignOrVisaType
		{
			get { return (int)this.GetValue(SignOrVisaTypeProperty); }
			set { this.SetValue(SignOrVisaTypeProperty, value); }
		}
		
		public static readonly DependencyProperty RepTextProperty = DependencyProperty.Register("RepText", typeof(string), typeof(SetPrjVisaSignActivity));
		public string RepText
		{
			get { return (string)this.GetValue(RepTextProperty); }
			set { this.SetValue(RepTextProperty, value); }
		}
		
		public static readonly DependencyProperty ReserveFolderProperty = DependencyProperty.Register("ReserveFolder", typeof(bool), typeof(SetPrjVisaSignActivity));
		public bool ReserveFolder
		{
			get { return (bool)this.GetValue(ReserveFolderProperty); }
			set { this.SetValue(ReserveFolderProperty, value); }
		}
		
		public Briraria.Delo96.Api.Entities.PRJ_RC_Entity Prj;

		private bool success;

		public SetPrjVisaSignActivity()
		{
			InitializeComponent();
		}

		private void ResetSuccessFlag_ExecuteCode(object sender, EventArgs e)
		{
			success = false;
		}

		private void NotSucceeded(object sender, ConditionalEventArgs e)
		{
			e.Result = !success;
		}

		private void SetSucceeded_ExecuteCode(object sender, EventArgs e)
		{
			success = true;
		}

		private void IsPersonExists(object sender, ConditionalEventArgs e)
		{
			e.Result = Prj.PRJ_VISA_SIGN_List.Exists(vs => vs.DUE_PERSON == Due);
		}

		private void SET_PRJ_VISA_SIGN_MethodInvoking(object sender, EventArgs e)
		{
			int isnPrjVisaSignPerson = Prj.PRJ_VISA_SIGN_List.Where(vs => vs.DUE_PERSON == Due)
				.First().ISN_PRJ_VISA_SIGN;

			CmdArguments args = new CmdArguments(
				"an_isn_prj_visa_sign", isnPrjVisaSignPerson,
				"ad_rep_date", RepDate,
				"an_sign_visa_type", SignOrVisaType,
				"as_rep_text", RepText,
				"an_reserve_folder_flag", ReserveFolder ? 1 : 0);
			
			((CallExternalMethodActivity)sender).ParameterBindings["args"].Value = args;
		}

		#region Component Designer generated code

		[System.Diagnostics.DebuggerNonUserCode]
		private void InitializeComponent()
		{
			this.CanModifyActivities = true;
			System.Workflow.ComponentModel.WorkflowParameterBinding workflowparameterbinding1 = new System.Workflow.ComponentModel.WorkflowParameterBinding();
			System.Workflow.Activities.CodeCondition IsPersonExists = new System.Workflow.Activities.CodeCondition();
			System.Workflow.ComponentModel.ActivityBind activitybind1 = new System.Workflow.ComponentModel.ActivityBind();
			System.Workflow.ComponentModel.ActivityBind activitybind2 = new System.Workflow.ComponentModel.ActivityBind();
			System.Workflow.Activities.CodeCondition NotSucceeded = new System.Workflow.Activities.CodeCondition();
			this.processFaultActivity1 = new Briraria.Delo96.WF.Activities.ProcessFaultActivity();
			this.SET_PRJ_VISA_SIGN = new System.Workflow.Activities.CallExternalMethodActivity();
			this.FaultHandler_AllErrors = new System.Workflow.ComponentModel.FaultHandlerActivity();
			this.IfPersonExists = new System.Workflow.Activities.IfElseBranchActivity();
			this.FaultHandlers_SafeSequence = new System.Workflow.ComponentModel.FaultHandlersActivity();
			this.SetSucceeded = new System.Workflow.Activities.CodeActivity();
			this.CheckPersonExists = new System.Workflow.Activities.IfElseActivity();
			this.GetPrjEntity = new Briraria.Delo96.WF.Activities.GetEntityActivity();
			this.SafeSequence = new System.Workflow.Activities.SequenceActivity();
			this.WhileNotSucceeded = new System.Workflow.Activities.WhileActivity();
			this.ResetSuccessFlag = new System.Workflow.Activities.CodeActivity();
			// 
			// processFaultActivity1
			// 
			this.processFaultActivity1.Name = "processFaultActivity1";
			// 
			// SET_PRJ_VISA_SIGN
			// 
			this.SET_PRJ_VISA_SIGN.InterfaceType = typeof(Briraria.Delo.WF.IDeloApi);
			this.SET_PRJ_VISA_SIGN.MethodName = "Execute";
			this.SET_PRJ_VISA_SIGN.Name = "SET_PRJ_VISA_SIGN";
			workflowparameterbinding1.ParameterName = "procName";
			workflowparameterbinding1.Value = "SET_PRJ_VISA_SIGN";
			this.SET_PRJ_VISA_SIGN.ParameterBindings.Add(workflowparameterbinding1);
			this.SET_PRJ_VISA_SIGN.MethodInvoking += new System.EventHandler(this.SET_PRJ_VISA_SIGN_MethodInvoking);
			// 
			// FaultHandler_AllErrors
			// 
			this.FaultHandler_AllErrors.Activities.Add(this.processFaultActivity1);
			this.FaultHandler_AllErrors.FaultType = typeof(System.Exception);
			this.FaultHandler_AllErrors.Name = "FaultHandler_AllErrors";
			// 
			// IfPersonExists
			// 
			this.IfPersonExists.Activities.Add(this.SET_PRJ_VISA_SIGN);
			IsPersonExists.Condition += new System.EventHandler<System.Workflow.Activities.ConditionalEventArgs>(this.IsPersonExists);
			this.IfPersonExists.Condition = IsPersonExists;
			this.IfPersonExists.Name = "IfPersonExists";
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
			this.CheckPersonExists.Activities.Add(this.IfPersonExists);
			this.CheckPersonExists.Name = "CheckPersonExists";
			// 
			// activitybind1
			// 
			activitybind1.Name = "SetPrjVisaSignActivity";
			activitybind1.Path = "Prj";
			// 
			// activitybind2
			// 
			activitybind2.Name = "SetPrjVisaSignActivity";
			activitybind2.Path = "PrjRef";
			// 
			// GetPrjEntity
			// 
			this.GetPrjEntity.Name = "GetPrjEntity";
			this.GetPrjEntity.SetBinding(Briraria.Delo96.WF.Activities.GetEntityActivity.EntityRefProperty, ((System.Workflow.ComponentModel.ActivityBind)(activitybind2)));
			this.GetPrjEntity.SetBinding(Briraria.Delo96.WF.Activities.GetEntityActivity.EntityProperty, ((System.Workflow.ComponentModel.ActivityBind)(activitybind1)));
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
			NotSucceeded.Condition += new System.EventHandler<System.Workflow.Activities.ConditionalEventArgs>(this.NotSucceeded);
			this.WhileNotSucceeded.Condition = NotSucceeded;
			this.WhileNotSucceeded.Name = "WhileNotSucceeded";
			// 
			// ResetSuccessFlag
			// 
			this.ResetSuccessFlag.Name = "ResetSuccessFlag";
			this.ResetSuccessFlag.ExecuteCode += new System.EventHandler(this.ResetSuccessFlag_ExecuteCode);
			// 
			// SetPrjVisaSignActivity
			// 
			this.Activities.Add(this.ResetSuccessFlag);
			this.Activities.Add(this.WhileNotSucceeded);
			this.Name = "SetPrjVisaSignActivity";
			this.CanModifyActivities = false;

		}

		#endregion

		private Briraria.Delo96.WF.Activities.ProcessFaultActivity processFaultActivity1;
		
		private CallExternalMethodActivity SET_PRJ_VISA_SIGN;

		private FaultHandlerActivity FaultHandler_AllErrors;

		private IfElseBranchActivity IfPersonExists;

		private FaultHandlersActivity FaultHandlers_SafeSequence;

		private CodeActivity SetSucceeded;

		private IfElseActivity CheckPersonExists;

		private GetEntityActivity GetPrjEntity;

		private SequenceActivity SafeSequence;

		private WhileActivity WhileNotSucceeded;

		private CodeActivity ResetSuccessFlag;
	}
}
