/*
 * Extension methods that turn IProgress.MessageBox into one-call error, warning, information and
 * question prompts.
 */
using System.Windows.Forms;

namespace SOLDEVO.Briefcase.Setup.Wizard.Types
{
    public static class IProgressAdd
    {
        /// <summary>
        /// Each helper takes the title before the text and swaps them into MessageBox's text, title
        /// order.
        /// </summary>
        public static void ShowError(this IProgress progress, string title, string text)
        {
            progress.MessageBox(text, title, MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }

        public static void ShowWarning(this IProgress progress, string title, string text)
        {
            progress.MessageBox(text, title, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }

        public static void ShowInformation(this IProgress progress, string title, string text)
        {
            progress.MessageBox(text, title, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// Yes gives true; No, or any other result the IProgress returns, gives false.
        /// </summary>
        public static bool ShowQuestion(this IProgress progress, string title, string text)
        {
            return progress.MessageBox(text, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question)==DialogResult.Yes;
        }

        /// <summary>
        /// The raw result is returned, so callers can tell Cancel apart from No.
        /// </summary>
        public static DialogResult ShowCancelQuestion(this IProgress progress, string title, string text)
        {
            return progress.MessageBox(text, title, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        }
    }
}
