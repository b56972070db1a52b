/*
 * Builds a list of classifier names by walking a document group's parent chain upward. CreateList
 * starts Result empty and seeds the cursor from DueDocgroup. Then, while the cursor is not null,
 * each pass builds a reference from it, lets getEntityActivity1 load docgroup through docgroupRef,
 * and adds the loaded group's name. The cursor then moves to the group's parent. For a group A
 * whose parent B has a null parent, Result becomes [name of A, name of B]. If DueDocgroup is null,
 * the loop never runs and Result stays empty.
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

namespace Briraria.Delo96.WF.Activities
{
	[Designer(typeof(ActivityDesigner), typeof(IDesigner))]
	public partial class GetParentDocgroupListActivity : SequenceActivity
	{
		/// <summary>
		/// Cursor for the walk, read by the loop condition; null ends the loop.
		/// </summary>
		private string currentDue;
		/// <summary>
		/// Public because the designer binds getEntityActivity1 to these fields by name.
		/// </summary>
		public DOCGROUP_CL_Ref docgroupRef;
		public DOCGROUP_CL_Entity docgroup;
		public static readonly DependencyProperty DueDocgroupProperty = DependencyProperty.Register("DueDocgroup", typeof(string), typeof(GetParentDocgroupListActivity));
		public string DueDocgroup
		{
			get
			{
				return ((string)(base.GetValue(GetParentDocgroupListActivity.DueDocgroupProperty)));
			}
			set
			{
				base.SetValue(GetParentDocgroupListActivity.DueDocgroupProperty, value);
			}
		}

		public static readonly DependencyProperty ResultProperty = DependencyProperty.Register("Result", typeof(System.Collections.Generic.List<string>), typeof(GetParentDocgroupListActivity));
        public System.Collections.Generic.List<string> Result
        {
            get
            {
                return ((System.Collections.Generic.List<string>)(base.GetValue(GetParentDocgroupListActivity.ResultProperty)));
            }
            set
            {
                base.SetValue(GetParentDocgroupListActivity.ResultProperty, value);
            }
        }

		public GetParentDocgroupListActivity()
		{
			InitializeComponent();
		}

		private void CreateList_ExecuteCode(object sender, EventArgs e)
		{
            // A fresh list on each execution keeps names from an earlier run out of Result.
            Result = new System.Collections.Generic.List<string>();
            this.currentDue = DueDocgroup;
		}

        private void DueIsNotNull(object sender, ConditionalEventArgs e)
        {
            e.Result = (this.currentDue != null); 
        }

        private void CreateDOCGROUP_CL_Ref_ExecuteCode(object sender, EventArgs e)
        {
            this.docgroupRef = new DOCGROUP_CL_Ref(this.currentDue);
        }

        private void GetDocgroupProperties_ExecuteCode(object sender, EventArgs e)
        {
            this.Result.Add(this.docgroup.CLASSIF_NAME);
            // A group with a null PARENT_DUE ends the walk after its own name is added.
            this.currentDue = this.docgroup.PARENT_DUE;
        }
	}
}
