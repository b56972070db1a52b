/*
 * Edits a file storage lifetime in days and a wait for delivery confirmation in hours, with
 * defaults of 30 and 24 when the session holds no values, and saves both along with a fixed
 * cleaning period.
 */
namespace SOLDEVO.Briefcase.Setup.Wizard
{
    using Common.Properties;
    using SOLDEVO.Briefcase.Setup.Helpers;

    public partial class CleaningSettingsPage : StepWizardPage
    {
        public CleaningSettingsPage()
        {
            this.InitializeComponent();
        }

        public override void LoadSession()
        {
            base.LoadSession();
            this.lblTopHeader.Text = Resources.CleaningSettingsPage_LoadSession_Additional_Params;
            this.lblTopComment.Text = Resources.CleaningSettingsPage_LoadSession_Additional_Params_Comment;
            this.edtLivePeriod.Text = Session.GetValue("LivePeriod", "30");
            this.edtWaitDeliveredPeriod.Text = Session.GetValue("WaitDeliveredPeriod", "24");
        }

        public override void SaveSession()
        {
            base.SaveSession();
            Session.SetValue("LivePeriod", this.edtLivePeriod.Text);
            Session.SetValue("WaitDeliveredPeriod", this.edtWaitDeliveredPeriod.Text);
            // This page has no control for CleanPeriod; each save writes "4".
            Session.SetValue("CleanPeriod", "4");
        }

        public override bool CanNext()
        {
            // Both checks read the control text; the lifetime passes from 0 upward and the wait
            // from 1 upward, and the second check runs only if the first passes.
            return FieldChecker.CheckIntField(
                "Срок хранения файлов в хранилище",
                this.edtLivePeriod.Text, 0, int.MaxValue) && FieldChecker.CheckIntField(
                "Период ожидания подтверждения доставки уведомлений", this.edtWaitDeliveredPeriod.Text, 1, int.MaxValue);
        }
    }
}
