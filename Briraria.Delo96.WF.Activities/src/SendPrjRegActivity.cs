/*
 * Loads a project record and, when its state calls for it, asks the external IDeloApi.Execute
 * method to run the SEND_PRJ_REG procedure for it. GetPrjRef first copies the reference from Prj;
 * then the flag is cleared and a while loop repeats the guarded sequence until SetSucceeded runs.
 * Each pass loads a fresh copy into _prj through the nested GetEntityActivity and tests it with
 * PrjNeedSendForReg. Execute is called only if that test holds, and success is set even when the
 * call is skipped. Faults go to ProcessFaultActivity, after which the loop tries again.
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
using Briraria.Delo96.Api;
using Briraria.Delo96.Api.Entities;

namespace Briraria.Delo96.WF.Activities
{
	[Designer(typeof(ActivityDesigner), typeof(IDesigner))]
	public class SendPrjRegActivity : SequenceActivity
	{
        /// <summary>
        /// Bound by name through ActivityBind to the nested GetPrj activity: _prjRef feeds its
        /// EntityRef, and _prj receives the Entity it loads.
        /// </summary>
        public PRJ_RC_Ref _prjRef;
        public PRJ_RC_Entity _prj;

		public static readonly DependencyProperty PrjProperty
            = DependencyProperty.Register("Prj", typeof(PRJ_RC_Entity), typeof(SendPrjRegActivity));

        public PRJ_RC_Entity Prj
        {
            get
            {
                return (PRJ_RC_Entity)this.GetValue(SendPrjRegActivity.PrjProperty);
            }
            set
            {
                this.SetValue(SendPrjRegActivity.PrjProperty, value);
            }
        }

        bool success;

        private CodeActivity GetPrjRef;
        private GetEntityActivity GetPrj;
        private IfElseBranchActivity IfPrjNeedSendForReg;
        private IfElseActivity CheckPrjStatus;
        private ProcessFaultActivity processFaultActivity1;
        private CallExternalMethodActivity SEND_PRJ_REG;
        private FaultHandlerActivity FaultHandler_AllErrors;
        private FaultHandlersActivity FaultHandlers_SafeSequence;
        private CodeActivity SetSucceeded;
        private SequenceActivity SafeSequence;
        private WhileActivity WhileNotSucceeded;
        private CodeActivity ResetSuccessFlag;

        public SendPrjRegActivity()
        {
            InitializeComponent();
        }

        #region Designer generated code

        /// <summary>
        /// This method is required for Visual Designer support - do not modify
        /// the contents with the code editor.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.CanModifyActivities = true;
            System.Workflow.ComponentModel.WorkflowParameterBinding workflowparameterbinding1 = new System.Workflow.ComponentModel.WorkflowParameterBinding();
            System.Workflow.Activities.CodeCondition codecondition1 = new System.Workflow.Activities.CodeCondition();
            System.Workflow.ComponentModel.ActivityBind activitybind1 = new System.Workflow.ComponentModel.ActivityBind();
            System.Workflow.ComponentModel.ActivityBind activitybind2 = new System.Workflow.ComponentModel.ActivityBind();
            System.Workflow.Activities.CodeCondition codecondition2 = new System.Workflow.Activities.CodeCondition();
            this.processFaultActivity1 = new Briraria.Delo96.WF.Activities.ProcessFaultActivity();
            this.SEND_PRJ_REG = new System.Workflow.Activities.CallExternalMethodActivity();
            this.FaultHandler_AllErrors = new System.Workflow.ComponentModel.FaultHandlerActivity();
            this.IfPrjNeedSendForReg = new System.Workflow.Activities.IfElseBranchActivity();
            this.FaultHandlers_SafeSequence = new System.Workflow.ComponentModel.FaultHandlersActivity();
            this.SetSucceeded = new System.Workflow.Activities.CodeActivity();
            this.CheckPrjStatus = new System.Workflow.Activities.IfElseActivity();
            this.GetPrj = new Briraria.Delo96.WF.Activities.GetEntityActivity();
            this.SafeSequence = new System.Workflow.Activities.SequenceActivity();
            this.WhileNotSucceeded = new System.Workflow.Activities.WhileActivity();
            this.ResetSuccessFlag = new System.Workflow.Activities.CodeActivity();
            this.GetPrjRef = new System.Workflow.Activities.CodeActivity();
            // 
            // processFaultActivity1
            // 
            this.processFaultActivity1.Name = "processFaultActivity1";
            // 
            // SEND_PRJ_REG
            // 
            this.SEND_PRJ_REG.InterfaceType = typeof(Briraria.Delo.WF.IDeloApi);
            this.SEND_PRJ_REG.MethodName = "Execute";
            this.SEND_PRJ_REG.Name = "SEND_PRJ_REG";
            workflowparameterbinding1.ParameterName = "procName";
            workflowparameterbinding1.Value = "SEND_PRJ_REG";
            this.SEND_PRJ_REG.ParameterBindings.Add(workflowparameterbinding1);
            this.SEND_PRJ_REG.MethodInvoking += new System.EventHandler(this.SEND_PRJ_REG_MethodInvoking);
            // 
            // FaultHandler_AllErrors
            // 
            this.FaultHandler_AllErrors.Activities.Add(this.processFaultActivity1);
            this.FaultHandler_AllErrors.FaultType = typeof(System.Exception);
            this.FaultHandler_AllErrors.Name = "FaultHandler_AllErrors";
            // 
            // IfPrjNeedSendForReg
            // 
            this.IfPrjNeedSendForReg.Activities.Add(this.SEND_PRJ_REG);
            codecondition1.Condition += new System.EventHandler<System.Workflow.Activities.ConditionalEventArgs>(this.PrjNeedSendForReg);
            this.IfPrjNeedSendForReg.Condition = codecondition1;
            this.IfPrjNeedSendForReg.Name = "IfPrjNeedSendForReg";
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
            // CheckPrjStatus
            // 
            this.CheckPrjStatus.Activities.Add(this.IfPrjNeedSendForReg);
            this.CheckPrjStatus.Name = "CheckPrjStatus";
            activitybind1.Name = "SendPrjRegActivity";
            activitybind1.Path = "_prj";
            activitybind2.Name = "SendPrjRegActivity";
            activitybind2.Path = "_prjRef";
            // 
            // GetPrj
            // 
            this.GetPrj.Name = "GetPrj";
            this.GetPrj.SetBinding(Briraria.Delo96.WF.Activities.GetEntityActivity.EntityProperty, activitybind1);
            this.GetPrj.SetBinding(Briraria.Delo96.WF.Activities.GetEntityActivity.EntityRefProperty, activitybind2);
            // 
            // SafeSequence
            // 
            this.SafeSequence.Activities.Add(this.GetPrj);
            this.SafeSequence.Activities.Add(this.CheckPrjStatus);
            this.SafeSequence.Activities.Add(this.SetSucceeded);
            this.SafeSequence.Activities.Add(this.FaultHandlers_SafeSequence);
            this.SafeSequence.Name = "SafeSequence";
            // 
            // WhileNotSucceeded
            // 
            this.WhileNotSucceeded.Activities.Add(this.SafeSequence);
            codecondition2.Condition += new System.EventHandler<System.Workflow.Activities.ConditionalEventArgs>(this.NotSucceeded);
            this.WhileNotSucceeded.Condition = codecondition2;
            this.WhileNotSucceeded.Name = "WhileNotSucceeded";
            // 
            // ResetSuccessFlag
            // 
            this.ResetSuccessFlag.Name = "ResetSuccessFlag";
            this.ResetSuccessFlag.ExecuteCode += new System.EventHandler(this.ResetSuccessFlag_ExecuteCode);
            // 
            // GetPrjRef
            // 
            this.GetPrjRef.Name = "GetPrjRef";
            this.GetPrjRef.ExecuteCode += new System.EventHandler(this.GetPrjRef_ExecuteCode);
            // 
            // SendPrjRegActivity
            // 
            this.Activities.Add(this.GetPrjRef);
            this.Activities.Add(this.ResetSuccessFlag);
            this.Activities.Add(this.WhileNotSucceeded);
            this.Name = "SendPrjRegActivity";
            this.CanModifyActivities = false;

        }

        #endregion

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

        private void GetPrjRef_ExecuteCode(object sender, EventArgs e)
        {
            // Runs once, before the reset and the loop and outside the fault-handled sequence, so
            // Prj must already be set when this activity executes.
            _prjRef = (PRJ_RC_Ref)Prj.Ref;
        }

        private void PrjNeedSendForReg(object sender, ConditionalEventArgs e)
        {
            // Example: CURRENT_FLAG 1 with PRJ_STAGE 3 sends. PRJ_STAGE 8, CURRENT_FLAG 0 or a
            // null _prj skips the call, and that pass still reaches SetSucceeded.
            e.Result = _prj != null && _prj.CURRENT_FLAG == 1 && _prj.PRJ_STAGE != 7 && _prj.PRJ_STAGE != 8 && _prj.PRJ_STAGE != 9;
        }

        private void SEND_PRJ_REG_MethodInvoking(object sender, EventArgs e)
        {
            // Fills the args parameter just before the call, taking ISN_PRJ from the Prj input
            // rather than from the freshly loaded _prj.
            var args = new CmdArguments("aIsn", Prj.ISN_PRJ);

            ((CallExternalMethodActivity)sender).ParameterBindings["args"].Value = args;
        }
	}
}
