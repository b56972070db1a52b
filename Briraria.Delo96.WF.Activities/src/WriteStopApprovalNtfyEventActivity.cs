using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel.Design;
using System.Workflow.Activities;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo.WF;
using System.Workflow.Runtime;
using Briraria.Delo.Common;

namespace Briraria.Delo96.WF.Activities
{
    /// <summary>
    /// Активность записи в систему "Дело" события уведомления об остановке согласования проекта
    /// </summary>
    [Designer(typeof(ActivityDesigner), typeof(IDesigner))]
    public partial class WriteStopApprovalNtfyEventActivity : SequenceActivity
    {
        public WriteStopApprovalNtfyEventActivity()
        {
            InitializeComponent();
        }

        #region WorkflowProperties

        public static readonly DependencyProperty PrjProperty = DependencyProperty.Register("Prj", typeof(PRJ_RC_Entity), typeof(WriteStopApprovalNtfyEventActivity));
        public Briraria.Delo96.Api.Entities.PRJ_RC_Entity Prj
        {
            get
            {
                return (PRJ_RC_Entity)base.GetValue(PrjProperty);
            }
            set
            {
                base.SetValue(PrjProperty, value);
            }
        }

        #endregion

        /// <summary>
        /// Drives WhileNotSucceeded. It is set only after NTFY_ADD_EVENT returns without a fault.
        /// </summary>
        private bool success = false;

        /// <summary>
        /// Runs before the loop, so each execution starts with the flag false and makes at least
        /// one attempt.
        /// </summary>
        private void ResetSuccessFlag_ExecuteCode(object sender, EventArgs e)
        {
            success = false;
        }

        /// <summary>
        /// The loop repeats while this is true. A fault is taken by the catch-all handler of
        /// SafeSequence and SetSucceeded is skipped, so the call is tried again with no limit on
        /// attempts and no pause between them.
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
        /// Fills the "args" binding of the Execute call with the procedure's five parameters as
        /// name/value pairs. procName is bound separately. Prj must be set; its ISN_PRJ goes as
        /// aIsnObject, and addressees and exchange parameters are passed as null.
        /// </summary>
        private void NTFY_ADD_EVENT_MethodInvoking(object sender, EventArgs e)
        {
            /* Параметры процедуры.
             * PROCEDURE NTFY_ADD_EVENT(
                      
		                        aCodeOperation   varchar(30)  , -- код системы отправителя события
		                        aTypeObject      varchar(30)  , -- тип объекта события
		                        aIsnObject       decimal      , -- ISN_HIGH_NODE объекта события
		                        aDueAdresat      varchar(4096), -- значения всех NUM_REC ном. справочника "Адресаты", которым отправляется событие ("~xx.xx.xx~xx.xx.xx~")
		                        aMainSysParm     varchar(4096)  -- параметры обмена с системой-отправителем события, подготовленные нормализацией формата
		                        )
             * */

            CmdArguments args = new CmdArguments("aCodeOperation", "OPJV3", "aTypeObject", "PRJ", "aIsnObject", Prj.ISN_PRJ, "aDueAdresat", null, "aMainSysParm", null);
            ((System.Workflow.Activities.CallExternalMethodActivity)sender).ParameterBindings["args"].Value = args;
        }

    }
}
