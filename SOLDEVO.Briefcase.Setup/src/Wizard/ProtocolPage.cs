/*
 * Wizard page with four check boxes, each mapped to a session flag about what is written to the
 * protocol. LoadSession sets each box from its key, and SaveSession writes it back as "1" or "0".
 */
using SOLDEVO.Briefcase.Setup.Wizard.Helpers;
using SOLDEVO.Briefcase.Common.Properties;

namespace SOLDEVO.Briefcase.Setup.Wizard
{
    public partial class ProtocolPage : StepWizardPage
    {
        #region Constructor

        public ProtocolPage()
        {
            InitializeComponent();
        }

        #endregion

        #region Properties

        #endregion

        #region Implementation of IWizardPage

        public override void LoadSession()
        {
            base.LoadSession();
            lblTopHeader.Text = Common.Properties.Resources.ProtocolPage_LoadSession;
            lblTopComment.Text = Common.Properties.Resources.ProtocolPage_LoadSession_Comment;

            // Only the exact string "1" checks a box, so a missing value or any other text leaves
            // it unchecked.
            chbxWriteDenialProtocol.Checked = Session.GetValue("WriteDenialProtocol") == "1";
            chbxWriteReceivedProtocol.Checked = Session.GetValue("WriteReceivedProtocol") == "1";
            chbxWriteSentProtocol.Checked = Session.GetValue("WriteSentProtocol") == "1";
            chbxWriteTasksProtocol.Checked = Session.GetValue("WriteTasksProtocol") == "1";
        }

        public override void SaveSession()
        {
            base.SaveSession();

            Session.SetValue("WriteDenialProtocol", chbxWriteDenialProtocol.Checked ? "1" : "0");
            Session.SetValue("WriteReceivedProtocol", chbxWriteReceivedProtocol.Checked ? "1" : "0");
            Session.SetValue("WriteSentProtocol", chbxWriteSentProtocol.Checked ? "1" : "0");
            Session.SetValue("WriteTasksProtocol", chbxWriteTasksProtocol.Checked ? "1" : "0");
        }

        /// <summary>
        /// The check boxes need no validation, so the page always allows moving on.
        /// </summary>
        public override bool CanNext()
        {
            return true;
        }

        #endregion
    }

}
