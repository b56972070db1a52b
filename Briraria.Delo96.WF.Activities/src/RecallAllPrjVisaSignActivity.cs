/*
 * Workflow activity that recalls every visa or signature entry of a project that has been received
 * but has no reply date. It does this one entry at a time, calling IDeloApi.Execute with
 * "RECALL_PRJVS". First it turns the Prj property into a reference, which the designer binds as
 * the input of the child GetPrj; GetPrj fills _prj. Each loop pass reloads the project, picks one
 * open entry and recalls it; once none is left, the flag is set and the loop ends. A fault in a
 * pass is caught, and the pass runs again.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Collections;
using System.Linq;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using System.Workflow.Activities.Rules;

using Briraria.Delo.Common;
using Briraria.Delo.WF;
using Briraria.Delo96.WF.Activities;
using Briraria.Delo96.Api.Entities;
using System.Collections.Generic;


namespace Briraria.Delo96.WF.Activities
{
    [Designer(typeof(ActivityDesigner), typeof(IDesigner))]
    public partial class RecallAllPrjVisaSignActivity : SequenceActivity
    {
        public static readonly DependencyProperty PrjProperty = DependencyProperty.Register("Prj", typeof(Briraria.Delo96.Api.Entities.PRJ_RC_Entity), typeof(RecallAllPrjVisaSignActivity));

        public Briraria.Delo96.Api.Entities.PRJ_RC_Entity Prj
        {
            get { return (Briraria.Delo96.Api.Entities.PRJ_RC_Entity)base.GetValue(RecallAllPrjVisaSignActivity.PrjProperty); }
            set { base.SetValue(RecallAllPrjVisaSignActivity.PrjProperty, value); }
        }

        /// <summary>
        /// Public because the designer binds them by name: _prjRef is the input of GetPrj and _prj
        /// is its output.
        /// </summary>
        public Briraria.Delo96.Api.Entities.PRJ_RC_Ref _prjRef;
        public Briraria.Delo96.Api.Entities.PRJ_RC_Entity _prj;
        private int _repIsn;

        /// <summary>
        /// Статус текущего действия
        /// </summary>
        private bool success;

        public RecallAllPrjVisaSignActivity()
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

        private void RECALL_PRJVS_MethodInvoking(object sender, EventArgs e)
        {
            Info("Вызываем отмену отправки на визирование/подпись для визы/подписи {0}", _repIsn);
            CmdArguments args = new CmdArguments("aIsn", _repIsn);
            (sender as CallExternalMethodActivity).ParameterBindings["args"].Value = args;
        }

        /// <summary>
        /// Chooses the entry for this pass, where 0 means none. Example: with three entries, two of
        /// them with RECEIVE_DATE set and REP_DATE null, the logged count is 2 and _repIsn takes
        /// the first of those two. A null _prj also leaves 0, which routes to the else branch and
        /// ends the loop.
        /// </summary>
        private void GetRepIsn_ExecuteCode(object sender, EventArgs e)
        {
            _repIsn = 0;
            if (_prj == null) return;
            Info("Получаем индентификаторы подписантов и визажистов для проекта {0}", _prj.ISN_PRJ);
            IEnumerable<int> repIsnList = _prj.PRJ_VISA_SIGN_List
                .Where(pvs => pvs.RECEIVE_DATE != null && pvs.REP_DATE == null)
                .Select(pvs => pvs.ISN_PRJ_VISA_SIGN);
            Info("Выделено {0} подписантов или визажистов для проекта {1}", repIsnList.Count(), _prj.ISN_PRJ);
            if (repIsnList.Count() > 0) _repIsn = repIsnList.First();
        }

        private void RepIsnExists(object sender, ConditionalEventArgs e)
        {
            e.Result = _repIsn != 0;
        }

        /// <summary>
        /// Runs once, outside the loop and its fault handler. Prj must be non-null, and its Ref
        /// must be a PRJ_RC_Ref, or the cast throws.
        /// </summary>
        private void GetPrjRef_ExecuteCode(object sender, EventArgs e)
        {
            _prjRef = (PRJ_RC_Ref)Prj.Ref;
        }

        /// <summary>
        /// Prefixes the message with the runtime type name, giving for example
        /// "RecallAllPrjVisaSignActivity. " followed by the message, and passes the format
        /// arguments on unchanged.
        /// </summary>
        private void Info(string message, params object[] args)
        {
            string prefix = this.GetType().Name;
            WFAppTrace.Info(string.Format("{0}. {1}", prefix, message), args);
        }
    }
}
