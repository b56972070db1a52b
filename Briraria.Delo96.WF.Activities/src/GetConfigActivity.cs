/*
 * Fetches a configuration XML document from the external IDeloService.GetConfig method and exposes
 * it through the bindable Config property. The success flag is cleared first. A while loop then
 * repeats a guarded sequence: the call, followed by the step that copies the call's return value.
 * Any Exception raised in that sequence goes to ProcessFaultActivity; if that handler completes,
 * the flag stays false and the call runs again, with no retry limit in this class.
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
using System.Xml;

using Briraria.Delo96.Api;

namespace Briraria.Delo96.WF.Activities
{
	[Designer(typeof(ActivityDesigner), typeof(IDesigner))]
	public class GetConfigActivity : SequenceActivity
	{
        public static readonly DependencyProperty ConfigProperty
            = DependencyProperty.Register("Config", typeof(XmlDocument), typeof(GetConfigActivity));

        public XmlDocument Config
        {
            get { return (XmlDocument)base.GetValue(GetConfigActivity.ConfigProperty); }
            set { base.SetValue(GetConfigActivity.ConfigProperty, value); }
        }

        /// <summary>
        /// Shared by the reset step, the loop condition and the copy step; only
        /// SetXmlDocument_ExecuteCode sets it to true, which ends the loop.
        /// </summary>
        bool success;

        private ProcessFaultActivity processFaultActivity1;
        private CodeActivity SetXmlDocument;
        private FaultHandlerActivity FaultHandler_AllErrors;
        private FaultHandlersActivity FaultHandlers_SafeSequence;
        private SequenceActivity SafeSequence;
        private WhileActivity WhileNotSucceeded;
        private CodeActivity ResetSuccessFlag;
        private CallExternalMethodActivity callGetConfig;

        public GetConfigActivity()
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
            System.Workflow.Activities.CodeCondition codecondition1 = new System.Workflow.Activities.CodeCondition();
            this.processFaultActivity1 = new Briraria.Delo96.WF.Activities.ProcessFaultActivity();
            this.FaultHandler_AllErrors = new System.Workflow.ComponentModel.FaultHandlerActivity();
            this.FaultHandlers_SafeSequence = new System.Workflow.ComponentModel.FaultHandlersActivity();
            this.SetXmlDocument = new System.Workflow.Activities.CodeActivity();
            this.callGetConfig = new System.Workflow.Activities.CallExternalMethodActivity();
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
            // SetXmlDocument
            // 
            this.SetXmlDocument.Name = "SetXmlDocument";
            this.SetXmlDocument.ExecuteCode += new System.EventHandler(this.SetXmlDocument_ExecuteCode);
            // 
            // callGetConfig
            // 
            this.callGetConfig.InterfaceType = typeof(Briraria.Delo.WF.IDeloService);
            this.callGetConfig.MethodName = "GetConfig";
            this.callGetConfig.Name = "callGetConfig";
            // 
            // SafeSequence
            // 
            this.SafeSequence.Activities.Add(this.callGetConfig);
            this.SafeSequence.Activities.Add(this.SetXmlDocument);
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
            // GetConfigActivity
            // 
            this.Activities.Add(this.ResetSuccessFlag);
            this.Activities.Add(this.WhileNotSucceeded);
            this.Name = "GetConfigActivity";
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

        private void SetXmlDocument_ExecuteCode(object sender, EventArgs e)
        {
            var other = (CodeActivity)sender;
            // The while loop runs a fresh copy of its body on each pass, so the callGetConfig
            // field points to the template rather than the instance that just ran; the running
            // call is found by its qualified name under the sender's parent, and its return
            // binding holds the result.
            var call = (CallExternalMethodActivity)other.Parent.GetActivityByName(callGetConfig.QualifiedName);
            Config = (XmlDocument)call.ParameterBindings["(ReturnValue)"].Value;
            success = true;
        }
	}
}
