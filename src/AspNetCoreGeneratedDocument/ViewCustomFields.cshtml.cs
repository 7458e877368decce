/*
 * Renders the admin page for ticket custom fields. It puts a title and help key into ViewBag and
 * registers the TabMenu2 section with links to the custom-field pages for tickets, users,
 * companies and, unless assets are disabled, assets. It then writes a note, the fields grid built
 * from Model.CustomFields, a Create button that goes to the EditCustomField action, and a
 * paragraph linking to the other custom-field pages. The Url and Html helpers it calls are the
 * injected properties at the end of the class, which the framework sets before ExecuteAsync runs.
 */
#pragma warning disable 1591

[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_Admin_ViewCustomFields), @"mvc.1.0.view", @"/Views/Admin/ViewCustomFields.cshtml")]
namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Html;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Localization;
    using Microsoft.AspNetCore.Mvc.Razor.Internal;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using HelpDesk.Resources;

    [Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadata("Identifier", "/Views/Admin/ViewCustomFields.cshtml")]
    internal sealed class Views_Admin_ViewCustomFields : HelpDesk.BusinessLayer.BaseViewPage<HelpDesk.Models.CustomFieldsModel>
    {
        public override async Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
            // Set before any output so that the layout, which renders after this body, can read
            // the title and help key.
            ViewBag.Title = "Custom fields";
            ViewBag.HelpFile = "admincustomfields";
            WriteLiteral("\r\n");
            // DefineSection only stores this delegate, so the tab links are written when the
            // layout renders TabMenu2, not at this point in the body.
            DefineSection("TabMenu2", async () =>
            {
                WriteLiteral("\r\n\t<li class=\"active2\">\r\n\t\t<a");
                // Url.Content turns the "~/" path into one rooted at the application's base path,
                // so the links still work when the site runs under a virtual directory.
                BeginWriteAttribute("href", " href=\"", 257, "\"", 304, 1);
                WriteAttributeValue("", 264, Url.Content("~/Admin/ViewCustomFields"), 264, 40, false);
                EndWriteAttribute();
                WriteLiteral(">");
                Write(HelpDesk.Resources.LangStrings.CustomFields);
                WriteLiteral(" (");
                Write(HelpDesk.Resources.LangStrings.Tickets);
                WriteLiteral(")</a>\r\n\t</li>\r\n\t<li>\r\n\t\t<a");
                BeginWriteAttribute("href", " href=\"", 379, "\"", 421, 1);
                WriteAttributeValue("", 386, Url.Content("~/User/CustomFields"), 386, 35, false);
                EndWriteAttribute();
                WriteLiteral(">");
                Write(HelpDesk.Resources.LangStrings.CustomFields);
                WriteLiteral(" (");
                Write(HelpDesk.Resources.LangStrings.Users);
                WriteLiteral(")</a>\r\n\t</li>\r\n\t<li>\r\n\t\t<a");
                BeginWriteAttribute("href", " href=\"", 494, "\"", 543, 1);
                WriteAttributeValue("", 501, Url.Content("~/User/CompanyCustomFields"), 501, 42, false);
                EndWriteAttribute();
                WriteLiteral(">");
                Write(HelpDesk.Resources.LangStrings.CustomFields);
                WriteLiteral(" (");
                Write(HelpDesk.Resources.LangStrings.Companies);
                WriteLiteral(")</a>\r\n\t</li>\r\n");
                // The assets tab is left out when assets are disabled, but the closing paragraph
                // of the page links to the assets page without this check.
                if (!HdSettings.DisableAssets)
                {
                    WriteLiteral("\t\t<li>\r\n\t\t\t<a");
                    BeginWriteAttribute("href", " href=\"", 660, "\"", 704, 1);
                    WriteAttributeValue("", 667, Url.Content("~/Assets/CustomFields"), 667, 37, false);
                    EndWriteAttribute();
                    WriteLiteral(">");
                    Write(HelpDesk.Resources.LangStrings.CustomFields);
                    WriteLiteral(" (");
                    Write(HelpDesk.Resources.LangStrings.Assets);
                    WriteLiteral(")</a>\r\n\t\t</li>\r\n");
                }
            });
            WriteLiteral("\r\n<div class=\"narrowCenteredContainer\">\r\n\t\t\r\n<p>");
            Write(HelpDesk.Resources.LangStrings.CustomFieldsNote);
            WriteLiteral("</p>\r\n\r\n");
            // Only the CustomFields collection is handed to the grid partial, and it becomes that
            // partial's model. Model itself must not be null, or this line throws.
            Write(Html.Partial("~/Views/Admin/_CustomFieldsGrid.cshtml", Model.CustomFields));
            WriteLiteral("\r\n\r\n<div class=\"grey outerroundedbox\">\r\n\t<button type=\"button\"");
            // The onclick value is built from three parts: a literal script prefix, the action URL
            // and the closing quote. The URL part is passed with isLiteral false, so it is
            // HTML-encoded as it is written into the attribute.
            BeginWriteAttribute("onclick", " onclick=\"", 997, "\"", 1071, 3);
            WriteAttributeValue("", 1007, "document.location.href='", 1007, 24, true);
            WriteAttributeValue("", 1031, ExtensionOverrides.Action(Url, "EditCustomField", "Admin"), 1031, 39, false);
            WriteAttributeValue("", 1070, "'", 1070, 1, true);
            EndWriteAttribute();
            WriteLiteral(">");
            Write(HelpDesk.Resources.LangStrings.Create);
            WriteLiteral("</button>\r\n</div>\r\n\r\n<p>You can also set up custom fields for <a");
            BeginWriteAttribute("href", " href=\"", 1156, "\"", 1198, 1);
            WriteAttributeValue("", 1163, Url.Content("~/User/CustomFields"), 1163, 35, false);
            EndWriteAttribute();
            WriteLiteral("><i class=\"fa fa-external-link\"></i> Users</a>, for <a");
            BeginWriteAttribute("href", " href=\"", 1253, "\"", 1302, 1);
            WriteAttributeValue("", 1260, Url.Content("~/User/CompanyCustomFields"), 1260, 42, false);
            EndWriteAttribute();
            WriteLiteral("><i class=\"fa fa-external-link\"></i> Companies</a> and for <a");
            BeginWriteAttribute("href", " href=\"", 1364, "\"", 1408, 1);
            WriteAttributeValue("", 1371, Url.Content("~/Assets/CustomFields"), 1371, 37, false);
            EndWriteAttribute();
            WriteLiteral("><i class=\"fa fa-external-link\"></i> Assets</a></p>\r\n\r\n</div>");
        }

        /// <summary>
        /// The framework fills these [RazorInject] properties when the page is activated. Url and
        /// Html are the ones this page calls.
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
        public IHtmlHelper<HelpDesk.Models.CustomFieldsModel> Html { get; private set; }
    }
}
#pragma warning restore 1591
