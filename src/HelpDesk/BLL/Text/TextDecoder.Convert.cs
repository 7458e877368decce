/*
 * Turns user-written BBCode into HTML by running a fixed chain of replacements over the
 * HTML-encoded text. Each step sees the output of the step before it. Simple tags go first, then
 * links, images, font tags and background colours. Escaped brackets are unescaped only at the very
 * end. Image tags are handled by a separate scan, because the address sits between the opening and
 * closing tags.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace HelpDesk.BLL.Text
{
    public partial class TextDecoder
    {
        private readonly string _linkAttributes;

        /// <param name="linkTarget">target of the links; "" for none</param>
        /// <param name="noFollow">adds rel="nofollow" to the links</param>
        public TextDecoder(string linkTarget, bool noFollow)
        {
            // Built once per decoder and appended after each href. Each part starts with a space,
            // so "_blank" with noFollow set gives ` target="_blank" rel="nofollow"`, and "" with
            // false gives an empty string.
            _linkAttributes = (string.IsNullOrEmpty(linkTarget) ? "" : $" target=\"{linkTarget}\"") + (noFollow ? " rel=\"nofollow\"" : "");
        }

        /// <summary>
        /// The lookbehind skips a tag written as "\[b]", which stays text until Decode unescapes
        /// it. Group 1 is "/" for a closing tag and group 2 is the tag name.
        /// </summary>
        [GeneratedRegex(@"(?<!\\)\[(/?)(b|i|u|s|quote|code)\]", RegexOptions.IgnoreCase)]
        private static partial Regex SimpleTagRegex();

        [GeneratedRegex(@"\[/(color|size|font)\]", RegexOptions.IgnoreCase)]
        private static partial Regex FontEndRegex();

        /// <summary>
        /// The text is HTML-encoded first, so only the markup made from the BBCode tags reaches the output.
        /// </summary>
        public string Decode(string bbcode)
        {
            // Collapsing "\r\n" first makes each line break, Windows or Unix, become one "<br>"
            // plus a newline with no stray "\r".
            var text = WebUtility.HtmlEncode(bbcode).Replace("\r\n", "\n").Replace("\n", "<br>\n");

            // "[QUOTE]" gives "<blockquote>", "[/code]" gives "</pre>" and "[B]" gives "<b>". The
            // switch binds tighter than "+", so only the name is mapped.
            text = SimpleTagRegex().Replace(text, m => "<" + m.Groups[1].Value + m.Groups[2].Value.ToLowerInvariant() switch { "quote" => "blockquote", "code" => "pre", var t => t } + ">");
            text = SimpleUrlRegex().Replace(text, m => $"<a href=\"{m.Groups[1].Value}\"{_linkAttributes}>{m.Groups[1].Value}</a>");
            text = LinkStartRegex().Replace(text, m => $"<a href=\"{m.Groups[1].Value}\"{_linkAttributes}>");
            text = LinkEndRegex().Replace(text, "</a>");
            text = DecodeImages(text);
            // A colour that fails the check, such as "red;x", makes the whole opening tag
            // disappear instead of being copied through.
            text = ColorRegex().Replace(text, m => Regex.IsMatch(m.Groups[2].Value, @"^#?\w+$") ? $"<font color=\"{m.Groups[2].Value}\">" : "");
            text = SizeRegex().Replace(text, m => Regex.IsMatch(m.Groups[1].Value, @"^\d+$") ? $"<font size=\"{m.Groups[1].Value}\">" : "");
            text = FontRegex().Replace(text, m => Regex.IsMatch(m.Groups[1].Value, @"^[\w\s,-]+$") ? $"<font face=\"{m.Groups[1].Value}\">" : "");
            // Closing tags for colour, size and font all become the same "</font>".
            text = FontEndRegex().Replace(text, "</font>");
            text = BackgroundColorRegex().Replace(text, m => Regex.IsMatch(m.Groups[1].Value, @"^#?\w+$") ? $"<span style=\"background-color:{m.Groups[1].Value}\">" : "");
            text = Regex.Replace(text, @"\[/bgcolor\]", "</span>", RegexOptions.IgnoreCase);

            // This runs after every tag pattern, so an escaped "\[b\]" survives matching and is
            // printed as a literal "[b]".
            return text.Replace(@"\[", "[").Replace(@"\]", "]");
        }

        /// <summary>
        /// "[img width=20]address[/img]": only width and height are kept; an [img] with no closing tag stays text.
        /// </summary>
        private string DecodeImages(string text)
        {
            var sb = new StringBuilder();
            var pos = 0;
            // Each new search starts at pos, just past the previous closing tag, so text already
            // turned into an image is not scanned again.
            for (var m = ImgRegex().Match(text); m.Success; m = ImgRegex().Match(text, pos))
            {
                // The closing tag is searched for case-insensitively, and only after the opening
                // tag.
                var end = text.IndexOf("[/img]", m.Index + m.Length, StringComparison.OrdinalIgnoreCase);
                if (end < 0)
                    break;
                // The address is copied as it stands. Decode has already HTML-encoded it, so a
                // quote in it reads as "&quot;".
                var src = text[(m.Index + m.Length)..end];
                sb.Append(text, pos, m.Index - pos);
                sb.Append("<img src=\"").Append(src).Append('"');
                // Only numeric width and height are copied from the opening tag. "[img width=20
                // style=x]a.png[/img]" gives `<img src="a.png" width="20">`.
                foreach (Match a in Regex.Matches(m.Groups[1].Value, @"\b(width|height)=(\d+)", RegexOptions.IgnoreCase))
                    sb.Append(' ').Append(a.Groups[1].Value.ToLowerInvariant()).Append("=\"").Append(a.Groups[2].Value).Append('"');
                sb.Append('>');
                pos = end + "[/img]".Length;
            }
            // Appends everything after the last converted image, including an unclosed [img] left
            // by the break.
            return sb.Append(text, pos, text.Length - pos).ToString();
        }
    }
}
