/*
 * Streams an OpenAI chat-completions reply line by line. GPTRequest resolves the API key, posts
 * the JSON built by PrepareJSON and yields raw response lines until the [DONE] marker.
 * GPTRequestWithPrompt first builds the prompt with GetGPTResponsePrompt and then forwards every
 * line unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

#nullable disable

namespace HelpDesk.BusinessLayer
{
	public static partial class Integrations
	{
		public static partial class GPT
		{

			public static async IAsyncEnumerable<string> GPTRequest(string promptText, string text,
				IEnumerable<(bool isalert, string comment)> comments)
			{
				string openAIKey;
				// Multi-instance deployments share one key from the application configuration;
				// otherwise the key comes from the settings of instance 0.
				if(Jitbit.Utils.Instance.IsMultiInstanceApp)
					openAIKey = Startup.StaticConfiguration["OpenAIKey"];
				else
				{
					var instanceSettings = Settings.Get(0);
					openAIKey = instanceSettings.Integration.GPTApiKey;
				}
				// With no key the sequence simply ends, so callers receive zero lines rather than
				// an exception.
				if(string.IsNullOrEmpty(openAIKey))
					yield break;

				var jsonContent = await PrepareJSON(promptText, text, comments, true);

				// ResponseHeadersRead returns as soon as headers arrive, so the body below is read
				// while it is still being sent.
				var response = await Jitbit.Utils.JitbitHttpClient.SendAsyncMsg(new Jitbit.Utils.HttpMessage {
					RequestUri = new Uri("https://api.openai.com/v1/chat/completions"),
					Method = HttpMethod.Post,
					Headers = { { "Authorization", "Bearer " + openAIKey } },
					Content = new StringContent(jsonContent.ToString(), Encoding.UTF8, "application/json")
				}, 60000, default, HttpCompletionOption.ResponseHeadersRead);


				var stream = await response.Content.ReadAsStreamAsync();
				using(var reader = new StreamReader(stream))
				{
					// Lines are passed on as received, including any "data: " prefix and blank
					// separator lines; parsing them is left to the caller.
					while(await reader.ReadLineAsync() is { } line)
					{
						// The [DONE] sentinel ends the sequence and is itself never yielded.
						if(line == "data: [DONE]")
							yield break;

						yield return line;
					}
				}
			}

			public static async IAsyncEnumerable<string> GPTRequestWithPrompt(Settings.InstanceSettings instanceSettings, string text,
				IEnumerable<(bool isalert, string comment)> comments)
			{
				var promptText = await GetGPTResponsePrompt(instanceSettings, text);

				await foreach(var line in GPTRequest(promptText, text, comments))
				{
					yield return line;
				}
			}

		}
	}
}
