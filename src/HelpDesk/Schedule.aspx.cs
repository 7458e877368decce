/*
 * Shows and edits the recurrence schedule of a ticket. The schedule record is looked up on every
 * request, because both the visibility of the controls and the delete handler need it, while the
 * form is filled from it only on first load. Saving and deleting both redirect back to the ticket
 * page.
 */
using System;
using System.Data.SqlClient;
using System.Web.UI.WebControls;
using System.Collections.Generic;
using HelpDesk.BusinessLayer;

namespace HelpDesk
{
	/// <summary>
	/// Summary description for Schedule.
	/// </summary>
	public class TicketSchedule : HDPage
	{
		protected int _ticketId;
		Dictionary<string, object> _originalTicketInfo;

		protected Label lblScheduled;
		protected Label lblNotScheduled;
		protected DropDownList ddlRepeatType;
		protected TextBox tbDateFrom;
		protected CheckBox cbReopen;
		protected Button btnSave;
		protected Button btnDelete;
		protected System.Web.UI.HtmlControls.HtmlAnchor lnkOriginal;

		protected void Page_Load(object sender, System.EventArgs e)
		{
			ActiveMenuElement = MenuElements.Tickets;

			// A missing or non-numeric TicketID throws here.
			_ticketId = int.Parse(Request.QueryString["TicketID"]);
			
			//check if ticket is already scheduled
			_originalTicketInfo = TicketScheduler.GetScheduledTicketOriginal(_ticketId);
			
			lblScheduled.Visible = _originalTicketInfo != null;//we found scheduled ticket above
            
			btnDelete.Visible = _originalTicketInfo != null;		
			
			lblNotScheduled.Visible = !lblScheduled.Visible;
			
			// A schedule whose IssueID differs from this ticket means this ticket is a copy, so a
			// link to the original is shown.
			lnkOriginal.Visible = _originalTicketInfo != null && ((int)_originalTicketInfo["IssueID"] != _ticketId); //we are inside a copy, not the original

			if (!IsPostBack)
			{
				//fill calendar

				if (_originalTicketInfo != null)//we found scheduled ticket above
				{
					lnkOriginal.HRef = "Ticket/" + _originalTicketInfo["IssueID"];
					ddlRepeatType.SelectedValue = _originalTicketInfo["FreqType"].ToString();
					// The yyyy-MM-dd text is read back by DateTime.Parse on save.
					tbDateFrom.Text = ((DateTime)_originalTicketInfo["FirstRecurrenceDate"]).ToString("yyyy-MM-dd");
					this.cbReopen.Checked = (bool) _originalTicketInfo["ReopenOriginal"];
				}
				else
				{
                    this.tbDateFrom.Text = DateTime.Now.ToString("yyyy-MM-dd");
				}
			}
		}

		protected void btnSave_Click(object sender, System.EventArgs e)
		{
			TicketScheduler.AddOrUpdateScheduledTicket(Jitbit.Utils.Instance.CurrentInstanceID, _ticketId, DateTime.Parse(tbDateFrom.Text), (TicketSchedulePeriod)int.Parse(ddlRepeatType.SelectedValue), this.cbReopen.Checked);
			Response.Redirect("Ticket/" + _ticketId);
		}

		protected void btnDelete_Click(object sender, EventArgs e)
		{
			// The schedule removed is the original's, so deleting from a copy removes the original
			// ticket's schedule.
			if (_originalTicketInfo != null)
				TicketScheduler.DeleteSchedule(Convert.ToInt32(_originalTicketInfo["IssueID"]));
			
			Response.Redirect("Ticket/" + _ticketId);
		}
	}
}
