/*
 * Wraps a language drop-down whose Locale property reads the selected value or selects a matching
 * item, ignoring unknown values. The item with an empty value stays disabled unless AllowEmpty is
 * true.
 */
using System;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace HelpDesk
{
	/// <summary>
	///		Summary description for LanguageList.
	/// </summary>
	public class LanguageList : System.Web.UI.UserControl
	{
		private bool _allowEmpty;
		protected System.Web.UI.WebControls.DropDownList ddlLang;
	
		public LanguageList()
		{
			_allowEmpty = false;
		}

		public string Locale
		{
			get
			{
				return ddlLang.SelectedValue;
			}
			set
			{
				var li = ddlLang.Items.FindByValue(value);
				if (li != null) li.Selected = true;
			}
		}

		protected void Page_Load(object sender, System.EventArgs e)
		{
			// Reapplies the flag on every load, so the setting also holds when the property was
			// never set.
			ddlLang.Items.FindByValue("").Enabled = _allowEmpty;
		}

		public bool AllowEmpty
		{
			get
			{
				return _allowEmpty;
			}
			set
			{
				_allowEmpty = value;
				ListItem li = ddlLang.Items.FindByValue("");
				if (li != null) li.Enabled = _allowEmpty;
			}
		}

	}
}
