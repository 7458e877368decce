#pragma warning disable 1591

[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_Shared__FileUpload), @"mvc.1.0.view", @"/Views/Shared/_FileUpload.cshtml")]
namespace AspNetCoreGeneratedDocument
{
    #line default
    using System;
    using System.IO;
    using System.Net.NetworkInformation;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Threading.Tasks;
    using System.Collections.Concurrent;
    using System.ComponentModel.DataAnnotations;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Html;
    using Microsoft.AspNetCore.Http.Features;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Infrastructure;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Mvc.ViewFeatures.Buffers;
    #nullable restore
    #line (1,2)-(21,3) "/Views/Shared/_FileUpload.cshtml"

    #line default
    #line hidden
    #nullable disable
    #nullable restore
    #line 3 "/Views/Shared/_FileUpload.cshtml"
using Jitbit.Utils;

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 4 "/Views/Shared/_FileUpload.cshtml"
using System.Text.Encodings.Web;

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 5 "/Views/Shared/_FileUpload.cshtml"

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 6 "/Views/Shared/_FileUpload.cshtml"
using System.Web;

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 7 "/Views/Shared/_FileUpload.cshtml"

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 8 "/Views/Shared/_FileUpload.cshtml"
using HelpDesk.BusinessLayer;

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 9 "/Views/Shared/_FileUpload.cshtml"

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 10 "/Views/Shared/_FileUpload.cshtml"

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 11 "/Views/Shared/_FileUpload.cshtml"

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 12 "/Views/Shared/_FileUpload.cshtml"

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 13 "/Views/Shared/_FileUpload.cshtml"

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 14 "/Views/Shared/_FileUpload.cshtml"

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 15 "/Views/Shared/_FileUpload.cshtml"

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 16 "/Views/Shared/_FileUpload.cshtml"
using HelpDesk.Models;

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 17 "/Views/Shared/_FileUpload.cshtml"

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 18 "/Views/Shared/_FileUpload.cshtml"
using System.Threading.Tasks;

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 19 "/Views/Shared/_FileUpload.cshtml"
using Microsoft.Extensions.Configuration;

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 20 "/Views/Shared/_FileUpload.cshtml"
using HelpDesk.BusinessLayer;

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 21 "/Views/Shared/_FileUpload.cshtml"

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 22 "/Views/Shared/_FileUpload.cshtml"

#line default
#line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Shared/_FileUpload.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Shared__FileUpload : global::HelpDesk.BusinessLayer.BaseViewPage<
#nullable restore
#line (23,28)-(23,34) "/Views/Shared/_FileUpload.cshtml"
dynamic

#line default
#line hidden
#nullable disable
    >
    {
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
#nullable restore
#line (25,2)-(35,1) "/Views/Shared/_FileUpload.cshtml"

  
WriteLiteral("\r\n<div class=\"filelinks grey\">\r\n\r\n<div class=\"fileupload\" data-upload-url=\"");

#line default
#line hidden
#nullable disable

#nullable restore
#line 26 "/Views/Shared/_FileUpload.cshtml"
                                                             Write(Url.Content("~/File/FileUpload"));

#line default
#line hidden
#nullable disable

WriteLiteral("\" data-remove-url=\"");

#line default
#line hidden
#nullable disable

#nullable restore
#line (26,110)-(26,146) "/Views/Shared/_FileUpload.cshtml"
                                            Write(Url.Content("~/File/RemoveFileUpload"));

#line default
#line hidden
#nullable disable

WriteLiteral("\" data-indicator-url=\"");

#line default
#line hidden
#nullable disable

#nullable restore
#line (26,174)-(26,244) "/Views/Shared/_FileUpload.cshtml"
                                                       Write(Jitbit.Utils.WebHelpers.ContentCDN(Url, "~/images/indicator.svg", true));

#line default
#line hidden
#nullable disable

WriteLiteral("\" style=\"overflow:hidden;position:relative;\">\r\n\t<input type=\"hidden\" name=\"uploadKey\"");

BeginWriteAttribute("value", " value=\"", 563, "\"", 592, 1);
#nullable restore
#line 27 "/Views/Shared/_FileUpload.cshtml"
WriteAttributeValue("", 571, CryptoUtils.GetUID(), 571, 21, false);

#line default
#line hidden
#nullable disable
EndWriteAttribute();
WriteLiteral(" class=\"uploadKey\" />\r\n\t<a href=\"javascript:void(0)\" onkeypress=\"this.firstChild.click()\"><label for=\"filesInput\" class=\"linkBrowse\" style=\"cursor:pointer\" id=\"fileUploadLbl\"><i class=\"fa fa-paperclip\"></i> ");

#line default
#line hidden
#nullable disable

#nullable restore
#line 28 "/Views/Shared/_FileUpload.cshtml"
                                                                                                                                                                                                                                                                                                                                                                                                                                                          Write(HelpDesk.Resources.LangStrings.AttachAFile);

#line default
#line hidden
#nullable disable

WriteLiteral("</label></a><br />\r\n\t<input type=\"file\" id=\"filesInput\" tabindex=\"-1\" multiple title=\"Select file(s) to upload\" style=\"opacity: 0; filter: alpha(opacity: 0); cursor:pointer; position: absolute; width: 0; margin:0; padding:0; font-size: 22px; height: 0\" />\r\n\t<div class=\"fileList\"></div>\r\n</div>\r\n\r\n");

#line default
#line hidden
#nullable disable

#nullable restore
#line (32,1)-(55,2) "/Views/Shared/_FileUpload.cshtml"
if (!Jitbit.Utils.WebHelpers.IsSmartphone(this.Context.Request))
{

#line default
#line hidden
#nullable disable

#nullable restore
#line (33,3)-(37,4) "/Views/Shared/_FileUpload.cshtml"
if (HdSettings.Integration.DropboxEnabled)
{

#line default
#line hidden
#nullable disable

WriteLiteral("\t\t<div>");

#line default
#line hidden
#nullable disable

#nullable restore
#line 34 "/Views/Shared/_FileUpload.cshtml"
            Write(await Html.PartialAsync("_DropboxPicker"));

#line default
#line hidden
#nullable disable

WriteLiteral("</div>\r\n");

#line default
#line hidden
#nullable disable

#nullable restore
#line 35 "/Views/Shared/_FileUpload.cshtml"
		}

#line default
#line hidden
#nullable disable

#nullable restore
#line (36,3)-(40,4) "/Views/Shared/_FileUpload.cshtml"
if (HdSettings.Integration.GoogleDriveEnabled)
{

#line default
#line hidden
#nullable disable

WriteLiteral("\t\t<div>");

#line default
#line hidden
#nullable disable

#nullable restore
#line 37 "/Views/Shared/_FileUpload.cshtml"
               Write(await Html.PartialAsync("_GoogledrivePicker"));

#line default
#line hidden
#nullable disable

WriteLiteral("</div>\r\n");

#line default
#line hidden
#nullable disable

#nullable restore
#line 38 "/Views/Shared/_FileUpload.cshtml"
		}

#line default
#line hidden
#nullable disable

#nullable restore
#line (39,3)-(43,4) "/Views/Shared/_FileUpload.cshtml"
if (HdSettings.Integration.OneDriveEnabled)
{

#line default
#line hidden
#nullable disable

WriteLiteral("\t\t<div>");

#line default
#line hidden
#nullable disable

#nullable restore
#line 40 "/Views/Shared/_FileUpload.cshtml"
             Write(await Html.PartialAsync("_OnedrivePicker"));

#line default
#line hidden
#nullable disable

WriteLiteral("</div>\r\n");

#line default
#line hidden
#nullable disable

#nullable restore
#line 41 "/Views/Shared/_FileUpload.cshtml"
		}

#line default
#line hidden
#nullable disable

#nullable restore
#line (42,3)-(46,4) "/Views/Shared/_FileUpload.cshtml"
if (HdSettings.Integration.BoxEnabled)
{

#line default
#line hidden
#nullable disable

WriteLiteral("\t\t<div>");

#line default
#line hidden
#nullable disable

#nullable restore
#line 43 "/Views/Shared/_FileUpload.cshtml"
          Write(await Html.PartialAsync("_BoxPicker"));

#line default
#line hidden
#nullable disable

WriteLiteral("</div>\r\n");

#line default
#line hidden
#nullable disable

#nullable restore
#line 44 "/Views/Shared/_FileUpload.cshtml"
		}

#line default
#line hidden
#nullable disable

#nullable restore
#line (45,4)-(47,1) "/Views/Shared/_FileUpload.cshtml"
	}

#line default
#line hidden
#nullable disable

WriteLiteral("</div>\r\n\r\n<div class=\"dropzone\" style=\"display:none\">\r\n\t<div><i class=\"fa fa-paperclip\"></i> Drop files here</div>\r\n</div>\r\n<script");

BeginWriteAttribute("src", " src=\"", 1768, "\"", 1811, 1);
#nullable restore
#line 51 "/Views/Shared/_FileUpload.cshtml"
WriteAttributeValue("", 1774, Jitbit.Utils.WebHelpers.ContentCDN(Url, "~/js/FileUpload.js", true), 1774, 37, false);

#line default
#line hidden
#nullable disable
EndWriteAttribute();
WriteLiteral(" defer></script>");

#line default
#line hidden
#nullable disable

        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<dynamic> Html { get; private set; }
    }
}
#pragma warning restore 1591
