/*
 * Sends a project for visa or signing by the department given by Due, calling IDeloApi.Execute
 * with the procedure name SEND_PRJVISASIGN. ResetSuccessFlag clears success, and WhileNotSucceeded
 * repeats SafeSequence. Each pass loads Prj from PrjRef, runs the send branch and sets success at
 * the end. An exception goes to FaultHandler_AllErrors and leaves success false, so the pass
 * repeats if the handler completes. The send branch runs only when Prj's visa list already has an
 * entry whose DUE_PERSON equals Due. Inside it, CreatePersonRef, GetPersonEntity and the call must
 * run in that order, because each one feeds the next.
 */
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
using Briraria.Delo96.Api.Entities;
using Briraria.Delo.Common;
using Briraria.Delo.WF;

namespace Briraria.Delo96.WF.Activities
{
	[Designer(typeof(ActivityDesigner), typeof(IDesigner))]
	public class SendPrjVisaSignActivity : SequenceActivity
	{
		public SendPrjVisaSignActivity()
		{
			InitializeComponent();
		}

		public static readonly DependencyProperty PrjRefProperty = DependencyProperty.Register("PrjRef", typeof(PRJ_RC_Ref), typeof(SendPrjVisaSignActivity));

		/// <summary>
		/// Ссылка на проект
		/// </summary>
		public PRJ_RC_Ref PrjRef
		{
			get
			{
				return ((PRJ_RC_Ref)(base.GetValue(SendPrjVisaSignActivity.PrjRefProperty)));
			}
			set
			{
				base.SetValue(SendPrjVisaSignActivity.PrjRefProperty, value);
			}
		}

		public static readonly DependencyProperty DueProperty = DependencyProperty.Register("Due", typeof(string), typeof(SendPrjVisaSignActivity));
		/// <summary>
		/// Код подразделения
		/// </summary>
		public string Due
		{
			get
			{
				return ((string)(base.GetValue(SendPrjVisaSignActivity.DueProperty)));
			}
			set
			{
				base.SetValue(SendPrjVisaSignActivity.DueProperty, value);
			}
		}

		/// <summary>
		/// Passed to the procedure as an_term, while TermFlag goes as an_term_flag.
		/// </summary>
		public static readonly DependencyProperty TermProperty = DependencyProperty.Register("Term", typeof(int), typeof(SendPrjVisaSignActivity));
		/// <summary>
		/// Срок визирования
		/// </summary>
		public int Term
		{
			get
			{
				return ((int)(base.GetValue(SendPrjVisaSignActivity.TermProperty)));
			}
			set
			{
				base.SetValue(SendPrjVisaSignActivity.TermProperty, value);
			}
		}

		public static readonly DependencyProperty TermFlagProperty = DependencyProperty.Register("TermFlag", typeof(int), typeof(SendPrjVisaSignActivity));
		/// <summary>
		/// Признак отсчета
		/// </summary>
		public int TermFlag
		{
			get
			{
				return ((int)(base.GetValue(SendPrjVisaSignActivity.TermFlagProperty)));
			}
			set
			{
				base.SetValue(SendPrjVisaSignActivity.TermFlagProperty, value);
			}
		}

		/// <summary>
		/// Sent as an integer in an_parallel: 1 for true and 0 for false.
		/// </summary>
		public static readonly DependencyProperty SendParallelProperty = DependencyProperty.Register("SendParallel", typeof(bool), typeof(SendPrjVisaSignActivity));
		/// <summary>
		/// Признак параллельного выполнения
		/// </summary>
		public bool SendParallel
		{
			get
			{
				return ((bool)(base.GetValue(SendPrjVisaSignActivity.SendParallelProperty)));
			}
			set
			{
				base.SetValue(SendPrjVisaSignActivity.SendParallelProperty, value);
			}
		}

		//Работа с циклом
		private bool success;
		
		/// <summary>
		/// Runs before the loop, so the first check of NotSucceeded sees false and the body runs at
		/// least once.
		/// </summary>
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

		/// <summary>
		/// Rebuilt on every pass from the current Due, so GetPersonEntity, which is bound to
		/// PersonRef, loads the matching department.
		/// </summary>
		private void CreatePersonRef_ExecuteCode(object sender, EventArgs e)
		{
			PersonRef = new DEPARTMENT_Ref(Due);
		}

		/// <summary>
		/// With no matching entry the branch is skipped and SetSucceeded still runs, so nothing is
		/// sent and the loop ends.
		/// </summary>
		private void IsPersonExists(object sender, ConditionalEventArgs e)
		{
			e.Result = Prj.PRJ_VISA_SIGN_List.Exists(vs => vs.DUE_PERSON == Due);
		}

		/// <summary>
		/// Reads Person, so GetPersonEntity must already have filled it earlier in the same branch.
		/// The project id is taken from PrjRef, not from the loaded Prj. For example, Term 5,
		/// TermFlag 1, SendParallel true and ISN_NODE 42 give an_term 5, an_term_flag 1,
		/// an_parallel 1 and as_rep_isns "42".
		/// </summary>
		private void SEND_PRJVISASIGN_MethodInvoking(object sender, EventArgs e)
		{
			CmdArguments args = new CmdArguments(
				"aIsnPrj", PrjRef.ISN_PRJ,
				"an_term", Term,
				"an_term_flag", TermFlag,
				"an_parallel", SendParallel ? 1 : 0,
				"as_rep_isns", Person.ISN_NODE.ToString()//строка со значением числового типа!
				);
			((CallExternalMethodActivity)sender).ParameterBindings["args"].Value = args;
		}

		/// <summary>
		/// Public fields used as ActivityBind targets. PersonRef feeds GetPersonEntity and Person
		/// receives its result, just as PrjRef and Prj do for GetPrjEntity.
		/// </summary>
		public DEPARTMENT_Entity Person;
		public DEPARTMENT_Ref PersonRef;
		public PRJ_RC_Entity Prj;
		private GetEntityActivity GetPrjEntity;
		private GetEntityActivity GetPersonEntity;
		private CodeActivity CreatePersonRef;
		private IfElseBranchActivity IfPersonExists;
		private IfElseActivity CheckPersonExists;
		private ProcessFaultActivity processFaultActivity1;
		private FaultHandlerActivity FaultHandler_AllErrors;
		private FaultHandlersActivity FaultHandlers_SafeSequence;
		private CodeActivity SetSucceeded;
		private CallExternalMethodActivity SEND_PRJVISASIGN;
		private SequenceActivity SafeSequence;
		private WhileActivity WhileNotSucceeded;
		private CodeActivity ResetSuccessFlag;

		[System.Diagnostics.DebuggerNonUserCode]
		private void InitializeComponent()
		{
			this.CanModifyActivities = true;
			WorkflowParameterBinding procNameBinding = new WorkflowParameterBinding();
			ActivityBind personBind = new ActivityBind();
			ActivityBind personRefBind = new ActivityBind();
			CodeCondition personExistsCondition = new CodeCondition();
			ActivityBind prjBind = new ActivityBind();
			ActivityBind prjRefBind = new ActivityBind();
			CodeCondition notSucceededCondition = new CodeCondition();
			this.processFaultActivity1 = new ProcessFaultActivity();
			this.SEND_PRJVISASIGN = new CallExternalMethodActivity();
			this.GetPersonEntity = new GetEntityActivity();
			this.CreatePersonRef = new CodeActivity();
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
			// SEND_PRJVISASIGN
			// 
			this.SEND_PRJVISASIGN.InterfaceType = typeof(IDeloApi);
			this.SEND_PRJVISASIGN.MethodName = "Execute";
			this.SEND_PRJVISASIGN.Name = "SEND_PRJVISASIGN";
			procNameBinding.ParameterName = "procName";
			procNameBinding.Value = "SEND_PRJVISASIGN";
			this.SEND_PRJVISASIGN.ParameterBindings.Add(procNameBinding);
			this.SEND_PRJVISASIGN.MethodInvoking += new EventHandler(this.SEND_PRJVISASIGN_MethodInvoking);
			// 
			// GetPersonEntity
			// 
			personBind.Name = "SendPrjVisaSignActivity";
			personBind.Path = "Person";
			personRefBind.Name = "SendPrjVisaSignActivity";
			personRefBind.Path = "PersonRef";
			this.GetPersonEntity.Name = "GetPersonEntity";
			this.GetPersonEntity.SetBinding(GetEntityActivity.EntityProperty, personBind);
			this.GetPersonEntity.SetBinding(GetEntityActivity.EntityRefProperty, personRefBind);
			// 
			// CreatePersonRef
			// 
			this.CreatePersonRef.Name = "CreatePersonRef";
			this.CreatePersonRef.ExecuteCode += new EventHandler(this.CreatePersonRef_ExecuteCode);
			// 
			// FaultHandler_AllErrors
			// 
			this.FaultHandler_AllErrors.Activities.Add(this.processFaultActivity1);
			this.FaultHandler_AllErrors.FaultType = typeof(Exception);
			this.FaultHandler_AllErrors.Name = "FaultHandler_AllErrors";
			// 
			// IfPersonExists
			// 
			this.IfPersonExists.Activities.Add(this.CreatePersonRef);
			this.IfPersonExists.Activities.Add(this.GetPersonEntity);
			this.IfPersonExists.Activities.Add(this.SEND_PRJVISASIGN);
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
			prjBind.Name = "SendPrjVisaSignActivity";
			prjBind.Path = "Prj";
			prjRefBind.Name = "SendPrjVisaSignActivity";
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
			// SendPrjVisaSignActivity
			// 
			this.Activities.Add(this.ResetSuccessFlag);
			this.Activities.Add(this.WhileNotSucceeded);
			this.Name = "SendPrjVisaSignActivity";
			this.CanModifyActivities = false;
		}
	}
}
