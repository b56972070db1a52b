/*
 * Resolves the service user's entity in three steps: GetServiceUserIsn calls
 * IDeloService.GetUserIsn, LoadServiceUser loads the entity for ServiceUserRef built from that
 * result, and SetServiceUser copies it into the ServiceUser output. The order matters, since each
 * step reads what the previous one left.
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
using System.Net.Mail;
using Chilkat;

namespace Briraria.Delo96.WF.Activities
{
    [Designer(typeof(ActivityDesigner), typeof(IDesigner))]
    public partial class GetServiceUserActivity : SequenceActivity
    {
        public GetServiceUserActivity()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Rebuilt from the external call's "(ReturnValue)" binding on each read; before that call
        /// has run, Convert.ToInt32 of a null value gives 0, so the ref is built from 0.
        /// </summary>
        [Browsable(false)]
        public USER_CL_Ref ServiceUserRef
        {
            get
            {
                return new USER_CL_Ref(Convert.ToInt32(GetServiceUserIsn.ParameterBindings["(ReturnValue)"].Value));
            }
        }

        public static readonly DependencyProperty ServiceUserProperty = DependencyProperty.Register("ServiceUser", typeof(USER_CL_Entity), typeof(GetServiceUserActivity));
        public USER_CL_Entity ServiceUser
        {
            get
            {
                return ((USER_CL_Entity)(base.GetValue(ServiceUserProperty)));
            }
            set
            {
                base.SetValue(ServiceUserProperty, value);
            }
        }

        /// <summary>
        /// The cast throws if LoadServiceUser produced another entity type; a null entity passes
        /// through as null.
        /// </summary>
        private void SetServiceUser_ExecuteCode(object sender, EventArgs e)
        {
            ServiceUser = (USER_CL_Entity)LoadServiceUser.Entity;
        }
    }
}
