/*
 * Reads a message key and a message kind out of an email's subject and body text. Either
 * constructor fills the public Subject and Body fields. GetKeyString and MessageType only read
 * those fields, so they can be called in any order and will see any later assignments to them.
 */
using System;
using System.Text.RegularExpressions;
using Chilkat;

namespace SOLDEVO.Briefcase.WF.Parser
{
    public class MessageParser
    {
        /// <summary>
        /// Reads the subject and plain-text part of a Chilkat Email. Body remains null or empty
        /// when both the plain text and email.Body are empty.
        /// </summary>
        public MessageParser(Email email)
        {
            Subject = email.Subject;

            Body = email.GetPlainTextBody();
            // HACK: если plainBody возвращает пустую строку то брать html и 
            // парсить его
            if (string.IsNullOrEmpty(Body) && !string.IsNullOrEmpty(email.Body))
            {
                var converter = new HtmlToText();
                // The converter must be unlocked before ToText is called. If the unlock fails, the
                // constructor throws with the component's LastErrorText instead of leaving Body
                // empty.
                bool unlocked = converter.UnlockComponent("CHILKAT_UNLOCK_CODE_PLACEHOLDER");
                if (!unlocked)
                {
                    throw new Exception("Не удалось активировать компонент Chilkat.HtmlToText: " + converter.LastErrorText);
                }
                Body = converter.ToText(email.Body);
            }
        }

        /// <summary>
        /// Stores both strings as given. A null Subject or Body makes the later Regex.Match calls
        /// throw ArgumentNullException.
        /// </summary>
        public MessageParser(string subject, string body)
        {
            Subject = subject;
            Body = body;
        }

        public string Body;
        public string Subject;

        /// <summary>
        /// The key is 36 letters, digits or hyphens placed directly after "Key:" or "Ключ:" with no
        /// space in between. A longer run matches only its first 36 characters.
        /// </summary>
        private static readonly Regex KeyFromSubjectReg = new Regex(@"(Key:|Ключ:)(?<key>[A-Za-z0-9-]{36})", RegexOptions.Compiled);
        /// <summary>
        /// In the body the marker must follow a line break, so a key on the body's first line is
        /// not found. Any text before the marker on that line is captured as AddedSymbols but not
        /// used here.
        /// </summary>
        private static readonly Regex KeyFromBodyReg = new Regex(@"[\r]?[\n](?<AddedSymbols>[^\r\n]*)(Key:|Ключ:)(?<key>[A-Za-z0-9-]{36})", RegexOptions.Compiled);

        /// <summary>
        /// These patterns are case-sensitive and allow at most one whitespace character after
        /// "ARM:". So "ARM: OK" matches but "ARM:  OK" does not.
        /// </summary>
        private static readonly Regex DeliveredOkReg = new Regex(@"(ARM:)\s?(OK)", RegexOptions.Compiled);
        private static readonly Regex DeliveredFailedReg = new Regex(@"(ARM:)\s?(FAILED)", RegexOptions.Compiled);

        private static readonly Regex DictReg = new Regex(@"(ARM:)\s?(DICT)", RegexOptions.Compiled);
        private static readonly Regex InitReg = new Regex(@"(ARM:)\s?(INIT)", RegexOptions.Compiled);
        private static readonly Regex DeleteReg = new Regex(@"(ARM:)\s?(DELETE)", RegexOptions.Compiled);
        private static readonly Regex ReadReg = new Regex(@"(ARM:)\s?(READ)", RegexOptions.Compiled);
        private static readonly Regex ArchievedReg = new Regex(@"(ARM:)\s?(ARCHIVE)", RegexOptions.Compiled);
        private static readonly Regex LoadedReg = new Regex(@"(ARM:)\s?(LOADED)", RegexOptions.Compiled);

        public enum MsgType
        {
            DeliveredOk,
            DeliveredFailed,
            Answer,
            Init,
            Dict,
            Delete,
            Read,
            Archived,
            Loaded
        }

        /// <summary>
        /// A key in the subject wins even if the body holds a different one.
        /// </summary>
        public string GetKeyString()
        {
            var match = KeyFromSubjectReg.Match(Subject);
            if (match.Success)
                return match.Groups["key"].Value;
            
            match = KeyFromBodyReg.Match(Body);
            if (match.Success)
                return match.Groups["key"].Value;
            // An empty string, not null, means neither text held a key.
            return string.Empty;
        }

        /// <summary>
        /// Only Subject is examined, and every read reruns the patterns. The first match wins, so
        /// "ARM: DELETE ARM: OK" yields Delete, and reordering these checks changes the result for
        /// subjects with several markers.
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
                if (match.Success)
                    return MsgType.Archived;

                match = LoadedReg.Match(Subject);
                if (match.Success)
                    return MsgType.Loaded;

                // Any subject without a recognised ARM marker, including an empty one, counts as
                // Answer.
                return MsgType.Answer;
            }
        }
    }
}
