using System;
using System.Net.Mail;
using System.Text.RegularExpressions;
using SOLDEVO.Briefcase.Setup.Wizard.Helpers;

namespace SOLDEVO.Briefcase.Setup.Helpers
{
    /// <summary>
    /// Each check returns false only after showing a warning captioned by the session's
    /// "DialogCaption" value, so callers need not report the failure themselves.
    /// </summary>
    internal static class FieldChecker
    {
        public static bool CheckField(string name, string value)
        {
            // Null and empty both fail, but a whitespace-only value passes this check.
            if (string.IsNullOrEmpty(value))
            {
                MessageBoxHelper.ShowWarning(
                    Session.GetValue("DialogCaption"),
                    string.Format("Не задано поле '{0}'", name));
                return false;
            }

            return true;
        }

        public static bool CheckIntField(string name, string value, int min, int max)
        {
            // Empty input is rejected here first, so the regex's acceptance of an empty string
            // never matters.
            if (!CheckField(name, value))
            {
                return false;
            }

            // A leading minus sign or spaces fail this pattern, so negative values are refused
            // even when min is negative.
            Regex regex = new Regex(@"^\d*$", RegexOptions.Compiled);
            Match match = regex.Match(value);

            if (!match.Success)
            {
                MessageBoxHelper.ShowWarning(
                    Session.GetValue("DialogCaption"),
                    string.Format("Поле '{0}' содержит недопустимые символы", name));
                return false;
            }

            int number;
            // Bounds are inclusive, and a digit string too long for int fails TryParse and gets
            // the range message too, e.g. "99999999999" with min 1 and max 65535.
            if (!int.TryParse(value, out number) || (number < min) || (number > max))
            {
                MessageBoxHelper.ShowWarning(
                    Session.GetValue("DialogCaption"),
                    string.Format("Поле '{0}' должно быть в пределах от {1} до {2}", name, min, max));
                return false;
            }

            return true;
        }

        public static bool CheckEmailField(string name, string emailName, string emailAddress)
        {
            if (!CheckField(name, emailAddress))
            {
                return false;
            }

            // The MailAddress constructor throws on a malformed address or display name; the
            // object is built only for that check.
            try
            {
                if (!string.IsNullOrEmpty(emailName))
                {
                    MailAddress email = new MailAddress(emailAddress, emailName);
                }
                else
                {
                    MailAddress email = new MailAddress(emailAddress);
                }

                return true;
            }
            catch (Exception ex)
            {
                // The exception text is shown as extra detail beside the field message.
                MessageBoxHelper.ShowAdditionalMessage(
                    Session.GetValue("DialogCaption"),
                    name + " содержит недопустимые символы",
                    ex.Message);

                return false;
            }
        }
    }
}
