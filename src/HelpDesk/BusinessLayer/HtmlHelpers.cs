using Jitbit.Utils;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.Routing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
#if !NETSTANDARD
using System.Web;
#endif
using static System.Net.WebUtility;
using HelpDesk.Resources;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Http;

namespace HelpDesk.BusinessLayer
{
	public static class HtmlHelpers
	{

		#region Helpers
		static TextWriter WriteAttr(this TextWriter tw, IDictionary<string, object> attributes)
		{
			if (attributes == null) return tw;

			foreach (var a in attributes)
				tw.Write($"{a.Key}=\"{a.Value}\" ");

			return tw;
		}

		static TextWriter WriteX(this TextWriter tw, params string[] value)
		{
			foreach (var val in value)
				tw.Write(val);
			return tw;
		}

		#endregion

		public static IHtmlContent RichEditor(this IHtmlHelper htmlHelper, string textareaId, string textareaName, string textareaPrefillValue, IDictionary<string, object> htmlAttributes = null)
		{
			var urlHelper = new UrlHelper(htmlHelper.ViewContext);
			var request = htmlHelper.ViewContext.HttpContext.Request;

			var sw = htmlHelper.ViewContext.Writer;

			//convert form BBCode to Html
			if (request.Method != "POST")
				textareaPrefillValue = Jitbit.Utils.StringUtils.BBCode2HTML(textareaPrefillValue, isAgent: false);//old school BBCode, convert to HTML


			htmlHelper.AddScriptFile(urlHelper.ContentCDN("~/js/editor.js"));

			//browser-level HTML sanitation
			htmlHelper.AddScriptFile(urlHelper.ContentCDN("~/Scripts/HtmlSanitizer.js"));
			htmlHelper.AddScriptFile(urlHelper.ContentCDN("~/js/jquery.simplemodal.min.js"));


			sw.WriteX(@"
			<div class='dropzoneContainer'>
				<textarea type='text' id='", textareaId, "' name='", textareaName, "' ").WriteAttr(htmlAttributes)
				.WriteX(">", WebUtility.HtmlEncode(textareaPrefillValue), @"</textarea>
			</div>");

			return HtmlString.Empty;
		}

		public static IHtmlContent Pager(this IHtmlHelper html, int curPage, int pageCount, Func<int, string> linkFormatter)
		{
			var sw = html.ViewContext.Writer;
			foreach (int? i in LinqUtils.SmartPages(curPage, pageCount))
			{
				int? zz = i;
				if (zz.GetValueOrDefault() == curPage & zz.HasValue)
				{
					sw.Write("<b>");
					sw.Write(i);
					sw.Write("</b> ");
				}
				else
				{
					if (i.HasValue)
					{
						sw.Write("<a href='");
						sw.Write(linkFormatter(i.Value));
						sw.Write("'>");
						sw.Write(i);
						sw.Write("</a> ");
						continue;
					}
					sw.Write("<a>...</a> ");
				}
			}

			return HtmlString.Empty;
		}

		public static IHtmlContent StatusSelect(this IHtmlHelper html, IEnumerable<int> statusIds, IDictionary<string, object> htmlAttributes = null, int minWidth = 130, bool showDeletedStatus = false, bool showHeader = false, int excludeStatusId = 0)
		{
			var helpdeskView = ((html.ViewContext.View as RazorView).RazorPage as IHdView);

			var sw = html.ViewContext.Writer;

			var urlHelper = new UrlHelper(html.ViewContext);
			html.AddStyle(urlHelper.ContentCDN("~/js/jquery-ui.min.css"));
			html.AddStyle(urlHelper.ContentCDN("~/js/jquery.multiselect.css"));

			html.AddScriptFile(urlHelper.ContentCDN("~/js/jquery-ui.min.js"), true);
			html.AddScriptFile(urlHelper.ContentCDN("~/js/jquery.multiselect.min.js"), true);


			sw.Write("<select id='statusId' name='statusId' multiple ");
			sw.WriteAttr(htmlAttributes).Write('>');
			foreach (var status in TicketStatuses.GetAvailableStatuses(helpdeskView.CurrentInstanceID, showDeletedStatus).Where(s => s.StatusID != excludeStatusId))
			{
				//access rights
				if (!(status.AccessType == AccessType.Normal || UserUtils.IsCurrentUserAdmin()
					|| (status.AccessType == AccessType.ForTechsOnly && UserUtils.IsCurrentUserTech()) || (status.AccessType == AccessType.ForManagersOnly && UserUtils.CurrentUserInfo.IsManager)))
					continue;

				sw.Write("<option value='");
				sw.Write(status.StatusID);
				sw.Write("' ");

				if (statusIds != null && statusIds.Contains(status.StatusID))
					sw.Write("selected=selected");

				sw.Write(">");
				sw.Write(status.Name);
				sw.Write("</option>");
			}
			sw.Write("</select>");

			sw.WriteX(@"
				<script>
					$$(function () {
						$('#statusId').multiselect({ noneSelectedText: '", Resources.LangStrings.Status, "', selectedText: '# / # ", Resources.LangStrings.Selected, "', minWidth: ", minWidth.ToString(), ", header: ", showHeader.ToStrLower(), @" });
					});
				</script>");

			return HtmlString.Empty;
		}

		public static IHtmlContent PrioritySelect(this IHtmlHelper html, IEnumerable<int> priorityIds, IDictionary<string, object> htmlAttributes = null, int minWidth = 130)
		{
			var helpdeskView = ((html.ViewContext.View as RazorView).RazorPage as IHdView);

			var sw = html.ViewContext.Writer;

			priorityIds ??= Enumerable.Empty<int>();

			var urlHelper = new UrlHelper(html.ViewContext);
			html.AddStyle(urlHelper.ContentCDN("~/js/jquery-ui.min.css"));
			html.AddStyle(urlHelper.ContentCDN("~/js/jquery.multiselect.css"));

			html.AddScriptFile(urlHelper.ContentCDN("~/js/jquery-ui.min.js"), true);
			html.AddScriptFile(urlHelper.ContentCDN("~/js/jquery.multiselect.min.js"), true);

			sw.Write("<select id='priorityId' name='priorityId' multiple ");
			sw.WriteAttr(htmlAttributes).Write(">");
			foreach (var p in TicketPriority.GetPriorities(helpdeskView.CurrentInstanceID))
			{
				sw.Write("<option value='");
				sw.Write(p.PriorityID);
				sw.Write("' ");

				if (priorityIds.Contains(p.PriorityID))
					sw.Write("selected='selected'");
				sw.Write('>');
				sw.Write(p.Name);
				sw.Write("</option>");
			}
			sw.WriteX(@"</select>
				<script>
					$$(function () {
						$('#priorityId').multiselect({ noneSelectedText: '", Resources.LangStrings.Priority, "', selectedText: '# / # ", Resources.LangStrings.Selected, "', minWidth: ", minWidth.ToString(), @", header: false });
					});
				</script>");


			return HtmlString.Empty;
		}

		public static HtmlString CompanyBox(this IHtmlHelper html, string id, int? preSelectedCompanyId, string onSelectJavaScript = null, IDictionary<string, object> hiddenFieldHtmlAttributes = null, IDictionary<string, object> inputHtmlAttributes = null)
		{
			var helpdeskView = ((html.ViewContext.View as RazorView).RazorPage as IHdView);


			var urlHelper = new UrlHelper(html.ViewContext);
			html.AddStyle(urlHelper.ContentCDN("~/js/jquery.autocomplete.css"));


			var sw = html.ViewContext.Writer;
			var request = html.ViewContext.HttpContext.Request;

			if (preSelectedCompanyId == null && request.HasFormContentType && !string.IsNullOrEmpty(request.Form[id]))
				preSelectedCompanyId = int.Parse(request.Form[id]);

			//otherwise use previous text input
			var selCompany = request.HasFormContentType ? request.Form[id + "_txt"].FirstOrDefault() : null;
			if (selCompany == null)
				selCompany = preSelectedCompanyId != null ? UserUtils.GetCompanyNameById(preSelectedCompanyId.Value, helpdeskView.CurrentInstanceID) : "";

			if (inputHtmlAttributes == null)
			{
				inputHtmlAttributes = new Params
				{
					 { "placeholder", Jitbit.Utils.StringUtils.FirstLetterToUpper(LangStrings.company_name) },
				};
			}

			html.AddScriptFile(urlHelper.ContentCDN("~/js/jquery.autocomplete.js"));

			sw.WriteX(@"
				<input type='text' id='", id, "_txt' name='", id, "_txt' value='", WebUtility.HtmlEncode(selCompany), "' autocomplete='new-password' ").WriteAttr(inputHtmlAttributes).WriteX(@" />
				<input type='hidden' id='", id, "' name='", id, "' value='", preSelectedCompanyId.ToString(), "' ").WriteAttr(hiddenFieldHtmlAttributes).WriteX(@" />
	
				<script>
					$$(function () {
						InitUserBox('", id, "', \"", onSelectJavaScript /*onchange javascript*/, "\", '", urlHelper.Content("~/User/CompanyAutoComplete"), @"');
					});
				</script>");

			return HtmlString.Empty;
		}

		public static IHtmlContent UserBox(this IHtmlHelper html, string id, int? preSelectedUserId, string onSelectJavaScript, IDictionary<string, object> hiddenFieldHtmlAttributes = null, IDictionary<string, object> inputHtmlAttributes = null, int excludeUserId = 0, bool includeDisabled = false, string preSelectedUserName = null)
		{
			var helpdeskView = ((html.ViewContext.View as RazorView).RazorPage as IHdView);


			var urlHelper = new UrlHelper(html.ViewContext);
			html.AddStyle(urlHelper.ContentCDN("~/js/jquery.autocomplete.css"));


			var sw = html.ViewContext.Writer;
			var request = html.ViewContext.HttpContext.Request;

			if (preSelectedUserId == null && request.HasFormContentType && !string.IsNullOrEmpty(request.Form[id]))
				preSelectedUserId = int.Parse(request.Form[id]);

			if (string.IsNullOrEmpty(preSelectedUserName))
				preSelectedUserName = request.HasFormContentType ? request.Form[id + "_txt"].ToString() : null;

			if (string.IsNullOrEmpty(preSelectedUserName) && preSelectedUserId != null)
				preSelectedUserName = UserUtils.GetUserNameById(preSelectedUserId.Value, true, helpdeskView.CurrentInstanceID);


			if (inputHtmlAttributes == null)
				inputHtmlAttributes = new Params() { { "placeholder", LangStrings.Email_or_username } };


			html.AddScriptFile(urlHelper.ContentCDN("~/js/jquery.autocomplete.js"));

			sw.WriteX(@"
				<input type='text' id='", id, "_txt' name='", id, "_txt' value='", preSelectedUserName?.Replace("'", ""), "' autocomplete='new-password' ").WriteAttr(inputHtmlAttributes).WriteX(@" />
				<input type='hidden' id='", id, "' name='", id, "' value='", preSelectedUserId.ToString(), "' ").WriteAttr(hiddenFieldHtmlAttributes).WriteX(@"/>
	
				<script>
					$$(function() {
						InitUserBox('", id, "', \"", onSelectJavaScript /*onchange javascript*/, "\", '", urlHelper.Content("~/User/AutoComplete"), @"?excludeUserId=", excludeUserId.ToString(), includeDisabled.Then("&includeDisabled=true"), @"');
					});
				</script>");

			return HtmlString.Empty;
		}

		public static IHtmlContent TagBox(this IHtmlHelper html,
			string id,
			string text,
			string onAddTagScript,
			string onRemoveTagScript,
			string linkFormat,
			IDictionary<string, object> htmlAttributes,
			string promptText,
			string autoCompleteUrl,
			bool autocompleteOnly = false,
			string width = "",
			string newValuesInputType = ""
		)
		{
			var urlHelper = new UrlHelper(html.ViewContext);

			var sw = html.ViewContext.Writer;

			html.AddStyle(urlHelper.ContentCDN("~/js/jquery.tagsinput.css"));
			html.AddStyle(urlHelper.ContentCDN("~/js/jquery.autocomplete.css"));

			html.AddScriptFile(urlHelper.ContentCDN("~/js/jquery.autocomplete.js"));
			html.AddScriptFile(urlHelper.ContentCDN("~/js/jquery.tagsinput.js"));

			sw.WriteX(@"
				<input id='", id, "' type='hidden' name='", id, "' value='", HttpUtility.HtmlEncode(text), "' ").WriteAttr(htmlAttributes).WriteX(@" />
				<script>
					$$(function() {
						$('#", id, "').tagsInput({ defaultText: '", HttpUtility.JavaScriptStringEncode(promptText), "', autocomplete_url: '", autoCompleteUrl, "', width: '", width, "', minChars: 0, autocompleteonly: ", autocompleteOnly.ToStrLower());

			if (!string.IsNullOrWhiteSpace(onAddTagScript))
				sw.WriteX(", onAddTag : function(tagId, tagName) { ", onAddTagScript, " }");

			if (!string.IsNullOrWhiteSpace(onRemoveTagScript))
				sw.WriteX(", onRemoveTag : function(tagId) { ", onRemoveTagScript, " }");


			if (htmlAttributes != null && htmlAttributes.TryGetValue("class", out var myClass))
				sw.WriteX(", cssClass : '", myClass.ToString(), "'");

			if (!string.IsNullOrWhiteSpace(linkFormat))
				sw.WriteX(", linkFormat : '", linkFormat, "'");

			if (!string.IsNullOrWhiteSpace(newValuesInputType))
				sw.WriteX(", newValuesInputType : '", newValuesInputType, "'");

			sw.Write(@"});
				});
			</script>");
			return HtmlString.Empty;
		}

		public static IHtmlContent CategorySelect(this IHtmlHelper html, string id, int[] preselectedCategoryIds, int MultiSelectRows = 0, bool ShowEmptyElement = false, string emptyElementText = null, Dictionary<string, object> htmlAttributes = null, IEnumerable<TicketCategory> categories = null, bool includeCatDescriptions = false, bool mimicPlaceHolder = true)
		{
			var helpdeskView = ((html.ViewContext.View as RazorView).RazorPage as IHdView);


			var urlHelper = new UrlHelper(html.ViewContext);

			var sw = html.ViewContext.Writer;
			emptyElementText ??= "(" + Resources.LangStrings.SelectCategory + ")";

			if (MultiSelectRows > 0)
			{
				html.AddStyle(urlHelper.ContentCDN("~/js/jquery-ui.min.css"));
				html.AddStyle(urlHelper.ContentCDN("~/js/jquery.multiselect.css"));

				html.AddScriptFile(urlHelper.ContentCDN("~/js/jquery-ui.min.js"), true);
				html.AddScriptFile(urlHelper.ContentCDN("~/js/jquery.multiselect.min.js"), true);
			}

			int? lastSecID = null;

			UserUtils.IsCurrentUserTech();

			if (htmlAttributes == null)
				htmlAttributes = new Dictionary<string, object>();


			if (categories == null)
				categories = TicketCategories.GetCategories(helpdeskView.CurrentInstanceID, CategoriesListType.WithViewPermissions, html.ViewContext.HttpContext.User, false);

			sw.WriteX($"<select name='{id}' id='{id}' ");
			if (MultiSelectRows > 0)
				sw.WriteX($" multiple='multiple' size='{MultiSelectRows}' ");
			else
			if (mimicPlaceHolder & ShowEmptyElement)
			{
				if (preselectedCategoryIds.Length == 0 || preselectedCategoryIds.Except(categories.Select(c => c.CategoryID)).Any())
				{
					var oldClass = htmlAttributes.GetValueOrDefault("class")?.ToString();
					var newClass = "mimicplaceholder " + oldClass;
					htmlAttributes["class"] = newClass;
				}
			}

			sw.WriteAttr(htmlAttributes).Write('>');

			if (ShowEmptyElement && MultiSelectRows <= 0)
				sw.WriteX($"<option value='-1'>{emptyElementText}</option>");


			foreach (var cat in categories)
			{
				if (cat.SectionID != lastSecID)
				{
					if (lastSecID != null)
						sw.Write("</optgroup>");
					sw.WriteX($"<optgroup label=\"{HttpUtility.HtmlEncode(cat.Section)}\">");
					lastSecID = cat.SectionID;
				}

				sw.WriteX("<option value='", cat.CategoryID.ToString(), "'");

				if (preselectedCategoryIds.Contains(cat.CategoryID))
					sw.Write(" selected='selected' ");

				sw.Write(" title='");
				if (includeCatDescriptions)
					sw.Write(cat.Notes.StripHTMLFast(false)?.Replace("'", "&#39;"));

				sw.WriteX("'>", cat.Name, "</option>");
			}
			if (lastSecID != null)
				sw.Write("</optgroup>");


			sw.Write("</select>");

			if (MultiSelectRows > 0)
			{
				sw.WriteX($@"
					<script>
						$$(function () {{
							$('#{id}').multiselect({{ noneSelectedText: '{emptyElementText}', selectedText: '# / # {Resources.LangStrings.Selected}' }});
						}});
					</script>");
			}

			return HtmlString.Empty;
		}

		public static int GetUniqueIdForRuleEditor(this IHtmlHelper html)
		{
			var session = html.ViewContext.HttpContext.Session;
			int id = session.GetInt32("RuleTmpInputId") ?? 0;
			id++;
			if (id > 5000)
				id = 0;
			session.SetInt32("RuleTmpInputId", id);
			return id;
		}
	}
}
