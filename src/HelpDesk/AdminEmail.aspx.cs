/*
 * Admin email-settings page. On first load it binds the category drop-down and copies stored
 * values from the shared BusinessLayer.Settings.This object into the form; Save writes most of the
 * form back, persists it, then starts the mail checker. The template boxes and the
 * unregistered-users checkbox are disabled on every request, and instance ID 0 unchecks and hides
 * the default-SMTP option. The test button puts form values into the same settings object for one
 * send and restores ten stored values in a finally block. PreRender sets the password box's value
 * attribute so it stays filled after postbacks.
 */
namespace HelpDesk
{
	using System;
	using System.Data;
	using System.Data.SqlClient;
	using System.Web;
	using System.Web.SessionState;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using System.Net.Mail;
	using Jitbit;

	/// <summary>
	/// Inherits from HDAdminPage, which supplies the cn connection and cmd command that
	/// BindCategories uses.
	/// </summary>
	public class AdminEmail : HDAdminPage
    {

		/// <summary>
		/// Each protected control field is filled by ASP.NET from the markup control with the same
		/// ID, so renaming one requires renaming its markup ID.
		/// </summary>
		protected System.Web.UI.WebControls.Button btnSaveTop;
		protected System.Web.UI.WebControls.CheckBox cbEnableTicketConfirmationNotification;
		protected System.Web.UI.WebControls.Label lblIcomingPrompt;
		protected System.Web.UI.WebControls.Label lblIncomingHandler;
		protected System.Web.UI.WebControls.Label Label1;
		/// <summary>
		/// Hidden until a test send, then shows the progress text and the result in green or red.
		/// </summary>
		protected System.Web.UI.HtmlControls.HtmlGenericControl divTestEmail;
		protected System.Web.UI.WebControls.Label lblDefCat;
		protected GroupedDropDownList ddlCat;
		protected System.Web.UI.WebControls.Label lblNoteCheckEmailApi;
		protected System.Web.UI.WebControls.Label Label5;
		protected System.Web.UI.WebControls.Label Label2;
		protected System.Web.UI.WebControls.Label lblFrom;
		protected System.Web.UI.WebControls.Label lblUseFromNameForUserOrigMsgs;
		protected System.Web.UI.WebControls.Label lblUseFromNameForUserOrigMsgs2;
		protected System.Web.UI.WebControls.Label lblReplyTo;
		protected System.Web.UI.WebControls.Label lblReplyToNote;
		protected System.Web.UI.WebControls.CheckBox cbMailCheckerAllowUnregisteredUsers;
		protected System.Web.UI.WebControls.CheckBox cbAddCC;
		protected System.Web.UI.WebControls.CheckBox cbExtractOriginalSenderFromFwd;
		protected System.Web.UI.WebControls.CheckBox cbEmail;
		protected System.Web.UI.HtmlControls.HtmlGenericControl divDefaultSMTP;
		protected System.Web.UI.WebControls.Label lblSMTPServer;
		protected System.Web.UI.WebControls.Label lblSMTPPort;
		protected System.Web.UI.WebControls.CheckBox cbSmtpAuth;
		protected System.Web.UI.WebControls.Label lblSMTPUser;
		protected System.Web.UI.WebControls.Label lblSMTPPassword;
		protected System.Web.UI.WebControls.CheckBox cbSMTPUseSSL;
		/// <summary>
		/// Its value is the single recipient address used by btnTestSMTP_Click.
		/// </summary>
		protected System.Web.UI.WebControls.HiddenField hiddenTestEmail;
		protected System.Web.UI.WebControls.Label lblEmailTemplate;
		protected System.Web.UI.WebControls.Label lblNewTicketHeader;
		protected System.Web.UI.WebControls.Label lblNewTicketHeaderNote;
		protected System.Web.UI.WebControls.TextBox tbNewIssueEmailSubject;
		protected System.Web.UI.WebControls.Label Label6;
		protected System.Web.UI.WebControls.TextBox tbNewIssueEmailTemplate;
		protected System.Web.UI.WebControls.Label lblTicketUpdatedHeader;
		protected System.Web.UI.WebControls.Label lblTicketUpdatedHeaderNote;
		protected System.Web.UI.WebControls.Label Label3;
		protected System.Web.UI.WebControls.TextBox tbEmailSubjectTemplate;
		protected System.Web.UI.WebControls.Label Label4;
		protected System.Web.UI.WebControls.TextBox tbEmailTemplate;
		protected System.Web.UI.WebControls.CheckBox cbEnableCloseNotification;
		protected System.Web.UI.WebControls.Label lblTicketClosedHeader;
		protected System.Web.UI.WebControls.Label lblTicketClosedNote;
		protected System.Web.UI.WebControls.TextBox tbClosedSubj;
		protected System.Web.UI.WebControls.TextBox tbClosedBody;
		protected System.Web.UI.WebControls.CheckBox cbSendAdminEmailOnNewIssue;
		protected System.Web.UI.WebControls.CheckBox cbSendTechniciansEmailOnNewIssue;
		protected System.Web.UI.WebControls.CheckBox cbNotifyAllTechsOnReply;
		protected System.Web.UI.WebControls.CheckBox cbEmailOtherTechsOnTakeover;
		protected System.Web.UI.WebControls.CheckBox cbSendTechEmailOnKBUpdate;
		protected System.Web.UI.WebControls.Label lblTicketConfirmationHeader;
		protected System.Web.UI.WebControls.Label lblTicketConfirmationHeaderNote;
		protected System.Web.UI.WebControls.TextBox tbNewIssueConfirmSubj;
		protected System.Web.UI.WebControls.Label Label7;
		protected System.Web.UI.WebControls.TextBox tbNewIssueConfirmBody;
		protected System.Web.UI.WebControls.CheckBox cbAttachmentsInNotifications;
		protected System.Web.UI.WebControls.CheckBox cbEnableAutologinLinks;
		protected System.Web.UI.WebControls.Label lblUserWelcomeHeader;
		protected System.Web.UI.WebControls.Label lblUserWelcomeHeaderNote;
		protected System.Web.UI.WebControls.TextBox tbWelcomeSubj;
		protected System.Web.UI.WebControls.TextBox tbWelcomeBody;
		protected System.Web.UI.WebControls.Button btnResetTemplate;
		protected System.Web.UI.WebControls.Label lblFromName;
		protected System.Web.UI.WebControls.TextBox tbFromName;
		protected System.Web.UI.WebControls.Label lblFromNameNote;
		protected System.Web.UI.WebControls.CheckBox cbUseFromNameForUserOrigMsgs;
		protected System.Web.UI.WebControls.CheckBox cbUseDefaultSMTP;
		protected System.Web.UI.WebControls.TextBox tbSMTPServer;
		protected System.Web.UI.WebControls.TextBox tbSMTPPort;
		protected System.Web.UI.WebControls.TextBox tbSMTPUser;
		protected System.Web.UI.WebControls.TextBox tbSMTPPsw;
		protected System.Web.UI.WebControls.Button btnTestSMTP;
		protected System.Web.UI.WebControls.TextBox tbFrom;
		protected System.Web.UI.WebControls.TextBox tbReplyTo;
		protected System.Web.UI.WebControls.Button btnSaveBottom;

		protected void Page_Load(object sender, System.EventArgs e)
		{

			// Runs on every request, postbacks included, so the notice and disabled state are
			// always applied; btnSave_Click never reads these template boxes, so their stored
			// values are not changed from this form.
			lblEmailTemplate.Text += " (disabled in demo)";

			tbEmailSubjectTemplate.Enabled = false;
			tbEmailSubjectTemplate.CssClass += " disabledTrial";

			tbEmailTemplate.Enabled = false;
			tbEmailTemplate.CssClass += " disabledTrial";

			tbNewIssueEmailSubject.Enabled = false;
			tbNewIssueEmailSubject.CssClass += " disabledTrial";

			tbNewIssueEmailTemplate.Enabled = false;
			tbNewIssueEmailTemplate.CssClass += " disabledTrial";

			tbClosedSubj.Enabled = false;
			tbClosedSubj.CssClass += " disabledTrial";

			tbClosedBody.Enabled = false;
			tbClosedBody.CssClass += " disabledTrial";

			tbNewIssueConfirmSubj.Enabled = false;
			tbNewIssueConfirmSubj.CssClass += " disabledTrial";

			tbNewIssueConfirmBody.Enabled = false;
			tbNewIssueConfirmBody.CssClass += " disabledTrial";

			tbWelcomeSubj.Enabled = false;
			tbWelcomeSubj.CssClass += " disabledTrial";

			tbWelcomeBody.Enabled = false;
			tbWelcomeBody.CssClass += " disabledTrial";

			cbMailCheckerAllowUnregisteredUsers.Enabled = false;
			cbMailCheckerAllowUnregisteredUsers.CssClass += " disabledTrial";

			//disable def smtp for non-cloud
			if (Utils.Instance.CurrentInstanceID == 0)
			{
				// Page_Load runs after posted values are loaded and before click handlers, so both
				// save and test see this box unchecked for instance 0 even if the browser posts it
				// checked.
				cbUseDefaultSMTP.Checked = false;
				divDefaultSMTP.Attributes.Add("style", "display:none");
			}

			// Filling only on first load keeps posted values intact for the click handlers;
			// BindCategories must come first so FillControls can select the stored category among
			// the bound items.
			if (!IsPostBack)
			{

				FixMaxLengthAttribute(tbClosedBody);
				FixMaxLengthAttribute(tbEmailTemplate);
				FixMaxLengthAttribute(tbNewIssueConfirmBody);
				FixMaxLengthAttribute(tbWelcomeBody);
				FixMaxLengthAttribute(tbNewIssueEmailTemplate);

				BindCategories();

				FillControls();

			}
		}

		/// <summary>
		/// Removes any existing maxlength attribute and writes the control's MaxLength property
		/// instead, so exactly one value is rendered.
		/// </summary>
		private static void FixMaxLengthAttribute(TextBox textbox)
		{
			//FCK editor add extra attributes which we don't want
			textbox.Attributes.Remove("maxlength");
			textbox.Attributes.Add("maxlength", textbox.MaxLength.ToString());

		}

		private void FillControls()
		{
			// Also called by btnResetTemplate_Click, so every control is overwritten from the
			// settings object, including unsaved edits in fields the reset does not touch.
			cbEmail.Checked = BusinessLayer.Settings.This.EmailNotificationsEnabled;

			cbSmtpAuth.Checked = BusinessLayer.Settings.This.SMTPAuth;

			// These defaults are assigned to the in-memory settings object only and are persisted
			// when a later save calls UpdateSettings.
			if (BusinessLayer.Settings.This.UseDefaultSmtp)
			{
				if (string.IsNullOrWhiteSpace(BusinessLayer.Settings.This.FromAddress))
				{
					BusinessLayer.Settings.This.FromAddress = "support@" + Utils.Instance.CurrentInstanceName + ".hosted-support.example";
				}
				if (string.IsNullOrWhiteSpace(BusinessLayer.Settings.This.ReplyToAddress))
				{
					BusinessLayer.Settings.This.ReplyToAddress = "support@" + Utils.Instance.CurrentInstanceName + ".hosted-support.example";
				}
			}

			tbFrom.Text = BusinessLayer.Settings.This.FromAddress;
			tbReplyTo.Text = BusinessLayer.Settings.This.ReplyToAddress;

			tbSMTPServer.Text = BusinessLayer.Settings.This.SMTPServer;
			tbSMTPUser.Text = BusinessLayer.Settings.This.SMTPUser;
			tbSMTPPsw.Text = BusinessLayer.Settings.This.SMTPPassword;
			tbSMTPPort.Text = BusinessLayer.Settings.This.SMTPPort.ToString();
			cbSMTPUseSSL.Checked = BusinessLayer.Settings.This.SMTPUseSSL;

			// Settings stored as negatives (DontAddCC, DisableClose, NoAttachments and similar)
			// are shown as positive checkboxes; btnSave_Click inverts them back, so both sides
			// must change together.
			cbAddCC.Checked = !BusinessLayer.Settings.This.DontAddCCToSubscribers;
			cbMailCheckerAllowUnregisteredUsers.Checked = BusinessLayer.Settings.This.MailCheckerAllowUnregisteredUsers;

			cbUseDefaultSMTP.Checked = BusinessLayer.Settings.This.UseDefaultSmtp;
			// If the assignment throws, for example when the stored category ID is not among the
			// bound rows, the error is ignored and the drop-down keeps its default selection.
			try
			{
				ddlCat.SelectedValue = BusinessLayer.Settings.This.MailCheckerNewIssuesCategoryID.ToString();
			}
			catch
			{ }

			tbEmailTemplate.Text = BusinessLayer.Settings.This.EmailTemplate;
			tbEmailSubjectTemplate.Text = BusinessLayer.Settings.This.EmailSubjectTemplate;

			cbSendTechniciansEmailOnNewIssue.Checked = BusinessLayer.Settings.This.SendTechniciansEmailOnNewIssue;
			cbSendAdminEmailOnNewIssue.Checked = BusinessLayer.Settings.This.SendAdminEmailOnNewIssue;

			tbFromName.Text = BusinessLayer.Settings.This.FromName;

			cbEnableCloseNotification.Checked = !BusinessLayer.Settings.This.DisableCloseNotification;
			cbEnableTicketConfirmationNotification.Checked = !BusinessLayer.Settings.This.DisableTicketConfirmationNotification;

			cbUseFromNameForUserOrigMsgs.Checked = BusinessLayer.Settings.This.UseFromNameForUserOriginatedMsgs;

			tbNewIssueEmailSubject.Text = BusinessLayer.Settings.This.NewIssueEmailSubject;
			tbNewIssueEmailTemplate.Text = BusinessLayer.Settings.This.NewIssueEmailTemplate;
			cbNotifyAllTechsOnReply.Checked = BusinessLayer.Settings.This.NotifyAllTechsOnReply;

			tbWelcomeBody.Text = BusinessLayer.Settings.This.WelcomeEmailBody;
			tbWelcomeSubj.Text = BusinessLayer.Settings.This.WelcomeEmailSubj;

			tbNewIssueConfirmBody.Text = BusinessLayer.Settings.This.NewIssueConfirmationBody;
			tbNewIssueConfirmSubj.Text = BusinessLayer.Settings.This.NewIssueConfirmationSubj;

			tbClosedBody.Text = BusinessLayer.Settings.This.ClosedTicketEmailTemplate;
			tbClosedSubj.Text = BusinessLayer.Settings.This.ClosedTicketEmailSubject;

			cbEmailOtherTechsOnTakeover.Checked = BusinessLayer.Settings.This.EmailOtherTechsOnTakeover;
			cbAttachmentsInNotifications.Checked = !BusinessLayer.Settings.This.NoAttachmentsInNotifications;
			cbEnableAutologinLinks.Checked = !BusinessLayer.Settings.This.DisableAutologinLinks;
			cbExtractOriginalSenderFromFwd.Checked = BusinessLayer.Settings.This.ExtractOriginalSenderFromFwd;
			cbSendTechEmailOnKBUpdate.Checked = BusinessLayer.Settings.This.SendTechEmailOnKBUpdate;
		}

		protected void btnSave_Click(object sender, System.EventArgs e)
		{
			// Stops the save when any validator on the page failed; nothing is written to the
			// settings object.
			if (!this.Page.IsValid)
				return;

			BusinessLayer.Settings.This.EmailNotificationsEnabled = cbEmail.Checked;
			try
			{
				// An empty or non-numeric selection makes Parse throw; the catch leaves the stored
				// category ID unchanged.
				BusinessLayer.Settings.This.MailCheckerNewIssuesCategoryID = Int32.Parse(ddlCat.SelectedValue);
			}
			catch
			{ }

			BusinessLayer.Settings.This.MailCheckerAllowUnregisteredUsers = cbMailCheckerAllowUnregisteredUsers.Checked;
			BusinessLayer.Settings.This.DontAddCCToSubscribers = !cbAddCC.Checked;

			// Example: instance 0 with the box checked gives true && false = false, so the custom
			// SMTP fields below are used; instance 5 with the box checked gives true and skips
			// them.
			BusinessLayer.Settings.This.UseDefaultSmtp = cbUseDefaultSMTP.Checked && Utils.Instance.CurrentInstanceID != 0/*disable def smtp for non-cloud */;

			// SMTP fields are written only when notifications are on and custom SMTP is used;
			// otherwise the previously stored server, user, password, port and SSL flag stay as
			// they were.
			if (cbEmail.Checked && !BusinessLayer.Settings.This.UseDefaultSmtp)
			{
				BusinessLayer.Settings.This.SMTPServer = tbSMTPServer.Text.Trim();
				BusinessLayer.Settings.This.SMTPAuth = cbSmtpAuth.Checked;
				BusinessLayer.Settings.This.SMTPUser = tbSMTPUser.Text.Trim();
				BusinessLayer.Settings.This.SMTPPassword = tbSMTPPsw.Text.Trim();
				// A blank or non-numeric port leaves the previously stored port in place.
				int smtpPort;
				if (Int32.TryParse(tbSMTPPort.Text, out smtpPort))
					BusinessLayer.Settings.This.SMTPPort = smtpPort;
				BusinessLayer.Settings.This.SMTPUseSSL = cbSMTPUseSSL.Checked;
			}

			// With notifications off, the sender and per-event options keep their stored values
			// rather than taking the form's values.
			if (cbEmail.Checked)
			{
				BusinessLayer.Settings.This.FromAddress = tbFrom.Text;
				BusinessLayer.Settings.This.SendTechniciansEmailOnNewIssue = cbSendTechniciansEmailOnNewIssue.Checked;
				BusinessLayer.Settings.This.SendAdminEmailOnNewIssue = cbSendAdminEmailOnNewIssue.Checked;
				BusinessLayer.Settings.This.ReplyToAddress = tbReplyTo.Text;
				BusinessLayer.Settings.This.FromName = tbFromName.Text;
				BusinessLayer.Settings.This.DisableCloseNotification = !cbEnableCloseNotification.Checked;
				BusinessLayer.Settings.This.DisableTicketConfirmationNotification = !cbEnableTicketConfirmationNotification.Checked;
				BusinessLayer.Settings.This.UseFromNameForUserOriginatedMsgs = cbUseFromNameForUserOrigMsgs.Checked;

				BusinessLayer.Settings.This.NotifyAllTechsOnReply = cbNotifyAllTechsOnReply.Checked;
				BusinessLayer.Settings.This.EmailOtherTechsOnTakeover = cbEmailOtherTechsOnTakeover.Checked;

				BusinessLayer.Settings.This.NoAttachmentsInNotifications = !cbAttachmentsInNotifications.Checked;
				BusinessLayer.Settings.This.DisableAutologinLinks = !cbEnableAutologinLinks.Checked;

				BusinessLayer.Settings.This.ExtractOriginalSenderFromFwd = cbExtractOriginalSenderFromFwd.Checked;
				BusinessLayer.Settings.This.SendTechEmailOnKBUpdate = cbSendTechEmailOnKBUpdate.Checked;
			}

			// Persists every change made above in one call; until then they exist only in the
			// shared in-memory settings object.
			BusinessLayer.Settings.This.UpdateSettings();

			// Called on every valid save, whether or not notifications are enabled, and after
			// UpdateSettings.
			BusinessLayer.MailChecker.StartMailChecker();
		}

		private void BindCategories()
		{
			// The LEFT JOIN keeps categories that have no section (Section is then null); rows are
			// ordered by section name, then category name, and filtered to the current instance.
			cmd.CommandText = @"SELECT hdCategories.Name, hdCategories.CategoryID, hdSections.Name as Section FROM hdCategories
				LEFT JOIN hdSections ON hdCategories.SectionID=hdSections.SectionID
				WHERE hdCategories.InstanceID=" + Utils.Instance.CurrentInstanceID + @"
				ORDER BY hdSections.Name, hdCategories.Name";
			// The reader is fully consumed by DataTable.Load, so the binding works from the table
			// and the reader and connection can be closed afterwards.
			cn.Open();
			var r = cmd.ExecuteReader();
			var dt = new DataTable();
			dt.Load(r);

			ddlCat.DataSource = dt;
			ddlCat.DataBind();

			r.Close();
			cn.Close();
		}

		//the password a test send used, which the password field keeps showing
		private string testPassword;

		/// <summary>
		/// Copies form values into the settings object so the test send uses them, and puts the
		/// stored values back after it. UpdateSettings is not called here.
		/// </summary>
		protected void btnTestSMTP_Click(object sender, System.EventArgs e)
		{
			// Read before any settings change so the recipient comes from the posted hidden field.
			var testAddr = hiddenTestEmail.Value;
			// Snapshot of the ten settings the test may change; the finally block assigns them
			// back in the same order, so adding a changed setting means adding it to both tuples.
			var storedSettings = (BusinessLayer.Settings.This.ReplyToAddress, BusinessLayer.Settings.This.FromName, BusinessLayer.Settings.This.UseDefaultSmtp, BusinessLayer.Settings.This.FromAddress,
				BusinessLayer.Settings.This.SMTPServer, BusinessLayer.Settings.This.SMTPAuth, BusinessLayer.Settings.This.SMTPUser, BusinessLayer.Settings.This.SMTPPassword,
				BusinessLayer.Settings.This.SMTPPort, BusinessLayer.Settings.This.SMTPUseSSL);

			//assign form values to settings to test
			BusinessLayer.Settings.This.ReplyToAddress = tbReplyTo.Text;
			// ReplyTo, FromName and UseDefaultSmtp are always taken from the form; the rest only
			// when custom SMTP is chosen.
			BusinessLayer.Settings.This.FromName = tbFromName.Text;
			// No instance check here; for instance 0 Page_Load has already unchecked this box.
			BusinessLayer.Settings.This.UseDefaultSmtp = cbUseDefaultSMTP.Checked;
			if (!cbUseDefaultSMTP.Checked)
			{
				BusinessLayer.Settings.This.FromAddress = tbFrom.Text;
				BusinessLayer.Settings.This.SMTPServer = tbSMTPServer.Text.Trim();
				BusinessLayer.Settings.This.SMTPAuth = cbSmtpAuth.Checked;
				BusinessLayer.Settings.This.SMTPUser = tbSMTPUser.Text.Trim();
				// The chained assignment also stores the password in testPassword so
				// Page_PreRender shows it rather than the restored stored password.
				BusinessLayer.Settings.This.SMTPPassword = testPassword = tbSMTPPsw.Text.Trim();
				int smtpPort;
				// A blank or non-numeric port leaves the stored port in effect for the test.
				if (int.TryParse(tbSMTPPort.Text, out smtpPort))
					BusinessLayer.Settings.This.SMTPPort = smtpPort;
				BusinessLayer.Settings.This.SMTPUseSSL = cbSMTPUseSSL.Checked;
			}

			// Recipient text is HTML-encoded before being placed in InnerHtml, since the value
			// comes from the posted form.
			divTestEmail.Visible = true;
			divTestEmail.InnerHtml = "Sending test email to '" + HttpUtility.HtmlEncode(testAddr) + "'...<br>";
			try
			{
				// Sends one message with "test" strings using the temporarily assigned settings;
				// any exception goes to the catch below.
				BusinessLayer.SendMail.Send(new string[] { testAddr }, "test", "test", BusinessLayer.Settings.This.FromName, Utils.Instance.CurrentInstanceID, false);

				divTestEmail.InnerHtml += "Email sent successfully!";
				divTestEmail.Style["color"] = "Green";
			}
			catch (Exception ex)
			{
				// ex.ToString includes the exception type, message and stack trace, HTML-encoded
				// before display.
				divTestEmail.InnerHtml += "<b>ERROR sending email</b>:<br><br>";
				divTestEmail.InnerHtml += HttpUtility.HtmlEncode(ex.ToString());
				divTestEmail.Style["color"] = "Red";
			}
			finally
			{
				(BusinessLayer.Settings.This.ReplyToAddress, BusinessLayer.Settings.This.FromName, BusinessLayer.Settings.This.UseDefaultSmtp, BusinessLayer.Settings.This.FromAddress,
					BusinessLayer.Settings.This.SMTPServer, BusinessLayer.Settings.This.SMTPAuth, BusinessLayer.Settings.This.SMTPUser, BusinessLayer.Settings.This.SMTPPassword,
					BusinessLayer.Settings.This.SMTPPort, BusinessLayer.Settings.This.SMTPUseSSL) = storedSettings;
			}
		}

		/// <summary>
		/// Runs after click handlers. The value attribute therefore holds whatever the settings
		/// contain at render time, or the password a test send used, so the password field is not
		/// emptied after a postback.
		/// </summary>
		protected void Page_PreRender(object sender, EventArgs e)
		{
			//protect smtp password (show asteriks)
			tbSMTPPsw.Attributes["value"] = testPassword ?? BusinessLayer.Settings.This.SMTPPassword;
		}

		/// <summary>
		/// Resets the stored templates, then refills every control from settings, discarding any
		/// unsaved edits on the form.
		/// </summary>
		protected void btnResetTemplate_Click(object sender, EventArgs e)
		{
			BusinessLayer.Settings.ResetEmailTemplatesToDefault();
			FillControls();
		}


	}
}
