/*
 * Checks the mail-intake helpers on literal strings and on messages parsed by MimeKit: address
 * validation, dropping empty messages, cutting quoted earlier replies out of HTML, spotting
 * forwards, and building the list of recipients to add.
 */
using System.Text;
using Jitbit.Utils;
using MimeKit;
using Xunit;

namespace HelpDesk.Tests
{
	public class EmailProcessingHelpersTests
	{
		/// <summary>
		/// Line endings become CRLF before parsing, as mail headers use.
		/// </summary>
		private static MimeMessage Load(string raw) => MimeMessage.Load(new MemoryStream(Encoding.ASCII.GetBytes(raw.ReplaceLineEndings("\r\n"))));

		[Fact]
		public void OnlyWellFormedAddressesAreValid()
		{
			Assert.True(" a+b@sub.example.co.uk ".IsValidEmail());
			Assert.False("john@example".IsValidEmail());
			Assert.False("john doe@example.com".IsValidEmail());
			Assert.False("@example.com".IsValidEmail());
			Assert.False(((string)null).IsValidEmail());
		}

		[Fact]
		public void EmptyMessagesMakeNoTicketsUnlessTheSenderDomainIsWhitelisted()
		{
			var empty = Load("From: a@example.com\nTo: support@example.com\nSubject: \n\n");
			// With no whitelist, a message with an empty subject and body is useless, and bounces
			// comes back null.
			Assert.True(EmailProcessingHelpers.IsUselessMessage(empty, null, out var bounces, out _));
			Assert.Null(bounces);
			// The second argument is a semicolon-separated list of domains; the sender's domain
			// being on it keeps the message.
			Assert.False(EmailProcessingHelpers.IsUselessMessage(empty, "x.org; example.com", out _, out _));
		}

		[Fact]
		public void RepliesLoseTheQuotedEarlierMessages()
		{
			var gmail = "<div dir=\"ltr\">Thanks, fixed.</div><br><div class=\"gmail_quote\"><div class=\"gmail_attr\">On Mon, Jan 1 wrote:</div><blockquote>old text</blockquote></div>";
			// Everything from the div with class gmail_quote onward is cut, leaving the reply and
			// its <br>.
			Assert.Equal("<div dir=\"ltr\">Thanks, fixed.</div><br>", EmailProcessingHelpers.RemoveQuotedReplyFromHTMLEmail(gmail, "Re: Printer"));

			var outlook = "<p>Done.</p><p><b>From:</b> Help Desk<br><b>Sent:</b> Monday<br><b>Subject:</b> RE: Printer [#12]</p><p>old text</p>";
			// The header block naming the ticket's subject, and everything after it, is cut.
			Assert.Equal("<p>Done.</p>", EmailProcessingHelpers.RemoveQuotedReplyFromHTMLEmail(outlook, "RE: Printer [#12]"));

			Assert.Equal("<p>No quote here</p>", EmailProcessingHelpers.RemoveQuotedReplyFromHTMLEmail("<p>No quote here</p>", "Printer"));
		}

		[Fact]
		public void ForwardsNameTheOriginalSender()
		{
			Assert.True(EmailProcessingHelpers.IsForwardedMessage("Fwd: Printer",
				"<p>see below</p><div>---------- Forwarded message ---------<br>From: <b>John Smith</b> &lt;john@example.com&gt;<br>Date: Mon</div>", out var sender));
			Assert.Equal("john@example.com", sender.Address);
			// A From line in the body is not enough without a forward marker, and sender is set to
			// null.
			Assert.False(EmailProcessingHelpers.IsForwardedMessage("Printer", "From: john@example.com", out sender));
			Assert.Null(sender);
		}

		[Fact]
		public void RecipientsToSubscribeLeaveOutTheHelpDeskMailboxesAndRepeats()
		{
			var msg = Load("From: a@example.com\nTo: Support <Support@helpdesk.example>, b@example.com\nCc: B@example.com, c@example.com, undisclosed-recipients:;\nSubject: x\n\nx\n");
			// Matching ignores case: Support@ is dropped as a help desk mailbox and B@ as a repeat
			// of b@. The null in the mailbox list is tolerated, and the undisclosed-recipients
			// group holds no mailbox.
			var list = EmailProcessingHelpers.DeriveRecipientList(msg.To.Mailboxes, msg.Cc.Mailboxes, new[] { "support@helpdesk.example", null });
			Assert.Equal(new[] { "b@example.com", "c@example.com" }, list.Select(m => m.Address));
		}
	}
}
