/*
 * Holds a subject and body; IsEmpty is true only when both are null, empty or whitespace.
 */
namespace HelpDesk.BusinessLayer
{
    public class TicketTemmplate
    {
        public string Subject { get; set; }
        public string Body { get; set; }

        public bool IsEmpty()
        {
            return string.IsNullOrWhiteSpace(Subject) && string.IsNullOrWhiteSpace(Body);
        }
    }
}
