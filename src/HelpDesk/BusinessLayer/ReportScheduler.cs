/*
 * Stores one serialized summary-report model per instance and mails each due report as an HTML
 * attachment to that instance's admin users. OnTimer only lets a run through on the last UTC day
 * of a month, from noon onward, and SendReports then does the work. The LastSent column links the
 * steps: a row is due when it has never been sent or was sent more than 28 days ago. Each report
 * that is processed stamps LastSent, so later timer ticks that same afternoon skip it.
 */
using Dapper;
using HelpDesk.Models;
using Jitbit.Utils;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace HelpDesk.BusinessLayer;

public static class ReportScheduler
{
    /// <summary>
    /// Deletes and then inserts, so saving replaces the instance's existing schedule instead of
    /// adding a second row for it.
    /// </summary>
    public static void SaveReportSchedule(string reportModelXml, int instanceId)
    {
        using SqlConnection conn = DBUtils.GetNewOpenConnection();
        conn.Execute("DELETE FROM ReportSchedule WHERE InstanceID=@instanceId", new { instanceId });
        conn.Execute("INSERT INTO ReportSchedule (ReportModelXml, InstanceID) VALUES (@reportModelXml, @instanceId)", new { reportModelXml, instanceId });
    }

    public static void DeleteReportSchedule(int instanceId)
    {
        using SqlConnection conn = DBUtils.GetNewOpenConnection();
        conn.Execute("DELETE FROM ReportSchedule WHERE InstanceID=@instanceId", new { instanceId });
    }

    public static bool IsReportScheduled(int instanceId)
    {
        using SqlConnection conn = DBUtils.GetNewOpenConnection();
        // True when at least one row exists for the instance.
        return conn.Query<int>("SELECT InstanceID FROM ReportSchedule WHERE InstanceID=@instanceId", new { instanceId }).Any();
    }


    public static async Task SendReports(CancellationToken cancellationToken = default)
    {
        IEnumerable<string>? reportsToSend = null;

        using (SqlConnection conn = DBUtils.GetNewOpenConnection())
        {
            // Dapper buffers query results by default, so every due row is read before the
            // connection is disposed, and the loop below runs with no connection open.
            reportsToSend = conn.Query<string>("SELECT ReportModelXml FROM ReportSchedule WHERE LastSent is null OR LastSent < getdate()-28");
        }

        const int DelayBetweenSends = 5000; //we use this to use a less busy DB thread

        bool firstRun = true;
        foreach (var xml in reportsToSend)
        {
            if (cancellationToken.IsCancellationRequested) { return; }

            // Any failure in parsing, searching or rendering is swallowed by the outer catch, so
            // LastSent is not stamped and that report stays due on the next tick. A cancelled
            // delay also lands there, and the next iteration's cancellation check then ends the
            // run.
            try
            {
                // The pause comes between reports, never before the first one. For example, three
                // due reports wait twice, for 10 seconds in total.
                if(!firstRun) { await Task.Delay(DelayBetweenSends, cancellationToken); }
                firstRun = false;

                SummaryReportModel model = SummaryReportModel.FromXml(xml);
                await model.Search(new Dictionary<int, object>());

                string reportFile = model.RenderHtmlFile();

                var recepients = UserUtils.GetAdminUsers(model.InstanceID).Select(u => u.Email).ToArray();

                var attachment = new FileAttachment() { FileName = "report.html", FileData = Encoding.UTF8.GetBytes(reportFile) };

                // A mail failure is swallowed here, so the LastSent update below still runs and
                // the report is not retried until it becomes due again.
                try
                {
                    await SendMail.SendAsync(recepients,
                        "Your monthly helpdesk report",
                        "Your monthly report from Helpdesk",
                        model.InstanceID,
                        skipNoAttachmentsInNotificationsCheck: true, // yep, send it anyway
                        attachments: new FileAttachment[] { attachment },
                        sendInBackground: false);
                }
                catch (Exception) { }

                using SqlConnection conn = DBUtils.GetNewOpenConnection();
                conn.Execute("UPDATE ReportSchedule SET LastSent=getdate() WHERE InstanceID=@InstanceID", new { model.InstanceID });
            }
            catch { }
        }
    }

    public static async Task OnTimer(CancellationToken cancellationToken)
    {
        // For example, 31 Jan plus one day is 1 Feb, so this is true; 30 Jan plus one day is 31
        // Jan, so it is false.
        var isLastDayOfMonth = DateTime.UtcNow.AddDays(1).Day == 1;
        if (!isLastDayOfMonth) { return; }

        //send in the second half of the UTC day
        if (DateTime.UtcNow.Hour < 12) { return; }

        await SendReports(cancellationToken);
    }
}
