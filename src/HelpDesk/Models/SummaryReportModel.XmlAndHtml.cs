/*
 * Converts a SummaryReportModel to and from XML text with XmlSerializer, and renders its Tickets
 * as a standalone HTML page with a heading and one table row per ticket.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Serialization;

namespace HelpDesk.Models
{
    public partial class SummaryReportModel : ReportByPeriod
    {
        public string ToXml()
        {
            // Invariant culture keeps the serialized text independent of the current thread
            // culture.
            using (var writer = new StringWriter(CultureInfo.InvariantCulture))
            {
                var xmlser = new XmlSerializer(typeof(SummaryReportModel));
                xmlser.Serialize(writer, this);
                return writer.ToString();
            }
        }

        public static SummaryReportModel FromXml(string xml)
        {
            var xmlser = new XmlSerializer(typeof(SummaryReportModel));

            using (var reader = new StringReader(xml))
            {
                // Malformed XML or a different root element makes Deserialize throw rather than
                // return null.
                return (SummaryReportModel)xmlser.Deserialize(reader)!;
            }
        }

        /// <summary>
        /// The searched report as a standalone HTML page (the scheduled report mails it as an attachment).
        /// </summary>
        public string RenderHtmlFile()
        {
            var sb = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Helpdesk report</title></head><body>");
            // A null Tickets list prints "0 tickets" here and yields an empty table below instead
            // of throwing.
            sb.Append($"<h1>Helpdesk report {DateFrom:d} - {DateTo:d}</h1><p>{Tickets?.Count ?? 0} tickets</p>");
            sb.Append("<table border=\"1\" cellpadding=\"4\"><tr><th>#</th><th>Subject</th><th>Category</th><th>From</th><th>Handled by</th><th>Date</th><th>Status</th></tr>");
            foreach (var row in Tickets ?? new List<dynamic>())
            {
                sb.Append("<tr>");
                // Rows are dynamic, so a ticket missing any of these seven members fails at run
                // time.
                foreach (object value in new object[] { row.IssueID, row.Subject, row.Category, row.Username, row.Performer, row.IssueDate, row.Status })
                    sb.Append("<td>").Append(WebUtility.HtmlEncode(Convert.ToString(value, CultureInfo.InvariantCulture))).Append("</td>");
                sb.Append("</tr>");
            }
            return sb.Append("</table></body></html>").ToString();
        }
    }
}
