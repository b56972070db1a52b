/*
 * Recalls a project visa or sign entry for the person given by Due by calling IDeloApi.Execute
 * with the procedure name RECALL_PRJVS. A success flag, cleared by ResetSuccessFlag, drives
 * WhileNotSucceeded. Its body, SafeSequence, loads Prj from PrjRef and runs the recall only if
 * Prj's visa list has an entry whose DUE_PERSON equals Due; it then sets the flag. Any exception
 * inside SafeSequence goes to FaultHandler_AllErrors. SetSucceeded is then skipped, so the flag
 * stays false and the whole pass runs again if the handler completes.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Linq;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using System.Workflow.Activities.Rules;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo.Common;
using Briraria.Delo.WF;

namespace Briraria.Delo96.WF.Activities
{
	[Designer(typeof(ActivityDesigner), typeof(IDesigner))]
	public class RecallPrjVisaSignActivity : SequenceActivity
	{
		public RecallPrjVisaSignActivity()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Registered as a dependency property so that GetPrjEntity can read it through the
		/// ActivityBind whose Path is PrjRef.
		/// </summary>
		public static readonly DependencyProperty PrjRefProperty = DependencyProperty.Register("PrjRef", typeof(PRJ_RC_Ref), typeof(RecallPrjVisaSignActivity));

		/// <summary>
		/// Ссылка на проект
		/// </summary>
		public PRJ_RC_Ref PrjRef
		{
			get
			{
				return ((PRJ_RC_Ref)(base.GetValue(RecallPrjVisaSignActivity.PrjRefProperty)));
			}
			set
			{
				base.SetValue(RecallPrjVisaSignActivity.PrjRefProperty, value);
			}
		}

		public static readonly DependencyProperty DueProperty = DependencyProperty.Register("Due", typeof(string), typeof(RecallPrjVisaSignActivity));
		/// <summary>
		/// Код подразделения
		/// </summary>
		public string Due
		{
			get
			{
				return ((string)(base.GetValue(RecallPrjVisaSignActivity.DueProperty)));
			}
			set
			{
				base.SetValue(RecallPrjVisaSignActivity.DueProperty, value);
			}
		}

		//Работа с циклом
		private bool success;
		
		/// <summary>
		/// Runs before the loop, so WhileNotSucceeded starts with the flag false and runs its body
		/// at least once.
		/// </summary>
		private void ResetSuccessFlag_ExecuteCode(object sender, EventArgs e)
		{
			success = false;
		}

		/// <summary>
		/// This is the loop condition: true keeps looping, so the loop exits only after a pass has
		/// reached SetSucceeded.
		/// </summary>
		private void NotSucceeded(object sender, ConditionalEventArgs e)
		{
			e.Result = !success;
		}

		private void SetSucceeded_ExecuteCode(object sender, EventArgs e)
		{
			success = true;
		}

		private void RECALL_PRJVS_MethodInvoking(object sender, EventArgs e)
		{
			// First() throws only when no entry has this DUE_PERSON; the IsPersonExists branch
			// rules out the empty case, and when several entries match the first one is taken.
			int visaIsn = Prj.PRJ_VISA_SIGN_List.Where(vs => vs.DUE_PERSON == Due).First().ISN_PRJ_VISA_SIGN;
			CmdArguments args = new CmdArguments(
				"aIsn", visaIsn);
			((CallExternalMethodActivity)sender).ParameterBindings["args"].Value = args;
		}

		/// <summary>
		/// With no matching entry the branch is skipped, but SetSucceeded still runs, so the
		/// activity ends without calling the procedure.
		/// </summary>
		private void IsPersonExists(object sender, ConditionalEventArgs e)
		{
			e.Result = Prj.PRJ_VISA_SIGN_List.Exists(vs => vs.DUE_PERSON == Due);
		}

		/// <summary>
		/// Public field that serves as the ActivityBind target with Path Prj; GetPrjEntity writes
		/// the loaded project here.
		/// </summary>
		public PRJ_RC_Entity Prj;
		private GetEntityActivity GetPrjEntity;
		private IfElseBranchActivity IfPersonExists;
		private IfElseActivity CheckPersonExists;
		private ProcessFaultActivity processFaultActivity1;
		private FaultHandlerActivity FaultHandler_AllErrors;
		private FaultHandlersActivity FaultHandlers_SafeSequence;
		private CodeActivity SetSucceeded;
		private CallExternalMethodActivity RECALL_PRJVS;
		private SequenceActivity SafeSequence;
		private WhileActivity WhileNotSucceeded;
		private CodeActivity ResetSuccessFlag;

		[System.Diagnostics.DebuggerNonUserCode]
		private void InitializeComponent()
		{
			this.CanModifyActivities = true;
			WorkflowParameterBinding procNameBinding = new WorkflowParameterBinding();
			CodeCondition personExistsCondition = new CodeCondition();
			ActivityBind prjBind = new ActivityBind();
			ActivityBind prjRefBind = new ActivityBind();
			CodeCondition notSucceededCondition = new CodeCondition();
			this.processFaultActivity1 = new ProcessFaultActivity();
			this.RECALL_PRJVS = new CallExternalMethodActivity();
			this.FaultHandler_AllErrors = new FaultHandlerActivity();
			this.IfPersonExists = new IfElseBranchActivity();
			this.FaultHandlers_SafeSequence = new FaultHandlersActivity();
			this.SetSucceeded = new CodeActivity();
			this.CheckPersonExists = new IfElseActivity();
			this.GetPrjEntity = new GetEntityActivity();
			this.SafeSequence = new SequenceActivity();
			this.WhileNotSucceeded = new WhileActivity();
			this.ResetSuccessFlag = new CodeActivity();
			// 
			// processFaultActivity1
			// 
			this.processFaultActivity1.Name = "processFaultActivity1";
			// 
			// RECALL_PRJVS
			// 
			this.RECALL_PRJVS.InterfaceType = typeof(IDeloApi);
			this.RECALL_PRJVS.MethodName = "Execute";
			this.RECALL_PRJVS.Name = "RECALL_PRJVS";
			procNameBinding.ParameterName = "procName";
			procNameBinding.Value = "RECALL_PRJVS";
			this.RECALL_PRJVS.ParameterBindings.Add(procNameBinding);
			this.RECALL_PRJVS.MethodInvoking += new EventHandler(this.RECALL_PRJVS_MethodInvoking);
			// 
			// FaultHandler_AllErrors
			// 
			this.FaultHandler_AllErrors.Activities.Add(this.processFaultActivity1);
			this.FaultHandler_AllErrors.FaultType = typeof(Exception);
			this.FaultHandler_AllErrors.Name = "FaultHandler_AllErrors";
			// 
			// IfPersonExists
			// 
			this.IfPersonExists.Activities.Add(this.RECALL_PRJVS);
			personExistsCondition.Condition += new EventHandler<ConditionalEventArgs>(this.IsPersonExists);
			this.IfPersonExists.Condition = personExistsCondition;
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
			this.SetSucceeded.ExecuteCode += new EventHandler(this.SetSucceeded_ExecuteCode);
			// 
			// CheckPersonExists
			// 
			this.CheckPersonExists.Activities.Add(this.IfPersonExists);
			this.CheckPersonExists.Name = "CheckPersonExists";
			// 
			// GetPrjEntity
			// 
			prjBind.Name = "RecallPrjVisaSignActivity";
			prjBind.Path = "Prj";
			prjRefBind.Name = "RecallPrjVisaSignActivity";
			prjRefBind.Path = "PrjRef";
			this.GetPrjEntity.Name = "GetPrjEntity";
			this.GetPrjEntity.SetBinding(GetEntityActivity.EntityRefProperty, prjRefBind);
			this.GetPrjEntity.SetBinding(GetEntityActivity.EntityProperty, prjBind);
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
			notSucceededCondition.Condition += new EventHandler<ConditionalEventArgs>(this.NotSucceeded);
			this.WhileNotSucceeded.Condition = notSucceededCondition;
			this.WhileNotSucceeded.Name = "WhileNotSucceeded";
			// 
			// ResetSuccessFlag
			// 
			this.ResetSuccessFlag.Name = "ResetSuccessFlag";
			this.ResetSuccessFlag.ExecuteCode += new EventHandler(this.ResetSuccessFlag_ExecuteCode);
			// 
			// RecallPrjVisaSignActivity
			// 
			this.Activities.Add(this.ResetSuccessFlag);
			this.Activities.Add(this.WhileNotSucceeded);
			this.Name = "RecallPrjVisaSignActivity";
			this.CanModifyActivities = false;
		}
	}
}
