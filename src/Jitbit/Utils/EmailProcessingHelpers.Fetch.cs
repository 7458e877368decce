/*
 * Pulls incoming mail off a mailbox and splits a message into attachment files. GetNext5Emails
 * picks a path by the server's protocol. The Office 365 kinds and EWS are handed to other helpers.
 * IMAP and POP3 are handled here: connect, authenticate, download up to five messages, then remove
 * or mark them so that the next call gets new ones. GetAttachmentsFromMessage turns each non-text
 * body part of a fetched message into a named byte array.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using HelpDesk.BusinessLayer;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Search;
using MimeKit;

namespace Jitbit.Utils;

public static partial class EmailProcessingHelpers
{
	/// <summary>
	/// Attached files, inline images and attached e-mails (as .eml).
	/// </summary>
	public static async Task<List<EmailAttachment>> GetAttachmentsFromMessage(MimeMessage msg)
	{
		var list = new List<EmailAttachment>();
		// BodyParts lists the leaf parts of the whole MIME tree, so parts inside nested multiparts
		// are reached too.
		foreach (var entity in msg.BodyParts)
		{
			// Each part gets a fresh stream, and ToArray copies the bytes out before the stream is
			// disposed.
			using var ms = new MemoryStream();
			// An attached e-mail is saved whole as an .eml file named after its subject, or
			// "message.eml" when it has no subject.
			if (entity is MessagePart messagePart)
			{
				await messagePart.Message.WriteToAsync(ms);
				list.Add(new EmailAttachment { FileName = (messagePart.Message.Subject ?? "message") + ".eml", FileData = ms.ToArray(), ContentId = entity.ContentId });
			}
			else if (entity is MimePart part && (part.IsAttachment || part is not TextPart))
			{
				// Parts marked as attachments are taken, and so is any non-text part even when
				// inline, such as an embedded image. DecodeToAsync undoes the transfer encoding,
				// so FileData holds the file's real bytes.
				await part.Content.DecodeToAsync(ms);
				// With no file name, the name is "attachment" plus an extension from the MIME
				// type: image/png gives "attachment.png", and an unknown type leaves just
				// "attachment".
				var fileName = part.FileName ?? "attachment" + (MimeTypes.TryGetExtension(part.ContentType.MimeType, out var ext) ? ext : "");
				// ContentId is kept so an inline part can be tied to a cid: reference in the HTML
				// body.
				list.Add(new EmailAttachment { FileName = fileName, FileData = ms.ToArray(), ContentId = part.ContentId });
			}
		}
		return list;
	}

	/// <summary>
	/// Takes up to five messages off the mailbox: POP3 and IMAP delete them (IMAP with ImapMarkSeenNotDelete
	/// marks them seen and takes only unseen ones), EWS deletes them, Office 365 goes through Office365Utils.
	/// fetchreadEmails also takes messages someone has already read.
	/// </summary>
	public static async Task<List<MimeMessage>> GetNext5Emails(MailServerSettings server, bool fetchreadEmails = false, CancellationToken cancellationToken = default)
	{
		switch (server.Protocol)
		{
			// All three Office 365 kinds share one helper, and fetchreadEmails is not passed to
			// it.
			case ServerType.Office365:
			case ServerType.Office365GCC:
			case ServerType.Office365_S2S:
				return await Office365Utils.GetMessages(server, cancellationToken);

			case ServerType.EWS:
				return await Ews.GetNext5Emails(server.HostName, server.Login, server.Password, server.EwsImpersonatedUserEmail, fetchreadEmails, cancellationToken);

			case ServerType.IMAP:
			{
				using var client = new ImapClient();
				await client.ConnectAsync(server.HostName, server.Port, SocketOptions(server.UseSSL), cancellationToken);
				await client.AuthenticateAsync(server.Login, server.Password, cancellationToken);
				await client.Inbox.OpenAsync(FolderAccess.ReadWrite, cancellationToken);

				// The search includes seen messages only when fetchreadEmails is on and messages
				// get deleted. In mark-seen mode, the Seen flag is the only thing that stops a
				// message from being fetched again. Example: fetchreadEmails true with
				// ImapMarkSeenNotDelete false searches NotDeleted alone.
				var query = fetchreadEmails && !server.ImapMarkSeenNotDelete ? SearchQuery.NotDeleted : SearchQuery.NotDeleted.And(SearchQuery.NotSeen);
				// Take(5) keeps the first five UIDs that the search returns.
				var uids = (await client.Inbox.SearchAsync(query, cancellationToken)).Take(5).ToList();
				var messages = new List<MimeMessage>();
				foreach (var uid in uids)
					messages.Add(await client.Inbox.GetMessageAsync(uid, cancellationToken));

				// Flags change only after every download has succeeded. If a download throws, the
				// mailbox is left as it was.
				if (uids.Count > 0)
				{
					if (server.ImapMarkSeenNotDelete)
						await client.Inbox.AddFlagsAsync(uids, MessageFlags.Seen, true, cancellationToken);
					else
					{
						// Deletion on IMAP takes two steps: the Deleted flag marks the messages,
						// and Expunge removes them.
						await client.Inbox.AddFlagsAsync(uids, MessageFlags.Deleted, true, cancellationToken);
						await client.Inbox.ExpungeAsync(cancellationToken);
					}
				}
				await client.DisconnectAsync(true, cancellationToken);
				return messages;
			}

			default: //POP, POP3
			{
				using var client = new Pop3Client();
				await client.ConnectAsync(server.HostName, server.Port, SocketOptions(server.UseSSL), cancellationToken);
				await client.AuthenticateAsync(server.Login, server.Password, cancellationToken);

				// POP3 has no seen flag, so the first five messages by index are taken; an empty
				// maildrop gives an empty list.
				var indexes = Enumerable.Range(0, Math.Min(5, client.Count)).ToList();
				var messages = new List<MimeMessage>();
				foreach (var i in indexes)
					messages.Add(await client.GetMessageAsync(i, cancellationToken));

				if (indexes.Count > 0)
					await client.DeleteMessagesAsync(indexes, cancellationToken);
				await client.DisconnectAsync(true, cancellationToken); //QUIT commits the deletions
				return messages;
			}
		}
	}
}
