using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace Jitbit.Utils
{
    /// <summary>
    /// HTML sanitizer - no external dependencies except for HtmlAgilityPack, with CSS support
    /// </summary>
    public class HtmlSanitizer
    {
        #region whitelists/blacklists/whatnot
        private static readonly HashSet<string> _allowedTags = new HashSet<string>()
        {
            "a", "abbr", "address", "b", "br", "blockquote", "center", "code",
            "dd", "div", "dl", "dt", "em", "font", "h1", "h2", "h3", "h4", "h5", "h6",
            "hr", "i", "img", "input", "label", "li", "ol", "p", "pre", "s", "section",
            "small", "source", "span", "strong", "sub", "sup", "table", "tbody",
            "td", "th", "thead", "tr", "u", "ul", "video"
        };

        private static readonly HashSet<string> _allowedInnerContentInlineTags = new HashSet<string>() //these are "inline" within the text
        {
            "body", "exclaimer:original_body_before", "form", "head", "body", "nobr", "o:p", "pdf", "textarea", "tfoot", "tinymce", "tt", "w:sdt"
        };

        private static readonly HashSet<string> _allowedAttributes = new HashSet<string>()
        {
            "checked", "color", "colspan", "controls", "data-mentioneduserid", "data-merged-id", "dir", "height", "href", "rowspan", "src",
            "start", "style", "target", "title", "type", "width"
        };

        private static readonly HashSet<string> _allowedStyles = new HashSet<string>()
        {
            "background", "background-color", "color", "font-size", "height", "text-align", "font-weight", "text-decoration", "direction"
        };

        //these styles are only allowed on particular tags
        private static readonly Dictionary<string, HashSet<string>> _allowedStylesPerTag = new Dictionary<string, HashSet<string>>()
        {
            { "width", new HashSet<string>() { "img", "table", "td" } },
            { "height", new HashSet<string>() { "img", "table", "td" } },
        };

        /// <summary>
        /// Tags that are inline and can be trimmed if they are empty
        /// </summary>
        private static readonly HashSet<string> _removableEmptyInlineTags = new HashSet<string>()
        {
            "a", "abbr", "b", "code", "em", "font", "i", "label",
            "small", "s", "section", "span", "strong", "sub", "sup", "u"
        };

        /// <summary>
        /// Tags that are block-level and can be replaced with <br> if they are empty. Some vendors newlines like "<p></p>" - we convert them to "<br>"
        /// </summary>
        private static readonly HashSet<string> _removableEmptyBlockTags = new HashSet<string>()
        {
            "dd", "div", "dl", "dt", "center", "blockquote",
            "h1", "h2", "h3", "h4", "h5", "h6", "li", "ol", "p", "pre", "table", "ul"
        };

        /// <summary>
        /// Tags with no attributes are useless, remove them. But keep them if they have attributes - because they can be styled
        /// </summary>
        private static readonly HashSet<string> _removableTagsWithNoAttributes = new HashSet<string>()
        {
            "span", "font", "label"
        };

        /// <summary>
        /// Tags with attributes (names and values) allowed on them ("if tag 'input' has attribute named 'type' with value 'checkbox', it's allowed. But any tag with a 'type' attribute is not allowed")
        /// </summary>
        private static readonly Dictionary<string, (string AttributeName, string AttributeValue)> _attributeFilters = new() {
            {"input", ("type", "checkbox")}
        };

        private readonly bool _allowAllAttributes;
        private readonly bool _skipCssSanitation;
        private readonly HashSet<string> _allowedExtraTags;
        private static readonly int _maxFontSizePt = 12;
        private static readonly int _maxFontSizePx = 14;
        private static readonly int _minFontSizePt = 8;
        private static readonly int _minFontSizePx = 10;
        #endregion

        public HtmlSanitizer(bool allowAllAttributes = false, bool skipCssSanitation = false, params string[] allowedExtraTags)
        {
            _allowAllAttributes = allowAllAttributes;
            _skipCssSanitation = skipCssSanitation;
            _allowedExtraTags = new HashSet<string>(allowedExtraTags);
        }

        private HtmlDocument _doc;  //current working document

        //here all HtmlSanitizer stuff happens
        private HtmlNode _rootNode;

        public string Sanitize(string? input, bool trimWhiteSpaceTags = false, bool addLeadingHtmlComment = true)  //a mark that will be visible in the DB-admin's html editor
        {
            if (string.IsNullOrWhiteSpace(input))
                return "";

            // A new document and root are set on every call, so one instance must not sanitize two
            // inputs at the same time.
            _doc = new HtmlDocument()
            {
                OptionCheckSyntax = false,
                OptionReadEncoding = false, //don't try to detect encoding, we won't need it, we will be working with Unicode strings
                OptionUseIdAttribute = false, //cool feature - treat divs with ID tags specially and end nodes when matching ID tag
            };
            _doc.LoadHtml(input);
            _rootNode = _doc.DocumentNode;

            ProcessChildNodes(_rootNode);

            //now if the root node contains just whitespaces/enters - we nullify it so that the html is not shaded in the report grid
            if (trimWhiteSpaceTags && string.IsNullOrWhiteSpace(HtmlEntity.DeEntitize(_rootNode.InnerText)))
                return "";

            // The leading comment marks the value as HTML; the trailing <br> is trimmed once.
            return
                (addLeadingHtmlComment ? "<!--html-->" : "")
                + StringUtils.TrimEndString(_rootNode.InnerHtml, "<br>"); //htmlagilitypack quirk - when parsing "<p>text</p>" as input, html will be parsed as "<p>text</p><br>" with a trailing <br> tag
        }

        private static bool IsAtributeFilterPassed(HtmlNode node)
        {
            var (attributeName, attributeValue) = _attributeFilters.GetValueOrDefault(node.Name);
            if (attributeName == null && attributeValue == null)
                return true;

            return node.GetAttributeValue(attributeName, "") == attributeValue;
        }

        private void ProcessChildNodes(HtmlNode parentNode)
        {
            // Walks children backwards because nodes are removed, unwrapped or replaced during the
            // loop; going forward would skip the sibling after each removal.
            for (int i = parentNode.ChildNodes.Count - 1; i >= 0; i--)
            {
                var node = parentNode.ChildNodes[i];

                if (node.NodeType == HtmlNodeType.Comment)
                {
                    node.Remove();
                    continue;
                }

                if (node.NodeType == HtmlNodeType.Text) //it's a text node - no attributes at all, just remove all excessive whitespaces
                {
                    //due to a bug in htmlagilitypack - some unclosed text nodes are return as Text, although the whole html is in its innerText (example: <img src='x.png">)
                    var text = node.InnerText;
                    if (string.IsNullOrWhiteSpace(text)) //if it's an empty text node - remove
                    {
                        // A whitespace-only text node holding a newline is kept as a single
                        // newline so line breaks between tags survive; other blank nodes are
                        // removed.
                        if (text?.Contains('\n') == true) //preserve newlines
                            node.InnerHtml = "\n";
                        else
                            node.Remove();
                    }

                    continue;
                }

                if (node.Name == "html") //it's the actual document htmlnode
                {
                    _rootNode = node;
                } 
                else if (_allowedInnerContentInlineTags.Contains(node.Name))
                {
                    // Unwraps the tag but keeps its children in place; they are moved after the
                    // current index and so are not visited by this loop.
                    node.ParentNode.RemoveChild(node, true);
                } 
                else if (node.Name == "p" && node.GetAttributeValue("class", "") == "MsoNormal") //MS-Word uses this class on paragraphs, replace with a div
                {
                    node.Name = "div";
                }
                else if (node.Name == "a")
                {
                    // Links always open in a new window; this branch skips the allowed-tag check
                    // because "a" is allowed anyway.
                    node.SetAttributeValue("target", "_blank");
                }
                else if (!_allowedTags.Contains(node.Name) && !_allowedExtraTags.Contains(node.Name))
                {
                    //Outlook tends to create crap tags like <someone@email.com> out of employees' email signature. We need to preserve the text, but get lose of the tag. Maybe OL CRM processes such format
                    if (node.Name.Contains('@'))
                    {
                        ProcessChildNodes(node);
                        node.PrependChild(_doc.CreateTextNode(node.Name));
                        node.ParentNode.RemoveChild(node, true); //unwrap this tag, but keep its value
                        continue;
                    }

                    //not allowed - remove this tag along with its content
                    node.Remove();
                    continue;
                }
                else if (!IsAtributeFilterPassed(node)) //it's in the list of allowed tags, but its attribute fails the filter checks
                {
                    node.Remove();
                    continue;
                }

                if (!_allowAllAttributes)
                {
                    SanitizeAttributes(node, out var shouldBeDeleted);
                    if (shouldBeDeleted)
                    {
                        node.Remove();
                        continue;
                    }
                }

                //removal of redundant tag.  
                if (node.Attributes.Count == 0 && _removableTagsWithNoAttributes.Contains(node.Name)) //this tag can be unwrapped. We don't like tags with no attributes - useless
                {
                    node.ParentNode.RemoveChild(node, true); //unwrap this tag, but keep its value
                }

                //нужно сначала обработать дочерние узлы
                ProcessChildNodes(node);

                //в конце обработки - если узел стал пустым - можно оптимизировать - удалить, заменить на BR или еще как-нибудь
                if (node.ChildNodes.Count == 0 || (!HasNonTextChildren(node) && IsNullOrWhiteSpaceText(node.InnerText)))
                {
                    //these inline elements, if they are empty - can be removed witout any problem
                    if (_removableEmptyInlineTags.Contains(node.Name))
                    {
                        if (node.ChildNodes.Count == 0)
                            node.Remove();
                        else
                        {
                            var newTextNode = _doc.CreateTextNode(" ");
                            node.ParentNode?.ReplaceChild(newTextNode, node);
                            // Empty inline tags with whitespace content turn into a single space
                            // so neighbouring words don't run together.
                            node = newTextNode;
                        }
                    }
                    else if (_removableEmptyBlockTags.Contains(node.Name)) //these are block-level and can be replaced with <br>
                    {
                        // An empty block becomes a <br> unless the previous non-blank sibling is
                        // already a <br>, so runs of empty paragraphs give one line break.
                        if (FindPreviousSiblingThatsNotEmptyText(node)?.Name == "br") //no need to make 2 <br>s in a row - just one
                            node.Remove();
                        else
                        {
                            node.InnerHtml = "";
                            node.Name = "br";
                            node.Attributes.RemoveAll();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// "&amp;nbsp;" is removed before the check because InnerText leaves it as an entity.
        /// </summary>
        private static bool IsNullOrWhiteSpaceText(string innerText) => string.IsNullOrWhiteSpace(innerText) || string.IsNullOrWhiteSpace(innerText.Replace("&nbsp;", ""));

        private static bool HasNonTextChildren(HtmlNode node) => node.ChildNodes.Any(c => c.NodeType != HtmlNodeType.Text);

        private HtmlNode FindPreviousSiblingThatsNotEmptyText(HtmlNode node)
        {
            var prev = node.PreviousSibling;
            while (prev != null && prev.NodeType == HtmlNodeType.Text && string.IsNullOrWhiteSpace(prev.InnerText))
                prev = prev.PreviousSibling;
            return prev;
        }

        private void SanitizeAttributes(HtmlNode node, out bool isUselessNode)
        {
            isUselessNode = false;

            var isImg = node.Name == "img";
            // Backwards again because attributes are removed inside the loop.
            for (int i = node.Attributes.Count - 1; i >= 0; i--)
            {
                var attr = node.Attributes[i];

                if (isImg)
                {
                    //little pixels are commonly used  - remove such IMG-s
                    if ((attr.Name == "width" || attr.Name == "height") && StringUtils.IntParseFast(attr.Value) <= 3
                        || attr.Name == "src" && (attr.Value.EndsWith("spacer.gif", StringComparison.Ordinal) || attr.Value.EndsWith("spacer.png", StringComparison.Ordinal)))
                    {
                        isUselessNode = true;
                        return;
                    }
                }

                if (!_allowedAttributes.Contains(attr.Name))
                {
                    attr.Remove();
                }
                else if (attr.Name == "style" && !_skipCssSanitation)
                {
                    // A style can mark the whole node as useless, e.g. display:none, in which case
                    // the caller deletes the node.
                    attr.Value = ProcessStyleAttribute(attr.Value, node, out isUselessNode);

                    //the styles showed that the node is hidden or a tiny image - delete the tag
                    if (isUselessNode)
                        return;

                    if (string.IsNullOrWhiteSpace(attr.Value))
                        attr.Remove();
                }
                else
                {
                    if (attr.Name == "href" || attr.Name == "src")
                    {
                        if (IsJavascriptUrl(attr.Value)) //prevent XSS attack, just in case
                        {
                            attr.Remove(); //just delete this attribute
                            continue;
                        }
                    }
                    if (attr.Name == "title") //this is hover-displayed text. We want it single-line, remove newlines
                    {
                        attr.Value = attr.Value.Replace("\n", " ");
                    }
                }
            }
        }

        //browsers decode entities (with or without ";") and ignore whitespace/control chars in a URL scheme
        private static bool IsJavascriptUrl(string? url)
        {
            if (string.IsNullOrEmpty(url))
                return false;

            // Numeric character references below 0x80 are decoded first, with or without the
            // trailing semicolon, e.g. "&#106" becomes "j"; larger or unparsable codes stay as
            // written.
            var decoded = Regex.Replace(url, @"&#(x[0-9a-f]+|[0-9]+);?", m =>
            {
                var num = m.Groups[1].Value;
                var ok = num[0] is 'x' or 'X'
                    ? int.TryParse(num.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code)
                    : int.TryParse(num, NumberStyles.None, CultureInfo.InvariantCulture, out code);
                return ok && code >= 0 && code < 0x80 ? ((char)code).ToString() : m.Value;
            }, RegexOptions.IgnoreCase);

            decoded = HtmlEntity.DeEntitize(decoded) ?? "";
            // Whitespace, control characters and the named tab/newline entities are stripped, so
            // "java\tscript:" still matches.
            var normalized = Regex.Replace(decoded, @"[\s\p{C}]|&(?:tab|newline);", "", RegexOptions.IgnoreCase);

            // Also matches a colon written as "&colon;" if it survived decoding.
            return Regex.IsMatch(normalized, @"^javascript(?::|&colon;)", RegexOptions.IgnoreCase);
        }

        private string? ProcessStyleAttribute(string? input, HtmlNode node, out bool isUselessNode)
        {
            isUselessNode = false;
            var isImg = node.Name == "img";

            if (string.IsNullOrWhiteSpace(input))
                return "";


            var sb = new StringBuilder();

            var styles = input.Split(';');
            foreach (var style in styles)
            {
                if (string.IsNullOrWhiteSpace(style))
                    continue;

                // Splits on every colon but reads only the first two parts, so a value like
                // "url(http:...)" keeps only the text before its second colon.
                var parts = style.Split(':');
                if (parts.Length >= 2)
                {
                    var styleName = parts[0].Trim().ToLower();
                    var styleValue = parts[1].Trim();

                    //#1 - we don't need any calc() stuff
                    if (styleValue.StartsWith("calc", StringComparison.Ordinal))
                        continue;

                    //4 - Exchange Online refuses to send emails with "display:none" styles
                    if (styleName == "display" && styleValue.Equals("none", StringComparison.OrdinalIgnoreCase))
                    {
                        isUselessNode = true;
                        return "";
                    }

                    if (isImg)
                    {
                        //2 - another check for sneaky images like <img src="..." style="width: 20px; height: 20px; display: none;">. We need to remove styles width & height - so that they COULD be removed by HtmlEmailToText()
                        if (styleName == "width" || styleName == "height")
                        {
                            // A width or height starting with 0px or 1px on an img drops the node.
                            if (styleValue.StartsWith("0px", StringComparison.Ordinal) || styleValue.StartsWith("1px", StringComparison.Ordinal)) //indicates a deceiving image, skip this node or entire style
                            {
                                isUselessNode = true;
                                return "";
                            }

                            //some people use 1in images as a signature
                            if (styleValue.EndsWith("in", StringComparison.Ordinal))
                                continue;
                        }
                    }

                    if (
                        _allowedStyles.Contains(styleName)
                        || (_allowedStylesPerTag.TryGetValue(styleName, out var allowedOnTags)
                            && allowedOnTags.Contains(node.Name)))
                    //either allowed styles in general or allowed on a specific tag
                    {
                        if (styleName == "font-size") //3- remove too small and too big fonts
                        {
                            var fontSize = FontSizeAllowed(styleValue);
                            if (fontSize != null)
                                sb.Append("font-size:").Append(fontSize).Append(';');
                        }
                        else if (styleName == "color") // included for TD rewrite.
                        {
                            if (styleValue != "black" && styleValue != "#000"
                                && styleValue != "#000000" && !StringUtils.EqualsIgnoreSpace(styleValue, "rgb(0,0,0)")
                                && (!styleValue.StartsWith('#') || LightnessFromRgb(styleValue) >= 50))  //only move to proper style, if not the default/black/white in HTML format
                            {
                                sb.Append(style).Append(';');
                            }
                        }
                        else if (styleName == "background")
                        {
                            // Only single-word backgrounds without url() and not white are kept.
                            if (!styleValue.Contains(' ') && !styleValue.Contains("url", StringComparison.OrdinalIgnoreCase) && !styleValue.Equals("white", StringComparison.OrdinalIgnoreCase)
                                    && !styleValue.Equals("#fff", StringComparison.OrdinalIgnoreCase) && !StringUtils.EqualsIgnoreSpace(styleValue, "rgb(255,255,255)")
                                    && !styleValue.Equals("#ffffff", StringComparison.OrdinalIgnoreCase))
                            {
                                sb.Append(style).Append(';');
                            }
                        }
                        else //append with no modifications
                        {
                            sb.Append(style).Append(';');
                        }
                    }
                }
            }

            return sb.ToString();
        }

        //not entirely safe at all - only accounts for most common inputs
        public ReadOnlySpan<char> FontSizeAllowed(ReadOnlySpan<char> fontSize)
        {
            if (fontSize.Length == 0)
                return default;
            // A leading zero, e.g. "0px" or "0.5em", drops the size.
            if (fontSize[0] == '0')
                return default;

            try
            {
                // Parsing a value without a known unit never happens; a value like "undefinedpx"
                // throws and falls to the catch, returning the input unchanged.
                if (fontSize.EndsWith("px", StringComparison.OrdinalIgnoreCase) && decimal.Parse(fontSize[..^2], CultureInfo.InvariantCulture) >= _maxFontSizePx)
                    return default;
                if (fontSize.EndsWith("pt", StringComparison.OrdinalIgnoreCase) && decimal.Parse(fontSize[..^2], CultureInfo.InvariantCulture) >= _maxFontSizePt)
                    return _maxFontSizePt + "pt";
                if (fontSize.EndsWith("px", StringComparison.OrdinalIgnoreCase) && decimal.Parse(fontSize[..^2], CultureInfo.InvariantCulture) < _minFontSizePx)
                    return _minFontSizePx + "px";
                if (fontSize.EndsWith("pt", StringComparison.OrdinalIgnoreCase) && decimal.Parse(fontSize[..^2], CultureInfo.InvariantCulture) < _minFontSizePt)
                    return _minFontSizePt + "pt";
                if (fontSize.EndsWith("em", StringComparison.OrdinalIgnoreCase))
                    return default;
                if (fontSize.EndsWith("%", StringComparison.OrdinalIgnoreCase))
                    return default;
            }
            catch
            {
                //in case of any unexpected formats in fontsize's value - "undefined" or something
            }

            return fontSize;
        }

        private static (int r, int g, int b) RgbFromHexString(string hexString)
        {
            if (string.IsNullOrEmpty(hexString))
                return default;

            ReadOnlySpan<char> hex = hexString.AsSpan();

            if(hex[0] == '#')
                hex = hex[1..];

            // Only six-digit hex is parsed; "#fff" or a bad digit yields (0,0,0).
            if (hex.Length == 6 && int.TryParse(hex[..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var r) && int.TryParse(hex.Slice(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var g) && int.TryParse(hex.Slice(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b))
                return (r, g, b);

            return default;
        }

        public static int LightnessFromRgb(string hexColor)
        {
            var rgb = RgbFromHexString(hexColor);

            // HSL (Hue, Saturation, and Lightness) color model

            var leastIntensity = Math.Min(Math.Min(rgb.r, rgb.g), rgb.b); 
            var highestIntensity = Math.Max(Math.Max(rgb.r, rgb.g), rgb.b);
            // Integer average of the strongest and weakest channel, 0–255, e.g. "#80ff00" gives
            // (255+0)/2 = 127.
            var lightness = (highestIntensity + leastIntensity) / 2;

            return lightness;
        }
    }
}
