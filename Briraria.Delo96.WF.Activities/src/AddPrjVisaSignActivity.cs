/*
 * Runs the ADD_PRJVISASIGN command through IDeloApi.Execute for one project and the person named
 * by Due, but only when the project's PRJ_VISA_SIGN_List has no entry whose DUE_PERSON equals Due.
 * ResetSuccessFlag clears the flag, then WhileNotSucceeded repeats SafeSequence. SafeSequence
 * loads Prj from PrjRef and checks the list. Its single branch then builds PersonRef from Due,
 * loads Person and makes the call. SetSucceeded ends the loop; if any step throws, the catch-all
 * handler runs processFaultActivity1 instead, the flag stays false and the whole sequence runs
 * again.
 */
using System;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using System.ComponentModel;
using System.ComponentModel.Design;
using Briraria.Delo.WF;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo.CollectionExpressions;
using Briraria.Delo.Api.Runtime;
using Briraria.Delo.Common;
using Briraria.Delo.Fault;
using Briraria.Delo.WF.Hierarchy;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Briraria.Delo96.WF.Activities
{
	[Designer(typeof(ActivityDesigner), typeof(IDesigner))]
    public partial class AddPrjVisaSignActivity : SequenceActivity
    {
        public AddPrjVisaSignActivity()
        {
            InitializeComponent();
			
        }
        /// <summary>
        /// Plain fields used as ActivityBind targets: GetPersonEntity reads PersonRef and is bound
        /// to Person, and GetPrjEntity is bound to Prj, so they carry values between the child
        /// activities.
        /// </summary>
        public DEPARTMENT_Entity Person;
        public DEPARTMENT_Ref PersonRef;
        public PRJ_RC_Entity Prj;
        
        public static readonly DependencyProperty PrjRefProperty = DependencyProperty.Register("PrjRef", typeof(PRJ_RC_Ref), typeof(AddPrjVisaSignActivity));
        /// <summary>
        /// Due holds the person key as a string; it is both compared with DUE_PERSON and passed to
        /// the DEPARTMENT_Ref constructor.
        /// </summary>
        public static readonly DependencyProperty DueProperty = DependencyProperty.Register("Due", typeof(string), typeof(AddPrjVisaSignActivity));
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register("Kind", typeof(int), typeof(AddPrjVisaSignActivity));

        public PRJ_RC_Ref PrjRef
        {
            get
            {
                return ((PRJ_RC_Ref)(base.GetValue(PrjRefProperty)));
            }
            set
            {
                base.SetValue(PrjRefProperty, value);
            }
        }

        public string Due
        {
            get
            {
                return ((string)(base.GetValue(DueProperty)));
            }
            set
            {
                base.SetValue(DueProperty, value);
            }
        }

        public int Kind
        {
            get
            {
                return ((int)(base.GetValue(KindProperty)));
            }
            set
            {
                base.SetValue(KindProperty, value);
            }
        }

        /// <summary>
        /// Loop-exit flag shared by the handlers below; it lives on the instance, so
        /// ResetSuccessFlag runs first to clear a value left by an earlier execution.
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

        /// <summary>
        /// Runs after GetPrjEntity, so Prj is loaded. Result is true only when no entry has
        /// DUE_PERSON equal to Due by string ==, e.g. Due "42" with entries "17" and "42" gives
        /// false and the add is skipped.
        /// </summary>
        private void IsNotPersonExists(object sender, ConditionalEventArgs e)
        {
            e.Result = !Prj.PRJ_VISA_SIGN_List.Exists(
                            vs => vs.DUE_PERSON == Due);
        }

        /// <summary>
        /// Fills the args binding just before the external call; Person must already be loaded,
        /// since its ISN_NODE goes into as_rep_isns as text.
        /// </summary>
        private void ADD_PRJVISASIGN_MethodInvoking(object sender, EventArgs e)
        {
            CmdArguments args;

            args = new CmdArguments(
                "aIsnPrj", PrjRef.ISN_PRJ,
                "aKind", Kind,
                "an_isn_prj_visa_sign", null,
                // если задуман отзыв отдельного из параллельных подписантов, тогда сюда нужно вводить ISN задания на подпись.
                // для этого придется помещать ISN создаваемого задания в переменную и сохранять в ворфлоу.
                // получив ISN задания на подпись при отзыве отдельного задания, нужно выполнить процедуру DELETE_PRJVISASIGN
                "an_term", null,
                "an_term_flag", 0,
                "an_parallel", null,
                "as_rep_isns", ((ClassifTree)Person).ISN_NODE.ToString());

            ((CallExternalMethodActivity)sender).ParameterBindings["args"].Value = args;

        }

        /// <summary>
        /// Must run before GetPersonEntity, whose EntityRef binding reads PersonRef.
        /// </summary>
        private void CreatePersonRef_ExecuteCode(object sender, EventArgs e)
        {
            PersonRef = new DEPARTMENT_Ref(Due);
        }
    }
}
