using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Jitbit.Utils;

/// <summary>
/// A request for JitbitHttpClient; unlike HttpRequestMessage it can be copied and sent again.
/// </summary>
public class HttpMessage
{
	public HttpMethod Method { get; set; } = HttpMethod.Get;
	public Uri RequestUri { get; set; }
	public HttpContent Content { get; set; }
	public HttpRequestHeaders Headers { get; set; } = new HttpRequestMessage().Headers;
	public (string username, string password)? BasicAuthorization { get; set; }
}

/// <summary>
/// One shared HttpClient for every outgoing request; the timeout is per request, in milliseconds.
/// </summary>
public static class JitbitHttpClient
{
	private static readonly HttpClient _client = new() { Timeout = Timeout.InfiniteTimeSpan };

	public static async Task<HttpResponseMessage> SendAsyncMsg(HttpMessage message, int timeout = 100_000, CancellationToken cancellationToken = default,
		HttpCompletionOption httpCompletionOption = HttpCompletionOption.ResponseContentRead)
	{
		//not disposed: that would dispose Content, which a copy of the message may send again
		var request = new HttpRequestMessage(message.Method, message.RequestUri) { Content = message.Content };
		foreach (var header in message.Headers)
			request.Headers.TryAddWithoutValidation(header.Key, header.Value);

		if (message.BasicAuthorization is var (username, password))
			request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));

		using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		cts.CancelAfter(timeout);
		return await _client.SendAsync(request, httpCompletionOption, cts.Token).ConfigureAwait(false);
	}

	/// <summary>
	/// Returns the response body. throwOnError throws HttpRequestException on a non-success status;
	/// validateAndLogResponse also logs the body of such a response first.
	/// </summary>
	public static async Task<string> SendAsync(HttpMessage message, int timeout = 100_000, CancellationToken cancellationToken = default,
		bool throwOnError = false, bool validateAndLogResponse = false)
	{
		using var response = await SendAsyncMsg(message, timeout, cancellationToken).ConfigureAwait(false);
		var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

		if (!response.IsSuccessStatusCode && validateAndLogResponse)
			ExceptionHandler.LogDebugInfo($"{message.Method} {message.RequestUri} returned {(int)response.StatusCode}: {body}");

		if (throwOnError || validateAndLogResponse)
			response.EnsureSuccessStatusCode();

		return body;
	}
}
