using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.AspNetCore.Http.Extensions;
using MimeKit;
using static HelpDesk.Startup;

namespace Jitbit.Utils;

/// <summary>
/// Writes errors to the log and mails reports through the EmailErrorSMTP* server to EmailErrorFrom.
/// With no EmailErrorSMTPHost or EmailErrorFrom set, reports are only logged.
/// </summary>
public static class ExceptionHandler
{
	public static void LogException(this Exception ex) => Log("ERROR", ex.ToString());

	public static void LogException(string message, Exception ex) => Log("ERROR", message + "\n" + ex);

	public static void LogDebugInfo(string message) => Log("INFO", message);

	/// <summary>
	/// Logs a message about an incoming e-mail; includeMessage adds the whole e-mail source, to look into it later.
	/// </summary>
	public static void LogEmailInfo(string message, MimeMessage email, bool includeMessage = false) =>
		Log("INFO", $"{message}\nFrom: {email?.From}\nTo: {email?.To}\nSubject: {email?.Subject}\nMessage-ID: {email?.MessageId}"
			+ (includeMessage && email != null ? "\n" + email : ""));

	public static string GetExceptionMessages(Exception ex)
	{
		var messages = new List<string>();
		for (var e = ex; e != null; e = e.InnerException)
			messages.Add(e.Message);
		return string.Join("<br>", messages);
	}

	public static void SendErrorReport(this Exception ex) => SendErrorReport(null, ex);

	public static void SendErrorReport(string message, Exception ex = null)
	{
		var url = HttpContextHelper.Current?.Request.GetDisplayUrl();
		var text = string.Join("\n\n", new[] { message, url == null ? null : "URL: " + url, ex?.ToString() }.Where(s => s != null));
		Log("ERROR", text);
		Send(null, ErrorReportAddress, "Error report: " + (ex?.Message ?? message), System.Net.WebUtility.HtmlEncode(text));
	}

	/// <summary>
	/// Mails the text to one address; errors are logged, never thrown.
	/// </summary>
	public static void TrySend(string to, string subject, string body) => Send(null, to, subject, body);

	/// <summary>
	/// Mails the text from fromName to each recipient; errors are logged, never thrown.
	/// </summary>
	public static void TrySend(string fromName, string subject, string body, string[] recipients)
	{
		foreach (var to in recipients ?? [])
			Send(fromName, to, subject, body);
	}

	private static string ErrorReportAddress => StaticConfiguration["EmailErrorFrom"];

	private static void Log(string level, string text) => Console.WriteLine($"{DateTime.UtcNow:u} {level} {text}");

	private static void Send(string fromName, string to, string subject, string body)
	{
		var host = StaticConfiguration["EmailErrorSMTPHost"];
		var from = StaticConfiguration["EmailErrorFrom"];
		if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(from) || string.IsNullOrWhiteSpace(to))
			return;

		Task.Run(async () =>
		{
			try
			{
				var msg = new MimeMessage();
				msg.From.Add(new MailboxAddress(fromName ?? "", from));
				msg.To.Add(MailboxAddress.Parse(to));
				msg.Subject = subject?.ReplaceLineEndings(" ");
				msg.Body = new TextPart("html") { Text = body?.Replace("\n", "<br>\n") };

				using var client = new SmtpClient();
				int.TryParse(StaticConfiguration["EmailErrorSMTPPort"], out var port);
				await client.ConnectAsync(host, port, StaticConfiguration["EmailErrorUseSSL"] == "true" ? SecureSocketOptions.Auto : SecureSocketOptions.None);
				if (!string.IsNullOrEmpty(StaticConfiguration["EmailErrorSMTPUser"]))
					await client.AuthenticateAsync(StaticConfiguration["EmailErrorSMTPUser"], StaticConfiguration["EmailErrorSMTPPassword"]);
				await client.SendAsync(msg);
				await client.DisconnectAsync(true);
			}
			catch (Exception ex)
			{
				Log("ERROR", $"Could not send '{subject}' to {to}\n{ex}");
			}
		});
	}
}
