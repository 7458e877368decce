/*
 * Sends e-mail in three stages. First it reads every attachment into memory once. Then it builds
 * all messages up front, one per recipient when they are separate, which fails before connecting
 * if an address cannot be parsed. Finally it opens one SMTP connection, authenticates and sends
 * each message in turn. BuildMessage sets the headers, the bodies with the reply marker, the
 * linked images and the attachments. It DKIM-signs last, so the signature covers the finished
 * message.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using MimeKit.Cryptography;
using Org.BouncyCastle.Crypto;

namespace HelpDesk.BusinessLayer;

/// <summary>
/// One outgoing e-mail as SendMail builds it: HTML and plain-text bodies, embedded images, attachments and extra headers,
/// sent over SMTP with MailKit and DKIM-signed when a key is given. When the recipients are not to see each other
/// (no CC), each gets a message of their own.
/// </summary>
public class AsyncSendMail(string smtpServer, bool smtpAuthentication, string smtpLogin, string smtpPassword, int smtpPort, bool smtpUseSSL,
	string[] to, string from, string fromName, string subject, string body, string replyTo, bool isHtml,
	IEnumerable<FileAttachment> attachments, bool separateMessages, string plainTextBody, string sender, string replyAboveThisLine,
	Dictionary<string, string> headers, List<LinkedAttachment> linkedResources,
	AsymmetricKeyParameter dkimPk = null, bool highPriority = false, string smtpOAuthToken = null)
{
	/// <summary>
	/// This is settable after construction. When it is set, OAuth2 is used instead of login and
	/// password.
	/// </summary>
	public string SmtpOAuthToken { get; set; } = smtpOAuthToken;

	public async Task SendAsyncTask()
	{
		//the files are read once, also when each recipient gets a message of their own
		var files = new List<(string name, byte[] data)>();
		foreach (var attachment in attachments ?? Enumerable.Empty<FileAttachment>())
		{
			using var stream = await attachment.GetStream().ConfigureAwait(false);
			// Attachments whose stream comes back null are skipped silently, and the message is
			// sent without them.
			if (stream == null) continue; //the file is gone from every store
			using var copy = new MemoryStream();
			await stream.CopyToAsync(copy).ConfigureAwait(false);
			files.Add((attachment.FileName, copy.ToArray()));
		}
		// With to = [a, b], separateMessages gives two messages addressed to a and to b. Otherwise
		// one message goes to both.
		var messages = (separateMessages ? to.Select(t => new[] { t }) : new[] { to }).Select(recipients => BuildMessage(recipients, files)).ToList();

		using var client = new SmtpClient();
		// With Auto, MailKit chooses between SSL-on-connect and STARTTLS by port. None connects
		// unencrypted.
		await client.ConnectAsync(smtpServer, smtpPort, smtpUseSSL ? SecureSocketOptions.Auto : SecureSocketOptions.None).ConfigureAwait(false);
		if (!string.IsNullOrEmpty(SmtpOAuthToken))
			await client.AuthenticateAsync(new SaslMechanismOAuth2(smtpLogin, SmtpOAuthToken)).ConfigureAwait(false);
		else if (smtpAuthentication)
			await client.AuthenticateAsync(smtpLogin, smtpPassword).ConfigureAwait(false);

		foreach (var message in messages)
			await client.SendAsync(message).ConfigureAwait(false);
		// Passing true sends QUIT before closing.
		await client.DisconnectAsync(true).ConfigureAwait(false);
	}

	private MimeMessage BuildMessage(string[] recipients, List<(string name, byte[] data)> files)
	{
		var message = new MimeMessage { Subject = subject };
		// A null display name becomes "", leaving the bare address.
		message.From.Add(new MailboxAddress(fromName ?? "", from));
		message.To.AddRange(recipients.Select(MailboxAddress.Parse));
		if (!string.IsNullOrWhiteSpace(replyTo))
			message.ReplyTo.Add(MailboxAddress.Parse(replyTo));
		if (!string.IsNullOrWhiteSpace(sender))
			message.Sender = MailboxAddress.Parse(sender);
		if (highPriority)
			message.Priority = MessagePriority.Urgent;
		foreach (var header in headers ?? new Dictionary<string, string>())
		{
			// Replacing "{guid}" here gives each separate message its own id. The brackets are
			// trimmed because MessageId takes the bare id, so "<{guid}@host>" becomes 32 hex
			// digits followed by "@host".
			if (header.Key.Equals("Message-Id", StringComparison.OrdinalIgnoreCase))
				message.MessageId = header.Value.Replace("{guid}", Guid.NewGuid().ToString("N")).Trim('<', '>');
			else
				message.Headers[header.Key] = header.Value;
		}

		var builder = new BodyBuilder();
		// With replyAboveThisLine "Reply above", the marker is "##- Reply above -##". It heads
		// both bodies, shown in grey in the HTML body.
		var marker = string.IsNullOrEmpty(replyAboveThisLine) ? "" : "##- " + replyAboveThisLine + " -##";
		if (isHtml)
		{
			builder.HtmlBody = (marker == "" ? "" : $"<div style='color:#b5b5b5'>{marker}</div>") + body;
			// The text alternative of an HTML mail comes from plainTextBody, not from body.
			builder.TextBody = (marker == "" ? "" : marker + "\r\n\r\n") + plainTextBody;
		}
		else
			builder.TextBody = (marker == "" ? "" : marker + "\r\n\r\n") + body;

		foreach (var resource in linkedResources ?? new List<LinkedAttachment>())
		{
			var part = builder.LinkedResources.Add(resource.FileName, resource.FileData, ContentType.Parse(resource.ContentType ?? "application/octet-stream"));
			// The Content-ID lets "cid:" references in the HTML body resolve to this image.
			part.ContentId = resource.ContentId;
		}
		foreach (var (name, data) in files)
			builder.Attachments.Add(name, data);
		message.Body = builder.ToMessageBody();

		if (dkimPk != null)
		{
			// The signing domain is the text after '@' in the From address, so "support@host"
			// gives "host". The selector is "default".
			var signer = new DkimSigner(dkimPk, from.Substring(from.IndexOf('@') + 1), "default") { HeaderCanonicalizationAlgorithm = DkimCanonicalizationAlgorithm.Relaxed, BodyCanonicalizationAlgorithm = DkimCanonicalizationAlgorithm.Relaxed };
			// Fixing the transfer encodings before signing keeps later encoding from altering the
			// signed body.
			message.Prepare(EncodingConstraint.SevenBit);
			signer.Sign(message, new[] { HeaderId.From, HeaderId.Subject, HeaderId.To, HeaderId.Date, HeaderId.MessageId });
		}
		return message;
	}
}
