/*
 * Plain data holder pairing a ticket's IssueID with one tag's ID and name.
 */
namespace HelpDesk.BusinessLayer
{
    public class TicketTag
    {
        public int IssueID { get; set; }
        public int TagID { get; set; }
        public string Name { get; set; }
    }
}
