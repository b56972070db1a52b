/*
 * Sends a project's open visa/sign entries through the external SEND_PRJVISASIGN procedure,
 * retrying the whole step until it completes. GetPrjRef and ResetSuccessFlag run once. Then, while
 * success is false, SafeSequence reloads _prj from _prjRef. The replicator turns each open entry's
 * DUE_PERSON into a department ISN_NODE in _repIsns, and the procedure is called only if that list
 * is non-empty. SetSucceeded ends the loop. Any exception in SafeSequence goes to
 * ProcessFaultActivity, which leaves success false, so the loop runs the whole sequence again.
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

namespace Briraria.Delo96.WF.Activities
{
	[Designer(typeof(ActivityDesigner), typeof(IDesigner))]
	public partial class SendAllPrjVisaSignActivity : SequenceActivity
	{
		public static readonly DependencyProperty PrjProperty = DependencyProperty.Register("Prj", typeof(PRJ_RC_Entity), typeof(SendAllPrjVisaSignActivity));
		public PRJ_RC_Entity Prj
		{
			get
			{
				return ((PRJ_RC_Entity)(base.GetValue(SendAllPrjVisaSignActivity.PrjProperty)));
			}
			set
			{
				base.SetValue(SendAllPrjVisaSignActivity.PrjProperty, value);
			}
		}

		public static readonly DependencyProperty VisaSignKindProperty = DependencyProperty.Register("VisaSignKind", typeof(int), typeof(SendAllPrjVisaSignActivity));
		public int VisaSignKind
		{
			get
			{
				return ((int)(base.GetValue(SendAllPrjVisaSignActivity.VisaSignKindProperty)));
			}
			set
			{
				base.SetValue(SendAllPrjVisaSignActivity.VisaSignKindProperty, value);
			}
		}

		public static readonly DependencyProperty TermProperty = DependencyProperty.Register("Term", typeof(int), typeof(SendAllPrjVisaSignActivity));
		public int Term
		{
			get
			{
				return ((int)(base.GetValue(SendAllPrjVisaSignActivity.TermProperty)));
			}
			set
			{
				base.SetValue(SendAllPrjVisaSignActivity.TermProperty, value);
			}
		}

		public static readonly DependencyProperty TermFlagProperty = DependencyProperty.Register("TermFlag", typeof(int), typeof(SendAllPrjVisaSignActivity));
		public int TermFlag
		{
			get
			{
				return ((int)(base.GetValue(SendAllPrjVisaSignActivity.TermFlagProperty)));
			}
			set
			{
				base.SetValue(SendAllPrjVisaSignActivity.TermFlagProperty, value);
			}
		}

		public static readonly DependencyProperty SendParallelProperty = DependencyProperty.Register("SendParallel", typeof(bool), typeof(SendAllPrjVisaSignActivity));
		public bool SendParallel
		{
			get
			{
				return ((bool)(base.GetValue(SendAllPrjVisaSignActivity.SendParallelProperty)));
			}
			set
			{
				base.SetValue(SendAllPrjVisaSignActivity.SendParallelProperty, value);
			}
		}

		/// <summary>
		/// GetPrj is bound to _prjRef and _prj by name; _repIsns is shared by the replicator
		/// handlers and the call's arguments.
		/// </summary>
		public PRJ_RC_Ref _prjRef = null;
		public PRJ_RC_Entity _prj = null;
		public System.Collections.Generic.List<string> _repIsns = new System.Collections.Generic.List<string>();
		public SendAllPrjVisaSignActivity()
		{
			InitializeComponent();
		}
		
		/// <summary>
		/// Set only when SafeSequence reaches its last step, so a faulted pass leaves it false and
		/// triggers another pass.
		/// </summary>
		private bool success = false;
		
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
		
		private void SEND_PRJVISASIGN_MethodInvoking(object sender, EventArgs e)
		{
			// Arguments go as name/value pairs; for _repIsns ["10", "25"], as_rep_isns is "10|25",
			// and an_parallel is 1 or 0.
			CmdArguments args = new CmdArguments(new object[] {
				"aIsnPrj", Prj.ISN_PRJ,
				"an_term", Term,
				"an_term_flag", TermFlag,
				"an_parallel", SendParallel ? 1 : 0,
				"as_rep_isns", string.Join("|", _repIsns.ToArray())
			});
			(sender as CallExternalMethodActivity).ParameterBindings["args"].Value = args;
		}
		
		private void RepIsnsNotEmpty(object sender, ConditionalEventArgs e)
		{
			e.Result = _repIsns.Count > 0;
		}
		
		private void GetPrjRef_ExecuteCode(object sender, EventArgs e)
		{
			// Runs once before the loop, so every retry reloads the entity from this same
			// reference.
			_prjRef = (PRJ_RC_Ref) Prj.Ref;
		}
		
		private void ForEachRepDue_Initialized(object sender, EventArgs e)
		{
			var forEachRepDue = sender as ReplicatorActivity;
			
			// Without this, ISNs gathered in a faulted pass would stay and repeat on the next
			// pass.
			_repIsns.Clear();
			if (_prj == null)
			{
				// With no project there are no children, _repIsns stays empty and the external
				// call is skipped.
				forEachRepDue.InitialChildData = new string[] { };
				return;
			}
			// Keeps only entries of the requested kind that have neither a receive date nor a rep
			// date.
			forEachRepDue.InitialChildData =
				(from pvs in _prj.PRJ_VISA_SIGN_List
				 where pvs.KIND == VisaSignKind && !pvs.RECEIVE_DATE.HasValue && !pvs.REP_DATE.HasValue
				 select pvs.DUE_PERSON).ToArray();
		}
		
		private void ForEachRepDue_ChildInitialized(object sender, ReplicatorChildEventArgs e)
		{
			var getEntity = (GetEntityActivity)e.Activity;
			getEntity.EntityRef = new DEPARTMENT_Ref((string)e.InstanceData);
		}
		
		private void ForEachRepDue_ChildCompleted(object sender, ReplicatorChildEventArgs e)
		{
			var getEntity = (GetEntityActivity)e.Activity;
			var dept = (DEPARTMENT_Entity)getEntity.Entity;
			// Children run one at a time, so ISNs are added in entry order.
			_repIsns.Add(dept.ISN_NODE.ToString());
		}
	}
}
