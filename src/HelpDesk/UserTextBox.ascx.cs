using System;
using System.Web;
using System.Web.UI.WebControls;
using Jitbit.Utils;
using HelpDesk.BusinessLayer;

namespace HelpDesk
{
	/// <summary>
	/// This control is used to select username(s) from a dropdown
	///	It has methods to get/set the userid based on the selected username
	///	And to get the text name property of the selected username
	/// </summary>
	public class UserTextBox : System.Web.UI.UserControl
	{
		protected TextBox tbUserName;
		protected HiddenField hiddenUserId;

		public Unit Width 
		{
			get
			{
				return tbUserName.Width;
			}

			set
			{
				tbUserName.Width = value;
			}
		}

		/// <summary>
		/// Rebuilt on every load because it embeds the client IDs and current settings.
		/// </summary>
		protected string Script
		{
			get;
			private set;
		}

		public string TextBoxClientID
		{
			get
			{
				return tbUserName.ClientID;
			}
		}

		public bool ShowTechsOnly
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the UserID of the selected user
		/// </summary>
		public int? UserID
		{
			get 
			{
				// Empty text means no user, even when the hidden field still holds an id.
				if (!String.IsNullOrEmpty(tbUserName.Text))
				{
                    // The hidden id is set on autocomplete select and cleared on typing, so a
                    // typed-but-not-selected name falls back to a lookup by name.
                    if (!string.IsNullOrEmpty(hiddenUserId.Value))
                    {
                        return int.Parse(hiddenUserId.Value);
                    }
                    return UserHelpers.GetUserIDByUsername(tbUserName.Text, Jitbit.Utils.Instance.CurrentInstanceID);
				}
				else
				{
					return null;
				}
			}	
			set 
			{
				// A null value leaves both the hidden id and the text empty.
				hiddenUserId.Value = value.ToString();
                string userName = value.HasValue ? UserUtils.GetUserNameById(value.Value, null, true) : "";
				tbUserName.Text = userName;
			}
		}

		public string OnSelectJavaScript
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the text of the textbox
		/// </summary>
		public string UserName
		{
			get 
			{
				return tbUserName.Text;
			}
			set 
			{
				tbUserName.Text = value;

                int id = UserHelpers.GetUserIDByUsername(value, Jitbit.Utils.Instance.CurrentInstanceID);
				// An id of 0 means no match, and the hidden id is then left as it was.
				if (id != 0)
				{
					hiddenUserId.Value = id.ToString();
				}
			}
		}

		protected void Page_Load(object sender, EventArgs e)
		{
			// OnSelectJavaScript runs after the hidden id is set. The input handler clears that id
			// so edited text is not paired with an earlier selection.
			Script = "$('#" + tbUserName.ClientID + "').autocomplete('ajaxusersearchautocomplete.ashx?techsOnly=" + (ShowTechsOnly ? "1" : "0") + "', {delay:200,onItemSelect:function (li) {var userId = li.extra[0];$('#" + hiddenUserId.ClientID + "').val(userId); " + OnSelectJavaScript + ";}});"
				+ "$('#" + tbUserName.ClientID + "').bind('input', function () {$('#" + hiddenUserId.ClientID + "').val('');});";
			Page.ClientScript.RegisterClientScriptInclude("autocomplete", "js/jquery.autocomplete.js");
			((HDPage)Page).AddCss("js/jquery.autocomplete.css", "autocomplete");

			if (ShowTechsOnly)
			{
				tbUserName.Attributes.Add("placeholder", "Tech's email or username");
			}
			else
			{
				tbUserName.Attributes.Add("placeholder", "Email or username");
			}


			// The key includes ClientID, so several of these controls on one page each register
			// their own script.
			System.Web.UI.ScriptManager.RegisterStartupScript(this, GetType(), ClientID + "script", Script, true);
		}
    }
}
