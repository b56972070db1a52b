// Stand-in for the Chilkat .NET library's Chilkat.HtmlToText, which can't be had here. Only the members
// the project calls; the HTML is read with MimeKit's HtmlTokenizer. UnlockComponent always refuses
// (no licence can be given); ToText works regardless.
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit.Text;

namespace Chilkat
{
    public class HtmlToText
    {
        private static readonly HtmlTagId[] Hidden = { HtmlTagId.Head, HtmlTagId.Script, HtmlTagId.Style };
        private static readonly HtmlTagId[] Blocks =
        {
            HtmlTagId.P, HtmlTagId.Div, HtmlTagId.TR, HtmlTagId.LI, HtmlTagId.Table, HtmlTagId.UL,
            HtmlTagId.OL, HtmlTagId.H1, HtmlTagId.H2, HtmlTagId.H3, HtmlTagId.H4, HtmlTagId.H5, HtmlTagId.H6,
            HtmlTagId.BlockQuote, HtmlTagId.Pre, HtmlTagId.HR, HtmlTagId.DT, HtmlTagId.DD
        };

        public string LastErrorText { get; private set; } = "";

        /// <summary>Always refused: no licence can be given.</summary>
        public bool UnlockComponent(string unlockCode)
        {
            LastErrorText = "Chilkat stand-in: UnlockComponent is refused, no licence is available.";
            return false;
        }

        /// <summary>The text a reader sees: tags dropped, entities decoded, blocks on their own lines,
        /// white space collapsed as a browser does (kept inside pre).</summary>
        public string ToText(string html)
        {
            LastErrorText = "";
            var sb = new StringBuilder();
            int hidden = 0, pre = 0;
            var tokenizer = new HtmlTokenizer(new StringReader(html ?? ""));
            HtmlToken token;
            while (tokenizer.ReadNextToken(out token))
            {
                var tag = token as HtmlTagToken;
                var data = token as HtmlDataToken;
                if (tag != null && !tag.IsEmptyElement && Hidden.Contains(tag.Id))
                    hidden += tag.IsEndTag ? (hidden > 0 ? -1 : 0) : 1;
                else if (tag != null && tag.Id == HtmlTagId.Pre && !tag.IsEmptyElement)
                    pre += tag.IsEndTag ? (pre > 0 ? -1 : 0) : 1;
                bool lineStart = sb.Length == 0 || sb[sb.Length - 1] == '\n';
                if (tag != null && (tag.Id == HtmlTagId.Br || Blocks.Contains(tag.Id) && !lineStart))
                    sb.Append('\n');
                else if (tag != null && !tag.IsEndTag && (tag.Id == HtmlTagId.TD || tag.Id == HtmlTagId.TH) && !lineStart)
                    sb.Append(' ');
                else if (data != null && hidden == 0 && pre > 0)
                    sb.Append(data.Data);
                else if (data != null && hidden == 0)
                {
                    var text = Regex.Replace(data.Data, @"[ \t\r\n\f]+", " ");
                    sb.Append(sb.Length == 0 || sb[sb.Length - 1] == '\n' || sb[sb.Length - 1] == ' ' ? text.TrimStart() : text);
                }
            }
            var lines = sb.ToString().Replace('\u00A0', ' ').Split('\n').Select(l => l.TrimEnd());
            return Regex.Replace(string.Join("\r\n", lines), @"(\r\n){3,}", "\r\n\r\n").Trim();
        }
    }
}
