/*
 * Lets the user pick one service and stores the choice under "InstallService". LoadSession splits
 * "Services" and "ServiceNotes" on CRLF; the notes become the combo items, while the service at
 * the same index is what SaveSession stores and CanNext checks, so the two lists are matched by
 * position.
 */
namespace SOLDEVO.Briefcase.Setup.Wizard
{
    using System;
    using Common.Properties;
    using SOLDEVO.Briefcase.Setup.Helpers;

    public partial class ChooseServicePage : StepWizardPage
    {
        /// <summary>
        /// Service values matching the combo items by index; filled in LoadSession.
        /// </summary>
        private string[] _srcs;

        public ChooseServicePage()
        {
            this.InitializeComponent();
        }

        public override void LoadSession()
        {
            base.LoadSession();
            this.lblTopHeader.Text = Resources.ChoiseServicePage_LoadSession_Service;
            this.lblTopComment.Text = Resources.ChoiseServicePage_LoadSession_Service_Comment;
            this._srcs = Session.GetValue("Services")
                .Split(new[] {"\r\n"}, StringSplitOptions.RemoveEmptyEntries);
            var notes = Session.GetValue("ServiceNotes")
                .Split(new[] {"\r\n"}, StringSplitOptions.RemoveEmptyEntries);
            var service = Session.GetValue("InstallService");
            this.cbService.Items.AddRange(notes);
            // A stored service that is not in the list gives IndexOf -1; the first item is then
            // selected if there is one.
            this.cbService.SelectedIndex = Array.IndexOf(this._srcs, service);
            if (this.cbService.SelectedIndex < 0 && this.cbService.Items.Count > 0)
            {
                this.cbService.SelectedIndex = 0;
            }
        }

        public override void SaveSession()
        {
            base.SaveSession();
            // No selection, or an index past the end of _srcs when there are more notes than
            // services, stores an empty string.
            Session.SetValue("InstallService",
                this.cbService.SelectedIndex >= 0 && this.cbService.SelectedIndex < this._srcs.Length
                    ? this._srcs[this.cbService.SelectedIndex]
                    : "");
        }

        public override bool CanNext()
        {
            // Uses the same index guard as SaveSession, so an unmatched selection is checked as an
            // empty value.
            return FieldChecker.CheckField(
                "Сервис",
                this.cbService.SelectedIndex >= 0 && this.cbService.SelectedIndex < this._srcs.Length
                    ? this._srcs[this.cbService.SelectedIndex]
                    : "");
        }
    }
}
