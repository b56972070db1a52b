/*
 * Workflow activity that writes one record through IDeloApi.Execute with the procedure
 * "WRITE_PROT". The record is built from a packed ProtCode, a RefIsn and a Comment. A success flag
 * is cleared first; a while loop then repeats a fault-guarded sequence that makes the call and
 * then sets the flag. A caught exception therefore leaves the flag false, and the call is tried
 * again.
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
    public partial class WriteProtActivity : SequenceActivity
    {
        public static readonly DependencyProperty RefIsnProperty = DependencyProperty.Register("RefIsn", typeof(int), typeof(WriteProtActivity));

        public int RefIsn
        {
            get { return ((int)(base.GetValue(WriteProtActivity.RefIsnProperty))); }
            set { base.SetValue(WriteProtActivity.RefIsnProperty, value); }
        }

        /// <summary>
        /// Packed code that WRITE_PROT_MethodInvoking reads by position. It needs at least six
        /// characters.
        /// </summary>
        public static readonly DependencyProperty ProtCodeProperty = DependencyProperty.Register("ProtCode", typeof(string), typeof(WriteProtActivity));

        public string ProtCode
        {
            get { return ((string)(base.GetValue(WriteProtActivity.ProtCodeProperty))); }
            set { base.SetValue(WriteProtActivity.ProtCodeProperty, value); }
        }

        public static readonly DependencyProperty CommentProperty = DependencyProperty.Register("Comment", typeof(string), typeof(WriteProtActivity));

        public string Comment
        {
            get { return ((string)(base.GetValue(WriteProtActivity.CommentProperty))); }
            set { base.SetValue(WriteProtActivity.CommentProperty, value); }
        }

        /// <summary>
        /// Статус текущего действия
        /// </summary>
        private bool success;

        public WriteProtActivity()
        {
            InitializeComponent();
        }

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
        /// Splits ProtCode by position into four fields: characters 0, 1 and 2 each on their own,
        /// and characters 3 to 5 together. Anything past the sixth character is ignored. Example:
        /// "ABCDEF" gives "A", "B", "C" and "DEF". A null or shorter code makes Substring throw
        /// inside the guarded sequence.
        /// </summary>
        private void WRITE_PROT_MethodInvoking(object sender, EventArgs e)
        {
            CmdArguments args = new CmdArguments(
                "aTable_Id", ProtCode.Substring(0, 1),
                "aOper_Id", ProtCode.Substring(1, 1),
                "aSuboper_Id", ProtCode.Substring(2, 1),
                "aOper_Describe", ProtCode.Substring(3, 3),
                "aRef_Isn", RefIsn,
                "aOper_Comment", Comment
                );
            (sender as CallExternalMethodActivity).ParameterBindings["args"].Value = args;
        }
    }
}
