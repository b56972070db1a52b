/*
 * Extracts a key and a message type from an e-mail's subject and plain-text body. The Email
 * constructor takes the plain-text part and falls back to the HTML body converted to text; the
 * other constructor takes both strings as given. GetKeyString looks in the subject first and then
 * in the body. MessageType checks the subject alone against the ARM markers in a fixed order.
 */
using System.Text.RegularExpressions;
using Chilkat;

namespace SOLDEVO.Briefcase.Service
{
    public class MessageParser
    {
        private static readonly Regex KeyFromSubjectReg = new Regex(@"(Key:|Ключ:)(?<key>[A-Za-z0-9-]{36})", RegexOptions.Compiled);
        /// <summary>
        /// A key in the body must follow a line break, with any text before it on that line. So
        /// "Hi\r\nRef Key:&lt;36 chars&gt;" matches, while a key at the very start of the body,
        /// with no line break before it, does not.
        /// </summary>
        private static readonly Regex KeyFromBodyReg = new Regex(@"[\r]?[\n](?<AddedSymbols>[^\r\n]*)(Key:|Ключ:)(?<key>[A-Za-z0-9-]{36})", RegexOptions.Compiled);
        /// <summary>
        /// Each marker allows at most one whitespace character after "ARM:" and is case-sensitive;
        /// matching is by substring, so "ARM:OKAY" also counts as OK.
        /// </summary>
        private static readonly Regex DeliveredOkReg = new Regex(@"(ARM:)\s?(OK)", RegexOptions.Compiled);
        private static readonly Regex DeliveredFailedReg = new Regex(@"(ARM:)\s?(FAILED)", RegexOptions.Compiled);
        private static readonly Regex DictReg = new Regex(@"(ARM:)\s?(DICT)", RegexOptions.Compiled);
        private static readonly Regex InitReg = new Regex(@"(ARM:)\s?(INIT)", RegexOptions.Compiled);
        private static readonly Regex DeleteReg = new Regex(@"(ARM:)\s?(DELETE)", RegexOptions.Compiled);
        private static readonly Regex ReadReg = new Regex(@"(ARM:)\s?(READ)", RegexOptions.Compiled);
        private static readonly Regex ArchievedReg = new Regex(@"(ARM:)\s?(ARCHIVED)", RegexOptions.Compiled);

        public enum MsgType
        {
            DeliveredOk,
            DeliveredFailed,
            Answer,
            Init,
            Dict,
            Delete,
            Read,
            Archived
        }
        public string Body;
        public string Subject;

        public MessageParser(Email email)
        {
            Subject = email.Subject;
            Body = email.GetPlainTextBody();
            if (string.IsNullOrEmpty(Body) && !string.IsNullOrEmpty(email.Body))
            {
                var plainTextConverter = new HtmlToText();
                bool success = plainTextConverter.UnlockComponent("HTMLTOTEXT_UNLOCK_CODE_PLACEHOLDER");
                if (!success)
                    throw new System.Exception("Не удалось активировать компонент Chilkat.HtmlToText: " + plainTextConverter.LastErrorText);

                Body = plainTextConverter.ToText(email.Body);
            }
        }
        
        public MessageParser(string subject, string body)
        {
            Subject = subject;
            Body = body;
        }

        /// <summary>
        /// Returns an empty string when neither the subject nor the body holds a key.
        /// </summary>
        public string GetKeyString()
        {
            Match match = KeyFromSubjectReg.Match(Subject);
            if (match.Success)
                return match.Groups["key"].Value;
            match = KeyFromBodyReg.Match(Body);
			return match.Success ? match.Groups["key"].Value : string.Empty;
		}

		/// <summary>
		/// The order sets precedence when a subject holds several markers: a subject containing
		/// both "ARM: DELETE" and "ARM: OK" is Delete. A subject with no marker is treated as
		/// Answer.
		/// </summary>
		public MsgType MessageType
        {
            get
            {
                Match match = DeleteReg.Match(Subject);
                if (match.Success)
                    return MsgType.Delete;
                match = InitReg.Match(Subject);
                if (match.Success)
                    return MsgType.Init;
                match = DictReg.Match(Subject);
                if (match.Success)
                    return MsgType.Dict;
                match = DeliveredOkReg.Match(Subject);
                if (match.Success)
                    return MsgType.DeliveredOk;
                match = DeliveredFailedReg.Match(Subject);
                if (match.Success)
                    return MsgType.DeliveredFailed;
                match = ReadReg.Match(Subject);
                if (match.Success)
                    return MsgType.Read;
                match = ArchievedReg.Match(Subject);
                return match.Success ? MsgType.Archived : MsgType.Answer;
            }
        }
    }
}
