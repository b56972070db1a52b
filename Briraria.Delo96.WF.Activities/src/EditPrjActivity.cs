/*
 * Workflow activity that runs the external IDeloApi.Execute procedure "EDIT_PRJ" with the project
 * fields held in its dependency properties. The tree built by the designer first clears the
 * success flag, then repeats a guarded sequence while that flag is false: the sequence makes the
 * call and then sets the flag. An exception raised inside the sequence goes to its fault handler
 * instead, which skips the flag setter, so the while condition asks for another pass. Each retry
 * rebuilds the call arguments from the current property values.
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
    [Designer(typeof(ActivityDesigner), typeof(IDesigner))]
    public partial class EditPrjActivity : SequenceActivity
    {
        /// <summary>
        /// Each input is registered as a dependency property so a parent workflow can bind it. Its
        /// value is read only when the call is prepared, not when the activity is constructed.
        /// </summary>
        public static readonly DependencyProperty PrjRefProperty = DependencyProperty.Register("PrjRef", typeof(Briraria.Delo96.Api.Entities.PRJ_RC_Ref), typeof(EditPrjActivity));

        public Briraria.Delo96.Api.Entities.PRJ_RC_Ref PrjRef
        {
            get { return ((Briraria.Delo96.Api.Entities.PRJ_RC_Ref)(base.GetValue(EditPrjActivity.PrjRefProperty))); }
            set { base.SetValue(EditPrjActivity.PrjRefProperty, value); }
        }

        public static readonly DependencyProperty PrjDateProperty = DependencyProperty.Register("PrjDate", typeof(DateTime), typeof(EditPrjActivity));

        public DateTime PrjDate
        {
            get { return ((DateTime)(base.GetValue(EditPrjActivity.PrjDateProperty))); }
            set { base.SetValue(EditPrjActivity.PrjDateProperty, value); }
        }

        public static readonly DependencyProperty SecurlevelProperty = DependencyProperty.Register("Securlevel", typeof(int), typeof(EditPrjActivity));

        public int Securlevel
        {
            get { return ((int)(base.GetValue(EditPrjActivity.SecurlevelProperty))); }
            set { base.SetValue(EditPrjActivity.SecurlevelProperty, value); }
        }

        public static readonly DependencyProperty ConsistsProperty = DependencyProperty.Register("Consists", typeof(string), typeof(EditPrjActivity));

        public string Consists
        {
            get { return ((string)(base.GetValue(EditPrjActivity.ConsistsProperty))); }
            set { base.SetValue(EditPrjActivity.ConsistsProperty, value); }
        }

        public static readonly DependencyProperty PlanDateProperty = DependencyProperty.Register("PlanDate", typeof(DateTime), typeof(EditPrjActivity));

        public DateTime PlanDate
        {
            get { return ((DateTime)(base.GetValue(EditPrjActivity.PlanDateProperty))); }
            set { base.SetValue(EditPrjActivity.PlanDateProperty, value); }
        }

        public static readonly DependencyProperty AnnotatProperty = DependencyProperty.Register("Annotat", typeof(string), typeof(EditPrjActivity));

        public string Annotat
        {
            get { return ((string)(base.GetValue(EditPrjActivity.AnnotatProperty))); }
            set { base.SetValue(EditPrjActivity.AnnotatProperty, value); }
        }


        public static readonly DependencyProperty NoteProperty = DependencyProperty.Register("Note", typeof(string), typeof(EditPrjActivity));

        public string Note
        {
            get { return ((string)(base.GetValue(EditPrjActivity.NoteProperty))); }
            set { base.SetValue(EditPrjActivity.NoteProperty, value); }
        }

        public static readonly DependencyProperty DuePersonExeProperty = DependencyProperty.Register("DuePersonExe", typeof(string), typeof(EditPrjActivity));

        public string DuePersonExe
        {
            get { return ((string)(base.GetValue(EditPrjActivity.DuePersonExeProperty))); }
            set { base.SetValue(EditPrjActivity.DuePersonExeProperty, value); }
        }

        /// <summary>
        /// Plain field shared by the three code handlers below. It is not a dependency property,
        /// and it alone drives the retry loop.
        /// </summary>
        private bool success;

        public EditPrjActivity()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs once before the loop, so the while condition is true on its first check and the
        /// call is made at least once.
        /// </summary>
        private void ResetSuccessFlag_ExecuteCode(object sender, EventArgs e)
        {
            success = false;
        }

        /// <summary>
        /// Condition of the while loop, where true means another pass. It turns false only after
        /// SetSucceeded_ExecuteCode runs, which happens only when a call completes without a fault.
        /// </summary>
        private void NotSucceeded(object sender, ConditionalEventArgs e)
        {
            e.Result = !success;
        }

        private void SetSucceeded_ExecuteCode(object sender, EventArgs e)
        {
            success = true;
        }

        /// <summary>
        /// Fires before every Execute call, retries included, and fills the method's "args"
        /// parameter; "procName" is fixed in the designer. PrjRef must be set, because its ISN_PRJ
        /// is read here. The name paired with each value, such as "aIsn" for the project id, is the
        /// name under which the procedure receives it.
        /// </summary>
        private void EDIT_PRJ_MethodInvoking(object sender, EventArgs e)
        {
            CmdArguments args = new CmdArguments(
                "aIsn", PrjRef.ISN_PRJ,
                "aPrjDate", PrjDate,
                "aSecurlevel", Securlevel,
                "aConsists", Consists,
                "aPlanDate", PlanDate,
                "aAnnotat", Annotat,
                "aNote", Note,
                "aDuePersonExe", DuePersonExe
                );
            (sender as CallExternalMethodActivity).ParameterBindings["args"].Value = args;
        }
    }
}
