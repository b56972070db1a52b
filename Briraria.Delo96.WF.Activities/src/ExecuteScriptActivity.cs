/*
 * Hands a script callback to the host API: when ScriptCode has subscribers, Execute wraps raising
 * that event in an Action under the "$script" argument and calls ExecuteScript on the IDeloApi
 * service, impersonating IsnUser when it is set. The activity closes synchronously from Execute.
 */
using System;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using System.ComponentModel;
using System.ComponentModel.Design;
using Briraria.Delo.WF;
using Briraria.Delo.Api.Runtime;
using Briraria.Delo.Common;

namespace Briraria.Delo96.WF.Activities
{
    [Designer(typeof(ActivityDesigner), typeof(IDesigner))]
    public class ExecuteScriptActivity : Activity
    {
        [Category("Handlers")]
        public event EventHandler<EventArgs> ScriptCode;

        /// <summary>
        /// Null selects the plain Execute call; a value selects ExecuteImpersonated with that
        /// number.
        /// </summary>
        public static readonly DependencyProperty IsnUserProperty = DependencyProperty.Register("IsnUser", typeof(int?), typeof(ExecuteScriptActivity));

        public int? IsnUser
        {
            get
            {
                return ((int?)(base.GetValue(IsnUserProperty)));
            }
            set
            {
                base.SetValue(IsnUserProperty, value);
            }
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            // With no subscribers nothing is sent to the API and the activity just closes.
            if (ScriptCode != null)
            {
                IDeloApi api = executionContext.GetService<IDeloApi>();
                CmdArguments cmdArgs = new CmdArguments();

                // The delegate raises ScriptCode with this activity as sender; when it is invoked
                // is up to the API, not this method.
                cmdArgs["$script"] = new Action(() => ScriptCode(this, EventArgs.Empty));

                if (!IsnUser.HasValue)
                    api.Execute("ExecuteScript", ref cmdArgs);
                else
                    api.ExecuteImpersonated("ExecuteScript", ref cmdArgs, IsnUser.Value);
            }

            return ActivityExecutionStatus.Closed;

        }
    }
}
