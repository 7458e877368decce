/*
 * View model for the error page: shows the request id only when one is set.
 */
#nullable disable

namespace HelpDesk.Models
{
	public class ErrorViewModel
	{
		public string RequestId { get; set; }

		public bool ShowRequestId => !string.IsNullOrEmpty(RequestId);
	}
}
