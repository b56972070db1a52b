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
using System.Data.SqlClient;
using System.Reflection;
using Briraria.Delo.Common;


namespace Briraria.Delo96.WF.Activities
{
	[Designer(typeof(ActivityDesigner), typeof(IDesigner))]
	public partial class ProcessFaultActivity : SequenceActivity
	{
		public Exception Fault = new Exception();
		public string Error = null;
		public ProcessFaultActivity()
		{
			InitializeComponent();
		}

		private void GetFault_ExecuteCode(object sender, EventArgs e)
		{
			// Must sit directly inside a FaultHandlerActivity; the cast throws otherwise.
			var fh = (FaultHandlerActivity)Parent;
			Fault = fh.Fault;
			WFAppTrace.Err("Перехвачено исключение:\r\n{0}", Fault);
			
			//Не показываем ошибки, возникшие при вызове хранимых процедур.
			if (Fault is TargetInvocationException && Fault.InnerException != null)
				Fault = Fault.InnerException;
		}

		/// <summary>
		/// Only SqlException number 233 counts as transient; its branch waits on a zero-length
		/// Delay and ends, letting the caller's loop retry. Any other fault suspends the workflow.
		/// </summary>
		private void IsRetriableError(object sender, ConditionalEventArgs e)
		{
			e.Result = false;
			var se = Fault as SqlException;
			if (se != null)
			{
				// Exception: "A transport-level error has occurred when receiving results from the
				// server. (provider: Shared Memory Provider, error: 0 – No process is on the other end
				// of the pipe.)"
				if (se.Number == 233)
					e.Result = true;
			}
		}
		
		/// <summary>
		/// Error text is every message down the InnerException chain, one per line, and becomes the
		/// Suspend reason through its binding.
		/// </summary>
		private void GetErrorMessage_ExecuteCode(object sender, EventArgs e)
		{
			for (Exception ex = Fault; ex != null; ex = ex.InnerException)
			{
				Error += ex.Message + Environment.NewLine;
			}
		}
	}
}
