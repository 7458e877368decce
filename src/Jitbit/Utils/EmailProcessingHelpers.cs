/*
 * Shared e-mail helpers. They check addresses and build recipient lists, set aside messages that
 * can't become tickets (bounces, empty mail), and find a forward's original sender. They also trim
 * quoted replies from HTML bodies, strip attachments, and test IMAP, POP3 and EWS connections. The
 * nested Ews class speaks raw SOAP over HTTP. Each request goes through Call, which wraps the body
 * in an envelope with a version header and optional impersonation, and turns error responses into
 * exceptions. Autodiscover tries candidate URLs in turn and reports the last failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Security;
using MimeKit;

namespace Jitbit.Utils;

public static partial class EmailProcessingHelpers
{
	/// <summary>
	/// What a delivery status notification says about the recipients it could not reach.
	/// </summary>
	public class BounceInfo
	{
		/// <summary>
		/// Filled by IsUselessMessage, with one entry for each recipient group that names an
		/// address.
		/// </summary>
		public List<string> RecipientEmails { get; } = new();
		/// <summary>
		/// StatusCode and Reason hold the first non-null value found across the recipient groups.
		/// </summary>
		public string StatusCode { get; set; }
		public string Reason { get; set; }
	}

	[GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s.]+$")]
	private static partial Regex EmailRegex();

	/// <summary>
	/// The address is trimmed before matching, so surrounding spaces don't make it invalid; null
	/// gives false.
	/// </summary>
	public static bool IsValidEmail(this string email) => email != null && EmailRegex().IsMatch(email.Trim());

	public static string ExtractDomainFromEmail(this string email) => email[(email.LastIndexOf('@') + 1)..];

	/// <summary>
	/// To and Cc, each address once, without the excluded ones (the help desk's own mailboxes).
	/// </summary>
	public static List<MailboxAddress> DeriveRecipientList(IEnumerable<MailboxAddress> to, IEnumerable<MailboxAddress> cc, IEnumerable<string> exclude)
	{
		// Null entries are dropped, and matching ignores case, so an excluded address matches in
		// any letter case.
		var excluded = new HashSet<string>(exclude.Where(e => e != null), StringComparer.OrdinalIgnoreCase);
		// A null To or Cc counts as empty. Invalid addresses are dropped first. DistinctBy then
		// keeps the first occurrence ignoring case, so a To entry wins over the same address in
		// Cc.
		return (to ?? []).Concat(cc ?? [])
			.Where(m => m.Address.IsValidEmail() && !excluded.Contains(m.Address))
			.DistinctBy(m => m.Address.ToLowerInvariant())
			.ToList();
	}

	/// <summary>
	/// A text-only message is HTML-encoded, with each line break turned into "&lt;br&gt;" and a
	/// newline, so both kinds can be shown as HTML. A message with no body gives an empty string.
	/// </summary>
	public static string GetEmailHtmlBody(MimeMessage msg) =>
		msg.HtmlBody ?? WebUtility.HtmlEncode(msg.TextBody ?? "").ReplaceLineEndings("<br>\n");

	/// <summary>
	/// A message with nothing to make a ticket of: a delivery status notification (its bounces are returned),
	/// or no subject, no text and no attachments. Senders in the whitelist (addresses or domains) always pass.
	/// </summary>
	public static bool IsUselessMessage(MimeMessage msg, string whitelist, out BounceInfo bounces, out string reason)
	{
		// Both outs stay null unless a delivery report is found; reason is also set for an empty
		// message.
		bounces = null;
		reason = null;

		// Only the first From mailbox is checked. No sender gives "", and because empty entries
		// are removed, "" never matches the whitelist.
		var from = msg.From.Mailboxes.FirstOrDefault()?.Address ?? "";
		// Entries can be split by semicolon, comma, newline or space. An entry matches the whole
		// sender address, or acts as a domain: "d" or "@d" matches any sender ending in "@d", but
		// not one at a subdomain of d.
		var whitelisted = (whitelist ?? "").Split([';', ',', '\n', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
			.Any(w => from.Equals(w, StringComparison.OrdinalIgnoreCase) || from.EndsWith("@" + w.TrimStart('@'), StringComparison.OrdinalIgnoreCase));
		// Whitelisted senders return before the bounce check, so even a delivery report from them
		// is kept.
		if (whitelisted)
			return false;

		// A message with a message/delivery-status part counts as a bounce, and only the first
		// such part is read.
		var report = msg.BodyParts.OfType<MessageDeliveryStatus>().FirstOrDefault();
		if (report != null)
		{
			bounces = new BounceInfo();
			foreach (var group in report.StatusGroups.Skip(1)) //the first group is about the message, the rest one per recipient
			{
				// Final-Recipient is preferred. Its value is a type, a semicolon, then the
				// address, so the text after the first semicolon is kept; with no semicolon,
				// IndexOf gives -1 and the whole value is kept.
				var recipient = group["Final-Recipient"] ?? group["Original-Recipient"];
				if (recipient != null)
					bounces.RecipientEmails.Add(recipient[(recipient.IndexOf(';') + 1)..].Trim());
				bounces.StatusCode ??= group["Status"]?.Trim();
				bounces.Reason ??= group["Diagnostic-Code"]?.Trim();
			}
			reason = "Delivery status notification";
			return true;
		}

		// All four must be missing; any subject, text, HTML or attachment makes the message
		// usable.
		if (string.IsNullOrWhiteSpace(msg.Subject) && string.IsNullOrWhiteSpace(msg.TextBody) && string.IsNullOrWhiteSpace(msg.HtmlBody) && !msg.Attachments.Any())
		{
			reason = "No subject, body or attachments";
			return true;
		}

		return false;
	}

	/// <summary>
	/// Matches "fw:" or "fwd:" in any case, with spaces allowed before the colon, only at the start
	/// of the subject. "Re: Fwd:" does not match.
	/// </summary>
	[GeneratedRegex(@"^\s*fwd?\s*:", RegexOptions.IgnoreCase)]
	private static partial Regex ForwardSubjectRegex();

	/// <summary>
	/// Group 1 is an optional display name without its quotes. Group 2 is the address, which may
	/// sit in angle or square brackets or a mailto: link, and it must end at whitespace or the end
	/// of the text.
	/// </summary>
	[GeneratedRegex(@"From:\s*(?:""?([^""<\r\n]*?)""?\s*)?[<\[]?(?:mailto:)?([^\s<>\[\]@]+@[^\s<>\[\]]+?)[>\]]?(?=\s|$)", RegexOptions.IgnoreCase)]
	private static partial Regex FromLineRegex();

	/// <summary>
	/// A forward ("Fw:"/"Fwd:" subject); the original sender is the first "From:" line in the forwarded text.
	/// </summary>
	public static bool IsForwardedMessage(string subject, string body, out MailAddress originalSender)
	{
		originalSender = null;
		// When the subject isn't a forward, the method returns false and the sender stays null.
		if (!ForwardSubjectRegex().IsMatch(subject ?? ""))
			return false;

		// Breaks and closing p or div tags become newlines before the remaining tags are stripped
		// and entities decoded. That way a From line stays on its own line, and the address ends
		// at the line end.
		var text = Regex.Replace(body ?? "", @"<br\s*/?>|</(p|div)>", "\n", RegexOptions.IgnoreCase);
		var match = FromLineRegex().Match(WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", "")));
		// A forward whose From line can't be parsed still returns true, with originalSender left
		// null.
		if (match.Success && MailAddress.TryCreate(match.Groups[2].Value, match.Groups[1].Value.Trim(), out var address))
			originalSender = address;

		return true;
	}

	/// <summary>
	/// Each alternative marks where quoted text starts: a known quote div class or id, a
	/// blockquote, an "Original Message" divider, or a horizontal rule followed by a From/Von/De
	/// label. The last alternative is an "On ... wrote:" line of up to 200 characters on each side.
	/// </summary>
	[GeneratedRegex(@"<div[^>]+(class=""?gmail_quote|id=""?divRplyFwdMsg|id=""?appendonsend|class=""?yahoo_quoted)|<blockquote|-----\s*Original Message\s*-----|<hr[^>]*>\s*(<[^>]+>\s*)*(From|Von|De):|(^|>|\n)[^<>\n]{0,200}\bOn\b[^<>]{0,200}\bwrote:", RegexOptions.IgnoreCase)]
	private static partial Regex QuoteStartRegex();

	/// <summary>
	/// Cuts the quoted earlier messages off a reply: mail-client quote blocks, "On ... wrote:",
	/// "Original Message", and an Outlook header that repeats the subject.
	/// </summary>
	public static string RemoveQuotedReplyFromHTMLEmail(string body, string subject)
	{
		if (string.IsNullOrEmpty(body))
			return body;

		var cut = body.Length;
		var match = QuoteStartRegex().Match(body);
		if (match.Success)
			cut = match.Index + (match.Value[0] is '>' or '\n' ? 1 : 0);

		// Leading Re:/Aw:/Fw:/Fwd: prefixes, repeated ones included, are removed; "Re: Fwd: Topic"
		// leaves "Topic".
		var subjectCore = Regex.Replace(subject ?? "", @"^\s*((re|aw|fwd?)\s*:\s*)*", "", RegexOptions.IgnoreCase).Trim();
		if (subjectCore.Length > 0)
		{
			// Looks for a From/Von/De label followed within 600 characters by "Subject:" and the
			// subject on the same text run. The subject is HTML-encoded because the body is HTML,
			// so "A & B" is searched as "A &amp; B". Any tags right before the label are included
			// in the match.
			var header = Regex.Match(body, @"(<[a-z][^>]*>\s*)*(From|Von|De):[\s\S]{0,600}?Subject:(\s*<[^>]+>)*[^<\n]*" + Regex.Escape(WebUtility.HtmlEncode(subjectCore)), RegexOptions.IgnoreCase);
			// The earlier of the two cut points wins.
			if (header.Success && header.Index < cut)
				cut = header.Index;
		}

		var result = body[..cut];
		// If only tags and &nbsp; would remain, as when the body starts with the quote, the whole
		// body is returned instead.
		return string.IsNullOrWhiteSpace(Regex.Replace(result, "<[^>]+>|&nbsp;", "")) ? body : result;
	}

	/// <summary>
	/// Leaves only the text parts of the message.
	/// </summary>
	public static void RemoveAllAttachments(MimeMessage msg)
	{
		// Parts are collected first and removed after the walk, so the tree isn't changed while
		// MimeIterator is traversing it.
		var toRemove = new List<(Multipart parent, MimeEntity entity)>();
		var iter = new MimeIterator(msg);
		while (iter.MoveNext())
		{
			// This is the same test as GetAttachmentsFromMessage. A part whose parent is not a
			// Multipart, such as a single-part body, stays in place.
			if (iter.Parent is Multipart parent && (iter.Current is MessagePart || iter.Current is MimePart part && (part.IsAttachment || part is not TextPart)))
				toRemove.Add((parent, iter.Current));
		}
		foreach (var (parent, entity) in toRemove)
			parent.Remove(entity);
	}

	/// <summary>
	/// With SSL on, MailKit's Auto option picks TLS on connect or STARTTLS depending on the port
	/// and what the server offers. With SSL off, nothing is encrypted.
	/// </summary>
	internal static SecureSocketOptions SocketOptions(bool useSSL) => useSSL ? SecureSocketOptions.Auto : SecureSocketOptions.None;

	/// <summary>
	/// Opens the inbox read-only, so no flags change. Returns the inbox message count, and any
	/// connect or login failure throws.
	/// </summary>
	public static async Task<int> TestImap(string host, int port, string login, string password, bool useSSL)
	{
		using var client = new ImapClient();
		await client.ConnectAsync(host, port, SocketOptions(useSSL));
		await client.AuthenticateAsync(login, password);
		await client.Inbox.OpenAsync(FolderAccess.ReadOnly);
		var count = client.Inbox.Count;
		await client.DisconnectAsync(true);
		return count;
	}

	/// <summary>
	/// Returns the maildrop count. No message is marked for deletion, so QUIT removes nothing.
	/// </summary>
	public static async Task<int> TestPop3(string host, int port, string login, string password, bool useSSL)
	{
		using var client = new Pop3Client();
		await client.ConnectAsync(host, port, SocketOptions(useSSL));
		await client.AuthenticateAsync(login, password);
		var count = client.Count;
		await client.DisconnectAsync(true);
		return count;
	}

	public static Task<int> TestEws(string url, string login, string password, string impersonatedUserEmail) =>
		Ews.CountInbox(url, login, password, impersonatedUserEmail);

	/// <summary>
	/// Asks Exchange autodiscover (the given URL, else the usual ones for the e-mail's domain) for the EWS URL.
	/// </summary>
	public static bool TryGetEWSAutodiscoverUrl(string email, string login, string password, string autodiscoverUrl, out string url, out string error, out string exceptionMessage)
	{
		// If a later candidate succeeds, error and exceptionMessage keep what an earlier failed
		// candidate left in them.
		url = error = exceptionMessage = null;
		var domain = email.ExtractDomainFromEmail();
		// With no URL given, two candidates for the address's domain are tried in order: the
		// domain itself, then its "autodiscover." subdomain.
		var candidates = string.IsNullOrWhiteSpace(autodiscoverUrl)
			? new[] { $"https://{domain}/autodiscover/autodiscover.xml", $"https://autodiscover.{domain}/autodiscover/autodiscover.xml" }
			: new[] { autodiscoverUrl.Trim() };

		foreach (var candidate in candidates)
		{
			try
			{
				// The async call is waited on synchronously, because a method with out parameters
				// can't be async.
				url = Ews.Autodiscover(candidate, email, login, password).GetAwaiter().GetResult();
				if (url != null)
					return true;
				// Each failure overwrites error, so after the loop error describes the last
				// candidate. exceptionMessage is set only by an exception.
				error = "No EWS URL in the autodiscover response from " + candidate;
			}
			catch (Exception ex)
			{
				error = "Autodiscover failed at " + candidate;
				exceptionMessage = ex.Message;
			}
		}
		return false;
	}

	/// <summary>
	/// The few Exchange Web Services SOAP calls the mail checker needs.
	/// </summary>
	internal static class Ews
	{
		/// <summary>
		/// The SOAP envelope, EWS types and EWS messages namespaces; each request element is
		/// created in its schema's namespace.
		/// </summary>
		private static readonly XNamespace S = "http://schemas.xmlsoap.org/soap/envelope/";
		private static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";
		private static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";

		/// <summary>
		/// A new client for each operation, sending the given login as credentials, with a
		/// 60-second timeout on each request.
		/// </summary>
		private static HttpClient Client(string login, string password) =>
			new(new HttpClientHandler { Credentials = new NetworkCredential(login, password) }) { Timeout = TimeSpan.FromSeconds(60) };

		/// <summary>
		/// A value containing "://" is used as the full endpoint; a bare host name gets the
		/// standard EWS path over HTTPS.
		/// </summary>
		private static string EwsUrl(string host) => host.Contains("://") ? host : $"https://{host}/EWS/Exchange.asmx";

		private static async Task<XDocument> Call(HttpClient client, string host, string impersonatedUserEmail, XElement body, CancellationToken ct = default)
		{
			// Every request declares the Exchange2010_SP2 schema version. With an impersonation
			// address, the header adds ExchangeImpersonation for that mailbox.
			var header = new XElement(S + "Header", new XElement(T + "RequestServerVersion", new XAttribute("Version", "Exchange2010_SP2")));
			if (!string.IsNullOrWhiteSpace(impersonatedUserEmail))
				header.Add(new XElement(T + "ExchangeImpersonation", new XElement(T + "ConnectingSID", new XElement(T + "PrimarySmtpAddress", impersonatedUserEmail))));

			var envelope = new XElement(S + "Envelope", new XAttribute(XNamespace.Xmlns + "s", S), new XAttribute(XNamespace.Xmlns + "t", T), new XAttribute(XNamespace.Xmlns + "m", M),
				header, new XElement(S + "Body", body));

			using var response = await client.PostAsync(EwsUrl(host), new StringContent(envelope.ToString(), Encoding.UTF8, "text/xml"), ct);
			var doc = XDocument.Parse(await response.Content.ReadAsStringAsync(ct));
			// Failure is an HTTP error status or any element whose ResponseClass is Error. The
			// message is that element's MessageText, else the SOAP faultstring, else the HTTP
			// status. A body that isn't XML throws from Parse first.
			var failed = doc.Descendants().FirstOrDefault(e => e.Attribute("ResponseClass")?.Value == "Error");
			if (!response.IsSuccessStatusCode || failed != null)
				throw new Exception("EWS error: " + (failed?.Element(M + "MessageText")?.Value ?? doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "faultstring")?.Value ?? response.StatusCode.ToString()));
			return doc;
		}

		/// <summary>
		/// Built fresh on each access, so each request gets its own element.
		/// </summary>
		private static XElement Inbox => new(M + "ParentFolderIds", new XElement(T + "DistinguishedFolderId", new XAttribute("Id", "inbox")));

		public static async Task<int> CountInbox(string host, string login, string password, string impersonatedUserEmail)
		{
			using var client = Client(login, password);
			var doc = await Call(client, host, impersonatedUserEmail, new XElement(M + "GetFolder",
				new XElement(M + "FolderShape", new XElement(T + "BaseShape", "Default")),
				new XElement(M + "FolderIds", new XElement(T + "DistinguishedFolderId", new XAttribute("Id", "inbox")))));
			// Reads the inbox's TotalCount; First throws if the response has none.
			return int.Parse(doc.Descendants(T + "TotalCount").First().Value);
		}

		public static async Task<List<MimeMessage>> GetNext5Emails(string host, string login, string password, string impersonatedUserEmail, bool fetchreadEmails, CancellationToken ct)
		{
			using var client = Client(login, password);
			// Asks for IDs only, at most five inbox items from the start of the view.
			var findItem = new XElement(M + "FindItem", new XAttribute("Traversal", "Shallow"),
				new XElement(M + "ItemShape", new XElement(T + "BaseShape", "IdOnly")),
				new XElement(M + "IndexedPageItemView", new XAttribute("MaxEntriesReturned", 5), new XAttribute("Offset", 0), new XAttribute("BasePoint", "Beginning")));
			// Without fetchreadEmails, a restriction keeps only items whose IsRead is false.
			if (!fetchreadEmails)
				findItem.Add(new XElement(M + "Restriction", new XElement(T + "IsEqualTo",
					new XElement(T + "FieldURI", new XAttribute("FieldURI", "message:IsRead")),
					new XElement(T + "FieldURIOrConstant", new XElement(T + "Constant", new XAttribute("Value", "false"))))));
			findItem.Add(Inbox);

			// Copies of the returned ItemId elements, detached from the response, are reused in
			// both the GetItem and the DeleteItem requests.
			var ids = (await Call(client, host, impersonatedUserEmail, findItem, ct)).Descendants(T + "ItemId").Select(e => new XElement(e)).ToList();
			if (ids.Count == 0)
				return [];

			// IncludeMimeContent returns each message's full MIME source as base64, which
			// MimeMessage.Load parses.
			var items = await Call(client, host, impersonatedUserEmail, new XElement(M + "GetItem",
				new XElement(M + "ItemShape", new XElement(T + "BaseShape", "IdOnly"), new XElement(T + "IncludeMimeContent", true)),
				new XElement(M + "ItemIds", ids)), ct);
			var messages = items.Descendants(T + "MimeContent")
				.Select(e => MimeMessage.Load(new MemoryStream(Convert.FromBase64String(e.Value)))).ToList();

			// Deletion runs only after every message has parsed; if parsing throws, nothing is
			// deleted. MoveToDeletedItems moves the items rather than erasing them.
			await Call(client, host, impersonatedUserEmail, new XElement(M + "DeleteItem", new XAttribute("DeleteType", "MoveToDeletedItems"),
				new XElement(M + "ItemIds", ids.Select(i => new XElement(i)))), ct);
			return messages;
		}

		public static async Task<string> Autodiscover(string autodiscoverUrl, string email, string login, string password)
		{
			// Autodiscover sends a plain XML request, not a SOAP one. The first EwsUrl element is
			// found by local name, whatever its namespace, and a response without one gives null.
			XNamespace request = "http://schemas.microsoft.com/exchange/autodiscover/outlook/requestschema/2006";
			var body = new XElement(request + "Autodiscover", new XElement(request + "Request",
				new XElement(request + "EMailAddress", email),
				new XElement(request + "AcceptableResponseSchema", "http://schemas.microsoft.com/exchange/autodiscover/outlook/responseschema/2006a")));

			using var client = Client(login, password);
			using var response = await client.PostAsync(autodiscoverUrl, new StringContent(body.ToString(), Encoding.UTF8, "text/xml"));
			// A non-success status throws, and TryGetEWSAutodiscoverUrl records that as a failed
			// candidate.
			response.EnsureSuccessStatusCode();
			return XDocument.Parse(await response.Content.ReadAsStringAsync()).Descendants().FirstOrDefault(e => e.Name.LocalName == "EwsUrl")?.Value;
		}
	}
}
