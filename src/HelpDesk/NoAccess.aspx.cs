using System;

namespace HelpDesk
{
	/// <summary>
	/// Summary description for NoAccess.
	/// </summary>
	public class NoAccess : HDPage
	{
		/// <summary>
		/// The page shows only its markup; nothing is loaded here.
		/// </summary>
		protected void Page_Load(object sender, EventArgs e)
		{

		}

	}
}
