/*
 * Lists the mail servers in Settings.This.MailServers in a DataGrid and lets an admin edit, add,
 * delete and test them. A grid row's index doubles as the index into that in-memory list, and each
 * change is saved to the database, applied to the list and followed by a rebind. Category
 * drop-downs bind to a categories table loaded once per page object. In multi-instance mode,
 * creating the header row sets a flag that makes the next ItemCreated call insert an unbound row
 * for the built-in mailbox.
 */
using System;
using System.Data;
using System.Web.UI.WebControls;

//for UI service
using System.Web.UI;
using System.Data.SqlClient;
using Jitbit.Utils;
using Limilabs.Mail;
using System.Collections.Generic;
using HelpDesk.BusinessLayer;

namespace HelpDesk
{
	/// <summary>
	/// This class defines the webpage to add pop servers settings
	/// The fields used on webpage are
	///		HostName
	///		Port
	///		Login
	///		Password
	///		UseSSL, checkBox
	///	The methods used in thsi page
	///		btnTest_Click, tests the connection to the given server
	///		btnAdd_Click, tests the connection to the given server,
	///			Inserts the data into the sql database and adds a row
	///			to the grid
	///		grid ItemCommandClick, Methods to delete & edit ac settings
	/// </summary>
	public class AdminPOPServers : HDAdminPage
	{
		/// <summary>
		/// Filled on the first CategoriesTable read and reused for the rest of this page object's
		/// life.
		/// </summary>
		DataTable _catTable;
		/// <summary>
		/// Set when a header row is created in multi-instance mode and cleared by the next
		/// ItemCreated call, which adds the built-in mailbox row.
		/// </summary>
		bool _flag;

		protected Label Label1;
		protected ScriptManager ScriptManager1;
		protected UpdatePanel UpdatePanel1;
		protected DataGrid gridServers;
		protected UpdatePanel UpdatePanel2;
		protected RadioButton rbPOP3;
		protected RadioButton rbIMAP;
		protected CheckBox cbUseSSL;
		protected RequiredFieldValidator RequiredFieldValidator1;
		protected TextBox tbHostName;
		protected RequiredFieldValidator RequiredFieldValidator2;
		protected RegularExpressionValidator RegularExpressionValidator1;
		protected TextBox tbPort;
		protected RequiredFieldValidator RequiredFieldValidator3;
		protected TextBox tbLogin;
		protected RequiredFieldValidator RequiredFieldValidator4;
		protected TextBox tbPassword;
		protected System.Web.UI.HtmlControls.HtmlGenericControl divTestEmail;
		protected GroupedDropDownList ddlNewTicketCategory;
		protected HiddenField hdnFetch;
		protected Button btnTest;
		protected Button btnAdd;
		protected UpdateProgress UpdateProgress1;


		protected void Page_Load(object sender, EventArgs e)
		{
			if (!IsPostBack)
			{
				BindServers();
				BindCategories();
			}
		}

		private void BindServers()
		{
			List<MailServerSettings> servers = Settings.This.MailServers;
			
			gridServers.DataSource = servers;
			gridServers.DataBind();
			// An empty grid is hidden except in multi-instance mode, where the built-in mailbox
			// row still needs it.
			gridServers.Visible = this.gridServers.Items.Count > 0 || Jitbit.Utils.Instance.IsMultiInstanceApp;
		}

		private void BindCategories()
		{
			ddlNewTicketCategory.DataSource = CategoriesTable;
			ddlNewTicketCategory.DataBind();
		}

		protected void gridServers_EditCommand(object source, DataGridCommandEventArgs e)
		{
			gridServers.EditItemIndex = e.Item.ItemIndex;	
			BindServers();
		}

		protected void gridServers_CancelCommand(object source, DataGridCommandEventArgs e)
		{
			gridServers.EditItemIndex = -1;
			BindServers();
		}


		protected DataTable CategoriesTable
		{
			get
			{
				if (_catTable == null)
				{
						_catTable = new DataTable();
						// The leading row with a NULL CategoryID and empty name gives the
						// drop-downs a blank choice, whose empty value the add and update handlers
						// store as no category.
						cmd.CommandText = @"SELECT NULL AS CategoryID, '' AS Name, '' as Section
											UNION
												SELECT hdCategories.CategoryID, hdCategories.Name as Name, hdSections.Name as Section
												FROM hdCategories
												LEFT JOIN hdSections ON hdCategories.SectionID=hdSections.SectionID
												WHERE hdCategories.InstanceID=" + Jitbit.Utils.Instance.CurrentInstanceID + @"
												ORDER BY Name";

					cn.Open();
					SqlDataReader r = cmd.ExecuteReader();
					_catTable.Load(r);
					cn.Close();
				}
				
				return _catTable;
			}
		}

		protected string GetCategoryNameById(object categoryId)
		{
			// A missing category, such as a null NewTicketsCategoryID, yields null without
			// touching the table.
			if (categoryId == null || categoryId.ToString() == "") return null;

			//then
			DataRow[] rows = CategoriesTable.Select("CategoryID=" + categoryId);

			// Column 1 is Name, so CategoryID 5 matching a row (5, "Sales", ...) returns "Sales".
			if (rows.Length != 0)
				return rows[0][1].ToString();

			return null;

		}

		protected void gridServers_UpdateCommand(object source, DataGridCommandEventArgs e)
		{
			TextBox tbHostName = (TextBox)e.Item.Cells[0].Controls[0];
			TextBox tbPort = (TextBox)e.Item.Cells[1].FindControl("tbPort");
			TextBox tbLogin = (TextBox)e.Item.Cells[2].Controls[0];
			TextBox tbPassword = (TextBox)e.Item.Cells[3].FindControl("tbPassword");
			CheckBox cbUseSSL = (CheckBox)e.Item.Cells[4].FindControl("cbUseSSLEdit");
			CheckBox cbEnabled = (CheckBox)e.Item.Cells[4].FindControl("cbEnabledEdit");
			DropDownList ddlCategories = (DropDownList)e.Item.FindControl("ddlCategoriesEdit");
			DropDownList ddlImapMarkSeenNotDelete = (DropDownList)e.Item.FindControl("ddlImapMarkSeenNotDelete");
			CheckBox cbIsImap=(CheckBox)e.Item.FindControl("cbIsImapEdit");

			// EditItemIndex is used as the list index, which requires the grid rows to be in the
			// same order as Settings.This.MailServers.
			MailServerSettings s = Settings.This.MailServers[gridServers.EditItemIndex];
			s.HostName = tbHostName.Text;
			// A port that is not a number throws FormatException here, before anything is saved.
			s.Port = int.Parse(tbPort.Text);
			s.Login = tbLogin.Text;
			s.Password = tbPassword.Text;
			s.UseSSL = cbUseSSL.Checked;
			// An empty selection (the blank row) stores null; otherwise the selected id is parsed.
			s.NewTicketsCategoryID = ddlCategories.SelectedValue == "" ? (int?)null : int.Parse(ddlCategories.SelectedValue);
			s.IsImap = cbIsImap.Checked;
			s.Disabled = !cbEnabled.Checked;
			s.ImapMarkSeenNotDelete = ddlImapMarkSeenNotDelete.SelectedValue=="1";

			s.SaveToDB();

			gridServers.EditItemIndex = -1;
			BindServers();
		}

		protected void btnAdd_Click(object sender, EventArgs e)
		{
			// IsImap comes from the IMAP radio button; a non-numeric port or category throws
			// before anything is saved.
			MailServerSettings s = new MailServerSettings(null, tbHostName.Text, int.Parse(tbPort.Text), tbLogin.Text, tbPassword.Text, cbUseSSL.Checked, Jitbit.Utils.Instance.CurrentInstanceID, ddlNewTicketCategory.SelectedValue == "" ? (int?)null : int.Parse(ddlNewTicketCategory.SelectedValue), rbIMAP.Checked, false, false);
			s.SaveToDB();

			// Appending after the save keeps the in-memory list, and so the grid indexes, in step
			// with the database without reloading.
			Settings.This.MailServers.Add(s);

			BindServers();
		}

		protected void btnTest_Click(object sender, EventArgs e)
		{
			divTestEmail.Visible = true;

			try
			{
				int mailCount = 0;

			    if (this.rbIMAP.Checked)
					mailCount = EmailProcessingHelpers.TestImap(tbHostName.Text, int.Parse(tbPort.Text), tbLogin.Text, tbPassword.Text, cbUseSSL.Checked);
				else
                    mailCount = EmailProcessingHelpers.TestPop3(tbHostName.Text, int.Parse(tbPort.Text), tbLogin.Text, tbPassword.Text, cbUseSSL.Checked);
				
				// When the hidden field is "true", the fetched messages are processed into
				// tickets, each with the selected category or, when none is chosen, the
				// MailCheckerNewIssuesCategoryID setting.
				if (hdnFetch.Value=="true")
				{

					//send messages futrher down the pipe

                    ServerType currentServerType = this.rbIMAP.Checked ? ServerType.IMap : ServerType.Pop3;

					List<IMail> messages = EmailProcessingHelpers.GetNext5Emails(currentServerType, tbHostName.Text, Convert.ToInt32(tbPort.Text), cbUseSSL.Checked, tbLogin.Text, tbPassword.Text, true,false);
					int fetches = 0;

                    foreach (IMail email in messages)
                    {
                        MailChecker.ProcessEmailObject(email, Jitbit.Utils.Instance.CurrentInstanceID, tbLogin.Text,
                            string.IsNullOrEmpty(ddlNewTicketCategory.SelectedValue)
                                ? Settings.This.MailCheckerNewIssuesCategoryID
                                : Convert.ToInt32(ddlNewTicketCategory.SelectedValue));

                        fetches += 1;
                    }

					// The count reported is the number of messages processed, not the inbox count
					// from the connection test.
					divTestEmail.InnerHtml = string.Format("Successfully fetched <u><b>{0}" + "</b></u> emails from <u><b>{1}" + "</b></u>", fetches, tbLogin.Text);


				}
				else
				{
					divTestEmail.InnerHtml = string.Format("Successfully connected to <u><b>{0}" + "</b></u> as <u><b>{1}" + "</b></u>, {2} messages in 'inbox'", tbHostName.Text, tbLogin.Text, mailCount);
				}

				divTestEmail.Attributes["class"] = "success";
			}
			catch (Exception ex)
			{
				// Any exception, including a bad port number, lands here and shows its message.
				divTestEmail.InnerHtml = "<b>Error connecting to server</b>:<br><br>";
				divTestEmail.InnerHtml += ex.Message;
				divTestEmail.Attributes["class"] = "error";
			}

			// The entered password is written back as the box's value attribute so it appears
			// filled in after this postback.
			tbPassword.Attributes["value"] = tbPassword.Text;
		}

		protected void gridServers_ItemCommand(object source, DataGridCommandEventArgs e)
		{
			if (e.CommandName == "Delete")
			{
				// The entry is deleted from the database before RemoveAt, since RemoveAt shifts
				// later entries and the index would then name a different server.
				Settings.This.MailServers[e.Item.ItemIndex].DeleteFromDB(cmd);
				Settings.This.MailServers.RemoveAt(e.Item.ItemIndex);
				BindServers();
			}
		}

		protected void gridServers_ItemDataBound(object sender, DataGridItemEventArgs e)
		{
			//select the proper values in ddl caegories
			MailServerSettings s = (MailServerSettings)e.Item.DataItem;

			// Only the row in edit mode has the category drop-down; a null NewTicketsCategoryID
			// turns into "", which selects the blank category row.
			if (e.Item.ItemType == ListItemType.EditItem)
			{
				DropDownList ddlCategories = (DropDownList)e.Item.FindControl("ddlCategoriesEdit");
				MailServerSettings settings=s as MailServerSettings;
				ddlCategories.DataBind();
				ddlCategories.SelectedValue = settings.NewTicketsCategoryID.ToString();
			}
		}

		/// <summary>
		/// This is a super-hack code to create an orphened row in gridServers
		/// To create a place holder for the built-in POP-server for SasS customers
		/// </summary>
		protected void gridServers_ItemCreated(object sender, DataGridItemEventArgs e)
		{
			if (_flag)
			{
				_flag = false;
				TableCell tc = new TableCell();
				tc.Text = Jitbit.Utils.Instance.CurrentInstanceName + ".helpdesk.example";
				TableCell tc2 = new TableCell();
				tc2.Text = "n/a";
				TableCell tc3 = new TableCell();
				// The first two cells take one column each and the third spans the rest; a grid
				// with 7 cells gets a span of 5.
				tc3.ColumnSpan = e.Item.Cells.Count - 2;
				tc3.Text = "This is a built-in mailbox. Emails sent to <a href='mailto:support@" + Jitbit.Utils.Instance.CurrentInstanceName + ".helpdesk.example'>support@" + Jitbit.Utils.Instance.CurrentInstanceName + ".helpdesk.example</a> will be converted into tickets instantly";
				tc3.CssClass = "grey";				
				tc3.HorizontalAlign = HorizontalAlign.Right;

				// This row is added straight to the grid's inner table rather than created through
				// binding, so it has no entry in Settings.This.MailServers.
				DataGridItem tr = new DataGridItem(e.Item.ItemIndex + 1, 0, ListItemType.Item);
				tr.Controls.Add(tc);
				tr.Controls.Add(tc2);
				tr.Controls.Add(tc3);
				((System.Web.UI.WebControls.Table)((DataGrid)sender).Controls[0]).Rows.Add(tr);
			
			}
			if (Jitbit.Utils.Instance.IsMultiInstanceApp)
			{
				// The flag is set after the check above, so the header row itself gets nothing and
				// the next created item triggers the insert.
				if (e.Item.ItemType == ListItemType.Header)
				
					_flag = true;				
			}
		}
	}
}
