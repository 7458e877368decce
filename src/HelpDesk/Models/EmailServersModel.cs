/*
 * Exposes an instance's configured mail servers and tests one of them. TestEmailServer picks a
 * connection probe by protocol. It can also fetch up to five emails and run them through normal
 * incoming-mail processing. Any exception becomes an HTML error message and a flag, so callers
 * never see it thrown.
 */
using System;
using HelpDesk.BusinessLayer;
using System.Threading.Tasks;
using MimeKit;
using System.Net.Mail;
using System.Collections.Generic;
using Jitbit.Utils;
using System.Linq;

namespace HelpDesk.Models
{
	public class EmailServersModel
	{
		public List<MailServerSettings> Servers { get; set; }

		public EmailServersModel(int instanceId)
		{
			var settings = Settings.Get(instanceId);

			Servers = settings.MailServers;
		}

		/// <summary>
		/// Test connectivity and fetch some emails to see if connection settings are correct
		/// </summary>
		public async static Task<(string messageText, bool isError)> TestEmailServer(MailServerSettings server, int instanceId, bool fetch = false)
		{
			string messageText;
			try
			{
				// Stays 0 if the protocol matches none of the branches, which is then reported as
				// 0 messages.
				var totalMsgs = 0;
				//test the server
				if (server.Protocol == ServerType.IMAP)
				{
					totalMsgs = await EmailProcessingHelpers.TestImap(server.HostName, server.Port, server.Login, server.Password, server.UseSSL);
				}
				else if (server.Protocol == ServerType.POP3)
				{
					totalMsgs = await EmailProcessingHelpers.TestPop3(server.HostName, server.Port, server.Login, server.Password, server.UseSSL);
				}
				else if (server.Protocol == ServerType.EWS)
				{
					totalMsgs = await EmailProcessingHelpers.TestEws(server.HostName, server.Login, server.Password, server.EwsImpersonatedUserEmail);
				}
				else if (server.Protocol == ServerType.Office365 || server.Protocol == ServerType.Office365_S2S)
				{
					totalMsgs = await Office365Utils.TestMailbox(server).ConfigureAwait(false);
				}

				// Fetch mode is not read-only: messages, including already read ones, are
				// processed for this instance and the server's new-tickets category.
				if (fetch) //fetch and process a couple of emails
				{
					var emails = await EmailProcessingHelpers.GetNext5Emails(server, fetchreadEmails:true);

					var msgProcessed = 0;
					foreach (var message in emails)
					{
						await MailChecker.ProcessEmailObjectAsync(message, instanceId, server.Login, server.NewTicketsCategoryID);
						msgProcessed++;
					}

					// If processing fails partway through, control goes to the catch block and
					// this count is not reported.
					messageText = $"Successfully fetched <u><b>{msgProcessed}</b></u> emails from <u><b>{server.Login}</b></u>";
				}
				else
				{
					messageText = $"Successfully connected to <u><b>{server.HostName}</b></u> as <u><b>{server.Login}</b></u>, {totalMsgs} messages in 'inbox'";
				}

				return (messageText: messageText, isError: false);
			}
			catch (Exception ex)
			{
				// Errors from connecting and from processing alike end here, with the exception
				// message appended after an HTML header.
				messageText = "<b>Error connecting to server</b>:<br><br>";
				messageText += ex.Message;
				return (messageText: messageText, isError: true);
			}
		}
	}

}
