/*
 * Renders the admin page that gives out embed code for two support widgets: a lightweight chat
 * widget and a ticket-form popup link. It resolves the application URL for the current instance,
 * trims one trailing slash, and puts that base into the script src of both snippets, so each
 * points at this installation's /js folder. The snippets are written as escaped,
 * colour-highlighted text inside pre blocks. Clicking a snippet selects it, and copying posts to
 * the SetWidgetInstalled action. The page also registers a breadcrumb section, loads the tooltip
 * plugin, and ends with the inline script that handles selection, tooltips and copying.
 */
#pragma warning disable 1591

[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_Admin_Widget), @"mvc.1.0.view", @"/Views/Admin/Widget.cshtml")]
namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Html;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Localization;
    using Microsoft.AspNetCore.Mvc.Razor.Internal;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using HelpDesk.BusinessLayer;
    using HelpDesk.Resources;
    using Jitbit.Utils;

    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadata("Identifier", "/Views/Admin/Widget.cshtml")]
    internal sealed class Views_Admin_Widget : HelpDesk.BusinessLayer.BaseViewPage<object>
    {
        public override async Task ExecuteAsync()
        {
            ViewBag.Title = "Administrator";
            ViewBag.HelpFile = "widget";

            // Only one trailing slash is removed, because every path added below starts with "/".
            // A base of "root/" becomes "root" and yields "root/js/...", while "root//" would
            // still leave "root/". A null result would throw at EndsWith.
            string baseUrl = VariousUtils.GetApplicationURL(CurrentInstanceID);
            if (baseUrl.EndsWith('/'))
                baseUrl = baseUrl.Substring(0, baseUrl.Length - 1);

            WriteLiteral("\r\n");
            // This section is registered here, not written. The layout renders it as a breadcrumb:
            // a link to the admin index, a » separator, then the widget label.
            DefineSection("TabMenu2", async () =>
            {
                WriteLiteral("\r\n<a");
                BeginWriteAttribute("href", " href=\"", 314, "\"", 350, 1);
                WriteAttributeValue("", 321, ExtensionOverrides.Action(Url, "Index", "Admin"), 321, 29, false);
                EndWriteAttribute();
                WriteLiteral(">");
                Write(HelpDesk.Resources.LangStrings.Administration);
                WriteLiteral("</a> &raquo; ");
                Write(HelpDesk.Resources.LangStrings.SupportWidget);
                WriteLiteral("\r\n");
            });
            // The snippet is shown as text, so "<" is written as "&lt;" and the coloured spans are
            // display-only; selecting and copying the pre yields plain script code without the
            // spans.
            WriteLiteral(
                "\r\n<div class=\"narrowCenteredContainer\">\r\n" +
                "<table cellpadding=\"7\" width=\"100%\" class=\"lightbg outerroundedbox\">\r\n" +
                "\t<tr><th>1: Lightweight chat widget at the bottom</th></tr>\r\n" +
                "\t<tr>\r\n" +
                "\t\t<td>\r\n" +
                "            <p>Place this code on your website to create a lightweight chat widget:</p>\r\n" +
                "\t\t\t<div class=\"outerroundedbox\" style=\"margin-bottom:0;position:relative;\">\r\n" +
                "\t\t\t<pre style=\"cursor:pointer;\" onclick=\"selectText(this);\" oncopy=\"onCopy();\" class=\"withCopyBtn\" id=\"widgetCode\">\r\n" +
                "&lt;<span style=\"color:#bf4f24\">script</span>>\r\n" +
                "\r\n" +
                "    <span style=\"color:#9C979F;font-style:italic\">//All settings are OPTIONAL. Remove them to use the defaults</span>\r\n" +
                "    <span style=\"color:#a71d5d;font-style:italic\">var</span> hdWidget <span style=\"color:#794938\">=</span> {\r\n" +
                "        position: <span style=\"color:#0b6125\">\"right\"</span>, <span style=\"color:#9C979F;font-style:italic\">//You can use \"right\" or \"left\" to position the widget</span>\r\n" +
                "        bgColor: <span style=\"color:#0b6125\">\"#4c5b6b\"</span>, <span style=\"color:#9C979F;font-style:italic\">//background color</span>\r\n" +
                "        fgColor: <span style=\"color:#0b6125\">\"#ffffff\"</span>, <span style=\"color:#9C979F;font-style:italic\">//text color</span>\r\n" +
                "        borderColor: <span style=\"color:#0b6125\">\"#fff\"</span>, <span style=\"color:#9C979F;font-style:italic\">//color of the border around the widget</span>\r\n" +
                "        categoryId: <span style=\"color:#0b6125\">42</span>, <span style=\"color:#9C979F;font-style:italic\">//pre-selected category in the widget. Get the ID from the admin panel</span>\r\n" +
                "        hideCategory: <span style=\"color:#0b6125\">0</span>, <span style=\"color:#9C979F;font-style:italic\">//set to \"1\" to hide category select box, works only if you also pass a default category</span>\r\n" +
                "        autoShow: <span style=\"color:#0b6125\">0</span>, <span style=\"color:#9C979F;font-style:italic\">//auto show the widget after X seconds. \"0\" to disable auto showing</span>\r\n" +
                "        email: <span style=\"color:#0b6125\">\"\"</span>, <span style=\"color:#9C979F;font-style:italic\">//prefilled user email if you already know it in your app</span>\r\n" +
                "    };\r\n" +
                "    \r\n" +
                "    <span style=\"color:#9C979F;font-style:italic\">//you can also open or close the widget programmatically\r\n" +
                "    //by calling <b>_hdWidget.toggleWidget()</b> anywhere in your code</span>\r\n" +
                "&lt;/<span style=\"color:#bf4f24\">script</span>>\r\n" +
                "&lt;<span style=\"color:#bf4f24\">script</span> <span style=\"color:#bf4f24\">src</span>=<span style=\"color:#0b6125\">'");
            // Write HTML-encodes baseUrl, so any markup characters in it show up as text in the
            // snippet instead of breaking the pre block.
            Write(baseUrl);
            WriteLiteral(
                "/js/support-widget-light.js'</span> <span style=\"color:#bf4f24\">defer</span>&gt;&lt;/<span style=\"color:#bf4f24\">script</span>>\r\n" +
                "</pre>\r\n" +
                "\t\t\t\t</div>\r\n" +
                "\t\t\t<br />\r\n" +
                "\t\t\t<span class=\"grey\">Also available as a <a href=\"https://wordpress.org/plugins/jitbit-helpdesk/\" rel=\"nofollow\">Wordpress plugin</a></span>\r\n" +
                "\t\t\t<br /><br />\r\n" +
                "\t\t\t<a  class=\"button\"");
            // Both demo links are built from the WidgetTest action with no controller named, and
            // target="_blank" opens them in a new tab.
            BeginWriteAttribute("href", " href=\"", 3209, "\"", 3241, 1);
            WriteAttributeValue("", 3216, ExtensionOverrides.Action(Url, "WidgetTest"), 3216, 25, false);
            EndWriteAttribute();
            WriteLiteral(
                " target=\"_blank\">See the demo</a>\r\n" +
                "\t\t</td>\r\n" +
                "\t</tr>\r\n" +
                "</table>\r\n" +
                "<br />\r\n" +
                "<table cellpadding=\"7\" width=\"100%\" class=\"lightbg outerroundedbox\">\r\n" +
                "\t<tr><th>2: Support form popup link</th></tr>\r\n" +
                "\t<tr><td>\r\n" +
                "            <p>Add a link that opens ticket-submission popup form with this code:</p>\r\n" +
                "\t\t\t<div class=\"outerroundedbox\" style=\"margin-bottom:0;position:relative\">\r\n" +
                "                <pre style=\"cursor:pointer;\" onclick=\"selectText(this);\" oncopy=\"onCopy();\" id=\"widgetLightCode\" class=\"withCopyBtn\">&lt;<span style=\"color:#bf4f24\">a</span> <span style=\"color:#bf4f24\">class</span>=<span style=\"color:#0b6125\">'SupportWidget'</span>>CLICK ME to submit a ticket!!&lt;/<span style=\"color:#bf4f24\">a</span>>\r\n" +
                "&lt;<span style=\"color:#bf4f24\">script</span> <span style=\"color:#bf4f24\">src</span>=<span style=\"color:#0b6125\">'");
            // The popup snippet uses the same trimmed base but points at support-widget.js instead
            // of support-widget-light.js. Its data-categoryid value is shown as the word optional,
            // for the site owner to replace.
            Write(baseUrl);
            WriteLiteral(
                "/js/support-widget.js'</span> <span style=\"color:#bf4f24\">data-categoryid</span>=<span style=\"color:#0b6125\">\"optional\"</span> <span style=\"color:#bf4f24\">defer</span>&gt;&lt;/<span style=\"color:#bf4f24\">script</span>>\r\n" +
                "</pre>\r\n" +
                "\t\t\t</div>\r\n" +
                "\t\t    <br /><br />\r\n" +
                "\t\t\t<a class=\"button\"");
            BeginWriteAttribute("href", " href=\"", 4341, "\"", 4373, 1);
            WriteAttributeValue("", 4348, ExtensionOverrides.Action(Url, "WidgetTest"), 4348, 25, false);
            EndWriteAttribute();
            WriteLiteral(" target=\"_blank\">See the demo</a>\r\n\t    </td></tr>\r\n</table>\r\n</div>\r\n\r\n");

            // The tooltip stylesheet and plugin are added before the inline script, because its
            // ready handler calls tooltipster and needs the plugin present. AddStyle's return
            // value is discarded, while the result of AddScriptFile is written into the page.
            WebHelpers.AddStyle(Html, WebHelpers.ContentCDN(Url, "~/js/tooltipster.css", true));
            Write(WebHelpers.AddScriptFile(Html, WebHelpers.ContentCDN(Url, "~/js/jquery.tooltipster.min.js", true), false));

            // On DOM ready the script turns .tooltip elements into click-triggered tooltips shown
            // at the bottom that close after 3000 ms. Then, 300 ms later, it binds onCopy to
            // .copyBtn clicks, so only buttons that exist when that timer fires get the handler.
            // selectText replaces any current selection with a range over the whole pre node, so
            // one click highlights the full snippet, ready for copying.
            WriteLiteral(
                "\r\n<script>\r\n" +
                "\t$(function() {\r\n" +
                "\t\t$('.tooltip').tooltipster({\r\n" +
                "\t\t\tposition: 'bottom',\r\n" +
                "\t\t\ttheme: 'my-custom-theme',\r\n" +
                "\t\t\ttrigger: 'click',\r\n" +
                "\t\t\ttimer: 3000\r\n" +
                "\t\t});\r\n" +
                "\r\n" +
                "\t\tsetTimeout(function() {\r\n" +
                "\t\t\t$('.copyBtn').on('click', function() {\r\n" +
                "\t\t\t\tonCopy();\r\n" +
                "\t\t\t});\r\n" +
                "\t\t}, 300);\r\n" +
                "\t});\r\n" +
                "\r\n" +
                "    function selectText(elem) {\r\n" +
                "        var range = document.createRange();\r\n" +
                "        range.selectNode(elem);\r\n" +
                "\t\twindow.getSelection().removeAllRanges();\r\n" +
                "\t\twindow.getSelection().addRange(range);\r\n" +
                "    }\r\n" +
                "\r\n" +
                "\t\tfunction onCopy() {\r\n" +
                "\t\t\t$.post(\"");
            // onCopy sends a POST with no body to the SetWidgetInstalled action and ignores the
            // response, so copying never leaves the page. The action URL is HTML-encoded by Write
            // and lands inside a double-quoted JavaScript string.
            Write(ExtensionOverrides.Action(Url, "SetWidgetInstalled"));
            WriteLiteral("\");\r\n\t\t}\r\n</script>");
        }

        /// <summary>
        /// The framework fills these through [RazorInject] before ExecuteAsync runs. Url builds the
        /// action links, and Html is passed to the style and script helpers.
        /// </summary>
        [RazorInject]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }

        [RazorInject]
        public IUrlHelper Url { get; private set; }

        [RazorInject]
        public IViewComponentHelper Component { get; private set; }

        [RazorInject]
        public IJsonHelper Json { get; private set; }

        [RazorInject]
        public IHtmlHelper<object> Html { get; private set; }
    }
}
#pragma warning restore 1591
