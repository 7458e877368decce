using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using HelpDesk.BLL.Text;
using Microsoft.AspNetCore.Http;

namespace Jitbit.Utils;

public static partial class StringUtils
{
    /// <summary>
    /// Marks a stored text as HTML; texts without it are BBCode or plain text.
    /// </summary>
    private const string HtmlMarker = "<!--html-->";

    public static void AddToBoth(string sql, ref string where1, ref string where2)
    {
        where1 += sql;
        where2 += sql;
    }

    public static void AddToBoth(string sql, StringBuilder where1, StringBuilder where2)
    {
        where1.Append(sql);
        where2.Append(sql);
    }

    public static bool EndsWith(this StringBuilder sb, string value) =>
        sb.Length >= value.Length && sb.ToString(sb.Length - value.Length, value.Length) == value;

    #region HTML

    /// <summary>
    /// Converts BBCode (plain text with [b], [url=...] etc.) to HTML; a text marked as HTML is returned as is.
    /// </summary>
    /// <param name="linkTarget">target of the links, "" for none</param>
    /// <param name="isAgent">false for text shown to the public: its links get rel="nofollow"</param>
    public static string BBCode2HTML(string text, string linkTarget = "_blank", bool isAgent = true)
    {
        if (string.IsNullOrEmpty(text))
            return "";
        if (text.StartsWith(HtmlMarker, StringComparison.Ordinal))
            return text;
        return new TextDecoder(linkTarget, !isAgent).Decode(text);
    }

    /// <summary>
    /// Email templates of old versions are BBCode; the template editor needs HTML.
    /// </summary>
    public static string EmailBBCode2Html(string template) => BBCode2HTML(template, "");

    [GeneratedRegex(@"</?[a-z][a-z0-9]*\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex HtmlTagRegex();

    /// <summary>
    /// A text that is marked as HTML or holds HTML tags is returned as is; anything else is taken as BBCode.
    /// </summary>
    public static string UnknownToHtml(this string text)
    {
        if (string.IsNullOrEmpty(text) || text.StartsWith(HtmlMarker, StringComparison.Ordinal) || HtmlTagRegex().IsMatch(text))
            return text ?? "";
        return BBCode2HTML(text, "");
    }

    /// <summary>
    /// Encodes plain text as HTML with line breaks, marked as HTML; a text marked as HTML (a stored, sanitized idea comment) is returned as is.
    /// </summary>
    public static string PlainTextToHtml(this string text, bool linkify = false)
    {
        if (string.IsNullOrEmpty(text))
            return "";
        if (text.StartsWith(HtmlMarker, StringComparison.Ordinal))
            return text;
        text = WebUtility.HtmlEncode(text);
        if (linkify)
            text = ReplaceHttpWithLink(text);
        return HtmlMarker + text.Replace("\r\n", "\n").Replace("\n", "<br>\n");
    }

    [GeneratedRegex(@"(<a\b.*?</a>|<[^>]*>)|https?://[^\s<>""']*[^\s<>""'.,;:!?)]", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex UrlOutsideTagsRegex();

    /// <summary>
    /// Turns the addresses in the text of an HTML document into links; tags and existing links are left alone.
    /// </summary>
    public static string ReplaceHttpWithLink(string html)
    {
        if (string.IsNullOrEmpty(html))
            return html;
        return UrlOutsideTagsRegex().Replace(html, m => m.Groups[1].Success ? m.Value : $"<a href=\"{m.Value}\">{m.Value}</a>");
    }

    [GeneratedRegex(@"<video\b.*?</video>|<video\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex VideoRegex();

    [GeneratedRegex(@"<(/?)(b|i)(?=[\s>])", RegexOptions.IgnoreCase)]
    private static partial Regex BoldItalicRegex();

    /// <summary>
    /// Cleans user HTML with <see cref="HtmlSanitizer"/> (scripts, event handlers and unknown tags go); the result starts with the HTML marker.
    /// A text with no markup at all (plain text, BBCode, a custom field's value) has nothing to clean and is returned as it is, unmarked.
    /// </summary>
    /// <param name="htmlDecode">the input arrives HTML-encoded: decode it first</param>
    /// <param name="encodeHTML">an input with no tags is plain text: encode it as HTML first</param>
    /// <param name="encodeMasterTags">no effect</param>
    /// <param name="allowVideos">false drops video elements</param>
    /// <param name="useSemanticTags">b and i become strong and em</param>
    public static string SanitizeHtml(this string input, bool htmlDecode = false, bool encodeHTML = false, bool encodeMasterTags = true, bool allowVideos = true, bool useSemanticTags = false)
    {
        if (htmlDecode && input != null)
            input = WebUtility.HtmlDecode(input);
        if (!encodeHTML && input != null && !input.Contains('<'))
            return input;
        if (encodeHTML && input != null && !input.Contains('<') && !input.Contains('>'))
            input = PlainTextToHtml(input);
        if (!allowVideos && input != null)
            input = VideoRegex().Replace(input, "");

        var html = new HtmlSanitizer().Sanitize(input);
        if (useSemanticTags)
            html = BoldItalicRegex().Replace(html, m => "<" + m.Groups[1].Value + (m.Groups[2].Value.Equals("b", StringComparison.OrdinalIgnoreCase) ? "strong" : "em"));
        return html;
    }

    /// <summary>
    /// Drops everything between '&lt;' and '&gt;'.
    /// </summary>
    /// <param name="decode">also decode HTML entities</param>
    public static string StripHTMLFast(this string html, bool decode = true)
    {
        if (string.IsNullOrEmpty(html))
            return html;
        var sb = new StringBuilder(html.Length);
        var inTag = false;
        foreach (var c in html)
        {
            if (c == '<') inTag = true;
            else if (c == '>') inTag = false;
            else if (!inTag) sb.Append(c);
        }
        return decode ? WebUtility.HtmlDecode(sb.ToString()) : sb.ToString();
    }

    [GeneratedRegex(@"^(\s*)[-*] \[([ xX])\]", RegexOptions.Multiline)]
    private static partial Regex TaskListRegex();

    /// <summary>
    /// Markdown task list lines ("- [ ] todo", "- [x] done") become checkboxes.
    /// </summary>
    public static string MarkdownTaskListToHtml(this string text) =>
        TaskListRegex().Replace(text, m => m.Groups[1].Value + (m.Groups[2].Value == " " ? "<input type=\"checkbox\" disabled>" : "<input type=\"checkbox\" checked disabled>"));

    /// <summary>
    /// "data:[type][;base64],data"
    /// </summary>
    public static byte[] ParseDataUrlSpan(ReadOnlySpan<char> dataUrl)
    {
        var comma = dataUrl.IndexOf(',');
        var header = dataUrl[..comma];
        var data = dataUrl[(comma + 1)..];
        return header.EndsWith(";base64", StringComparison.OrdinalIgnoreCase)
            ? data.FromBase64()
            : Encoding.UTF8.GetBytes(Uri.UnescapeDataString(data.ToString()));
    }

    #endregion

    #region URLs

    public static string FormatForURL(this string text)
    {
        if (string.IsNullOrEmpty(text))
            return "";
        var sb = new StringBuilder(text.Length);
        foreach (var c in text.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(c)) sb.Append(c);
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }
        return sb.ToString().TrimEnd('-');
    }

    /// <summary>
    /// True for a path on this site ("/x", "~/x", not "//host") or an absolute address on the request's host.
    /// </summary>
    public static bool IsLocalUrl(this string url, HttpRequest request)
    {
        if (string.IsNullOrEmpty(url))
            return false;
        if (url[0] == '/')
            return url.Length == 1 || url[1] != '/' && url[1] != '\\';
        if (url.StartsWith("~/", StringComparison.Ordinal))
            return true;
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            && string.Equals(uri.Host, request.Host.Host, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An absolute http(s) address, or null.
    /// </summary>
    public static string EnsureValidUrl(this string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) ? url : null;

    #endregion

    #region comparing and trimming

    public static bool ContainsIgnoreCase(this string text, string value) =>
        text != null && value != null && text.Contains(value, StringComparison.OrdinalIgnoreCase);

    public static bool EqualsTrimmed(this string a, string b, StringComparison comparison) =>
        string.Equals(a?.Trim(), b?.Trim(), comparison);

    public static bool EqualsIgnoreSpace(string a, string b) =>
        a != null && b != null && string.Equals(Regex.Replace(a, @"\s", ""), Regex.Replace(b, @"\s", ""), StringComparison.Ordinal);

    /// <summary>
    /// Wildcard match of the whole text: '*' is any run of characters, '?' one character.
    /// </summary>
    public static bool Like(string text, string pattern) =>
        Regex.IsMatch(text, "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.Singleline);

    public static bool NotBlank(this string text) => !string.IsNullOrWhiteSpace(text);

    public static string Left(this string text, int length) =>
        text == null || text.Length <= length ? text : text[..length];

    public static string Truncate(this string text, int maxLength) => Left(text, maxLength);

    /// <summary>
    /// Cuts the text to at most <paramref name="length"/> characters (suffix included) at the last separator.
    /// </summary>
    public static string SmartTrim(this string text, int length, char separator = ' ', string suffix = "")
    {
        if (text == null || text.Length <= length)
            return text;
        var cut = text[..Math.Max(0, length - suffix.Length)];
        var i = cut.LastIndexOf(separator);
        return (i > 0 ? cut[..i] : cut) + suffix;
    }

    /// <summary>
    /// Removes one trailing <paramref name="end"/>.
    /// </summary>
    public static string TrimEndString(this string text, string end) =>
        text != null && text.EndsWith(end, StringComparison.Ordinal) ? text[..^end.Length] : text;

    public static string FirstLetterToUpper(string text) =>
        string.IsNullOrEmpty(text) ? text : char.ToUpper(text[0]) + text[1..];

    public static int CountOccurences(string text, char c, int maxCount = int.MaxValue)
    {
        var count = 0;
        for (var i = 0; i < text.Length && count < maxCount; i++)
            if (text[i] == c) count++;
        return count;
    }

    #endregion

    #region numbers

    /// <summary>
    /// Digits only.
    /// </summary>
    public static bool IsNumeric(this string text) => text != null && IsNumericSpan(text);

    public static bool IsNumeric(object value) => IsNumeric(Convert.ToString(value, CultureInfo.InvariantCulture));

    public static bool IsNumericSpan(ReadOnlySpan<char> text)
    {
        if (text.IsEmpty)
            return false;
        foreach (var c in text)
            if (c < '0' || c > '9') return false;
        return true;
    }

    public static int IntParseFast(this string text) => text == null ? 0 : text.AsSpan().IntParseFast();

    /// <summary>
    /// Reads the leading digits (with an optional '-'); 0 when there are none.
    /// </summary>
    public static int IntParseFast(this ReadOnlySpan<char> text)
    {
        var negative = text.Length > 0 && text[0] == '-';
        var result = 0;
        for (var i = negative ? 1 : 0; i < text.Length && text[i] >= '0' && text[i] <= '9'; i++)
            result = result * 10 + (text[i] - '0');
        return negative ? -result : result;
    }

    public static int? IntParseOrNull(this string text) => int.TryParse(text, out var i) ? i : null;

    public static int? ZeroToNull(this int value) => value == 0 ? null : value;

    /// <summary>
    /// "1,2,3" to { 1, 2, 3 }; empty and non-numeric items are skipped.
    /// </summary>
    public static int[] StringToIntArray(this string text)
    {
        var result = new List<int>();
        foreach (var s in (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (int.TryParse(s, out var i)) result.Add(i);
        return result.ToArray();
    }

    public static string ToStrLower(this bool value) => value ? "true" : "false";

    public static string TimeSpanToString(TimeSpan? span)
    {
        if (span == null)
            return "";
        var ts = span.Value.Duration();
        var parts = new List<string>();
        if (ts.Days > 0) parts.Add(ts.Days + (ts.Days == 1 ? " day" : " days"));
        if (ts.Hours > 0) parts.Add(ts.Hours + (ts.Hours == 1 ? " hour" : " hours"));
        if (ts.Minutes > 0 || parts.Count == 0) parts.Add(ts.Minutes + (ts.Minutes == 1 ? " minute" : " minutes"));
        return (span.Value < TimeSpan.Zero ? "-" : "") + string.Join(" ", parts);
    }

    #endregion

    /// <summary>
    /// Same result in every process (string.GetHashCode is randomized per process).
    /// </summary>
    public static int GetDeterministicHashCode(this string text, bool ignoreCase = false)
    {
        if (ignoreCase)
            text = text.ToLowerInvariant();
        unchecked
        {
            var hash = 5381;
            foreach (var c in text)
                hash = hash * 33 ^ c;
            return hash;
        }
    }

    /// <summary>
    /// Splits the value of a tag box, "name|id,name2|id2,name3"; an item without an id gets 0. '|' inside a name comes escaped as "%7C".
    /// </summary>
    public static List<(string, int)> GetPairsFromTaggingString(string tags)
    {
        var result = new List<(string, int)>();
        foreach (var item in (tags ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var i = item.LastIndexOf('|');
            if (i >= 0 && int.TryParse(item.AsSpan(i + 1), out var id))
                result.Add((item[..i].Replace("%7C", "|"), id));
            else
                result.Add((item.Replace("%7C", "|"), 0));
        }
        return result;
    }

    /// <summary>
    /// "John Smith", "Smith, John", "John": the last name is "" when there is one word.
    /// </summary>
    public static void GetFirstLastNameFromFullName(string fullName, out string firstName, out string lastName)
    {
        fullName = fullName?.Trim() ?? "";
        var comma = fullName.IndexOf(',');
        if (comma > 0)
        {
            lastName = fullName[..comma].Trim();
            firstName = fullName[(comma + 1)..].Trim();
            return;
        }
        var space = fullName.IndexOf(' ');
        firstName = space > 0 ? fullName[..space] : fullName;
        lastName = space > 0 ? fullName[(space + 1)..].Trim() : "";
    }

    public static byte[] ToBytesWithBOM(this string text, Encoding encoding = null)
    {
        encoding ??= Encoding.UTF8;
        return [.. encoding.GetPreamble(), .. encoding.GetBytes(text)];
    }

    public static byte[] FromBase64(this ReadOnlySpan<char> base64) => Convert.FromBase64String(base64.ToString());

    public static async Task<string> ReplaceAsync(this Regex regex, string input, Func<Match, Task<string>> evaluator)
    {
        var sb = new StringBuilder();
        var pos = 0;
        foreach (Match m in regex.Matches(input))
        {
            sb.Append(input, pos, m.Index - pos).Append(await evaluator(m));
            pos = m.Index + m.Length;
        }
        return sb.Append(input, pos, input.Length - pos).ToString();
    }
}
