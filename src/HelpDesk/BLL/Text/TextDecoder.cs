/*
 * Declares source-generated, case-insensitive patterns for BBCode link, image, color, size and
 * font tags; most skip a tag escaped by a preceding backslash.
 */
using System.Text.RegularExpressions;

namespace HelpDesk.BLL.Text
{
    /// <summary>
    /// Converts a block of BBCode into HTML
    /// </summary>
    public partial class TextDecoder
    {
        /// <summary>
        /// The lazy group stops at the first unescaped closing bracket, so "[url=a\]b]" captures
        /// "a\]b".
        /// </summary>
        [GeneratedRegex(@"(?<!\\)\[url=(.*?)(?<!\\)\]", RegexOptions.IgnoreCase)]
        private partial Regex LinkStartRegex();

        [GeneratedRegex(@"\[/url\]", RegexOptions.IgnoreCase)]
        private partial Regex LinkEndRegex();

        /// <summary>
        /// The address may not contain quotes or an opening bracket.
        /// </summary>
        [GeneratedRegex(@"(?<!\\)\[url\]([^'""\[]+)\[/url\]", RegexOptions.IgnoreCase)]
        private partial Regex SimpleUrlRegex();

        [GeneratedRegex(@"(?<!\\)\[img([^\]]*)\]", RegexOptions.IgnoreCase)]
        private partial Regex ImgRegex();

        /// <summary>
        /// Group 1 holds the whole tag and group 2 the color value.
        /// </summary>
        [GeneratedRegex(@"(\[color=([^\]]+)\])", RegexOptions.IgnoreCase)]
        private partial Regex ColorRegex();

        [GeneratedRegex(@"(?<!\\)\[bgcolor=([^\]]+)\]", RegexOptions.IgnoreCase)]
        private partial Regex BackgroundColorRegex();

        [GeneratedRegex(@"(?<!\\)\[size=([^\]]+)\]", RegexOptions.IgnoreCase)]
        private partial Regex SizeRegex();

        [GeneratedRegex(@"(?<!\\)\[font=([^\]]+)\]", RegexOptions.IgnoreCase)]
        private partial Regex FontRegex();
    }
}
