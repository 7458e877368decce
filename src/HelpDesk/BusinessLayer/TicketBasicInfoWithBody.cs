using System.Text;
using System.Text.Json.Serialization;

namespace HelpDesk.BusinessLayer
{
	public class TicketBasicInfoWithBody : TicketBasicInfo
	{
		[JsonIgnore]
		public virtual string Body { get; set; }

		/// <summary>
		/// A body longer than TicketUtils.MAX_BODY_SIZE is stored as a hidden attachment named BODY_OFFLOAD_FILENAME
		/// and hdIssues.Body is left empty: load it back from the given attachments, or from the ticket's own.
		/// </summary>
		public async Task EnsureOffloadedTicketBody(IEnumerable<FileAttachment> attachments)
		{
			if (!string.IsNullOrEmpty(Body) || TicketID == 0)
				return;

			var att = attachments?.FirstOrDefault(a => a.FileName == TicketUtils.BODY_OFFLOAD_FILENAME)
				?? Attachments.GetTicketAttachmentByFileName(TicketID, TicketUtils.BODY_OFFLOAD_FILENAME);
			if (att == null)
				return;

			await att.EnsureFileData();
			Body = Encoding.UTF8.GetString(att.FileData);
		}
	}
}
