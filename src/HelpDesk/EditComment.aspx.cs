/*
 * Lets a user edit or delete one comment on a ticket. Page_Load reads the comment and ticket IDs
 * from the query string and ends the response unless the ticket exists in the current instance and
 * the user may view it. It then calls GetComment, which loads the comment and sends anyone who is
 * neither an admin nor the comment's author back to the ticket. Page_Load runs before the button
 * handlers, so these checks also apply to every save or delete postback.
 */
using System;
using System.Data.SqlClient;
using System.Web.UI.WebControls;
using HelpDesk.BusinessLayer;
using Jitbit.Utils;

namespace HelpDesk
{
	/// <summary>
	/// Summary description for EditComment.
	/// </summary>
	public class EditComment : HDPage
	{
		private int _commentId;
		protected int _issueId;
		protected TextBox tbComment;
		protected CheckBox cbTechOnly;
		protected Button btnOK;
		protected Button btnDel;

		protected void Page_Load(object sender, EventArgs e)
		{
			ActiveMenuElement = MenuElements.Tickets;

			btnDel.Text = Resources.LangStrings.Delete;
			btnOK.Text = Resources.LangStrings.Save;
			cbTechOnly.Text = Resources.LangStrings.ForTechsOnly;

			// Both IDs must be present and numeric, because int.Parse throws otherwise.
			_commentId = int.Parse(Request.QueryString["CommentID"]);
			_issueId = int.Parse(Request.QueryString["IssueID"]);

			if (!TicketUtils.TicketExists(_issueId, Instance.CurrentInstanceID) || !TicketUtils.CheckTicketViewPermissionsForCurrentUserId(_issueId))
			{
				Response.Write("Access denied: you have no permissions to edit comments (to be able to edit a comment you have to be either an admin, a technician in this category, or one of the ticket's subscribers.");
				// Ending the response here means GetComment and any click handler never run for a
				// denied user.
				Response.End();
			}

			GetComment();
		}

		#region " Get and Update Existing Comment "
		// Gets the comment for edit
		private void GetComment()
		{
			bool userOwnsComment = false;
			cmd.CommandText = "SELECT Body, UserID, ForTechsOnly FROM hdComments WHERE CommentID=" + _commentId + " AND IssueID=" + _issueId;

			cn.Open();
			SqlDataReader dr = cmd.ExecuteReader();

			if (dr.Read())
			{
				// On a postback the form is left as posted, so btnOK_Click reads the user's edits
				// rather than the stored text.
				if (!IsPostBack)
				{
					tbComment.Text = VariousUtils.DecodeBbCodeImgs(dr["Body"].ToString(), null);
					cbTechOnly.Checked = Convert.ToBoolean(dr["ForTechsOnly"]);
				}
				// If no row matches both IDs, userOwnsComment stays false and a non-admin is
				// redirected.
				userOwnsComment = Convert.ToInt32(dr["UserID"]) == CurrentUserID;
			}
			dr.Close();
			cn.Close();

			if (!IsAdmin && !userOwnsComment)
			{
				RedirectBackToTicket();
			}
		}

		protected void btnOK_Click(object sender, EventArgs e)
		{
			// Cleanup comment string
			string editedComment = tbComment.Text.Trim();
			// Angle brackets are stored escaped, so "<b>" is saved as "&lt;b&gt;".
			editedComment = editedComment.Replace("<", "&lt;").Replace(">", "&gt;");

			// Update the comment
			TicketComments.UpdateCommentByID(_commentId, editedComment, cbTechOnly.Checked);

			RedirectBackToTicket();
		}

		protected void btnDel_Click(object sender, EventArgs e)
		{
			// Delete the comment
			TicketComments.DeleteCommentByID(_commentId, _issueId);

			RedirectBackToTicket();
		}

		// Redirect back to ticket
		private void RedirectBackToTicket()
		{
            Response.Redirect("Ticket/" + _issueId);
		}
		#endregion
	}
}
