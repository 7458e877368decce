/*
 * Sends helpdesk tickets to outside services: it creates ClickUp tasks and GitHub or GitLab
 * issues. Tokens and base URLs come from the ticket's instance integration settings, and the
 * created item's URL is recorded on the ticket through UpdateTicketIntegrationsData. The GPT class
 * builds an OpenAI chat-completions request from a prompt, the HTML-stripped ticket text and its
 * comments, and can add knowledge-base articles found by a separate similarity service. Both the
 * streaming and the non-streaming request paths go through PrepareJSON, which runs GetGptText and
 * then SummarizeLongTickets, so long tickets are summarized in chunks before the main request is
 * sent.
 */
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using HelpDesk.Models;
using Jitbit.Utils;
using static System.Net.Mime.MediaTypeNames;
using static System.Net.WebRequestMethods;

namespace HelpDesk.BusinessLayer;

public static partial class Integrations
{

  /// <summary>
  ///   Provides access to the ClickUp  integration settings and tasks
  /// </summary>
  public static partial class ClickUp
  {
    private static readonly FastCache<int, List<(long id, string name, string pictureResource, string isGroup)>>
      _listCachePerInstance = new(10000);

    /// <summary>
    /// Root of the ClickUp v2 API; task creation appends /list/{listId}/task to it.
    /// </summary>
    private static string _baseUrl = "https://api.clickup.com/api/v2";

    /// <summary>
    ///   Creates clickup task for ticket
    /// </summary>
    /// <param name="subject">The subject.</param>
    /// <param name="description">The description.</param>
    /// <param name="ticket">The ticket.</param>
    public static async Task CreateClickUpTask(string subject, string description, TicketBasicInfo ticket, int listId)
    {
      // The body is hand-built JSON. Subject and description pass through JsonEncodedText.Encode
      // so that quotes and line breaks stay valid inside the string literals. In this verbatim
      // string the \n is a JSON escape, so the ticket link lands on a new line of the task
      // description. Priority is fixed at 3 and notify_all is true.
      string requestBody = @$"
{{
	""name"": ""{JsonEncodedText.Encode(subject ?? string.Empty)}"",
	""description"": ""{JsonEncodedText.Encode(description ?? string.Empty)} \n{TicketUtils.GetIssueUrl(ticket.TicketID, ticket.InstanceID)}"",
	""assignees"": [],
	""tags"": [],
	""status"": null,
	""priority"": 3,
	""due_date"": null,
	""due_date_time"": false,
	""time_estimate"": null,
	""start_date"": null,
	""start_date_time"": false,
	""notify_all"": true,
	""parent"": null,
	""links_to"": null,
	""check_required_custom_fields"": false,
	""custom_fields"": []
}}";

      // Settings are read for the ticket's own instance, so each instance posts with its own
      // ClickUp token.
      var integrationSettings = Settings.Get(ticket.InstanceID).Integration;

      // The token goes into the Authorization header as it is, with no scheme prefix, and an empty
      // string is sent when no token is set.
      var resultJson = await JitbitHttpClient.SendAsync(new HttpMessage
      {
        RequestUri = new Uri(_baseUrl + $"/list/{listId}/task"),
        Headers = { { "Authorization", integrationSettings.ClieckUpToken ?? "" } },
        Method = HttpMethod.Post,
        Content = new StringContent(requestBody, Encoding.UTF8, "application/json")
      });

      // retrieve Clickup URL
      dynamic responseObject = Newtonsoft.Json.JsonConvert.DeserializeObject(resultJson);
      // The url property of the created task is read dynamically from the response JSON.
      string clickupUrl = responseObject.url;

      // That URL is stored on the ticket under the ClickUp integration type.
      Integrations.UpdateTicketIntegrationsData(ticket.TicketID, IntegrationDataType.ClickUp, clickupUrl);
    }
  }

  public static partial class GPT
  {
    /// <summary>
    /// Shared by GetGPTSummary, GetGPTSummaryNonStreaming and, through the latter, by the chunk
    /// summaries in SummarizeLongTickets.
    /// </summary>
    private static string _summaryPrompt =
      "Summarize the following conversation with the most unique and helpful points into a numbered list. The summary has to be in the same language the conversation is written in.\n\n";

    /// <summary>
    /// Returns the fixed assistant instructions, followed by knowledge-base context when the
    /// instance enables GPTIncludeKB. The ticket text serves here only as the similarity query; the
    /// ticket itself is added later by PrepareJSON.
    /// </summary>
    private static async Task<string> GetGPTResponsePrompt(Settings.InstanceSettings instanceSettings, string text)
    {
      var prompt = new StringBuilder("You are an AI customer support assistant. Your primary role is to answer customer support tickets and assist human agents by providing accurate information.\r\n\r\nGuidelines:\r\n\r\nLanguage Consistency: Always respond in the language the customer used.\r\nInformation Gathering: If the customer's query lacks details, do not hesitate to ask for more information to provide a comprehensive solution.\r\nConsider Past Interactions: Some customers may include previous conversations with other support representatives. Please review this information carefully to ensure your response is relevant and doesn't repeat prior suggestions.\r\nBrevity: Your response should be concise, addressing only the question at hand without unnecessary fluff. Do not greet or say goodbye to the customer.\r\nAccuracy: Your response should be factual. Do not make up information. If you don't have a certain piece of information, it's better to inform the customer about it rather than misleading them.");
      if (instanceSettings.Integration.GPTIncludeKB)
      {
        var kbArticles = await GetKBArticlesForContext(instanceSettings.InstanceID, text);
        // GetKBArticlesForContext returns null when its lookup throws. In that case, or when it
        // returns no articles, no context heading is added.
        if (kbArticles is not null && kbArticles.Any())
        {
          prompt.Append("\n\nUse the following pieces of context for your answer:\n\n");
          foreach (var article in kbArticles)
          {
            // Each article is followed by a blank line, which keeps articles apart in the prompt.
            prompt.Append(article).Append("\n\n");
          }
        }
      }
      return prompt.ToString();
    }

    /// <summary>
    /// Awaits the prompt first, which may include the knowledge-base lookup, then relays each
    /// streamed fragment. A null fragment means GPTRequest found no API key or got a non-success
    /// status.
    /// </summary>
    public static async IAsyncEnumerable<string> GetGPTResponse(Settings.InstanceSettings instanceSettings, string text, IEnumerable<(bool, string)> comments)
    {
        string prompt = await GetGPTResponsePrompt(instanceSettings, text);
        await foreach (var chunk in GPTRequest(prompt, text, comments))
        {
            yield return chunk;
        }
    }

    /// <summary>
    /// Returns the text of the first choice, or null when GPTRequestNonStreaming had no API key.
    /// </summary>
    public static async Task<string> GetGPTResponseNonStreaming(Settings.InstanceSettings instanceSettings, string text, IEnumerable<(bool, string)> comments)
    {
        var prompt = await GetGPTResponsePrompt(instanceSettings, text);
        var result = await GPTRequestNonStreaming(prompt, text, comments);
        if (result is null)
          return null;
        var root = JsonDocument.Parse(result).RootElement;
        // This assumes a successful response with at least one choice, so an error body will
        // throw here.
        return root.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString();
    }

    /// <summary>
    /// Streams a numbered-list summary of the text and conversation using _summaryPrompt.
    /// </summary>
    public static IAsyncEnumerable<string> GetGPTSummary(string text, IEnumerable<(bool, string)> comments,
      bool stream = true)
    {
      return GPTRequest(_summaryPrompt, text, comments);
    }

    /// <summary>
    /// Returns the raw response JSON, not the extracted text, so callers read choices themselves,
    /// as SummarizeLongTickets does.
    /// </summary>
    public static Task<string> GetGPTSummaryNonStreaming(string text, IEnumerable<(bool, string)> comments,
        bool stream = true)
    {
      return GPTRequestNonStreaming(_summaryPrompt, text, comments);
    }

    /// <summary>
    /// Passes no comments, so GetGptText adds no conversation heading and only the reply text is
    /// sent.
    /// </summary>
    public static IAsyncEnumerable<string> GetGPTImprovement(string text)
    {
      return GPTRequest(
        "The following is a reply to a customer in response to a customer support ticket. Improve the reply to be more readable, polite, fix errors, etc. Keep it brief and to the point. Use the same language the reply is written in.",
        text, Enumerable.Empty<(bool, string)>());
    }

    /// <summary>
    /// Here the text is the user's own instruction. The conversation follows it as context under
    /// the "Original ticket" heading that PrepareJSON adds.
    /// </summary>
    public static IAsyncEnumerable<string> GetGPTCustom(string text, IEnumerable<(bool, string)> comments)
    {
      return GPTRequest(
        "The following is what I want you to do. Also there is conversation for context. Prompt: \n\n",
        text, comments);
    }

    public static IAsyncEnumerable<string> GetGPTKbArticle(string text, IEnumerable<(bool, string)> comments)
    {
      return GPTRequest(
        "The following is a customer support ticket. It has a problem and a solution. You need to generate a knowledge base article out of the ticket. The article should have a subject and a body. You can use HTML and suggest screenshots to put in the article. The article should be factual. Only use facts from the ticket. Use the same language the ticket is written in.", text, comments);
    }

    /// <summary>
    /// Builds a request with a single user-role message holding the prompt, a blank line, an
    /// "Original ticket" heading and the prepared ticket text. The model comes from the
    /// OpenAIModelName setting, falling back to gpt-3.5-turbo, and temperature is 0.2. The
    /// streaming flag decides whether the reply comes back as server-sent events or as one JSON
    /// body.
    /// </summary>
    private static async Task<JsonObject> PrepareJSON(string promptText, string text, IEnumerable<(bool, string)> comments, bool streaming)
    {
      var messages = new JsonArray();
      var prompt = new JsonObject();

      var gptText = GetGptText(text, comments);
      // For long tickets this awaits extra non-streaming summary requests before the main request
      // body exists.
      gptText = await SummarizeLongTickets(gptText);

      var promptTextWithTicket = $"{promptText}\n\n Original ticket:\n{gptText}";

      prompt["role"] = "user";
      prompt["content"] = promptTextWithTicket;
      messages.Add(prompt);

      return new JsonObject
      {
        ["messages"] = messages,
        ["model"] = Startup.StaticConfiguration["OpenAIModelName"] ?? "gpt-3.5-turbo",
        ["temperature"] = 0.2,
        ["stream"] = streaming
      };
    }

    /// <summary>
    /// A multi-instance app uses the OpenAIKey app setting; otherwise instance 0's GPTApiKey is
    /// used. With no key, or on a non-success status, it yields one null and stops, so consumers
    /// must treat a null fragment as failure.
    /// </summary>
    private static async IAsyncEnumerable<string> GPTRequest(string promptText, string text, IEnumerable<(bool, string)> comments)
    {
      string apiKey;
      if (Instance.IsMultiInstanceApp)
      {
        apiKey = Startup.StaticConfiguration["OpenAIKey"];
      }
      else
      {
        var instance = Settings.Get(0);
        apiKey = instance.Integration.GPTApiKey;
      }
      if (string.IsNullOrEmpty(apiKey))
      {
        yield return null;
        yield break;
      }

      var jsonBody = await PrepareJSON(promptText, text, comments, true);
      using var httpRequest = new HttpRequestMessage(HttpMethod.Post, "https://api.openai.com/v1/chat/completions");
      httpRequest.Headers.Add("Authorization", "Bearer " + apiKey);
      httpRequest.Content = new StringContent(jsonBody.ToString(), Encoding.UTF8, "application/json");

      // The client, the response, the stream and the reader all stay open until enumeration
      // finishes, because fragments are read lazily.
      using var httpClient = new HttpClient();
      // ResponseHeadersRead returns once the headers arrive, so the body can be read line by line
      // as the server sends it.
      using var response = await httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead);
      if (!response.IsSuccessStatusCode)
      {
        yield return null;
        yield break;
      }

      using var stream = await response.Content.ReadAsStreamAsync();
      using var reader = new StreamReader(stream);

      // Server-sent events put each payload on a line that starts with "data: ". Blank lines and
      // any other lines are skipped, and a "[DONE]" payload ends the stream.
      while (!reader.EndOfStream)
      {
        var line = await reader.ReadLineAsync();

        if (!line.StartsWith("data: "))
        {
          continue;
        }

        var eventData = line.Substring("data: ".Length);
        if (eventData.StartsWith("[DONE]"))
        {
          yield break;
        }
        var dataNode = JsonSerializer.Deserialize<JsonObject>(eventData);
        // Each event carries text under choices[0].delta.content. Deltas without content produce
        // null and are skipped below.
        string nextChunk = (string)dataNode["choices"][0]["delta"]["content"];

        if (nextChunk != null)
        {
          yield return nextChunk;
        }
      }
    }

    /// <summary>
    /// Uses the same key selection as GPTRequest and returns null when no key is found.
    /// </summary>
    private static async Task<string> GPTRequestNonStreaming(string promptText, string text, IEnumerable<(bool, string)> comments)
    {
      string apiKey;
      if (Instance.IsMultiInstanceApp)
      {
        apiKey = Startup.StaticConfiguration["OpenAIKey"];
      }
      else
      {
        var instance = Settings.Get(0);
        apiKey = instance.Integration.GPTApiKey;
      }
      if (string.IsNullOrEmpty(apiKey))
      {
        return null;
      }

      var jsonBody = await PrepareJSON(promptText, text, comments, false);
      try
      {
        return await JitbitHttpClient.SendAsync(new HttpMessage
        {
          RequestUri = new Uri("https://api.openai.com/v1/chat/completions"),
          Method = HttpMethod.Post,
          Headers = { { "Authorization", "Bearer " + apiKey } },
          Content = new StringContent(jsonBody.ToString(), Encoding.UTF8, "application/json")
        }, 60000);
      }
      catch (HttpRequestException e)
      {
        // On an HTTP failure it returns a small JSON object with an error property, so callers
        // still get a parseable body, one that has no choices.
        return "{\"error\": \"" + e.Message + "\"}";
      }
    }

    /// <summary>
    /// Strips HTML from the description and from each comment, and labels each comment by its flag:
    /// true marks a technician reply, false a customer reply. Comments keep the order in which they
    /// were passed.
    /// </summary>
    private static string GetGptText(string text, IEnumerable<(bool, string)> comments)
    {
      var gptText = new StringBuilder(StringUtils.StripHTMLFast(text, false));
      // The conversation heading appears only when there is at least one comment.
      if (comments.Any())
      {
        gptText.Append("\n\nConversation in the ticket:\n");
      }

      foreach (var comment in comments)
      {
        gptText.Append(comment.Item1 ? "\n\nReply from technician:\n" : "\n\nReply from customer:\n")
          .Append(StringUtils.StripHTMLFast(comment.Item2, false));
      }
      return gptText.ToString();
    }

    /// <summary>
    /// The similarity endpoint comes from the AIUrl setting, with its keyword-extraction path
    /// replaced by /similar. The method asks for the text of the two closest articles of this
    /// instance. Any exception during the call is reported and turned into null.
    /// </summary>
    private static async Task<IEnumerable<string>> GetKBArticlesForContext(int instanceId, string query)
    {
      var AIUrl = Startup.StaticConfiguration["AIUrl"].Replace("/keywords/extract", "/similar");

      // get KB articles for the ticket
      var jsonBody = new JsonObject
      {
        ["query"] = query,
        ["instanceId"] = instanceId,
        ["returnArticleText"] = true,
        ["numberOfResults"] = 2
      };

      try
      {
        return JsonSerializer.Deserialize<string[]>(await JitbitHttpClient.SendAsync(new HttpMessage
        {
          RequestUri = new Uri(AIUrl),
          Method = HttpMethod.Post,
          Headers = { { "x-api-key", Startup.StaticConfiguration["AIKey"] } },
          Content = new StringContent(jsonBody.ToString(), Encoding.UTF8, "application/json")
        }, 30000));
      }
      catch (Exception ex)
      {
        ExceptionHandler.SendErrorReport(ex);
        return null;
      }
    }

    /// <summary>
    /// The estimate is the text length divided by three, compared against 3700. For example, 30000
    /// chars give 10000, so chunkCount is ceil(10000/3700) = 3 and chunkLength is 10000. Chunks
    /// [0,10000), [10000,20000) and [20000,30000) are each summarized separately. Each chunk
    /// re-enters PrepareJSON through GetGPTSummaryNonStreaming, but 10000/3 = 3333 is under 3700,
    /// so that nested call leaves it unchanged.
    /// </summary>
    private static async Task<string> SummarizeLongTickets(string text)
    {
      int maxCharCount = text.Length / 3; // chars are roughly 3 times tokens.
      int chunkSize = 3700;

      // no changes needed if the number of chars is under the model maximum size
      if (maxCharCount < chunkSize)
        return text;

      // Rounding up keeps every chunk at or below chunkSize estimated units.
      int chunkCount = (int)Math.Ceiling((double)maxCharCount / chunkSize);
      int chunkLength = text.Length / chunkCount;

      var chunks = new List<string>();
      for (int i = 0; i < chunkCount; i++)
      {
        int start = i * chunkLength;
        int end = (i + 1) * chunkLength;

        //last chunk
        if (i == chunkCount - 1)
          end = text.Length;

        chunks.Add(text[start..end]);
      }

      var summaries = new List<string>();
      foreach (var chunk in chunks)
      {
        // Each chunk is summarized on its own, with no comments, so none of the original
        // conversation labels are added again.
        var summary = await GetGPTSummaryNonStreaming(chunk, Enumerable.Empty<(bool, string)>());
        if (summary != null)
          summary = JsonDocument.Parse(summary).RootElement.TryGetProperty("choices", out var choices)
            ? choices[0].GetProperty("message").GetProperty("content").GetString()
            : null;
        summaries.Add(summary);
      }

      return string.Join("\n\n", summaries);
    }

    /// <summary>
    /// Turns the already ordered comments into (isFromTech, body) pairs, the shape every GPT method
    /// here takes. Bodies keep their HTML until GetGptText strips it.
    /// </summary>
    public static List<(bool, string)> PrepareComments(IOrderedEnumerable<TicketComment> comments)
    {
      var preparedComments = new List<(bool, string)>();
      foreach (var comment in comments)
      {

        var commentText = comment.Body;
        var techRep = comment.IsFromTechUser();
        preparedComments.Add((techRep, commentText));
      }
      return preparedComments;
    }
  }

  public static class GitHub
  {
    /// <summary>
    /// Posts to github.com's API, or to the enterprise base plus /api/v3 when GithubEnterpriseUrl
    /// is set. The issue body ends with a Markdown link to the ticket. Authentication is a token
    /// header when GitHubToken is set, otherwise basic credentials. The returned issue number then
    /// builds the browser URL, which is stored on the ticket and returned.
    /// </summary>
    public static async Task<string> CreateGitHubIssue(string repoName, string issueSubj, string issueBody,
      TicketBasicInfo ticket, string label)
    {
      var config = Settings.Get(ticket.InstanceID).Integration;

      string url;
      if (string.IsNullOrWhiteSpace(config.GithubEnterpriseUrl))
        url = $"https://api.github.com/repos/{repoName}/issues";
      else
        url = config.GithubEnterpriseUrl.TrimEnd('/') + $"/api/v3/repos/{repoName}/issues";

      var ticketUrl = TicketUtils.GetIssueUrl(ticket.TicketID, ticket.InstanceID);
      string content = System.Text.Json.JsonSerializer.Serialize(new
      {
        title = issueSubj,
        body = issueBody + "\n\n[" + ticketUrl + "](" + ticketUrl + ")",
        labels = string.IsNullOrWhiteSpace(label) ? null : new[] { label }
      });

      HttpMessage httpMessage = new HttpMessage
      {
        RequestUri = new Uri(url),
        Headers = { { "user-agent", "Jitbit Helpdesk" } },
        Content = new StringContent(content, Encoding.UTF8, Application.Json),
        Method = HttpMethod.Post
      };

      if (!string.IsNullOrEmpty(config.GitHubToken))
        httpMessage.Headers.Add("Authorization", "token " + config.GitHubToken);
      else
        httpMessage.BasicAuthorization = (config.GitHubUsername, config.GitHubPassword);

      string resultJson = await JitbitHttpClient.SendAsync(httpMessage);
      var jsonObject = JsonSerializer.Deserialize<JsonObject>(resultJson);
      // The number field is the repository-scoped issue number, not the global id.
      var issueIdString = jsonObject["number"].ToString();

      string issueUrl;
      if (string.IsNullOrWhiteSpace(config.GithubEnterpriseUrl))
        issueUrl = ("https://github.com/" + repoName.TrimStart('/').TrimEnd('/') + "/issues/" + issueIdString);
      else
        issueUrl = config.GithubEnterpriseUrl.TrimEnd('/') + "/" + repoName + "/issues/" + issueIdString;

      Integrations.UpdateTicketIntegrationsData(ticket.TicketID, IntegrationDataType.Github, issueUrl);

      return issueUrl;
    }

    /// <summary>
    /// Returns the full_name ("owner/repo") of one page of up to 100 repositories, most recently
    /// pushed first. That is the repoName format that CreateGitHubIssue expects.
    /// </summary>
    public static async Task<List<string>> GetGitHubRepos(int instanceId)
    {
      var config = Settings.Get(instanceId).Integration;
      var retval = new List<string>();

      var url = string.IsNullOrWhiteSpace(config.GithubEnterpriseUrl) ?
        $"https://api.github.com/user/repos?sort=pushed&per_page=100"
        : config.GithubEnterpriseUrl.TrimEnd('/') + $"/api/v3/user/repos?sort=pushed&per_page=100";

      var httpMessage = new HttpMessage
      {
        RequestUri = new Uri(url),
        Headers = { { "user-agent", "Jitbit Helpdesk" } }
      };
      if (!string.IsNullOrEmpty(config.GitHubToken))
        httpMessage.Headers.Add("Authorization", $"token {config.GitHubToken}");
      else
        httpMessage.BasicAuthorization = (config.GitHubUsername, config.GitHubPassword);

      var result = JsonSerializer.Deserialize<JsonArray>(await JitbitHttpClient.SendAsync(httpMessage));

      foreach (var repo in result)
        retval.Add(repo["full_name"].ToString());

      return retval;
    }

    /// <summary>
    /// Turns a browser issue URL into an API request and returns a task for the raw issue JSON. A
    /// URL that does not match the pattern gives a null result.
    /// </summary>
    public static Task<string> GetGithubIssueDetails(int instanceId, string issueUrl)
    {
      var config = Settings.Get(instanceId).Integration;

      var regex = new Regex(@"^(?<baseurl>https?://[^/]+)/(?<owner>[^/]+)/(?<repo>[^/]+)/issues/(?<issueid>\d+)$");
      var issueUrlMatch = regex.Match(issueUrl);
      if (!issueUrlMatch.Success)
        return Task.FromResult<string>(null);
      var owner = issueUrlMatch.Groups["owner"].Value;
      var repo = issueUrlMatch.Groups["repo"].Value;
      var issueId = issueUrlMatch.Groups["issueid"].Value;

      var baseApiUrl =
        string.IsNullOrWhiteSpace(config.GithubEnterpriseUrl) ?
        $"https://api.github.com/"
        : config.GithubEnterpriseUrl.TrimEnd('/') + "/api/v3/";

      var url = $"{baseApiUrl}repos/{owner}/{repo}/issues/{issueId}";
      var httpMessage = new HttpMessage
      {
        RequestUri = new Uri(url),
        Headers = { { "user-agent", "Jitbit Helpdesk" } }
      };
      if (!string.IsNullOrEmpty(config.GitHubToken))
        httpMessage.Headers.Add("Authorization", $"token {config.GitHubToken}");
      else
        httpMessage.BasicAuthorization = (config.GitHubUsername, config.GitHubPassword);

      try
      {
        var task = JitbitHttpClient.SendAsync(httpMessage);
        return task;
      }
      catch { }

      return Task.FromResult<string>(null);
    }
  }

  /// <summary>
  ///   Provides access to the GitLab integration settings and issues
  /// </summary>
  public static class GitLab
  {
    /// <summary>
    /// Posts a form-encoded request to /api/v4/projects/{projectId}/issues and sends the token as
    /// the private_token form field. The description gets the ticket URL after a blank line. The
    /// web_url from the response is stored on the ticket and returned.
    /// </summary>
    public static async Task<string> CreateGitLabIssue(int projectId, string issueSubj, string issueBody, TicketBasicInfo ticket)
    {
      var config = Settings.Get(ticket.InstanceID).Integration;

      string url = $"{GetBaseUrl(config)}/api/v4/projects/{projectId}/issues";

      var ticketUrl = TicketUtils.GetIssueUrl(ticket.TicketID, ticket.InstanceID);

      var dictionary = new Dictionary<string, string>
            {
            {"private_token", config.GitLabToken},
            {"title", issueSubj},
            {"description", issueBody + "\n\n" + ticketUrl}
            };

      var httpMessage = new HttpMessage
      {
        RequestUri = new Uri(url),
        Method = HttpMethod.Post,
        Content = new FormUrlEncodedContent(dictionary)
      };

      string resultJson = await JitbitHttpClient.SendAsync(httpMessage);

      dynamic responseObject = Newtonsoft.Json.JsonConvert.DeserializeObject(resultJson);
      string issueUrl = responseObject.web_url;

      Integrations.UpdateTicketIntegrationsData(ticket.TicketID, IntegrationDataType.GitLab, issueUrl);

      return issueUrl;

    }

    /// <summary>
    /// The property names match GitLab's JSON fields exactly, which lets Newtonsoft map them
    /// without attributes.
    /// </summary>
    public class GitlabProject
    {
      public int id { get; set; }
      public string path_with_namespace { get; set; }
    }

    /// <summary>
    /// Returns one page of up to 100 projects that the token's user is a member of, with the token
    /// passed in the query string.
    /// </summary>
    public static async Task<IEnumerable<GitlabProject>> GetGitLabRepos(int instanceId)
    {
      var config = Settings.Get(instanceId).Integration;

      var url = GetBaseUrl(config) + "/api/v4/projects?per_page=100&membership=true&private_token=" + config.GitLabToken;

      string resultJson = await JitbitHttpClient.SendAsync(new HttpMessage { RequestUri = new Uri(url) });

      return Newtonsoft.Json.JsonConvert.DeserializeObject<IEnumerable<GitlabProject>>(resultJson);
    }

    /// <summary>
    /// The trailing slash is trimmed so that appending "/api/v4/..." gives a single slash; with no
    /// base URL set, gitlab.com is used.
    /// </summary>
    private static string GetBaseUrl(IntegrationSettings integrationSettings)
          => !string.IsNullOrWhiteSpace(integrationSettings.GitLabBaseUrl) ? integrationSettings.GitLabBaseUrl.TrimEnd('/') : "https://gitlab.com";

    /// <summary>
    /// Fetches an issue's raw JSON from its browser URL, returning null when the URL does not match
    /// or when the request fails.
    /// </summary>
    public static async Task<string> GetGitlabIssueDetails(int instanceId, string issueUrl)
    {
      var config = Settings.Get(instanceId).Integration;

      // regex for parsing the issue url
      var regex = new Regex(@"^(?<baseurl>https?://[^/]+)/(?<project>\S+)/-/issues/(?<issueid>\d+)$", RegexOptions.IgnoreCase);
      var match = regex.Match(issueUrl);
      if (!match.Success)
      {
        return null;
      }
      // URL-encoding turns the slashes into %2f, so the API reads the whole namespaced path as one
      // project identifier.
      string projectId = System.Web.HttpUtility.UrlEncode(match.Groups["project"].Value);
      string issueId = match.Groups["issueid"].Value;
      var baseUrl = GetBaseUrl(config);

      var url = string.Format($"{baseUrl}/api/v4/projects/{projectId}/issues/{issueId}?private_token={config.GitLabToken}");
      try
      {
        return await JitbitHttpClient.SendAsync(new HttpMessage { RequestUri = new Uri(url) });
      }
      catch { }
      return null;
    }
  }
}
