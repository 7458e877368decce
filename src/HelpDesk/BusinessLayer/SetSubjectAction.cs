/*
 * Rebuilds the subject from the template in Subject, replacing each placeholder matched by CFRegex
 * with the ticket's custom field value. It can optionally append the current subject, then saves
 * the result and copies it onto the shared object.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Web;
using System.Linq.Expressions;

namespace HelpDesk.BusinessLayer
{
	///<summary>
	///Sets ticket subject
	///</summary>
	[Description("Set ticket subject...")]
	public class SetSubjectAction : AutomationAction
	{
        public string Subject { get; set; }
        public bool Prefix { get; set; }

        protected override async Task ExecuteAsync(AutomationTicketInfo ticket, int originatorUserId)
        {
            var newSubject = MailTemplateBuilder.CFRegex().Replace(Subject, m =>
            {
                // If group 1 does not parse as an integer field ID, the placeholder is replaced
                // with an empty string.
                if (int.TryParse(m.Groups[1].ValueSpan, out var fieldId))
                {
                    return ticket.GetCustomField(fieldId)?.Value?.ToString();
                }
                return "";
            });


            // With Prefix the new text goes in front, so the template "[VIP]" with the subject
            // "Printer" gives "[VIP] Printer".
            if (Prefix)
                newSubject = newSubject + " " + ticket.Subject;

            await TicketUtils.UpdateTicketAsync(ticket.TicketID, newSubject, null, 0, false);
            ticket.Subject = newSubject;
        }
	}
}
