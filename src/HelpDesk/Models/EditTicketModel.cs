/*
 * Extends the partial EditTicketModel class with one settable boolean property.
 */
using System.Web;
using HelpDesk.BusinessLayer;
using System.ComponentModel.DataAnnotations;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Http;
using FastCache;

namespace HelpDesk.Models
{
	public partial class EditTicketModel
	{
		/// <summary>
		/// Until it is assigned, this auto-property reads false, the default for bool.
		/// </summary>
		public bool SkipDiffFile {get;set;}
	}
}
