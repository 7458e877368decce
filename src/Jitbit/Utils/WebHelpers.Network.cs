using System;
using System.Linq;
using System.Threading.Tasks;
using DnsClient;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;

namespace Jitbit.Utils;

public static partial class WebHelpers
{
	private const string CdnHost = "cdn.helpdesk.example";

	private static DateTime _googleCheckedAt;
	private static bool _isGoogleAvailable;

	/// <summary>
	/// Whether this server reaches Google (an offline or firewalled server does not); checked once an hour.
	/// </summary>
	public static async Task<bool> IsGoogleAvailable()
	{
		if (DateTime.UtcNow - _googleCheckedAt > TimeSpan.FromHours(1))
		{
			try
			{
				await JitbitHttpClient.SendAsync(new HttpMessage { RequestUri = new Uri("https://www.google.com/") }, 3000, default, true);
				_isGoogleAvailable = true;
			}
			catch
			{
				_isGoogleAvailable = false;
			}
			_googleCheckedAt = DateTime.UtcNow;
		}
		return _isGoogleAvailable;
	}

	public static bool IsSelfHostedTrial(this IHtmlHelper html) => !Instance.IsMultiInstanceApp && Instance.IsTrial(Instance.CurrentInstanceID);

	/// <summary>
	/// True when the host name has a CNAME record that points to the host this request came to.
	/// </summary>
	public static async Task<bool> ValidateCname(string hostname)
	{
		var ourHost = HttpContextHelper.Current?.Request.Host.Host;
		try
		{
			var result = await new LookupClient().QueryAsync(hostname.Trim(), QueryType.CNAME);
			return result.Answers.CnameRecords().Any(r => r.CanonicalName.Value.TrimEnd('.').Equals(ourHost, StringComparison.OrdinalIgnoreCase));
		}
		catch (DnsResponseException)
		{
			return false;
		}
	}

	/// <summary>
	/// The URL of a static file, versioned by StaticCacheBuster; a multi-instance app serves it from the CDN
	/// unless useCdn is false (the app's own per-instance URLs).
	/// </summary>
	public static string ContentCDN(this IUrlHelper url, string contentPath, bool useCdn = true)
	{
		var cacheBuster = url.ActionContext.HttpContext.RequestServices?.GetService<StaticCacheBuster>();
		var content = url.Content(cacheBuster?.AddVersionToPath(contentPath) ?? contentPath);
		return useCdn && Instance.IsMultiInstanceApp ? "https://" + CdnHost + content : content;
	}

	/// <summary>
	/// Sends to the SignalR clients; a failure is logged, never thrown.
	/// </summary>
	public static async Task SendAndForgetAsync(IClientProxy clients, string method, params object[] args)
	{
		try
		{
			await clients.SendCoreAsync(method, args);
		}
		catch (Exception ex)
		{
			ex.LogException();
		}
	}
}
