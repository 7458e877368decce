/*
 * Holds one set of email subject and body templates for an InstanceID and CategoryID pair, written
 * as HTML with #...# placeholder tokens. A new object starts with built-in defaults from
 * ResetEmailTemplatesToDefault, which the generated reader mapper or a caller can then overwrite.
 * FixUrlBug rewrites link targets in the body templates so that the #URL# token stands alone.
 * SaveToDb writes every template column back, updating the matching row or inserting one when none
 * exists.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;
using Dapper;
using Jitbit.Utils;
using MapDataReader;

namespace HelpDesk.BusinessLayer
{
	/// <summary>
	/// Lets MapDataReader generate a mapper that fills these properties from data reader columns.
	/// </summary>
	[GenerateDataReaderMapper]
	public class EmailTemplates
	{
		public int InstanceID { get; set; }

		public string EmailTemplate { get; set; }

		/// <summary>
		/// Under model binding, an empty subject posted from a form stays an empty string instead
		/// of becoming null; the same attribute recurs on the other subject fields and on both
		/// bounce fields.
		/// </summary>
		[DisplayFormat(ConvertEmptyStringToNull = false)]
		public string EmailSubjectTemplate { get; set; }

		[DisplayFormat(ConvertEmptyStringToNull = false)]
		public string NewIssueEmailSubject { get; set; }

		public string NewIssueEmailTemplate { get; set; }

		public string WelcomeEmailBody { get; set; }

		[DisplayFormat(ConvertEmptyStringToNull = false)]
		public string WelcomeEmailSubj { get; set; }

		[DisplayFormat(ConvertEmptyStringToNull = false)]
		public string NewIssueConfirmationSubj { get; set; }
		public string NewIssueConfirmationBody { get; set; }
		/// <summary>
		/// Unlike the other templates, the two bounce fields start empty and
		/// ResetEmailTemplatesToDefault never sets them, so a reset keeps whatever they hold.
		/// </summary>
		[DisplayFormat(ConvertEmptyStringToNull = false)]
		public string UnregUserBounceBody { get; set; } = "";
		[DisplayFormat(ConvertEmptyStringToNull = false)]
		public string UnregUserBounceSubj { get; set; } = "";

		[DisplayFormat(ConvertEmptyStringToNull = false)]
		public string ClosedTicketEmailSubject { get; set; }

		public string ClosedTicketEmailTemplate { get; set; }

		/// <summary>
		/// Together with InstanceID, this selects the row that SaveToDb updates or inserts.
		/// </summary>
		public int CategoryID { get; set; }

		public EmailTemplates()
		{
			// The reset runs here, so an object already has usable templates before any property
			// is assigned.
			ResetEmailTemplatesToDefault();
		}

		/// <summary>
		/// Overwrites every template except the two bounce fields with the built-in defaults; it
		/// only changes this object and does not save.
		/// </summary>
		public void ResetEmailTemplatesToDefault()
		{
			EmailTemplate = "<!--html-->#What_Happened#<br><br>\r\n\r\n" +
			                "<a href='#URL#'>#URL#</a><br><br>\r\n\r\n" +
			                "#Recent_messages#<br><br>\r\n\r\n" +
			                "#Body#<br>\r\n" +
			                "<span style='color:#666;font-size:8px'>\r\n" +
			                "#Category# | #Status# | #Priority# priority<br><br>\r\n" +
			                "<i>NOTE: When replying to this email please leave the subject-line intact.</i></span>";

			EmailSubjectTemplate = "RE: #Subject#";

			NewIssueEmailTemplate = "<!--html--><span style='font-size:18px;color=#34383E'>New ticket: <b>#Subject#</b></span><br><br>\r\n\r\n" +
			                        "#Body#<br><br>\r\n\r\n" +
			                        "<a href='#URL#'>#URL#</a><br><br>\r\n\r\n" +
			                        "<span style='color:#666;font-size:8px'><i>NOTE: When replying to this email please leave the subject-line intact.</i></span>";

			NewIssueEmailSubject = "RE: #Subject#";


			// The closed-ticket body default is the same text as EmailTemplate.
			ClosedTicketEmailTemplate = "<!--html-->#What_Happened#<br><br>\r\n\r\n" +
			                            "<a href='#URL#'>#URL#</a><br><br>\r\n\r\n" +
			                            "#Recent_messages#<br><br>\r\n\r\n" +
			                            "#Body#<br>\r\n" +
			                            "<span style='color:#666;font-size:8px'>\r\n" +
			                            "#Category# | #Status# | #Priority# priority<br><br>\r\n" +
			                            "<i>NOTE: When replying to this email please leave the subject-line intact.</i></span>";

			ClosedTicketEmailSubject = "RE: #Subject#";

			WelcomeEmailSubj = "Welcome to Helpdesk!";
			WelcomeEmailBody = "<!--html-->Welcome to Helpdesk!<br><br>\r\n\r\nYour username: #username#<br><br>" +
			                   "\r\n\r\nLogin here: <a href='#URL#'>#URL#</a>";

			NewIssueConfirmationBody = "<!--html-->Thank you for submitting your ticket to our helpdesk. One of our support agents will get back to you with more information shortly.<br><br>\r\n\r\n" +
			                           "#Suggested_KB_articles#<br><br>\r\n\r\n" +
			                           "#Body#<br><br>\r\n\r\n" +
			                           "<a href='#URL#'>#URL#</a><br><br>\r\n\r\n" +
			                           "<span style='color:#666;font-size:8px'><i>NOTE: When replying to this email please leave the subject-line intact.</i></span>";

			NewIssueConfirmationSubj = "RE: #Subject#";
		}

		//fix bug: browsers are adding http to the link: <a href="http://#url#"> so we ar crearing botched links
		private static Regex _urlFixBBcode = new Regex(@"\[url=[^\]]+#url#\]", RegexOptions.IgnoreCase);
		/// <summary>
		/// Matches href=, an optional quote, at least one character that is not a quote or &gt;,
		/// then #url# in any case. A plain href='#URL#' has nothing before the token, so it is left
		/// alone.
		/// </summary>
		private static Regex _urlFixHtml = new Regex("href=[\"']?[^>\"']+#url#[\"']?", RegexOptions.IgnoreCase);

		public void FixUrlBug()
		{
			// Neither replacement produces text the other pattern matches, so the order of the two
			// passes does not change the result.
			EmailTemplate = _urlFixBBcode.Replace(EmailTemplate, "[url=#URL#]");
			EmailTemplate = _urlFixHtml.Replace(EmailTemplate, "href=\"#URL#\"");

			NewIssueEmailTemplate = _urlFixBBcode.Replace(NewIssueEmailTemplate, "[url=#URL#]");
			NewIssueEmailTemplate = _urlFixHtml.Replace(NewIssueEmailTemplate, "href=\"#URL#\"");

			ClosedTicketEmailTemplate = _urlFixBBcode.Replace(ClosedTicketEmailTemplate, "[url=#URL#]");
			ClosedTicketEmailTemplate = _urlFixHtml.Replace(ClosedTicketEmailTemplate, "href=\"#URL#\"");

			WelcomeEmailBody = _urlFixBBcode.Replace(WelcomeEmailBody, "[url=#URL#]");
			WelcomeEmailBody = _urlFixHtml.Replace(WelcomeEmailBody, "href=\"#URL#\"");

			NewIssueConfirmationBody = _urlFixBBcode.Replace(NewIssueConfirmationBody, "[url=#URL#]");
			NewIssueConfirmationBody = _urlFixHtml.Replace(NewIssueConfirmationBody, "href=\"#URL#\"");
		}

		/// <summary>
		/// Works as an upsert keyed by InstanceID and CategoryID: the UPDATE runs first, and the
		/// INSERT runs only when it changed no row. Dapper reads every @ parameter from this
		/// object's properties of the same name.
		/// </summary>
		public void SaveToDb()
		{
			using (var con = DBUtils.GetNewOpenConnection())
			{
				if (con.Execute(@"UPDATE EmailTemplates SET
					EmailTemplate = @EmailTemplate,
					EmailSubjectTemplate = @EmailSubjectTemplate,
					NewIssueEmailSubject = @NewIssueEmailSubject,
					NewIssueEmailTemplate = @NewIssueEmailTemplate,
					WelcomeEmailBody = @WelcomeEmailBody,
					WelcomeEmailSubj = @WelcomeEmailSubj,
					NewIssueConfirmationSubj = @NewIssueConfirmationSubj,
					NewIssueConfirmationBody = @NewIssueConfirmationBody,
					ClosedTicketEmailSubject = @ClosedTicketEmailSubject,
					ClosedTicketEmailTemplate = @ClosedTicketEmailTemplate,
					UnregUserBounceBody = @UnregUserBounceBody,
					UnregUserBounceSubj = @UnregUserBounceSubj
					WHERE InstanceID=@InstanceID AND CategoryID=@CategoryID", this) == 0)
				{
					// Reached when no row exists yet for this InstanceID and CategoryID; it stores
					// the same values the UPDATE would have written.
					con.Execute(@"INSERT INTO EmailTemplates
						(EmailTemplate, EmailSubjectTemplate, NewIssueEmailSubject, NewIssueEmailTemplate, WelcomeEmailBody, WelcomeEmailSubj, NewIssueConfirmationSubj, NewIssueConfirmationBody, ClosedTicketEmailSubject, ClosedTicketEmailTemplate, UnregUserBounceBody, UnregUserBounceSubj, InstanceID, CategoryID)
						VALUES
						(@EmailTemplate, @EmailSubjectTemplate, @NewIssueEmailSubject, @NewIssueEmailTemplate, @WelcomeEmailBody, @WelcomeEmailSubj, @NewIssueConfirmationSubj, @NewIssueConfirmationBody, @ClosedTicketEmailSubject, @ClosedTicketEmailTemplate, @UnregUserBounceBody, @UnregUserBounceSubj, @InstanceID, @CategoryID)", this);
				}
			}
		}

	}

}
