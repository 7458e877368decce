/*
 * Wraps five outside services in static helpers on the partial Integrations class: Lansweeper
 * asset lookups over GraphQL, Microsoft Teams and Slack webhook notifications, Snipe-IT hardware
 * lookups, and a Stripe customer search by email. Each call builds its request by hand, sends it
 * through the shared HTTP client and, where a reply is needed, maps the JSON onto small nested DTO
 * classes whose property names follow the remote field names. Lansweeper and Stripe load the
 * instance settings themselves. Teams and Slack receive instance settings from the caller, and
 * Snipe-IT receives an IntegrationSettings object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Jitbit.Utils;

namespace HelpDesk.BusinessLayer;

public static partial class Integrations
{
	/// <summary>
	/// Queries one Lansweeper site, whose id comes from the instance settings, through a single
	/// GraphQL endpoint; each public method builds a query string and hands it to SendGraphQL.
	/// </summary>
	public static class Lansweeper
	{
		private const string EndpointUrl = "https://api.lansweeper.com/api/v2/graphql";

		public static async Task<AssetsResponse.Item[]> GetAssets(int instanceId, string searchFilter)
		{
			var settings = Settings.Get(instanceId);
			var integrationSettings = settings.Integration;

			// Backslashes are escaped before quotes so the filter stays inside the GraphQL string
			// literal; in the other order, the backslashes added for quotes would be doubled. For
			// example, a"b becomes a\"b. A null filter stays null and interpolates as nothing.
			searchFilter = searchFilter?.Replace("\\", @"\\").Replace("\"", @"\""");

			// The filter is a LIKE match on the asset name, and only the name and key fields are
			// requested, which is all the Item DTO maps.
			var graphqlQuery = $@"
					query getAssetResources {{
						site(id: ""{integrationSettings.LansweeperSiteId}"") {{
							assetResources(
								fields: [""assetBasicInfo.name"" ""key""]
								filters: {{
									conjunction: AND
									conditions: [
									  {{ operator: LIKE, path: ""assetBasicInfo.name"", value: ""{searchFilter}"" }}
									]
								  }}
							)

							{{
								items
							}}
						}}
					}}";

			var response = await SendGraphQL(graphqlQuery, instanceId);

			// A null anywhere along data.site.assetResources, such as a reply without data, throws
			// NullReferenceException here.
			return JsonSerializer.Deserialize<AssetsResponse>(response).data.site.assetResources.items;
		}

		public static async Task<(string Name, string Url, string Key)> GetAssetDetails(int instanceId, string assetKey)
		{
			var settings = Settings.Get(instanceId);
			var integrationSettings = settings.Integration;

			// Uses the same escaping as GetAssets, so a key holding quotes or backslashes cannot
			// end the GraphQL string early.
			assetKey = assetKey?.Replace("\\", @"\\").Replace("\"", @"\""");

			var graphqlQuery = $@"
					{{
						site(id: ""{integrationSettings.LansweeperSiteId}"") {{
							assetDetails(key: ""{assetKey}"") {{
								url
								key
								assetBasicInfo {{
									name
								}}
							}}
						}}
					}}";

			var response = await SendGraphQL(graphqlQuery, instanceId);
			var json = JsonSerializer.Deserialize<AssetInfoResponse>(response);
			// Flattens the nested reply into a named tuple of name, url and key.
			return new(json.data.site.assetDetails.assetBasicInfo.name, json.data.site.assetDetails.url, json.data.site.assetDetails.key);
		}

		/// <summary>
		/// Wraps the GraphQL text as the query member of a JSON body and posts it with the site
		/// token in a Token-scheme Authorization header, returning the raw reply for the caller to
		/// deserialize.
		/// </summary>
		private static async Task<string> SendGraphQL(string query, int instanceId)
		{
			var settings = Settings.Get(instanceId);
			var integrationSettings = settings.Integration;

			// Escapes the query a second time, now for JSON: a\"b inside the query is sent as
			// a\\\"b and decodes back to a\"b on the server. Newlines and tabs become spaces and
			// carriage returns are dropped, because raw control characters are not allowed in a
			// JSON string.
			query = query.Replace("\\", @"\\").Replace("\"", @"\""").Replace("\n", " ").Replace("\r", "").Replace("\t", " ");

			string postData = $"{{ \"query\": \"{query}\" }}";

			return await JitbitHttpClient.SendAsync(new HttpMessage
			{
				RequestUri = new(EndpointUrl),
				Method = HttpMethod.Post,
				Content = new StringContent(postData, Encoding.UTF8, "application/json"),
				Headers =
				{
					{ "Authorization", "Token " + integrationSettings.LansweeperToken }
				}
			}, 10000);
		}

		/// <summary>
		/// Mirrors the shape data.site.assetResources.items; the lower-case names match the reply,
		/// because the deserializer runs without options and so compares names case-sensitively.
		/// </summary>
		public class AssetsResponse
		{
			public Data data { get; set; }

			public class Data
			{
				public Site site { get; set; }
			}

			public class Site
			{
				public Assetresources assetResources { get; set; }
			}

			public class Assetresources
			{
				public Item[] items { get; set; }
			}

			public class Item
			{
				public Assetbasicinfo assetBasicInfo { get; set; }
				public string key { get; set; }
			}

			public class Assetbasicinfo
			{
				public string name { get; set; }
			}
		}
		/// <summary>
		/// Mirrors data.site.assetDetails for the single-asset query, with the name nested under
		/// assetBasicInfo as in the request.
		/// </summary>
		public class AssetInfoResponse
		{
			public Data data { get; set; }

			public class Data
			{
				public Site site { get; set; }
			}

			public class Site
			{
				public Assetdetails assetDetails { get; set; }
			}

			public class Assetdetails
			{
				public string url { get; set; }
				public string key { get; set; }
				public Assetbasicinfo assetBasicInfo { get; set; }
			}

			public class Assetbasicinfo
			{
				public string name { get; set; }
			}
		}
	}

	/// <summary>
	/// Posts MessageCard JSON to the instance's Teams incoming webhook; both methods return at once
	/// unless the integration is enabled and a webhook URL is set.
	/// </summary>
	public class MsTeams
	{
		public static async Task SendNewKbNotification(string subj, string body, string url, Settings.InstanceSettings settings)
		{
			if (!settings.Integration.MsTeamsEnabled || string.IsNullOrWhiteSpace(settings.Integration.MsTeamsWebhookUrl))
				return;

			//escaping double quotes and backslashes as JSON requirement
			string json =
				$@"{{
							""@type"": ""MessageCard"",
							""@context"": ""https://schema.org/extensions"",
							""summary"": ""New KB article created: {System.Web.HttpUtility.JavaScriptStringEncode(StringUtils.SmartTrim(subj, 100, ' ', "..."))}"",
							""themeColor"": ""0078D7"",
							""title"": ""New KB article: {System.Web.HttpUtility.JavaScriptStringEncode(subj)}"",
							""sections"": [
								{{
									""activityTitle"": ""New KB article: {System.Web.HttpUtility.JavaScriptStringEncode(subj)}"",
									""activitySubtitle"": ""In {System.Web.HttpUtility.JavaScriptStringEncode(settings.Title)}"",
									""text"": ""{System.Web.HttpUtility.JavaScriptStringEncode(StringUtils.SmartTrim(StringUtils.StripHTMLFast(body, false), 255, ' ', "..."))}"",
								}}
							],
							""potentialAction"": [
								{{
									""@type"": ""OpenUri"",
									""name"": ""View article"",
									""targets"": [
										{{
											""os"": ""default"",
											""uri"": ""{System.Web.HttpUtility.JavaScriptStringEncode(url)}""
										}}
									]
								}}
							]
						}}";
			// Only HttpRequestException is caught; other exceptions, such as UriFormatException
			// from a malformed webhook URL, propagate to the caller.
			try
			{
				await JitbitHttpClient.SendAsync(new HttpMessage
				{
					RequestUri = new(settings.Integration.MsTeamsWebhookUrl),
					Method = HttpMethod.Post,
					Content = new StringContent(json, Encoding.UTF8, "application/json")
				});
			}
			catch (HttpRequestException ex)
			{
				// Failures here are sent as an error report, while the ticket notification below
				// only logs them.
				ex.SendErrorReport();
			}
		}

		public static async Task SendNewTicketNotification(AutomationTicketInfo ticket, Settings.InstanceSettings settings)
		{
			if (!settings.Integration.MsTeamsEnabled || string.IsNullOrWhiteSpace(settings.Integration.MsTeamsWebhookUrl))
				return;

			//escaping double quotes and backslashes as JSON requirement
			string submitterCompany = System.Web.HttpUtility.JavaScriptStringEncode(ticket.SubmitterUserInfo.CompanyName);
			// Each field is JavaScript-string encoded up front so the template can interpolate it
			// directly; the body is stripped of HTML and passed through SmartTrim with a limit of
			// 256.
			string url = System.Web.HttpUtility.JavaScriptStringEncode(TicketUtils.GetIssueUrl(ticket.TicketID, ticket.InstanceID));
			string subj = System.Web.HttpUtility.JavaScriptStringEncode(ticket.Subject);
			string body = System.Web.HttpUtility.JavaScriptStringEncode(StringUtils.SmartTrim(StringUtils.StripHTMLFast(ticket.Body, false), 256, ' ', "..."));
			string submitter = System.Web.HttpUtility.JavaScriptStringEncode(ticket.SubmitterUserInfo.FullName);
			string category = System.Web.HttpUtility.JavaScriptStringEncode(TicketCategories.GetCategoryName(ticket.InstanceID, ticket.CategoryID, true));
			string json =
				$@"{{
							""@type"": ""MessageCard"",
							""@context"": ""https://schema.org/extensions"",
							""summary"": ""New ticket: {StringUtils.SmartTrim(subj, 100, ' ', "...")}"",
							""themeColor"": ""0078D7"",
							""title"": ""New ticket: {subj}"",
							""sections"": [
								{{
									""activityTitle"": ""{submitter}"",
									""activitySubtitle"": "" {submitterCompany}"",
									""facts"": [
										{{
											""name"": ""Category:"",
											""value"": ""{category}""
										}}
									],
									""text"": ""{body}"",
								}}
							],
							""potentialAction"": [
								{{
									""@type"": ""OpenUri"",
									""name"": ""View in JitBit"",
									""targets"": [
										{{
											""os"": ""default"",
											""uri"": ""{url}""
										}}
									]
								}}
							]
						}}";
			try
			{
				// Sent through SendAsyncMsg rather than the SendAsync used for KB notifications; a
				// caught HttpRequestException is logged.
				await JitbitHttpClient.SendAsyncMsg(new HttpMessage
				{
					RequestUri = new(settings.Integration.MsTeamsWebhookUrl),
					Method = HttpMethod.Post,
					Content = new StringContent(json, Encoding.UTF8, "application/json")
				});
			}
			catch (HttpRequestException ex)
			{
				ex.LogException();
			}
		}
	}

	/// <summary>
	/// Posts a blocks-format message to the Slack webhook URL taken from the instance settings.
	/// </summary>
	public static class Slack
	{
		public static async Task SendSlackNewTicketNotification(AutomationTicketInfo ticket, Settings.InstanceSettings settings)
		{
			string webhookUrl = settings.Integration.SlackWebhookURL;
			string companyName = ticket.SubmitterUserInfo.CompanyName;
			string issueAbsoluteUrl = System.Web.HttpUtility.JavaScriptStringEncode(TicketUtils.GetIssueUrl(ticket.TicketID, ticket.InstanceID));
			string ticketSubject = System.Web.HttpUtility.JavaScriptStringEncode(ticket.Subject);
			string ticketBodyAsHtml = System.Web.HttpUtility.JavaScriptStringEncode(StringUtils.SmartTrim(StringUtils.StripHTMLFast(ticket.Body, false), 256, ' ', "..."));
			// Name and company are joined as Name (Company) before encoding, so a null company
			// gives Name ().
			string fromFieldText = System.Web.HttpUtility.JavaScriptStringEncode(ticket.SubmitterUserInfo.FullName + " (" + companyName + ")");
			string categoryName = System.Web.HttpUtility.JavaScriptStringEncode(TicketCategories.GetCategoryName(ticket.InstanceID, ticket.CategoryID, true));

			// The subject becomes a mrkdwn link of the form <url|subject>. It is followed by the
			// body, a divider and a section with two fields for sender and category.
			var message =
				$@"{{ ""blocks"": [
					{{
						""type"": ""section"",
						""text"": {{
							""type"": ""mrkdwn"",
							""text"": ""You have a new ticket:\n*<{issueAbsoluteUrl}|{ticketSubject}>*""
						}}
					}},
					{{
						""type"": ""section"",
						""text"": {{
							""type"": ""mrkdwn"",
							""text"": ""{ticketBodyAsHtml}""
						}}
					}},
					{{ ""type"": ""divider"" }},
					{{
						""type"": ""section"",
						""fields"": [
							{{
								""type"": ""mrkdwn"",
								""text"": ""*From:*\n {fromFieldText}""
							}},
							{{
								""type"": ""mrkdwn"",
								""text"": ""*Category:*\n{categoryName}""
							}}
						]
					}}
				]}}";

			// Every exception, including one from building the Uri, is swallowed, so a Slack
			// failure never reaches the caller.
			try
			{
				await JitbitHttpClient.SendAsyncMsg(new HttpMessage
				{
					RequestUri = new(webhookUrl),
					Method = HttpMethod.Post,
					Content = new StringContent(message, Encoding.UTF8, "application/json")
				});
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Reads Snipe-IT hardware through its REST API with a bearer token, and returns the results as
	/// pipe-separated name and id text for the caller.
	/// </summary>
	public static class SnipeIt
	{
		public static async Task<AssetDto> GetAssetById(int id, IntegrationSettings integrationSettings)
		{
			// Any failure, network or JSON, returns a placeholder AssetDto with id 0 and a null
			// model, whose name carries the message, instead of throwing.
			try
			{
				// TrimEnd('/') stops a base URL that ends in a slash from producing a double slash
				// before /api/v1/hardware/.
				var responseStr = await JitbitHttpClient.SendAsync(new HttpMessage
				{
					RequestUri = new Uri(integrationSettings.SnipeItUrl.TrimEnd('/') + "/api/v1/hardware/" + id.ToString()),
					Headers =
					{
						{ "Authorization", "Bearer "+integrationSettings.SnipeItToken }
					}
				});

				return JsonSerializer.Deserialize<AssetDto>(responseStr);
			}
			catch (Exception)
			{
				return new AssetDto { name = "Error: Too many request to SnipeIT API" };
			}
		}

		public static async Task<string> SearchAssets(string query, IntegrationSettings integrationSettings)
		{
			// The search text is URL-escaped and null is sent as an empty search; a failed request
			// here is not caught by the try below.
			var responseStr = await JitbitHttpClient.SendAsync(new HttpMessage
			{
				RequestUri = new Uri(integrationSettings.SnipeItUrl.TrimEnd('/') + "/api/v1/hardware/?search=" + Uri.EscapeDataString(query ?? string.Empty)),
				Headers =
				{
					{ "Authorization", "Bearer "+integrationSettings.SnipeItToken }
				}
			});

			var sb = new StringBuilder();
			try
			{
				var response = JsonSerializer.Deserialize<AssetsResponseDto>(responseStr);
				var assets = response?.rows ?? new List<AssetDto>();
				// Each asset becomes one line 'model name (id)|id' ending in CRLF, with pipes in
				// the name replaced by spaces so the pipe stays the separator; model A|B with id 7
				// gives 'A B (7)|7'.
				foreach (var asset in assets)
					sb.Append(asset.model.name.Replace('|', ' ') + $" ({asset.id})").Append('|').Append(asset.id).Append("\r\n");
			}
			catch (Exception)
			{
				// A parse failure appends one entry whose value is 0, after any lines already
				// written.
				sb.Append("Too many request to SnipeIT API - enter an asset ID manually|0");
			}

			return sb.ToString();
		}

		public static async Task<string> GetAssetsForDisplay(int ticketId, IntegrationSettings integrationSettings)
		{
			// Stored ids form a comma-separated string; an empty value returns an empty string at
			// once.
			var assetIds = GetIntegrationsData(ticketId, IntegrationDataType.SnipeIt);
			if (string.IsNullOrEmpty(assetIds))
				return string.Empty;


			// Entries that do not parse as int, such as the blank after a trailing comma, are
			// dropped.
			var assetIdsArray = assetIds.Split(',').Select(x =>
			{
				if (!int.TryParse(x, out var val))
					return (int?)null;
				return val;
			}).Where(x => x.HasValue).Select(x => x.Value).ToArray();

			var retVal = new StringBuilder();
			// Assets are fetched one at a time in stored order, and each appends 'name (id)|id,'
			// so the result ends with a comma. A failed fetch still appends its placeholder, which
			// gives ' (0)|0,' because its model is null.
			foreach (var assetId in assetIdsArray)
			{
				var asset = await GetAssetById(assetId, integrationSettings);
				if (asset != null)
					retVal.Append(asset.model?.name?.Replace('|', ' ') + $" ({asset.id})").Append('|').Append(asset.id).Append(",");
			}

			return retVal.ToString();
		}

		/// <summary>
		/// Maps only the fields read here; the lower-case names match the API JSON under
		/// case-sensitive default deserialization.
		/// </summary>
		public class AssetDto
		{
			public int id { get; set; }
			public string name { get; set; }
			public string asset_tag { get; set; }
			public Model model { get; set; }
		}

		public class Model
		{
			public string name { get; set; }
		}

		public class AssetsResponseDto
		{
			public List<AssetDto> rows { get; set; }
		}
	}

	/// <summary>
	/// Searches customers on a connected account: the platform client secret is the Basic user name
	/// and the instance's StripeToken goes in the Stripe-Account header.
	/// </summary>
	public static class Stripe
	{
		/// <summary>
		///		Returns Stripe customer data and optionally an error message, if any
		/// </summary>
		public static async Task<(StripeCustomer Customer, string ErrorMessage)> GetStripeCustomer(int instanceId, string email)
		{
			// Uri.EscapeDataString below throws on a null email before any request is sent.
			var settings = Settings.Get(instanceId);
			var integrationSettings = settings.Integration;

			//this is a search for a customer by email
			string uri = $"https://api.stripe.com/v1/customers?limit=3&email=" + Uri.EscapeDataString(email);

			var apiResponseText = await JitbitHttpClient.SendAsync(new HttpMessage
			{
				BasicAuthorization = new(OAuthUtils.Stripe.ClientSecret, String.Empty),
				Headers =
				{
					{ "Stripe-Account", integrationSettings.StripeToken }
				},
				RequestUri = new(uri)
			}, 10000, default, false);

			//extract a specific json field from the response
			var jsonElement = JsonDocument.Parse(apiResponseText);
			// An error reply carries error.message, which is returned with a null customer instead
			// of throwing.
			if (jsonElement.RootElement.TryGetProperty("error", out var error))
				return (null, error.GetProperty("message").ToString());

			if (jsonElement.RootElement.TryGetProperty("data", out var data))
			{
				// The search asks for up to three matches but only the first is deserialized.
				var matches = data.EnumerateArray().ToList();
				if (matches.Any())
					return (JsonSerializer.Deserialize<StripeCustomer>(matches.First().ToString()), null);

				// With no match, a customer holding only the searched email is returned, so the
				// caller still gets a non-null object.
				return (new StripeCustomer { Email = email }, null);
			}

			// A reply with neither error nor data also falls back to the email-only customer.
			return (new StripeCustomer { Email = email }, null);
		}

		/// <summary>
		/// Converts Stripe's Unix-second integers to UTC DateTime and back; 60 reads as one minute
		/// past the epoch. Writing converts local values to UTC first and drops fractions of a
		/// second.
		/// </summary>
		internal class UnixSecondsDateTimeConverter : JsonConverter<DateTime>
		{
			public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
				=> DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64()).UtcDateTime;

			public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
				=> writer.WriteNumberValue(new DateTimeOffset(value.ToUniversalTime()).ToUnixTimeSeconds());
		}

		/// <summary>
		/// Only Created uses the custom converter; every other property is mapped by its
		/// JsonPropertyName with default conversion.
		/// </summary>
		public class StripeCustomer
		{
			/// <summary>
			/// Unique identifier for the object.
			/// </summary>
			[JsonPropertyName("id")]
			public string Id { get; set; }

			/// <summary>
			/// The customer account balance.
			/// </summary>
			[JsonPropertyName("account_balance")]
			public long AccountBalance { get; set; }

			/// <summary>
			/// Time at which the object was created. Measured in seconds since the Unix epoch.
			/// </summary>
			[JsonPropertyName("created")]
			[JsonConverter(typeof(UnixSecondsDateTimeConverter))]
			public DateTime Created { get; set; }

			/// <summary>
			/// Three-letter ISO code for the currency the customer can be charged in for recurring billing purposes.
			/// </summary>
			[JsonPropertyName("currency")]
			public string Currency { get; set; }

			/// <summary>
			/// True for deleted customers.
			/// </summary>
			[JsonPropertyName("deleted")]
			public bool? Deleted { get; set; }

			/// <summary>
			/// When the customer's latest invoice is billed by charging automatically, true if the invoice's latest charge failed.
			/// </summary>
			[JsonPropertyName("delinquent")]
			public bool Delinquent { get; set; }

			/// <summary>
			/// An arbitrary string that you can attach to a customer object.
			/// </summary>
			[JsonPropertyName("description")]
			public string Description { get; set; }

			/// <summary>
			/// The customer's email address.
			/// </summary>
			[JsonPropertyName("email")]
			public string Email { get; set; }

			/// <summary>
			/// The prefix for the customer's invoices.
			/// </summary>
			[JsonPropertyName("invoice_prefix")]
			public string InvoicePrefix { get; set; }

			/// <summary>
			/// Set of key-value pairs 
			/// </summary>
			[JsonPropertyName("metadata")]
			public Dictionary<string, string> Metadata { get; set; }
		}
	}
}
