/*
 * Asks Cloudflare's API to purge one URL from the configured zone's cache, authenticating with the
 * email and key headers.
 */
using System.Text;

namespace Jitbit.Utils;

public class CloudFlare
{
	/// <summary>
	/// Read once, when the class is first used, from the static configuration.
	/// </summary>
	private static readonly string _apiKey = HelpDesk.Startup.StaticConfiguration["CloudFlareApiKey"];
	private static readonly string _apiEmail = HelpDesk.Startup.StaticConfiguration["CloudFlareApiEmail"];
	private static readonly string _jitbitZoneId = HelpDesk.Startup.StaticConfiguration["CloudFlareZoneId"];

	public static async Task ClearCacheForUrl(string url)
	{

		await JitbitHttpClient.SendAsync(
			new HttpMessage() 
			{
				RequestUri = new Uri($@"https://api.cloudflare.com/client/v4/zones/{_jitbitZoneId}/purge_cache"),
				Method = HttpMethod.Delete,
				Content = new StringContent("{\"files\": [\"" + url + "\"]}", Encoding.UTF8, "application/json"),
				Headers =
				{
					{ "X-Auth-Email", _apiEmail },
					{ "X-Auth-Key", _apiKey }
				}
			}, 10000, default, true).ConfigureAwait(false);



	}
}
