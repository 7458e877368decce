using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Data.SqlClient;
using HelpDesk.Models;
using Jitbit.Utils;
using System.Threading.Tasks;
using HelpDesk.Resources;
using System.Linq;
using Dapper;
using System.Text.RegularExpressions;
using System.Data;
using System.Net;

namespace HelpDesk.BusinessLayer
{
	/// <summary>
	/// Efficient design with Lazy-Evaluation. Some methods can be invoked multiple times but they'll only hit the DB once (due to caching the result in a field)
	/// </summary>
	public partial class MailTemplateBuilder
	{
		/// <summary>
		/// Lazy-loaded values: null means "not fetched yet" and "" means "fetched, nothing found",
		/// so each DB lookup runs at most once per builder.
		/// </summary>
		TicketBasicInfoWithBody _ticket;
		string _attachments;
		string _assigneeEmail;
		string _assigneeDisplayName;
		string _mostRecentComment;
		string _recentComments;
		string _statusName;
		string _priority;
		string _originatorDisplayName;
		string _subscribersUsernames;
		string _nonTechSubscribersUsernames;
		Lazy<string> _ticketCategory;
		string _timeSpent;
		UserInfo _submitterUserInfo;
		IEnumerable<UserInfo> _subscribers;
		List<FileAttachment> _recentAttachments;
		IEnumerable<UserInfo> _recipients;
		List<TicketCustomField> _customFields;
		/// <summary>
		/// Contains the settings for the instance where target ticket belongs. </summary>
		private Settings.InstanceSettings _instanceSettings;
		private List<KBArticle> _kbSuggestions;

		/// <summary>
		/// #RatingLinks(text)#
		/// </summary>
		[GeneratedRegex(@"#RatingLinks\((.*)\)#")]
		private static partial Regex RatingRegex();

		/// <summary>
		/// #Recent_messages# or #10Recent_messages#
		/// </summary>
		[GeneratedRegex(@"#(\d*)Recent_messages#")]
		private static partial Regex RecentMsgRegex();

		/// <summary>
		/// Main Constructor for the class
		/// </summary>
		/// <param name="ticket">Ticket body will be loaded</param>
		/// <param name="submitterUserInfo">Submitter info</param>
		/// <param name="ticketCategory">Ticket category name. if null - it'll be loaded from the DB by category ID</param>
		/// <param name="originatorDisplayName">Ticket originator name. if null - you won't be able to use the #Originator# tag</param>
		/// <param name="recentAttachments">Array of recently added attachments. Needed for formatting atached files in some emails that have a whitelist of attachable extensions</param>
		/// <param name="recipients">Users who receive the notification. Will be used for tag #Recipients#</param>
		public MailTemplateBuilder(TicketBasicInfoWithBody ticket, UserInfo submitterUserInfo, string ticketCategory = null, string originatorDisplayName = null, List<FileAttachment> recentAttachments = null, IEnumerable<UserInfo> recipients = null)
		{
			_ticket = ticket;

			//1. perform in-method to avoid eager initialization that can cause more xpenses
			//2. provided value MAY be null, in which case the DB call will happen at the first call
			_ticketCategory = new Lazy<string>(() => ticketCategory ?? TicketCategories.GetCategoryName(ticket.InstanceID, ticket.CategoryID, true));

			_submitterUserInfo = submitterUserInfo;
			// Priority, time spent and settings are read eagerly for every builder, unlike the
			// fields filled on demand.
			_priority = TicketPriority.GetPriorityDescription(_ticket.Priority, _ticket.InstanceID);
			// With no originator name, #Originator# is removed rather than left in the output.
			_originatorDisplayName = originatorDisplayName ?? "";
			_recentAttachments = recentAttachments;
			// With no recipients, #Recipients# becomes an empty string.
			_recipients = recipients ?? Enumerable.Empty<UserInfo>();

			_timeSpent = StringUtils.TimeSpanToString(TimeSpan.FromSeconds(_ticket.TimeSpentInSeconds));
			_instanceSettings = Settings.Get(_ticket.InstanceID);
		}

		/// <summary>
		/// This is an expensive method that performs multiple replacements in the given string "emailTemplate"
		/// </summary>
		/// <param name="emailTemplate">String to perfrom replacement on</param>
		/// <param name="whatHappened">Event description, replaces the #What_Happened# tag</param>
		/// <param name="whatHappenedShort">Short event description, for subject lines, for example</param>
		/// <param name="url">Absolute URL for the app (when called from the helpdesk app - use Request.MakeAbsolute()</param>
		/// <param name="notificationType">Notification type</param>
		/// <returns>Returns processed template</returns>
		public async Task<string> ProcessStringEmailTemplate(string emailTemplate, string whatHappened, string whatHappenedShort, string url, NotificationType notificationType, bool includeTechsonlyComments = false, bool renderRatingLinks = false)
		{
			// The template is converted to HTML first, so every tag below is replaced inside HTML
			// and replacement values must be HTML too.
			var output = StringUtils.UnknownToHtml(emailTemplate);

			//if string has no signs of tags, return as is
			if (!output.Contains('#'))
			{
				return output;
			}

			//this is for 6.* compat
			output = output.Replace("#Latest_messages#", "#Recent_messages#");

			//"cheap" replacements first
			output = output.Replace("#Category#", _ticketCategory.Value);
			output = output.Replace("#Subject#", _ticket.Subject?.Replace("<", "&lt;")?.Replace(">", "&gt;"));
			output = output.Replace("#From#", EscapeTags(_submitterUserInfo.FullName));
			output = output.Replace("#FirstName#", EscapeTags(_submitterUserInfo.FirstName));
			output = output.Replace("#LastName#", EscapeTags(_submitterUserInfo.LastName));
			output = output.Replace("#Location#", _submitterUserInfo.Location);
			output = output.Replace("#FromEmail#", _submitterUserInfo.Email); //BUG, we'll leave it for compatibility with the custom templates
			output = output.Replace("#Username#", _submitterUserInfo.Username); //BUG, we'll leave it for compatibility with the custom templates			
			output = output.Replace("#Originator#", EscapeTags(_originatorDisplayName));
			output = output.Replace("#Priority#", _priority);
			output = output.Replace("#URL#", url);
			output = output.Replace("#Date#", _ticket.IssueDate.ToString());
			// With no due date, the null replacement removes the tag.
			output = output.Replace("#DueDate#", _ticket.DueDate?.ToString());
			output = output.Replace("#Recipients#", EscapeTags(_recipients.Select(u => u.FullName).StringJoin(", ")));
			output = output.Replace("#TicketID#", _ticket.TicketID.ToString());

			//Ticket body
			if (output.Contains("#Body#"))
			{
				// The body is loaded only when the template uses it.
				await _ticket.EnsureOffloadedTicketBody(_recentAttachments);
				output = output.Replace("#Body#", _ticket.Body);
			}

			output = output.Replace("#What_Happened_Short#", whatHappenedShort);
			output = output.Replace("#Recent_Attachments#", FormatRecentAttachmentsForEmail(_recentAttachments));
			output = output.Replace("#TimeSpent#", _timeSpent);
			output = output.Replace("#Via#", _ticket.Origin.GetEnumDescription());

			var baseUrl = VariousUtils.GetApplicationURL(_ticket.InstanceID);

			//build graphical rating links
			//works like #RatingLinks(Please rate your experience:)#
			if (renderRatingLinks && notificationType == NotificationType.TicketClosed && output.IndexOf("#RatingLinks", StringComparison.Ordinal) > -1)
			{
				// "rtng" is a placeholder. It is swapped for 3, 2 and 1 to build the good, ok and
				// bad links.
				var ratingUrl = $"{baseUrl}Ticket/Rate/{_ticket.TicketID}?rating=rtng&h=" +
				                TicketUtils.GetRatingHash(_ticket.TicketID, _ticket.InstanceID);

				//replace #RatingLinks# => #RatingLinks(Please rate your experience:)# (Backward Compatibility)
				output = output.Replace("#RatingLinks#",
					$"#RatingLinks({LangStringsUtils.Get(LangStrings.ResourceManager, "PleaseRateYourExperience", _ticket.InstanceID)})#");

				var ratingGood = LangStringsUtils.Get(LangStrings.ResourceManager, "RatingGood", _ticket.InstanceID);
				var ratingOk   = LangStringsUtils.Get(LangStrings.ResourceManager, "RatingOk",   _ticket.InstanceID);
				var ratingBad  = LangStringsUtils.Get(LangStrings.ResourceManager, "RatingBad",  _ticket.InstanceID);
				var regExp = RatingRegex();

				// $1 keeps the prompt text captured from "#RatingLinks(text)#" in front of the
				// three links.
				output = regExp.Replace(output, $"$1 <a href='{ratingUrl.Replace("rtng","3")}' style='color:#090'>{ratingGood}</a> " +
				                                $"<a href='{ratingUrl.Replace("rtng","2")}' style='color:#777'>{ratingOk}</a> " +
				                                $"<a href='{ratingUrl.Replace("rtng","1")}' style='color:#900'>{ratingBad}</a>");

			}
			else
			{
				// Both the bare and the parameterised marker are removed, so a template never
				// shows a raw rating tag when links are not rendered.
				output = output.Replace("#RatingLinks#", ""); //remove the Ratinglinks marker
				output = RatingRegex().Replace(output, ""); //remove the Ratinglinks marker
			}

			//department and company
			if (output.Contains("#Company#"))
			{
				output = output.Replace("#Company#", _submitterUserInfo.CompanyName);
			}

			if (output.Contains("#Department#"))
			{
				output = output.Replace("#Department#", _submitterUserInfo.DepartmentName);
			}

			//status
			if (output.Contains("#Status#"))
			{
				// A missing status is cached as "", so the lookup runs at most once per builder.
				output = output.Replace("#Status#", _statusName ??= TicketStatuses.GetStatus(_ticket.StatusID, _ticket.InstanceID)?.Name ?? "");
			}

			if (output.Contains("#Custom_Fields#") || output.Contains("#CF_"))
			{
				//we need non-forAdminsOnly fields
				_customFields ??= CustomFields.GetFieldValues(_ticket.TicketID, _ticket.InstanceID, false, _ticket.CategoryID, AccessType.ForAdminsOnly);

				output = output.Replace("#Custom_Fields#", GetPublicCustomFieldsForEmail());

				//#CF_1234# (custom field NAME, e.g. "emailaddress: myemail@")
				output = CFRegex().Replace(output, m =>
				{
					// The regex admits only digits, so this fails only on overflow. For example,
					// "#CF_99999999999#" is removed.
					if (int.TryParse(m.Groups[1].ValueSpan, out var cfId))
					{
						var text = GetSingleCustomFieldForEmail(cfId);
						// Empty values are returned as they are. Others are converted from plain
						// text to HTML.
						return string.IsNullOrEmpty(text) ? text : text.PlainTextToHtml(true);
					}

					return "";
				});

				//#CF_VALUE_1234# (only custom field VALUE, e.g. "myemail@")
				output = CFValueRegex().Replace(output, m =>
				{
					if (int.TryParse(m.Groups[1].ValueSpan, out var cfId))
					{
						var text = GetSingleCustomFieldForEmail(cfId, false);
						return string.IsNullOrEmpty(text) ? text : text.PlainTextToHtml(true);
					}

					return "";
				});
			}

			//buid a list of attachments
			if (output.Contains("#Attachments#"))
			{
				_attachments ??= FormatAllAttachmentsForEmail(notificationType);
				output = output.Replace("#Attachments#", _attachments);
			}

			//subscribers emails
			if (output.Contains("#Subscribers#") || output.Contains("#NonTechSubscribers#"))
			{
				_subscribers ??= TicketSubscribers.GetTicketSubscribers(_ticket.TicketID);
				_subscribersUsernames ??= string.Join("; ", _subscribers.Select(u => u.Username)) ?? "";

				output = output.Replace("#Subscribers#", _subscribersUsernames);
				// Checked again because the tag may be absent when only #Subscribers# triggered
				// this block.
				if (output.Contains("#NonTechSubscribers#"))
				{
					// Non-tech subscribers exclude administrators as well as tech users.
					_nonTechSubscribersUsernames ??= string.Join("; ", _subscribers.Where(u => u.IsAdministrator == false && !TicketComment.IsTechUser(u.UserID)).Select(u => u.Username)) ?? "";
					output = output.Replace("#NonTechSubscribers#", _nonTechSubscribersUsernames);
				}				
			}

			//tech email
			if (output.Contains("#Technician#") || output.Contains("#TechnicianEmail#"))
			{
				// Both values null means the assignee has not been looked up yet. Setting both to
				// "" first caches a missing or unassigned technician, so the DB is not queried
				// again.
				if (_assigneeDisplayName == null && _assigneeEmail == null)
				{
					//assume we didn't actually hit the DB and not found the assigned user
					_assigneeDisplayName = _assigneeEmail = "";

					if (_ticket.AssignedToUserID != null)
					{
						using (SqlConnection conn = DBUtils.GetNewOpenConnection())
						{
							// find the technician email
							var techInfo = conn.Query("SELECT FirstName, LastName, UserName, Email FROM hdUsers WHERE UserID=@UserID", new { UserID = _ticket.AssignedToUserID }).FirstOrDefault();
							if (techInfo != null)
							{
								_assigneeDisplayName = UserUtils.GetUserFullName(techInfo.UserName, techInfo.FirstName, techInfo.LastName);
								_assigneeEmail = techInfo.Email as string;
							}
						}
					}
				}
				output = output.Replace("#Technician#", EscapeTags(_assigneeDisplayName));
				output = output.Replace("#TechnicianEmail#", _assigneeEmail);
			}

			// The match is taken once, before the comment block, so its digit count decides how
			// many comments are loaded and cached in _recentComments. Later calls reuse that list
			// whatever count they ask for.
			var recentMsgMatch = RecentMsgRegex().Match(output);
			bool recentMsgRegexMatches = recentMsgMatch.Success;

			//comment (or #Most_recent_message#) tags
			if (output.Contains("#Most_recent_message#") || recentMsgRegexMatches)
			{
				if (notificationType == NotificationType.CommentAdded)
				{
					// For a new comment, the event text itself is the most recent message and
					// replaces any cached value.
					_mostRecentComment = whatHappened;
				}

				// Query only when the most recent comment is still unknown, or when the recent
				// list is needed and has not been built yet.
				if (_mostRecentComment == null || (_recentComments == null && recentMsgRegexMatches))
				{
					var num = recentMsgMatch.Groups[1].Value;
					if (num.Length == 0)
					{
						// No digits in the tag, e.g. "#Recent_messages#", means the last 5
						// comments.
						num = "5";
					}

					//assume we didn't actually hit the DB and not found recent messages
					_mostRecentComment ??= "";

					var sb = new StringBuilder();

					var sql = @"SELECT TOP (@num) hdComments.CommentID, hdComments.CommentDate, hdComments.Body, hdUsers.UserName, hdUsers.FirstName, hdUsers.LastName, hdComments.ForTechsOnly
							FROM      hdComments WITH(NOLOCK) LEFT OUTER JOIN
							hdUsers ON hdComments.UserID = hdUsers.UserID
							WHERE     hdComments.IssueID=@IssueID
							" + (includeTechsonlyComments ? "" : "AND (hdComments.ForTechsOnly=0)") + @"
							AND (hdComments.IsSystem=0)
							ORDER BY hdComments.CommentID DESC";
					using (SqlConnection conn = DBUtils.GetNewOpenConnection())
					using (var reader = conn.ExecuteReader(sql, new { IssueID = _ticket.TicketID, num = StringUtils.IntParseFast(num) }))
					{
						var addBr = true;
						string from = LangStringsUtils.Get(LangStrings.ResourceManager, "From", _ticket.InstanceID);
						while (reader.Read())
						{
							// The author name is HTML-encoded, but the comment body is appended as
							// stored.
							sb.Append("<comment>")
								.Append($"<span style='font-size:8pt'><span style='color:grey'>{from}:</span> <b>")
								.Append(WebUtility.HtmlEncode(UserUtils.GetUserFullName(reader["UserName"].ToString(), reader["FirstName"].ToString(), reader["LastName"].ToString())))
								.Append("</b><br><span style='color:grey'>")
								.Append(Convert.ToDateTime(reader["CommentDate"]).ToString(_instanceSettings.GetCulture()))
								.Append("</span>")
								.Append(((reader["ForTechsOnly"] as bool?) == true).Then("<i style='color:#5c9ec4'>for techs</i>"))
								.Append("</span><hr>")
								.Append(reader["Body"].ToString())
								.Append("</comment>");

							// Only the first row, which is the newest because of the DESC order,
							// reaches this block.
							if (addBr)
							{
								addBr = false;
								if (string.IsNullOrEmpty(_mostRecentComment))
								{
									_mostRecentComment = sb.ToString();
								}

								// The raw template is checked rather than output. If the new
								// comment already appears through #Most_recent_message# or
								// #What_Happened#, it is dropped from the recent list so it is not
								// shown twice.
								if (notificationType == NotificationType.CommentAdded && emailTemplate != null)
								{
									if (emailTemplate.IndexOf("#Most_recent_message#", StringComparison.Ordinal) > -1 || emailTemplate.IndexOf("#What_Happened#", StringComparison.Ordinal) > -1)
									{
										sb.Clear();
										continue;
									}
								}
							}

							// The separator is added after every comment that stays in the list,
							// including the last one.
							sb.Append("<br>");
						}

						_recentComments = sb.ToString();
						reader.Close();
					}
				}

				output = output.Replace("#Most_recent_message#", _mostRecentComment);
				if (recentMsgRegexMatches)
				{
					// Only the first "#NRecent_messages#" variant found is expanded. Any other
					// variant with a different count stays in the output, e.g.
					// "#3Recent_messages#" next to "#10Recent_messages#".
					output = output.Replace(recentMsgMatch.Value, _recentComments);
				}
			}

			//add suggested KB articles
			//activate by adding #Suggested_KB_articles# to the template
			if (output.IndexOf("#Suggested_KB_articles#", StringComparison.Ordinal) > -1)
			{
				// Cached, so repeated calls for other recipients do not reload suggestions.
				_kbSuggestions ??= KBUtils.GetSimilarFromKBCache(_ticket.TicketID, 0, false, _ticket.InstanceID);

				if (_kbSuggestions.Count > 0)
				{
					var kbText = LangStringsUtils.Get(LangStrings.ResourceManager, "SimilarArticles", _ticket.InstanceID) + ":<br>";
					foreach (var kb in _kbSuggestions)
					{
						kbText += $"<a href=\"{baseUrl}kb/View/{kb.ArticleId}\">{kb.Subject}</a><br>";
					}

					output = output.Replace("#Suggested_KB_articles#", kbText);
				}
				else
				{
					output = output.Replace("#Suggested_KB_articles#", "");
				}
			}

			//unsubscribe link
			output = output.Replace("#Unsubscribe#", $"<a href='{baseUrl}Ticket/Unsubscribe/{_ticket.TicketID}?h={CryptoUtils.SHA1Hash(_instanceSettings.AutoLoginSharedSecret + _ticket.TicketID.ToString())}' style='color:#888'>{LangStringsUtils.Get(LangStrings.ResourceManager, "Unsubscribe", _ticket.InstanceID)}</a>");

			// #What_Happened# is replaced last, so tag-like text inside the event description is
			// left as written.
			output = output.Replace("#What_Happened#", StringUtils.UnknownToHtml(whatHappened) + "<!--jbquote-->");

			return output;
		}

		/// <summary>
		/// Formats attachments to HTML links
		/// </summary>
		/// <returns>HTML List of file links</returns>
		private string FormatAllAttachmentsForEmail(NotificationType notificationType)
		{
			var attachments = Attachments.GetTicketAttachments(_ticket.TicketID, 0, true, false);
			if (attachments.Count > 0)
			{
				var sb = new StringBuilder();

				if (notificationType == NotificationType.CommentAdded)
				{
					//put the last comment's attachments to the top!
					var maxCommentId = attachments.Max(f => f.CommentID);

					// Max is safe here because the list is known to be non-empty. Attachments of
					// the highest CommentID come first, then a blank line, then the rest.
					foreach (var fileLink in attachments.Where(f => f.CommentID == maxCommentId))
					{
						sb.Append($"<i><a href='{fileLink.Url}'>{WebUtility.HtmlEncode(fileLink.FileName)}</a></i><br>");
					}

					sb.Append("<br>");

					//append all the other attachments
					attachments = attachments.Where(f => f.CommentID != maxCommentId).ToList();
				}

				foreach (var fileLink in attachments)
				{
					sb.Append($"<i><a href='{fileLink.Url}'>{WebUtility.HtmlEncode(fileLink.FileName)}</a></i><br>");
				}

				return sb.ToString();
			}

			return string.Empty;
		}

		/// <summary>
		/// Formats HTML links for recently added attachments
		/// </summary>
		/// <param name="recentAttachments">List of <see cref="FileAttachment"/> objects</param>
		/// <returns>HTML List of file links</returns>
		private static string FormatRecentAttachmentsForEmail(IEnumerable<FileAttachment> recentAttachments)
		{
			// Null or empty input gives an empty string.
			if (recentAttachments != null && recentAttachments.Any())
			{
				var sb = new StringBuilder();

				foreach (var attachment in recentAttachments)
				{
					sb.Append($"<a href=\"{attachment.Url}\">{WebUtility.HtmlEncode(attachment.FileName)}</a><br>");
				}

				return sb.ToString();
			}

			return string.Empty;
		}

		/// <summary>
		/// Formats the public custom fields as "Name: Value" lines
		/// </summary>
		/// <returns>HTML lines of custom fields</returns>
		private string GetPublicCustomFieldsForEmail()
		{
			string output = "";
			if (!_customFields.IsNullOrEmpty())
			{
				var sb = new StringBuilder();
				foreach (var f in _customFields)
				{
					// Admin-only and null entries are skipped.
					if (f != null && f.AccessType != AccessType.ForAdminsOnly)
					{
						sb.Append($"{WebUtility.HtmlEncode(f.FieldName)}: {WebUtility.HtmlEncode(f.Value?.ToString())}<br>");
					}
				}

				output = sb.ToString();
			}

			return output;
		}

		/// <summary>
		/// Gets "Name: Value" string or "Value" only if <paramref name="includeName"/> is false
		/// </summary>
		/// <param name="fieldId"></param>
		/// <param name="includeName"></param>
		/// <returns>"Name: Value" string or "Value" only if <paramref name="includeName"/> is false</returns>
		private string GetSingleCustomFieldForEmail(int fieldId, bool includeName = true)
		{
			string output = "";
			if (!_customFields.IsNullOrEmpty())
			{
				// A missing ID or an empty field list yields "", so the #CF_n# tag disappears.
				var field = _customFields.Where(f => f.FieldID == fieldId).FirstOrDefault();
				if (field != null)
				{
					string fieldValue;
					// Date fields use the short date pattern of the current culture.
					if (field.Type == CustomFieldType.Date && field.Value is DateTime dt)
					{
						//dates are formatted as short dates
						fieldValue = dt.ToString("d");
					}
					else
					{
						fieldValue = field.Value?.ToString();
					}

					output = includeName ? field.FieldName + ": " + fieldValue : fieldValue;
				}
			}

			return output;
		}

		/// <summary>
		/// Escapes angle brackets in plain-text values, the same way as the ticket subject
		/// </summary>
		private static string EscapeTags(string text)
		{
			// Null input stays null, which String.Replace treats as removing the tag.
			return text?.Replace("<", "&lt;")?.Replace(">", "&gt;");
		}

		/// <summary>
		/// CF_xxx
		/// </summary>
		[GeneratedRegex(@"#CF_(\d+?)#", RegexOptions.IgnoreCase)]
		public static partial Regex CFRegex();

		/// <summary>
		/// CF_Value_
		/// </summary>
		[GeneratedRegex(@"#CF_VALUE_(\d+?)#", RegexOptions.IgnoreCase)]
		public static partial Regex CFValueRegex();
	}
}
