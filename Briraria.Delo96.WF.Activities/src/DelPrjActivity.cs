/*
 * Deletes one project batch through IDeloApi's Execute method. InitializeComponent builds the
 * tree: ResetSuccessFlag clears the shared success field, then WhileNotSucceeded asks NotSucceeded
 * before each pass of SafeSequence. Each pass fills the call's args in DEL_PRJ_MethodInvoking,
 * runs DEL_PRJ with procName bound to "DEL_PRJ", then runs SetSucceeded. Any Exception goes to
 * FaultHandler_AllErrors, which runs processFaultActivity1 and leaves success false.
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
using Briraria.Delo.Common;
using Briraria.Delo.WF;

namespace Briraria.Delo96.WF.Activities
{
	/// <summary>
	/// Calls DEL_PRJ for one batch and repeats the call until it completes without a fault; a batch
	/// that always fails keeps the loop running forever.
	/// </summary>
	[Designer(typeof(ActivityDesigner), typeof(IDesigner))]
	public class DelPrjActivity : SequenceActivity
	{
		public DelPrjActivity()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Registered as a dependency property so a parent workflow can bind it; it is read only
		/// when the call's arguments are built.
		/// </summary>
		public static readonly DependencyProperty IsnPrjBatchProperty = DependencyProperty.Register("IsnPrjBatch", typeof(int), typeof(DelPrjActivity));
		/// <summary>
		/// Исн Удаляемой пачки проектов
		/// </summary>
		public int IsnPrjBatch
		{
			get
			{
				return ((int)(base.GetValue(DelPrjActivity.IsnPrjBatchProperty)));
			}
			set
			{
				base.SetValue(DelPrjActivity.IsnPrjBatchProperty, value);
			}
		}

		public static readonly DependencyProperty RetNumberProperty = DependencyProperty.Register("RetNumber", typeof(bool), typeof(DelPrjActivity));
		/// <summary>
		/// Возвращать номерные бланки
		/// </summary>
		public bool RetNumber
		{
			get
			{
				return ((bool)(base.GetValue(DelPrjActivity.RetNumberProperty)));
			}
			set
			{
				base.SetValue(DelPrjActivity.RetNumberProperty, value);
			}
		}

		//Работа с циклом
		private bool success;
		
		/// <summary>
		/// Runs once before the loop so the first pass always happens.
		/// </summary>
		private void ResetSuccessFlag_ExecuteCode(object sender, EventArgs e)
		{
			success = false;
		}

		/// <summary>
		/// The loop condition, read before every pass: it stays true until SetSucceeded has run, so
		/// the first check after the reset always enters the body.
		/// </summary>
		private void NotSucceeded(object sender, ConditionalEventArgs e)
		{
			e.Result = !success;
		}

		/// <summary>
		/// Reached only after DEL_PRJ returns; a fault goes to processFaultActivity1 instead and
		/// the loop runs the deletion again.
		/// </summary>
		private void SetSucceeded_ExecuteCode(object sender, EventArgs e)
		{
			success = true;
		}

		private void DEL_PRJ_MethodInvoking(object sender, EventArgs e)
		{
			// Rebuilt on every attempt from the current property values; for example IsnPrjBatch 5
			// with RetNumber true gives aIsnBatch 5 and aRetNumber 1.
			CmdArguments args = new CmdArguments(
				"aIsnBatch", IsnPrjBatch,
				"aRetNumber", RetNumber ? 1 : 0
				);
			((CallExternalMethodActivity)sender).ParameterBindings["args"].Value = args;
		}

		private ProcessFaultActivity processFaultActivity1;
		private FaultHandlerActivity FaultHandler_AllErrors;
		private FaultHandlersActivity FaultHandlers_SafeSequence;
		private CodeActivity SetSucceeded;
		private CallExternalMethodActivity DEL_PRJ;
		private SequenceActivity SafeSequence;
		private WhileActivity WhileNotSucceeded;
		private CodeActivity ResetSuccessFlag;

		[System.Diagnostics.DebuggerNonUserCode]
		private void InitializeComponent()
		{
			this.CanModifyActivities = true;
			WorkflowParameterBinding procNameBinding = new WorkflowParameterBinding();
			CodeCondition notSucceededCondition = new CodeCondition();
			this.processFaultActivity1 = new ProcessFaultActivity();
			this.FaultHandler_AllErrors = new FaultHandlerActivity();
			this.FaultHandlers_SafeSequence = new FaultHandlersActivity();
			this.SetSucceeded = new CodeActivity();
			this.DEL_PRJ = new CallExternalMethodActivity();
			this.SafeSequence = new SequenceActivity();
			this.WhileNotSucceeded = new WhileActivity();
			this.ResetSuccessFlag = new CodeActivity();
			// 
			// processFaultActivity1
			// 
			this.processFaultActivity1.Name = "processFaultActivity1";
			// 
			// FaultHandler_AllErrors
			// 
			this.FaultHandler_AllErrors.Activities.Add(this.processFaultActivity1);
			this.FaultHandler_AllErrors.FaultType = typeof(Exception);
			this.FaultHandler_AllErrors.Name = "FaultHandler_AllErrors";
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
			// DEL_PRJ
			// 
			this.DEL_PRJ.InterfaceType = typeof(IDeloApi);
			this.DEL_PRJ.MethodName = "Execute";
			this.DEL_PRJ.Name = "DEL_PRJ";
			procNameBinding.ParameterName = "procName";
			procNameBinding.Value = "DEL_PRJ";
			this.DEL_PRJ.ParameterBindings.Add(procNameBinding);
			this.DEL_PRJ.MethodInvoking += new EventHandler(this.DEL_PRJ_MethodInvoking);
			// 
			// SafeSequence
			// 
			this.SafeSequence.Activities.Add(this.DEL_PRJ);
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
			// DelPrjActivity
			// 
			this.Activities.Add(this.ResetSuccessFlag);
			this.Activities.Add(this.WhileNotSucceeded);
			this.Name = "DelPrjActivity";
			this.CanModifyActivities = false;
		}
	}
}
