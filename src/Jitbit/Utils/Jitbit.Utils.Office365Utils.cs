/*
 * Reads unread inbox mail through Microsoft Graph. It first lists the IDs of unread messages, then
 * fetches each one as raw MIME in a single $batch POST and parses it with MimeKit. A second batch
 * then marks each fetched message as read (PATCH) or deletes it, depending on
 * ImapMarkSeenNotDelete. Mailbox calls go through MakeAPIRequestAndHandleTokenRefresh, which
 * retries once with a refreshed token. GCC servers use the graph.microsoft.us host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using HelpDesk.BusinessLayer;

namespace Jitbit.Utils
{
	public static class Office365Utils
	{
		private static string GetBaseUrl(bool isGcc) => isGcc
			 ? "https://graph.microsoft.us/v1.0"
			 : "https://graph.microsoft.com/v1.0";

		//called once in a while, not on login, in user settings
		//https://docs.microsoft.com/en-us/graph/api/user-get?view=graph-rest-1.0&tabs=http
		public static async Task<string?> GetMailboxName(string token, bool isGcc)
		{
			// Uses the caller's token directly with a 10 second timeout, so it gets no token
			// refresh.
			var url = GetBaseUrl(isGcc) + "/me/";

			var httpMessage = new HttpMessage()
			{
				RequestUri = new Uri(url),
				Headers = { { "Authorization", "Bearer " + token } }
			};

			var response = await JitbitHttpClient.SendAsync(httpMessage, 10_000).ConfigureAwait(false);
			return JsonSerializer.Deserialize<JsonUser>(response)!.userPrincipalName;
		}

		public static async Task<int> TestMailbox(MailServerSettings server)
		{
			return (await GetMessageIDs(server, default, 0)).Count();
		}

		private static async Task<IEnumerable<string>> GetMessageIDs(MailServerSettings server, CancellationToken cancellationToken, int top = 5)
		{
			var url = GetBaseUrl(server.Protocol == ServerType.Office365GCC) + "/users/" +
					  server.HostName + "/mailFolders/inbox" +
					  //  https://docs.microsoft.com/en-us/graph/query-parameters?tabs=http
					  "/messages?$count=true&$filter=isRead%20ne%20true" +
					  $"&$select=id{(top != 0).Then($"&$top={top}")}";

			var jsonText = await MakeAPIRequestAndHandleTokenRefresh(server,
				new HttpMessage
				{
					RequestUri = new Uri(url)
				}, 35_000, cancellationToken).ConfigureAwait(false);

			try
			{
				return JsonSerializer.Deserialize<JsonO365messages>(jsonText, HdJsonContext.Default.JsonO365messages)!.value!.Select(m => m.id)!;
			}
			catch (Exception exception)
			{
				// Any parse failure is rethrown with the raw response text so the Graph error body
				// is visible.
				throw new Exception("Unexpected response: " + jsonText, exception);
			}
		}

		public static async Task<List<MimeKit.MimeMessage>> GetMessages(MailServerSettings server, CancellationToken cancellationToken)
		{
			var messages = new List<MimeKit.MimeMessage>();

			//https://docs.microsoft.com/en-us/graph/api/resources/message?view=graph-rest-1.0
			var messageIDs = await GetMessageIDs(server, cancellationToken).ConfigureAwait(false);

			// With no unread messages, neither batch request is sent.
			if (!messageIDs.Any())
				return messages;

			//fetch all messages again, this time in MIME format
			//https://docs.microsoft.com/en-us/graph/api/message-get?view=graph-rest-1.0&tabs=http#example-3-get-a-message-in-mime-format

			//*shout-out to https://alphasoftware.com/post/fix-for-429-too-many-requests-response-for-microsoft-graph-api
			var batchRequest = new StringBuilder("{ \"requests\": [ ");
			// Each request id equals the message id, so the ids in the responses can address the
			// same messages in the marking batch.
			foreach (var id in messageIDs)
				batchRequest.Append($$"""
					{
						"id" : "{{id}}",
						"method" : "GET",
						"url" : "/users/{{server.HostName}}/messages/{{id}}/$value"
					},
				""");
			batchRequest.Append(" ] }");

			var baseUrl = GetBaseUrl(server.Protocol == ServerType.Office365GCC);


			var mimeMessages = await MakeAPIRequestAndHandleTokenRefresh(server,
				new HttpMessage
				{
					RequestUri = new Uri(baseUrl + "/$batch"),
					Method = HttpMethod.Post,
					Content = new StringContent(batchRequest.ToString(), Encoding.UTF8, "application/json")
				},
				70_000, cancellationToken);

			// On cancellation after the download, an empty list is returned and nothing is marked
			// or deleted.
			if (cancellationToken.IsCancellationRequested)
				return messages;

			//parse it
			var result = JsonSerializer.Deserialize<BatchJsonRespopnse>(mimeMessages, HdJsonContext.Default.BatchJsonRespopnse)
					   ?? throw new NullReferenceException("Wrong json from o365: " + mimeMessages);

			batchRequest = new StringBuilder("{ \"requests\": [ ");
			foreach (var response in result.responses)
			{
				// Only responses with status 200 are parsed and marked. Other messages stay
				// untouched and are picked up on a later call.
				if (response.status == 200)
				{
					// The MIME content arrives in the body as base64 text and is decoded back to
					// bytes before MimeKit loads it.
					var binaryData = Convert.FromBase64String(response.body!);
					messages.Add(MimeKit.MimeMessage.Load(new MemoryStream(binaryData)));

					//mark all as read
					batchRequest.Append($$"""
						{
							"id" : "{{response.id}}",
							"url" : "/users/{{server.HostName}}/messages/{{response.id}}/", {{(server.ImapMarkSeenNotDelete
									? "\"method\" : \"PATCH\", \"body\" : { \"isRead\" : true }, \"headers\": { \"Content-Type\": \"application/json\" }"
									: "\"method\" : \"DELETE\"")}}
						},
					""");
				}
			}
			batchRequest.Append(" ] }");

			// This call uses a default token, so the marking batch runs even if the caller cancels
			// during it. Its response body is ignored.
			await MakeAPIRequestAndHandleTokenRefresh(server,
				new HttpMessage
				{
					RequestUri = new Uri(baseUrl + "/$batch"),
					Method = HttpMethod.Post,
					Content = new StringContent(batchRequest.ToString(), Encoding.UTF8, "application/json")
				},
				30_000, default);

			return messages;
		}

		/// <summary>
		/// Adds the current token as a bearer header. Only a 401 whose body contains "token"
		/// (case-insensitively) triggers a single refresh and resend. Any other status returns its
		/// body as a string without further checks.
		/// </summary>
		private static async Task<string> MakeAPIRequestAndHandleTokenRefresh(MailServerSettings server, HttpMessage httpMessage, int timeout = 30_000, CancellationToken cancellationToken = default)
		{
			httpMessage.Headers.Add("Authorization", "Bearer " + server.Office365Token);

			var response = await JitbitHttpClient.SendAsyncMsg(httpMessage, timeout, cancellationToken).ConfigureAwait(false);
			var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

			if (response.StatusCode == HttpStatusCode.Unauthorized && content.ContainsIgnoreCase("token"))
			{
				//try to refresh the token and then try again
				await server.RefreshO365Token(cancellationToken).ConfigureAwait(false);

				var newToken = server.Office365Token;

				var newMessage = new HttpMessage();
				// The retry is a copy of the original message's settings, with the Authorization
				// header swapped for the refreshed token.
				PropMapper.CopyTo(httpMessage, newMessage);
				newMessage.Headers.Remove("Authorization");
				newMessage.Headers.Add("Authorization", "Bearer " + newToken);

				return await JitbitHttpClient.SendAsync(newMessage, timeout, cancellationToken).ConfigureAwait(false);
			}

			return content;
		}


		/// <summary>
		/// Property names are lowercase to match the JSON field names Graph returns.
		/// </summary>
		public class JsonO365messages
		{
			public Value[]? value { get; set; }
			public class Value
			{
				public string? id { get; set; }
			}
		}
		class JsonUser
		{
			public string? userPrincipalName { get; set; } //email address
		}
		public class BatchJsonRespopnse
		{
			public Response[]? responses { get; set; }
		}
		/// <summary>
		/// One entry in a batch reply, matched to its request by id. Body holds the base64 MIME
		/// text when status is 200.
		/// </summary>
		public class Response
		{
			public string? id { get; set; }
			public int status { get; set; }
			public string? body { get; set; }
		}
	}
}
