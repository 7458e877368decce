#pragma warning disable 1591

[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(AspNetCoreGeneratedDocument.Views_Shared__GoogledrivePicker), @"mvc.1.0.view", @"/Views/Shared/_GoogledrivePicker.cshtml")]
namespace AspNetCoreGeneratedDocument
{
    #line default
    using System;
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
    #line (1,2)-(21,3) "/Views/Shared/_GoogledrivePicker.cshtml"

    #line default
    #line hidden
    #nullable disable
    #nullable restore
    #line 3 "/Views/Shared/_GoogledrivePicker.cshtml"
using Jitbit.Utils;

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 4 "/Views/Shared/_GoogledrivePicker.cshtml"
using System.Text.Encodings.Web;

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 5 "/Views/Shared/_GoogledrivePicker.cshtml"

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 6 "/Views/Shared/_GoogledrivePicker.cshtml"
using System.Web;

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 7 "/Views/Shared/_GoogledrivePicker.cshtml"

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 8 "/Views/Shared/_GoogledrivePicker.cshtml"
using HelpDesk.BusinessLayer;

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 9 "/Views/Shared/_GoogledrivePicker.cshtml"

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 10 "/Views/Shared/_GoogledrivePicker.cshtml"

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 11 "/Views/Shared/_GoogledrivePicker.cshtml"

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 12 "/Views/Shared/_GoogledrivePicker.cshtml"

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 13 "/Views/Shared/_GoogledrivePicker.cshtml"

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 14 "/Views/Shared/_GoogledrivePicker.cshtml"

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 15 "/Views/Shared/_GoogledrivePicker.cshtml"

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 16 "/Views/Shared/_GoogledrivePicker.cshtml"
using HelpDesk.Models;

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 17 "/Views/Shared/_GoogledrivePicker.cshtml"

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 18 "/Views/Shared/_GoogledrivePicker.cshtml"
using System.Threading.Tasks;

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 19 "/Views/Shared/_GoogledrivePicker.cshtml"
using Microsoft.Extensions.Configuration;

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 20 "/Views/Shared/_GoogledrivePicker.cshtml"
using HelpDesk.BusinessLayer;

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 21 "/Views/Shared/_GoogledrivePicker.cshtml"

#line default
#line hidden
#nullable disable
    #nullable restore
    #line 22 "/Views/Shared/_GoogledrivePicker.cshtml"

#line default
#line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Shared/_GoogledrivePicker.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Shared__GoogledrivePicker : global::HelpDesk.BusinessLayer.BaseViewPage<
#nullable restore
#line (23,28)-(23,34) "/Views/Shared/_GoogledrivePicker.cshtml"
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
#line (25,2)-(41,1) "/Views/Shared/_GoogledrivePicker.cshtml"
if (await WebHelpers.IsGoogleAvailable())
{

#line default
#line hidden
#nullable disable

WriteLiteral("\t<a href=\"javascript:void(0)\" onclick=\"launchGoogleDrive()\"><i class=\"fa fa-paperclip\"></i> attach Google Doc...</a>\r\n\t<div id=\"gdFiles\" class=\"grey pickedfiles\"></div>\r\n");

#line default
#line hidden
#nullable disable

#nullable restore
#line 28 "/Views/Shared/_GoogledrivePicker.cshtml"
   Write(WebHelpers.AddScriptFile(Html, WebHelpers.ContentCDN(Url, "~/js/jquery.simplemodal.min.js", true), true));

#line default
#line hidden
#nullable disable

WriteLiteral(@"	<script>
		function launchGoogleDrive() {
			if (window.gdPickerHandler) window.removeEventListener(""message"", window.gdPickerHandler);
			window.addEventListener(""message"", window.gdPickerHandler = function handler (event) {
				if (event.origin != 'https://cdn.picker-host.example') return;
				var element = $('<div/>').html(""<a href='javascript:void(0)' onclick='$(this).parent().remove()'><i class='fa fa-times' aria-hidden='true'></i></a> <span></span><input type='hidden' name='gdFile' /><input type='hidden' name='gdFileName' />"");
				element.find(""span"").text(event.data.name);
				element.find(""input[name='gdFile']"").val(event.data.url);
				element.find(""input[name='gdFileName']"").val(event.data.name);
				$(""#gdFiles"").append(element);
				window.removeEventListener(""message"", handler);
			}, false);

			window.open('https://cdn.picker-host.example/helpdesk/gdrivepicker.html');
		}
	</script>
");

#line default
#line hidden
#nullable disable

#nullable restore
#line 40 "/Views/Shared/_GoogledrivePicker.cshtml"
}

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
