namespace HelpDesk.BusinessLayer
{
	//a row of hdStatus; ids 1 to 3 are built in (-1 marks deleted tickets), custom statuses belong to one instance
	[MapDataReader.GenerateDataReaderMapper]
	public class TicketStatus
	{
		public const int New = 1;
		public const int InProgress = 2;
		public const int Closed = 3;
		//deleted tickets keep StatusID -1; no status row or SQL gives a ticket the live-chat status, so no ticket has it
		public const int Deleted = -1;
		public const int LiveChat = -2;

		public int StatusID { get; set; }
		public string Name { get; set; }
		public string ButtonCaption { get; set; }
		public AccessType AccessType { get; set; }
		public bool StopTimeSpent { get; set; }
		public string Color { get; set; }
	}
}
