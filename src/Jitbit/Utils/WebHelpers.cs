using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace Jitbit.Utils;

public static partial class WebHelpers
{
	/// <summary>
	/// The connection's address (the forwarded-headers middleware already puts the client's address there
	/// for requests from the ProxyIP proxy). includeForwardedFor prefers an X-Forwarded-For address the
	/// middleware left: good for showing and logging, not for limits and bans, since clients can forge it.
	/// </summary>
	public static string GetUserIpAddress(this HttpRequest request, bool includeForwardedFor = false)
	{
		if (includeForwardedFor)
		{
			var forwarded = request.Headers["X-Forwarded-For"].ToString().Split(',')[0].Trim();
			if (IPAddress.TryParse(forwarded, out var forwardedIp))
				return forwardedIp.ToString();
		}

		var ip = request.HttpContext.Connection.RemoteIpAddress;
		return (ip != null && ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip)?.ToString();
	}

	public static bool IsInSubnet(IPAddress address, string cidr)
	{
		if (address == null)
			return false;

		var parts = cidr.Split('/');
		var network = IPAddress.Parse(parts[0]).GetAddressBytes();
		if (address.IsIPv4MappedToIPv6 && network.Length == 4)
			address = address.MapToIPv4();

		var bytes = address.GetAddressBytes();
		if (bytes.Length != network.Length)
			return false;

		var prefix = parts.Length > 1 ? int.Parse(parts[1]) : network.Length * 8;
		for (int i = 0; i < bytes.Length && prefix > 0; i++, prefix -= 8)
		{
			var mask = prefix >= 8 ? 0xFF : (byte)(0xFF << (8 - prefix));
			if ((bytes[i] & mask) != (network[i] & mask))
				return false;
		}
		return true;
	}

	public static bool IsAjax(HttpRequest request) => request.Headers.XRequestedWith == "XMLHttpRequest";

	[GeneratedRegex(@"iPhone|iPod|Android.+Mobile|Windows Phone|BlackBerry|Opera Mini|IEMobile", RegexOptions.IgnoreCase)]
	private static partial Regex SmartphoneRegex();

	public static bool IsSmartphone(this HttpRequest request) => SmartphoneRegex().IsMatch(request.Headers.UserAgent.ToString());

	public static string Query(HttpRequest request, string name) => request.Query[name].FirstOrDefault();

	public static string Form(HttpRequest request, string name) => request.HasFormContentType ? request.Form[name].FirstOrDefault() : null;

	public static DateTime? GetDateTime(this ISession session, string key) =>
		long.TryParse(session.GetString(key), out var binary) ? DateTime.FromBinary(binary) : null;

	public static void SetDateTime(this ISession session, string key, DateTime value) => session.SetString(key, value.ToBinary().ToString());

	/// <summary>
	/// Writes the script tag once per request and returns nothing to write. Views render before the layout's jQuery,
	/// so every tag is deferred: it runs after jQuery, in the order written.
	/// </summary>
	public static IHtmlContent AddScriptFile(this IHtmlHelper html, string url, bool defer = false)
	{
		if (GetRequestList(html, "hdScripts").Contains(url))
			return HtmlString.Empty;

		GetRequestList(html, "hdScripts").Add(url);
		html.ViewContext.Writer.Write($"<script src=\"{url}\" defer></script>");
		return HtmlString.Empty;
	}

	/// <summary>
	/// Keeps the stylesheet for RenderCss, once per request.
	/// </summary>
	public static void AddStyle(this IHtmlHelper html, string url)
	{
		var styles = GetRequestList(html, "hdStyles");
		if (!styles.Contains(url))
			styles.Add(url);
	}

	public static void RenderCss(this IHtmlHelper html)
	{
		foreach (var url in GetRequestList(html, "hdStyles"))
			html.ViewContext.Writer.Write($"<link href=\"{url}\" rel=\"stylesheet\" />");
	}

	private static List<string> GetRequestList(IHtmlHelper html, string key)
	{
		var items = html.ViewContext.HttpContext.Items;
		if (items[key] is not List<string> list)
			items[key] = list = new List<string>();
		return list;
	}


}
