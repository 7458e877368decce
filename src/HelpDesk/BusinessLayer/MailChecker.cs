using Dapper;
using MailKit;
using Microsoft.Data.SqlClient;
using MimeKit;
using MimeKit.Cryptography;
using MimeKit.Utils;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Mime;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Jitbit.Utils;

namespace HelpDesk.BusinessLayer
{
	public static partial class MailChecker
	{
		public static Task Run(CancellationToken token)
		{
			return SqlApplicationLock.RunOrSkip(async () =>
			{
				await CheckEmails(token);
				await CheckErrorMailbox(token);
			}, "CheckEmail"); //instance agnostic code, can only run on one server in a web-farmed environment
		}

		private static async Task CheckErrorMailbox(CancellationToken cancellationToken)
		{
			try
			{
				//protect against hitting this millions of times
				if (Jitbit.Utils.Instance.IsMultiInstanceApp)
				{
					if (cancellationToken.IsCancellationRequested)
						return;

					var hostname = Startup.StaticConfiguration["EmailErrorPOPHost"];
					var port = Startup.StaticConfiguration["EmailErrorPOPPort"];
					var login = Startup.StaticConfiguration["EmailErrorPOPUser"];
					var psw = Startup.StaticConfiguration["EmailErrorPOPPsw"];
					var useSSL = Startup.StaticConfiguration["EmailErrorPOPUseSSL"] == "true";

					if (hostname == null || port == null || login == null || psw == null)
						return;

					var s = new MailServerSettings
					{
						Protocol = ServerType.POP,
						HostName = hostname,
						Port = int.Parse(port),
						UseSSL = useSSL,
						Login = login,
						Password = psw
					};


					var emails = await EmailProcessingHelpers.GetNext5Emails(s, true, cancellationToken);
					foreach (var msg in emails)
					{
						var instanceId = Jitbit.Utils.Instance.GetInstanceIdFromEmail(msg, out var categoryId, out _);
						if (instanceId != null)
						{
							await ProcessEmailObjectAsync(msg, instanceId.Value, login, categoryId, null, skipCatPermissionCheck: false);
						}
						else
						{
							ExceptionHandler.LogEmailInfo("An email was rejected because we couldn't find instance id", msg, false);
						}
					}
				}
			}
			catch (OperationCanceledException) {/* shutdown requested, ignoring error */}
			catch (Exception ex)
			{
				ExceptionHandler.LogException("Error processing incoming email", ex);
				ExceptionHandler.SendErrorReport(ex);
			}
		}


		private static readonly HashSet<int> _throttledServers = new HashSet<int>();
		private static readonly ConcurrentDictionary<MailServerSettings, int> _mailServerFailures = new ConcurrentDictionary<MailServerSettings, int>();
		private static async Task CheckEmails(CancellationToken cancellationToken)
		{
			try
			{
				var instanceIDs = Jitbit.Utils.Instance.GetInstanceIDs();
				using var concurrentConnections = new SemaphoreSlim(12); //max 12 concurrent connections

				await Task.WhenAll(instanceIDs.Select(async instanceId =>
				{
					var instanceSettings = Settings.Get(instanceId);
					if (instanceSettings == null || instanceSettings.MailServers.Count == 0 || Jitbit.Utils.Instance.IsInstanceExpired(instanceId))
						return; //no mail servers for this instance

					await concurrentConnections.WaitAsync(cancellationToken);

					if (cancellationToken.IsCancellationRequested) //shutdown requested, bye!
						return;

					try //pray this not to crash  
					{
						var activeMailServers = instanceSettings.MailServers.Where(x => x.Disabled == false).ToList();
						foreach (var mailServer in activeMailServers)
						{
							bool throttled;
							lock (_throttledServers)
								throttled = mailServer.ServerID is int id && _throttledServers.Contains(id);
							if (throttled) //corruption control: skip ticket creation from this mailserver if it corrupted lately
								continue;

							//skip disabled servers
							if (mailServer.Disabled)
								continue;

							if (cancellationToken.IsCancellationRequested) //shutdown requested
								return;

							List<MimeMessage> msgs = null;
							try
							{
								msgs = await EmailProcessingHelpers.GetNext5Emails(mailServer, true, cancellationToken);

								_mailServerFailures.TryRemove(mailServer, out _);
								mailServer.SaveLastConnectResult("OK, fetched emails.");
							}
							catch (OperationCanceledException) { /* shutdown requested, ignoring error */  }
							catch (Exception ex) //especially for 401 errors! { message: "(401) Unauthorized.", StatusCode: 401 },
							{
								var msg = ex.Message.ToLower();

								if ((ex is MailKit.Security.AuthenticationException
									 || msg.StartsWith("logon")
									 || msg.StartsWith("[authenticationfailed]")
									 || msg.StartsWith("invalid credentials")
									 || msg.StartsWith("login")
									 || msg.StartsWith("auth")
									 || msg.StartsWith("[auth]")
									 || msg.StartsWith("[alert]")
									 || msg.Contains("(401) unauthorized.")
									 || msg.StartsWith("mailbox does not exist")
									 || msg.StartsWith("no such host is known")
									 || msg.StartsWith("intrusion prevention")
									 || msg.StartsWith("[sys/perm] your account is not enabled for pop access")
									 || msg.Contains("gpop ready for requests")
									 || msg.Contains("* ok gimap ready for requests") //IMAP ready
									 || msg.Contains("* ok the microsoft exchange imap4 service is ready")
									 || msg.Contains("erroraccessdenied")
									 || msg.StartsWith("no mailbox with such guid")
									 || msg.StartsWith("a non-recoverable error occurred during a database lookup") //exchange... (a malformed or stale cookie was used for the casconnectioncontext)
									 || msg.StartsWith("a connection attempt failed because the connected party did not properly") //endpoint is reachable, but server is down/error
									 || (ex is SocketException && msg == "resource temporarily unavailable")
									 || ex is HttpRequestException hre && (msg.Contains(":\"invalid_grant\"") || msg.Contains(":\"invalidauthenticationtoken\"") || hre.StatusCode == HttpStatusCode.NotFound) || ex is UriFormatException))
								{
									//throttle pop3 login requests. too many requests may lead to permanent block/banning of client's IP address (huge problem for SSO users that want to use email)
									if (_mailServerFailures.TryGetValue(mailServer, out var cnt))
									{
										if (cnt > 20) //fail more than 20 times in a row, then disable it. 
										{
											mailServer.Disabled = true;
											mailServer.SaveToDB();
										}
										else
											_mailServerFailures[mailServer] = cnt + 1;
									}
									else
										_mailServerFailures.TryAdd(mailServer, 1);
								}
								else
									ExceptionHandler.LogException($"Error getting inbound email from {mailServer.HostName} instance {instanceId}", ex);

								//corruption control: skip ticket creation from this mailserver on next round
								if (mailServer.ServerID != null)
								{
									lock (_throttledServers)
										_throttledServers.Add(mailServer.ServerID.Value);

									Task.Delay(60_000, cancellationToken).ContinueWith(t =>
									{
										lock (_throttledServers)
											_throttledServers.Remove(mailServer.ServerID.Value);
									});
								}

								mailServer.SaveLastConnectResult(ex.ToString());

								if (instanceId == 0)
									ExceptionHandler.SendErrorReport(ex);
							}

							//process messages
							if (msgs != null)
							{
								foreach (var m in msgs)
								{
									using (m)
									{
										try
										{
											await ProcessEmailObjectAsync(m, instanceId, mailServer.Login, mailServer.NewTicketsCategoryID is int categoryId && categoryId != -1 ? categoryId : instanceSettings.MailCheckerNewIssuesCategoryID, mailServer.HostName, skipCatPermissionCheck: true);
										}
										catch (InstanceNotFoundException)
										{
											return; // stop processing emails for this instance
										}
										catch (Exception e)
										{
											ExceptionHandler.SendErrorReport("From: " + (m.From.Any() ? m.From.Mailboxes.First().Address : ""), e);
											if (!Jitbit.Utils.Instance.IsMultiInstanceApp)
											{
												ExceptionHandler.LogException(e);
											}
											else
											{
												ExceptionHandler.LogEmailInfo("Exception processing email", m, true);
											}
										}
									}
								}

								await Task.Delay(300, cancellationToken);
								msgs = null; //free memory before initiating a new connection to the same mail server in a sec
							}
						}
					}
					finally
					{
						concurrentConnections.Release();
					}
				}));
			}
			catch (OperationCanceledException) { /* shutdown requested, ignoring error */ }
			catch (Exception ex)
			{
				ExceptionHandler.LogException("Error processing incoming email", ex);
				ExceptionHandler.SendErrorReport(ex);
			}
		}


		private static Regex _ticketNumRegex = TicketNumRegex();
		[GeneratedRegex(@"{\d+?}")]
		private static partial Regex TicketNumRegex();

		public static int ExtractTicketIdFromMessage(string subject, int instanceId, HeaderList messageHeaders, out bool foundInRefHeaders)
		{
			foundInRefHeaders = false;
			if (string.IsNullOrEmpty(subject)) return 0;

			int.TryParse(messageHeaders?["X-Jitbit-TicketID"], NumberStyles.Integer, CultureInfo.InvariantCulture, out int selfTicketId); //anti-loopback: imagine a ticket created from an email with its own T-ID in subject

			MatchCollection tokensInGoodFormat = _ticketNumRegex.Matches(subject); //{0000}
			if (tokensInGoodFormat.Count == 1) //strict mode, accept only if exactly one token found
			{
				if (int.TryParse(tokensInGoodFormat[0].ValueSpan.Slice(1, tokensInGoodFormat[0].Length - 2), out var idFromTokenGood))
				{
					//prevents replies to itself, ticket shouldn't link to itself
					if (idFromTokenGood != selfTicketId) //ignore id matched in the subject if it equals to X-Jitbit-TicketID
					{
						idFromTokenGood = TicketExistsOrMerged(idFromTokenGood, instanceId);
						if (idFromTokenGood != 0) return idFromTokenGood;
					}
				}
			}
			else if (tokensInGoodFormat.Count > 1)
			{
				foreach (Match vm in tokensInGoodFormat)
				{
					if (int.TryParse(vm.ValueSpan.Slice(1, vm.Length - 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out int idFromToken))
					{
						//prevents replies to itself, ticket shouldn't link to itself
						if (idFromToken != selfTicketId) //ignore id matched in the subject if it equals to X-Jitbit-TicketID
						{
							idFromToken = TicketExistsOrMerged(idFromToken, instanceId);
							if (idFromToken != 0) return idFromToken;
						}
					}
				}
			}

			var referencedMessageIDs = messageHeaders?["References"] + " " + messageHeaders?["In-Reply-To"];

			if (!string.IsNullOrWhiteSpace(referencedMessageIDs)) //people use both!
			{
				var idByReferencedMessageId = FindTicketByReferencedMessageID(referencedMessageIDs.Split(new[] { '\n', ' ' }, StringSplitOptions.RemoveEmptyEntries), instanceId, out bool isReplyToHelpdeskNotification);
				if (idByReferencedMessageId != 0)
				{
					foundInRefHeaders = !isReplyToHelpdeskNotification;
					if (idByReferencedMessageId != selfTicketId)
						return TicketExistsOrMerged(idByReferencedMessageId, instanceId);
					else
						return 0;
				}
			}

			return 0;
		}


		public static int TicketExistsOrMerged(int ticketId, int instanceId)
		{
			if (ticketId == 0)
				return 0;

			if (TicketUtils.TicketExists(ticketId, instanceId))
				return ticketId;

			var mergedId = TicketUtils.FindMergedTicketId(ticketId, instanceId);
			
			return ticketId == mergedId ? 0 : mergedId;
		}

		private static bool IsForTechsOnly(string subj)
		{
			return subj?.IndexOf("#tech#", StringComparison.OrdinalIgnoreCase) > -1;
		}

		private static bool ContainsCloseCommand(string subj)
		{
			return subj?.IndexOf("#close#", StringComparison.OrdinalIgnoreCase) > -1;
		}

		private static bool ContainsUnsubCommand(string subj)
		{
			return (subj?.IndexOf("#unsub#", StringComparison.OrdinalIgnoreCase) ?? -1) > -1
			       || (subj?.IndexOf("#unsubscribe#", StringComparison.OrdinalIgnoreCase) ?? -1) > -1;
		}

		public static async Task<int> ProcessEmailObjectAsync(MimeMessage msg, int instanceId, string popimapLogin, int? newIssuesCategoryId, string mailServerHostname = null, bool skipCatPermissionCheck = false)
		{
			if (msg is null) return 0; // this happens

			if (msg.Headers["X-Jitbit-discard"] == "true") //anti-loopback & spam checker can set this
			{
				ExceptionHandler.LogDebugInfo("Email from " + msg.From.Mailboxes?.FirstOrDefault()?.Address + " rejected by 'X-Jitbit-discard' filter.");
				return 0; // 0 == discarded
			}

			var instanceSettings = Settings.Get(instanceId);

			//useless-email check: no subject/body/attachments - its a waste of CPU!
			if (Startup.StaticConfiguration["disableUselessMessageFilter"] != "true" 
			    && EmailProcessingHelpers.IsUselessMessage(msg, instanceSettings.UselessFilterWhitelist, out var bounces, out var uselessReason))
			{
				var logMsg = "Email from " + msg.From.Mailboxes?.FirstOrDefault()?.Address + " rejected by 'useless' filter. " + uselessReason;
				ExceptionHandler.LogDebugInfo(logMsg);

				if (bounces != null)
				{
					foreach (var email in bounces.RecipientEmails)
					{
						TicketComments.MarkCommentAsBounced(email, bounces.StatusCode + " " + bounces.Reason);

						//handle permanent email-address-not-found errors, disable notifs
						if (bounces.StatusCode?.StartsWith("5.1.1") ?? false)
						{
							UserUtils.DisableEmailNotifications(email, instanceId, bounces.Reason);

							AuditLog.Log($"Disabled email for user '{email}' after getting a '{bounces.StatusCode}' permanent error from the mail server", instanceId);
						}
					}
				}
				else
				{
					AuditLog.Log(logMsg, instanceId);
				}

				return 0; //rejected
			}

			var mailer = msg.Headers["X-Mailer"] ?? "";
			var suppression = msg.Headers["X-Auto-Response-Suppress"] ?? "";
			var autoTag = msg.Headers["Auto-Submitted"]; //Auto-Submitted: auto-replied (RFC 3834)

			var jitbitNotification = mailer.Contains("Jitbit") || suppression.ToLower() == "all";

			//EMAIL FROM CHECK
			string fromEmail = null;
			if (msg.ReplyTo != null && msg.ReplyTo.Mailboxes.Any())
			{
				fromEmail = msg.ReplyTo.Mailboxes.First().Address;
			}
			else if (msg.From.Any() && msg.From.Mailboxes.First().Address != null)
			{
				fromEmail = msg.From.Mailboxes.First().Address;
			}

			if (msg.Sender != null) //"AND" COMPARISON HERE
			{
				if (string.IsNullOrEmpty(fromEmail) || !fromEmail.IsValidEmail())
				{
					fromEmail = msg.Sender.Address;
				}
			}

			if (string.IsNullOrWhiteSpace(fromEmail)) //still null/empty?? WTF?
			{
				AuditLog.Log("An email with subject " + msg.Subject + " was rejected because the from address is empty", instanceId);
				return 0; // empty email address, rejected
			}

			var spamTokenPosition = fromEmail.IndexOf(".sspam");
			fromEmail = spamTokenPosition < 0 ? fromEmail : fromEmail.Remove(spamTokenPosition, 6);
			//END OF FROM EMAIL CHECK

			var recipients = msg.To?.Mailboxes;
			var ccRecipients = msg.Cc?.Mailboxes;
			var ccs = Enumerable.Empty<string>();
			if (msg.Cc != null)
				ccs = ccRecipients.Select(x => x.Address); //cc list value if found

			var tos = recipients.Select(x => x.Address);

			/*
			 Flood control:
			If there are multiple mailboxes in different instances, email could go to all of them.
			Additionally, if a ticket is created from this email, and somebody from this ticket comments,
			that will result in another email being sent to hdq.async or somesuch (each instance had one).
			So, if someone sends an email, 4 tickets would be created, and somebody commented a 5th ticket later - 15 noficiation emails sent.
			Not good. The combination of MessageID and instance id will allow us to never follow this same email twice
			*/
			if (IsFlood(msg.Headers["Message-ID"], instanceId, popimapLogin, mailServerHostname))
			{
				AuditLog.Log("An email from " + fromEmail + " was rejected because MessageID was already processed (cache check)", instanceId);
				return 0;
			}

			//Loopback Detector
			if (mailer == VariousUtils.GetUniqueHdAppId(instanceId))
			{
				AuditLog.Log("An email from " + fromEmail + " was rejected because a loopback was detected", instanceId);
				return 0; //return 0 - Loop detected. Email not accepted
			}

			var userInfo = UserUtils.GetUserInfoByEmail(fromEmail, instanceId);
			if (userInfo is { Disabled: true })
			{
				AuditLog.Log("An email from " + fromEmail + " was rejected because the user is disabled", instanceId, userId: userInfo.UserID);
				return 0; //return 0 - Disabled user
			}

			var issueId = ExtractTicketIdFromMessage(msg.Subject, instanceId, msg.Headers, out var ticketIdInRefHeaders);
			
			string body = EmailProcessingHelpers.GetEmailHtmlBody(msg);

			//forwarded email check
			MailAddress originalSender = null;
			UserInfo forwarder = null;
			if (issueId == 0 && userInfo != null && instanceSettings.ExtractOriginalSenderFromFwd && EmailProcessingHelpers.IsForwardedMessage(msg.Subject, body, out originalSender)
			    && originalSender != null && userInfo.IsTech)
			{
				forwarder = userInfo; //techs can forward emails to jitbit and notify customer on behalf of themselves (else only Office365/internal)
				userInfo = UserUtils.GetUserInfoByEmail(originalSender.Address, instanceId);
				if (userInfo == null && !UnregEmailAllowed(originalSender.Address, instanceSettings))
					//so, not a jitbit user/tech sent the email forwarded AND unreg sender are not allowed - it's gonna be a problem, bail off
				{
					userInfo = forwarder;
					forwarder = null;
				}
				else
				{
					fromEmail = originalSender.Address;
				}
			}

			//find OnBehalf user, for example, mailbox routed through microsoft forms
			if (issueId == 0 && forwarder is null && msg.Headers["Resent-From"] is { } onBehalfOfEmail)
			{
				onBehalfOfEmail = onBehalfOfEmail.Replace("<", "").Replace(">", "");
				if (onBehalfOfEmail.IsValidEmail())
				{
					forwarder = UserUtils.GetUserInfoByEmail(onBehalfOfEmail, instanceId);
					if (forwarder != null && !forwarder.IsTech) //as before  
						forwarder = null; //as before 
				}
			}

			//create a user if not found
			if (userInfo == null && UnregEmailAllowed(fromEmail, instanceSettings))
			{
				if (!ADUtils.GetUserPropertiesFromADByEmail(fromEmail, out var userName, out var firstName, out var lastName, out var jobTitle, out var email, out var phone, out _, out var thumbnail, out var departmentName, out var userSid)
				    || userName == "")
					userName = fromEmail;

				var userByNameInfo = UserUtils.GetUserInfoByUsername(userName, instanceId);
				if (userByNameInfo != null)
				{
					userInfo = userByNameInfo;
				}
				else
				{
					var realNameFromEmail = originalSender == null ? msg.From.Count != 0 ? msg.From[0].Name : msg.Sender?.Name : originalSender.DisplayName;
					StringUtils.GetFirstLastNameFromFullName(realNameFromEmail, out firstName, out lastName);

					userInfo = UserUtils.AddNewUserGetInfo(userName, CryptoUtils.GenerateRandomCode(15), fromEmail, firstName, lastName,
						jobTitle, email, "", instanceId, departmentID: UserUtils.GetOrCreateDepartmentByName(instanceId, departmentName), forceCheckDomains: false, sendWelcome: true);

					// This could block emails from being processed if the query runs too long due to huge amount of users or db performance
					// later nightly job will populate SID properly		
					if (ADUtils.IsWindowsAuthentication() && !string.IsNullOrEmpty(userSid))
						UserUtils.SetUserAdSid(userInfo.UserID, userSid);
				}
			}

			//if still not found! bounce
			if (userInfo == null)
			{
				//send a notification that we couldn't find the user
				//but if we can't allow-list (i.e. namespace is restricted), AND we can't send outbound email to himtoo
				//whare are you gonna send the notification

				if (!string.IsNullOrWhiteSpace(instanceSettings.EmailTemplates.UnregUserBounceSubj) && !string.IsNullOrWhiteSpace(instanceSettings.EmailTemplates.UnregUserBounceBody))
				{
					await SendMail.SendAsync(new[] { fromEmail }, instanceSettings.EmailTemplates.UnregUserBounceSubj, instanceSettings.EmailTemplates.UnregUserBounceBody, instanceId);
				}

				AuditLog.Log("An email from " + fromEmail + " with subject " + (msg.Subject ?? "(no subject)") + " was rejected because the user was not found and couldn't be created." +
				             " Check that you have \"Accept emails from unregistered users\" setting enabled or create the user manually.", instanceId);

				return 0; //no user found/user creation not allowed
			}

			var originalSentTo = popimapLogin; //HD email address in "To:"
			//if multiple mailboxes point to this email address, then there's multiple values in "Delivered-To"
			var deliveredTo = msg.Headers["Delivered-To"];
			if (deliveredTo != null && deliveredTo != "push@localhost")
			{
				originalSentTo = deliveredTo.Trim();
			}

			//find those that are not our recipients
			var emailRecipients = tos.Concat(ccs).ToArray();

			var mailHeaders = (tos.Any() ? "To: " + string.Join(';', tos) : "") +
							  (ccs.Any() ? "\nCc: " + string.Join(';', ccs) : "");

			//attach subscribers from To and Cc
			List<int> newSubscribers = null; //no need to subscribe by default

			if (!instanceSettings.DontAddCCToSubscribers)
			{
				//all recipients minus the helpdesk mailbox address
				var recipientList = EmailProcessingHelpers.DeriveRecipientList(recipients, ccRecipients, new[] { originalSentTo, popimapLogin, instanceSettings.FromAddress });
				newSubscribers = GetOrCreateUsersFromEmails(recipientList, instanceId, instanceSettings);
			}

			if (issueId != 0) //it's a reply, add comment to issue
			{
				var ticket = TicketUtils.GetTicketInfoWithBody(issueId);

				//if we end up here, we know that ticket exists (possibly merged), but we have to verify that the subject of email matches the subject of the issue. Otherwise, if was merely a reference - create a new ticket as a reply
				if (ticketIdInRefHeaders && !msg.Subject.Contains(ticket.Subject))
				{
					return await CreateTicket(msg, userInfo, newIssuesCategoryId, instanceSettings, body, instanceId, forwarder?.UserID,
						mailHeaders, jitbitNotification, newSubscribers, skipCatPermissionCheck);
				}

				var commentingTech = userInfo.IsTech;

				//if the user sends a reply by email, but the setting to reopen tickets by email is disabled >> forward the reply in the new ticket

				if ((commentingTech && ticket.UserID != userInfo.UserID)
				    || (instanceSettings.DaysToAllowReopen <= 0 || ticket.StatusID != TicketStatus.Closed || TicketUtils.IsReopenByCustomerAllowed(ticket.ResolvedDate, instanceSettings))
				   )
				{
					body = EmailProcessingHelpers.RemoveQuotedReplyFromHTMLEmail(body, msg.Subject);

					// find inline attached images, convert to uploaded image
					// remove those from HTML and then remove all **OTHER** attachments
					// actually adds attachments to DB and returns tags to use in comments
					var (processedBody, attachments) = await ExtractAttachments(body, msg, instanceId);
					body = processedBody;

					//just add a comment and done
					await TicketComments.AddCommentToTicketAsync(ticket, userInfo.UserID, body,
						IsForTechsOnly(msg.Subject) || (instanceSettings.TechOnlyEmailReplies && !commentingTech),
						fromEmail.Contains(".jitbit.com"), //forceSilent - if from .com or some other ticket-sync system
						recipientIds: ticketIdInRefHeaders // this fixes reply-to-self thread-sync tickets
							? TicketSubscribers.GetTicketSubscribersWithTechStatus(issueId, ticket.CategoryID).Where(u => u.IsTech).Select(u => u.UserID).ToList()
							// skip this step for people who manually CC a ticket agent into an email/reply
							: null,
						suppressLastUpdatedWrite: false, attachments: attachments,
						incomingEmailRecipients: emailRecipients, emailHeaders: mailHeaders,
						fromUserInfo: userInfo
					);

					//add new subscribers (they're emailed on the next comment-posted round (if enabled))
					TicketSubscribers.AddMultiple(issueId, newSubscribers);

					//process filters: unsub and close commands
					if (ContainsUnsubCommand(msg.Subject) && commentingTech)
					{
						TicketSubscribers.RemoveSubscriber(issueId, userInfo.UserID);
					}

					if (ContainsCloseCommand(msg.Subject) && (commentingTech || (userInfo.UserID == ticket.UserID && !instanceSettings.RestrictIssueClosing)))
					{
						await TicketUtils.CloseIssue(issueId, userInfo, false, false, null, false, false, ticket);
					}
				}
				else
				{
					//"update" was sent in a reply: nah, just create a message
					msg.Subject = _ticketNumRegex.Replace(msg.Subject, ""); //remove Ticket #

					var oldIssueId = issueId;
					issueId = await CreateTicket(msg, userInfo, newIssuesCategoryId, instanceSettings, body, instanceId, forwarder?.UserID,
						mailHeaders, jitbitNotification, newSubscribers, skipCatPermissionCheck, extraComment: $"<br>Followup to ##{oldIssueId} that cannot be reopened");
					
					//now link old and new issues, so it's clear:
					if (issueId != 0)
					{
						TicketUtils.LinkTickets(oldIssueId, issueId);
					}
				}

				return issueId; //return 0 if failed to create issue, otherwise issue id;
			}

			//we are here, so, it's a new ticket, not a reply
			return await CreateTicket(msg, userInfo, newIssuesCategoryId, instanceSettings, body, instanceId, forwarder?.UserID,
				mailHeaders, jitbitNotification, newSubscribers, skipCatPermissionCheck);
		}
		
		private static async Task<(string body, List<FileAttachment> attachments)> ExtractAttachments(string body, MimeMessage msg, int instanceId)
		{
			//find all attachemnts in email
			var msgAttachments = await EmailProcessingHelpers.GetAttachmentsFromMessage(msg);
			var ticketAttachmentList = new List<FileAttachment>(msgAttachments.Count);

			foreach (var attachment in msgAttachments)
			{
				//inline attachments are replaced with *IMG TAGS BY ID*
				//so need to convert cid:Dh3JDufha,3dDH#dh7is6@ldqijsw fake-link to an img tag that we can put into the html comment body (to display in thread).
				//but the tag must be without angled brackets.
				if (attachment.ContentId is not null)
				{
					var cid = attachment.ContentId.Replace("<", "").Replace(">", "");

					if (body.Contains("cid:" + cid))
					{
						body = Regex.Replace(body, "src=[\"']?cid:" + Regex.Escape(cid) + "[\"']?", "src=\"att:" + attachment.FileName + "\""); //replace all kinds
					}
					else if ((msg.HtmlBody ?? "").Contains("cid:" + cid))
						//don't add to attachment list if this attachment is standing in body as image via content-id, otherwise, it will duplicate: as inline image AND standard attachment
					{
						continue;
					}
				}

				ticketAttachmentList.Add(new FileAttachment
				{
					FileName = attachment.FileName,
					FileData = attachment.FileData,
					InstanceID = instanceId
				});
			}

			//now, remove all embedded images that we just added:
			body = EmbeddedImgRegex().Replace(body, "");

			//cleanup from attachments, we don't need the files anymore
			EmailProcessingHelpers.RemoveAllAttachments(msg);

			//write original email (with all attachments) as an extra attachment so DBA can see it if needed
			var ms = new MemoryStream();
			msg.WriteTo(ms);
			ticketAttachmentList.Add(new FileAttachment()
			{
				FileName = "OriginalEmail.eml",
				HiddenFromTickets = true,
				InstanceID = instanceId,
				FileData = ms.ToArray()
			});

			return (body, ticketAttachmentList);
		}

		private static bool UnregEmailAllowed(string emailAddress, Settings.InstanceSettings instanceSettings)
		{
			//not allowed in settings, so false
			if (!instanceSettings.MailCheckerAllowUnregisteredUsers)
                return false;
			
			//these are free email providers: hotmail, yahoo, aol, gmail, etc. Acceping free emails, especially without client-system is usually bad
			if (instanceSettings.AllowFreeEmails == false && FreeEmailList.IsFreeEmail(emailAddress))
				return false;

			//third check - no need to bother if none of the restricted lists are enabled (most businesses don't need those)
			if (string.IsNullOrWhiteSpace(instanceSettings.MailcheckerUnregDomains) && string.IsNullOrWhiteSpace(instanceSettings.MailcheckerRestrictedDomains))
				return true;

			//str ops to find domain part of the email
			var domain = EmailProcessingHelpers.ExtractDomainFromEmail(emailAddress).ToLower();

			//check domain whitelist
			if (!string.IsNullOrWhiteSpace(instanceSettings.MailcheckerUnregDomains))
			{
				//split by various delimiters and enumerate
				return instanceSettings.MailcheckerUnregDomains.Split(new[] { ";", ",", "\n" }, StringSplitOptions.RemoveEmptyEntries)
					.Any(d => d.EqualsTrimmed(domain, StringComparison.OrdinalIgnoreCase));
			}

			//check the blacklist
			if (!string.IsNullOrWhiteSpace(instanceSettings.MailcheckerRestrictedDomains))
			{
				//split by various delimiters and enumerate
				return !instanceSettings.MailcheckerRestrictedDomains.Split(new[] { ";", ",", "\n" }, StringSplitOptions.RemoveEmptyEntries)
					.Any(d => d.EqualsTrimmed(domain, StringComparison.OrdinalIgnoreCase));
			}

			//fall back, this should never happen since we have a search above
			return true;
		}

		//refactored out of ProcessEmailObject and it's big mess
		private static async Task<int> CreateTicket(MimeMessage msg, UserInfo userInfo, int? newIssuesCategoryId, Settings.InstanceSettings instanceSettings, string body, int instanceId, int? forwarderId,
			string mailHeaders, bool suppressUserNotification, IEnumerable<int> subscribers, bool skipCatPermissionCheck, string extraComment = null)
		{
			int priority = 0;
			if (msg.Priority == MessagePriority.Urgent || msg.XPriority == XMessagePriority.Highest || msg.XPriority == XMessagePriority.High)
				priority = 1;
			else if (msg.Priority == MessagePriority.NonUrgent || msg.XPriority == XMessagePriority.Low || msg.XPriority == XMessagePriority.Lowest)
				priority = -1;

			// Create Ticket
			var (processedBody, attachments) = await ExtractAttachments(body, msg, instanceId);
			body = processedBody;
			var ticketId = await TicketUtils.AddNewTicketAsync(userInfo.UserID, newIssuesCategoryId ?? instanceSettings.MailCheckerNewIssuesCategoryID, msg.Subject, body, priority, instanceId, attachments, forwarderId, null, null, mailHeaders, null, null, TicketOrigin.Email, subscribers: subscribers, suppressUserConfirmation: suppressUserNotification, submitterUserInfo: userInfo, skipCatPermissionCheck: skipCatPermissionCheck, extraCommentToAdd: extraComment);

			if (ticketId == 0) // Failed to add new ticket (either UserID not found, or the user's cat deleted via automation rule just after creation) 
			{
				ExceptionHandler.LogDebugInfo($"Failed to create a new ticket from email. Either UserID not found or ticket deleted by automation rule right away. Instance {instanceId}");

				return 0; //ticket failed to create (permission or something else)
			}
			
			//check if the message contains MS Azure-specific X-MS-Exchange-Parent-Message-Id? Especially when the event is forwarded and we need to find the original Message-ID
			var originalRootMsgId = msg.Headers["X-MS-Exchange-Parent-Message-Id"];
			if (string.IsNullOrWhiteSpace(originalRootMsgId))
			{
				//anti-loopback: check if the email was generated by jitbit in a ticket-sync workflow:
				//consider this scenario: ticket A in mailbox-X is synced to .com, auto-replied in .com and issue B created. That would create ticket C in mailbox-X pointing to B
				//fix: look at "References" header... hmmm, that's how we identify threads sometimes. risky
				if ((msg.Headers["X-Mailer"] ?? "").Contains("Jitbit"))
					originalRootMsgId = msg.Headers["References"];
			}

			//in case some weird emails don't have message id, so we don't store nulls in the DB
			if (string.IsNullOrWhiteSpace(originalRootMsgId))
				originalRootMsgId = msg.Headers["Message-ID"];

			SetMessageID(ticketId, originalRootMsgId);
			
			return ticketId;
		}


		private static List<int> GetOrCreateUsersFromEmails(IEnumerable<MailboxAddress> emails, int instanceId, Settings.InstanceSettings instanceSettings)
		{
			var newSubscribers = new List<int>();

			if (emails != null && emails.Count() < 20) //if too many users here - quite possibly this is spam or contains an error: nah, don't process
			{
				foreach (MailboxAddress a in emails)
				{
					string email = a.Address;
					StringUtils.GetFirstLastNameFromFullName(a.Name, out var firstName, out var lastName);

					//check if user exists
					var uid = UserUtils.GetUserIDByEmail(email, instanceId);
					if (uid == 0)
						uid = UserUtils.GetUserIDByUsername(email, instanceId);

					if (uid == 0 //user not found
					    && UnregEmailAllowed(email, instanceSettings)) //user does not exist and we are allowed to create, then attempt
						uid = UserUtils.AddNewUser(email, CryptoUtils.GenerateRandomCode(15), email, firstName, lastName, "", "", "", instanceId, forceCheckDomains: false);

					if (uid != 0)
						newSubscribers.Add(uid);
				}
			}

			return newSubscribers;
		}


		//prevents duplication when a rule-triggered email is CCd to multiple mailboxes
		private static readonly FastCache<string, bool> _floodCache = new(60_000);
		private static bool IsFlood(string messageId, int instanceId, string toAddress, string mailServerHostname)
		{
			if (string.IsNullOrEmpty(messageId)) return false; //some weird emails have no message id

			var key = $"{instanceId}-{messageId}-{toAddress}-{mailServerHostname}";
			if (_floodCache.TryGet(key, out _))
				return true;

			_floodCache.AddOrUpdate(key, true, TimeSpan.FromMinutes(7));
			return false;
		}

		private static void SetMessageID(int ticketId, string messageId)
		{
			if (ticketId == 0) return;
			if (string.IsNullOrWhiteSpace(messageId)) return;

			//messageID: "<<somecode id>@mail.gmail.com>", so, if no @ - its bullshit
			//for some bullshit messages containing just a 3-digit code. ugh
			if (!messageId.Contains('@')) return;

			using (var conn = DBUtils.GetNewOpenConnection())
			{
				conn.Execute("INSERT INTO IssueEmailMessageID (IssueID, MessageID) VALUES (@ticketId, @messageId)",
					new { ticketId, messageId = messageId.Trim() });
			}
		}

		private static readonly FastCache<int, string> _msgIdCache = new(30_000);
		public static string FindMessageIDByTicket(int ticketId)
		{
			if (_msgIdCache.TryGet(ticketId, out string cachedId))
				return cachedId == "" ? null : cachedId;

			using (var conn = DBUtils.GetNewOpenConnection())
			{
				string msgId = conn.ExecuteScalar<string>("SELECT MessageID FROM IssueEmailMessageID WHERE IssueID=@ticketId", new { ticketId });
				_msgIdCache.AddOrUpdate(ticketId, msgId ?? "", TimeSpan.FromMinutes(2));
				return msgId;
			}
		}

		private static int FindTicketByReferencedMessageID(string[] messageIds, int instanceId, out bool isReplyToHdNotification)
		{
			isReplyToHdNotification = false;
			if (messageIds == null) return 0;

			messageIds = messageIds.Where(m => !string.IsNullOrEmpty(m) && m.Contains('@')).Select(m => m.Trim()).ToArray();
			if (messageIds.Length == 0) return 0;

			//first - check if match the fake-ID
			foreach (var m in messageIds)
			{
				//fake msgid: "<43.FenbenexHelpdesk@mail.example>": but some users remove the angled brackets!
				var indexOfTagStart = m.IndexOf(".JitbitHelpdesk", StringComparison.Ordinal);
				if (indexOfTagStart > 0) //positive case: no less than 1 character before the tag
				{
					var idCandidateStr = m.AsSpan()[..indexOfTagStart].TrimStart('<');
					if (StringUtils.IsNumericSpan(idCandidateStr))
					{
						isReplyToHdNotification = true;
						return idCandidateStr.IntParseFast();
					}
				}
			}

			//couldn't match the conventional way, bruteforce
			using (var conn = DBUtils.GetNewOpenConnection())
			{
				var query = @"SELECT IssueEmailMessageID.IssueID
					FROM IssueEmailMessageID JOIN hdIssues WITH(NOLOCK) ON IssueEmailMessageID.IssueID=hdIssues.IssueID
					WHERE hdIssues.InstanceID=@instanceId AND hdIssues.StatusID>-1 AND IssueEmailMessageID.MessageID IN @messageIds";
				int id = conn.ExecuteScalar<int>(query, new { messageIds, instanceId }); //issue might be deleted
				return id; //id == 0 // message not found, create a new ticket with empty mailBox
			}
		}

		[GeneratedRegex(@"<img src=[""']?cid:[^>]+>")]
        private static partial Regex EmbeddedImgRegex();
	}
}
