/*
 * Runs a search through the external IDeloApi.Search method, passing SearchArguments as the args
 * parameter and binding the returned list into ResultList. ResetSuccessFlag clears the flag. A
 * while loop then keeps executing the guarded sequence of the call and SetSucceeded until the flag
 * is set. A fault of any Exception type inside that sequence is handed to ProcessFaultActivity; if
 * the handler completes, the loop tries the search again, with no limit on attempts in this class.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Collections;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using System.Workflow.Activities.Rules;

using Briraria.Delo.Common;
using Briraria.Delo96.Api;

namespace Briraria.Delo96.WF.Activities
{
	[Designer(typeof(ActivityDesigner), typeof(IDesigner))]
	public class SearchActivity : SequenceActivity
	{
        /// <summary>
        /// Target of the Search call's (ReturnValue) binding, so it is replaced only by a call that
        /// returns without faulting.
        /// </summary>
        public static DependencyProperty ResultListProperty
            = DependencyProperty.Register("ResultList", typeof(IList), typeof(SearchActivity));

        /// <summary>
        /// These attributes show the property in the designer's property grid under Parameters and
        /// serialize its value or binding with the workflow, so a parent activity can bind it.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true), Category("Parameters")]
        public IList ResultList
        {
            get { return (IList)base.GetValue(SearchActivity.ResultListProperty); }
            set { base.SetValue(SearchActivity.ResultListProperty, value); }
        }

        /// <summary>
        /// Passed as the args parameter of Search; every retry sends the value this property holds
        /// at that moment.
        /// </summary>
        public static DependencyProperty SearchArgumentsProperty
            = DependencyProperty.Register("SearchArguments", typeof(SearchArguments), typeof(SearchActivity));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true), Category("Parameters")]
        public SearchArguments SearchArguments
        {
            get { return (SearchArguments)base.GetValue(SearchActivity.SearchArgumentsProperty); }
            set { base.SetValue(SearchActivity.SearchArgumentsProperty, value); }
        }

        bool success;

        private ProcessFaultActivity processFaultActivity1;
        private FaultHandlerActivity FaultHandler_AllErrors;
        private FaultHandlersActivity FaultHandlers_SafeSequence;
        private CodeActivity SetSucceeded;
        private CallExternalMethodActivity callSearch;
        private SequenceActivity SafeSequence;
        private WhileActivity WhileNotSucceeded;
        private CodeActivity ResetSuccessFlag;

        public SearchActivity()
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
            System.Workflow.ComponentModel.ActivityBind activitybind1 = new System.Workflow.ComponentModel.ActivityBind();
            System.Workflow.ComponentModel.WorkflowParameterBinding workflowparameterbinding1 = new System.Workflow.ComponentModel.WorkflowParameterBinding();
            System.Workflow.ComponentModel.ActivityBind activitybind2 = new System.Workflow.ComponentModel.ActivityBind();
            System.Workflow.ComponentModel.WorkflowParameterBinding workflowparameterbinding2 = new System.Workflow.ComponentModel.WorkflowParameterBinding();
            System.Workflow.Activities.CodeCondition codecondition1 = new System.Workflow.Activities.CodeCondition();
            this.processFaultActivity1 = new Briraria.Delo96.WF.Activities.ProcessFaultActivity();
            this.FaultHandler_AllErrors = new System.Workflow.ComponentModel.FaultHandlerActivity();
            this.FaultHandlers_SafeSequence = new System.Workflow.ComponentModel.FaultHandlersActivity();
            this.SetSucceeded = new System.Workflow.Activities.CodeActivity();
            this.callSearch = new System.Workflow.Activities.CallExternalMethodActivity();
            this.SafeSequence = new System.Workflow.Activities.SequenceActivity();
            this.WhileNotSucceeded = new System.Workflow.Activities.WhileActivity();
            this.ResetSuccessFlag = new System.Workflow.Activities.CodeActivity();
            // 
            // processFaultActivity1
            // 
            this.processFaultActivity1.Name = "processFaultActivity1";
            // 
            // FaultHandler_AllErrors
            // 
            this.FaultHandler_AllErrors.Activities.Add(this.processFaultActivity1);
            this.FaultHandler_AllErrors.FaultType = typeof(System.Exception);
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
            this.SetSucceeded.ExecuteCode += new System.EventHandler(this.SetSucceeded_ExecuteCode);
            // 
            // callSearch
            // 
            this.callSearch.InterfaceType = typeof(Briraria.Delo.WF.IDeloApi);
            this.callSearch.MethodName = "Search";
            this.callSearch.Name = "callSearch";
            activitybind1.Name = "SearchActivity";
            activitybind1.Path = "ResultList";
            workflowparameterbinding1.ParameterName = "(ReturnValue)";
            workflowparameterbinding1.SetBinding(System.Workflow.ComponentModel.WorkflowParameterBinding.ValueProperty, activitybind1);
            activitybind2.Name = "SearchActivity";
            activitybind2.Path = "SearchArguments";
            workflowparameterbinding2.ParameterName = "args";
            workflowparameterbinding2.SetBinding(System.Workflow.ComponentModel.WorkflowParameterBinding.ValueProperty, activitybind2);
            this.callSearch.ParameterBindings.Add(workflowparameterbinding1);
            this.callSearch.ParameterBindings.Add(workflowparameterbinding2);
            // 
            // SafeSequence
            // 
            this.SafeSequence.Activities.Add(this.callSearch);
            this.SafeSequence.Activities.Add(this.SetSucceeded);
            this.SafeSequence.Activities.Add(this.FaultHandlers_SafeSequence);
            this.SafeSequence.Name = "SafeSequence";
            // 
            // WhileNotSucceeded
            // 
            this.WhileNotSucceeded.Activities.Add(this.SafeSequence);
            codecondition1.Condition += new System.EventHandler<System.Workflow.Activities.ConditionalEventArgs>(this.NotSucceeded);
            this.WhileNotSucceeded.Condition = codecondition1;
            this.WhileNotSucceeded.Name = "WhileNotSucceeded";
            // 
            // ResetSuccessFlag
            // 
            this.ResetSuccessFlag.Name = "ResetSuccessFlag";
            this.ResetSuccessFlag.ExecuteCode += new System.EventHandler(this.ResetSuccessFlag_ExecuteCode);
            // 
            // SearchActivity
            // 
            this.Activities.Add(this.ResetSuccessFlag);
            this.Activities.Add(this.WhileNotSucceeded);
            this.Name = "SearchActivity";
            this.CanModifyActivities = false;

        }

        #endregion

        private void ResetSuccessFlag_ExecuteCode(object sender, EventArgs e)
        {
            success = false;
        }

        /// <summary>
        /// Evaluated before each pass of the loop, including the first, and yields true, meaning
        /// run again, until SetSucceeded has run.
        /// </summary>
        private void NotSucceeded(object sender, ConditionalEventArgs e)
        {
            e.Result = !success;
        }

        private void SetSucceeded_ExecuteCode(object sender, EventArgs e)
        {
            success = true;
        }
    }
}
