/*
 * Waits for a change to Entity through the IDeloEvents service. It subscribes with a fresh
 * subscription id, waits for an ObjectChanged event, runs a serializable transaction scope, then
 * unsubscribes with that same id. A non-zero TimeoutDuration makes the event race a delay of that
 * length, while zero waits with no time limit. Every call and event uses a correlation token named
 * C1.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Design;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.Activities;
using System.Workflow.Runtime;
using Briraria.Delo.Common;
using Briraria.Delo.WF;

namespace Briraria.Delo96.WF.Activities
{
    /// <summary>
    /// Активность ожидания изменения одной из сущностей справочников из системы "Дело"
    /// </summary>
    [Designer(typeof (ActivityDesigner), typeof (IDesigner))]
    public partial class WaitForEntityChangeActivity : SequenceActivity
    {
        public WaitForEntityChangeActivity()
        {
            InitializeComponent();
        }

        #region WorkflowProperties

        public static readonly DependencyProperty EntityProperty = 
            DependencyProperty.Register("Entity", typeof (EntityBase),typeof (WaitForEntityChangeActivity));

        public EntityBase Entity
        {
            get { return (EntityBase)base.GetValue(EntityProperty); }
            set { base.SetValue(EntityProperty, value); }
        }

        public static DependencyProperty TimeoutDurationProperty = DependencyProperty.Register("TimeoutDuration", typeof(TimeSpan), typeof(WaitForEntityChangeActivity));
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        [Category("Misc")]
        public TimeSpan TimeoutDuration
        {
            get
            {
                return (TimeSpan)base.GetValue(TimeoutDurationProperty);
            }
            set
            {
                base.SetValue(TimeoutDurationProperty, value);
            }
        }

        #endregion

        /// <summary>
        /// Set before Subscribe runs and bound into the Unsubscribe call, so both calls carry the
        /// same id.
        /// </summary>
        public string subscriptionId;

        private void Subscribe_MethodInvoking(object sender, EventArgs e)
        {
            // Entity must be set before this activity runs, because a null Entity throws here.
            Subscribe.ParameterBindings["entityRef"].Value = this.Entity.Ref;
            // A new GUID on each run gives every execution its own subscription.
            subscriptionId = Guid.NewGuid().ToString();
            Subscribe.ParameterBindings["subscriptionId"].Value = subscriptionId;
        }

        private void IsTimeoutNotEmpty(object sender, ConditionalEventArgs e)
        {
            // Zero picks the branch that waits for the event alone, and any other value adds the
            // delay branch.
            e.Result = TimeoutDuration != TimeSpan.Zero;
        }
    }
}
