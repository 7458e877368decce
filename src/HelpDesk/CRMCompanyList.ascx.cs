/*
 * Wraps a company drop-down whose selection is exposed as a nullable positive ID. An ID set before
 * binding is kept in a field and applied by BindList once the items and a leading "-" entry with
 * value 0 exist.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections.Generic;

namespace HelpDesk
{
    public class CRMCompanyList : System.Web.UI.UserControl
    {
        private int? m_crmId;

        protected DropDownList ddlCompany;

        public int? CRMID
        {
            get
            {
                if (ddlCompany.SelectedIndex < 0)
                    return null;

                int value = 0;
                int.TryParse(ddlCompany.SelectedValue, out value);
                // The "-" placeholder has value 0, so selecting it, or any unparsable value,
                // yields null.
                return value > 0 ? value: (int?)null;
            }
            set
            {
                m_crmId = value;
                if (ddlCompany.DataSource != null)
                    ddlCompany.SelectedValue = (value ?? 0).ToString();
            }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
        }

        public void BindList(Dictionary<int,string> table)
        {
            ddlCompany.DataSource = table;
            ddlCompany.DataBind();
            ddlCompany.Items.Insert(0, new ListItem("-", "0"));
            CRMID = m_crmId;
        }
    }
}
