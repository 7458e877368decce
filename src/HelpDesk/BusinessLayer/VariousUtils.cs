using System.Collections.Concurrent;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Web;
using Dapper;
using Jitbit.Utils;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace HelpDesk.BusinessLayer;

public static partial class VariousUtils
{
	private static Dictionary<int, string> _urlsCache = new();

	private static readonly string[] _customColors =
	{
		"#0199B6", "#02778D", "#034F5D", "#3A5600", "#5E8D01", "#8FD600", "#1A063F",
		"#3C099C", "#5D2D00", "#974A01"
	};

	private static readonly HtmlString _cachedHtmlStr = new HtmlString("class='priority0'");

	private static ConcurrentDictionary<long, string> _enumDescriptionCache = new();

	private static readonly string[] _suffixes = { " b", " KB", " MB", " GB", " TB", " PB" };

	private static int? _assemblyPathHash = System.Reflection.Assembly.GetExecutingAssembly()?.Location?.GetHashCode();

	private static readonly string _globalAnnouncement = Startup.StaticConfiguration["GlobalAnnouncement"];

	private static bool? _isNewVersionAvailable = null;

	public static string GetApplicationURL(this HttpRequest request)
	{
		var port = request.Host.Port.GetValueOrDefault(443);
		var scheme = request.Scheme;
		var host = request.Host.Host;

		//in multi-instance mode we use one-high-wilcard-ssl-for-all-instances on different 
		//instances have different domains - so we use different domain and port

		//force https on multi-instance apps
		//https cert is wildcard, not domain-specific
		if (Jitbit.Utils.Instance.IsMultiInstanceApp)
			scheme = "https";


		var appUrl = string.Format(
			"{0}://{1}{2}{3}",
			scheme,
			host,
			port != 80 && port != 443 ? ":" + port.ToString() : string.Empty, //add optional port,
			request.PathBase);

		//sometimes when app is installed in iis as a subdirectory, "/helpdesk"	
		//we get an URL without trailing slash, e.g. "http://site.com/helpdesk"
		//if that's the case - we append trailing slash
		if (!appUrl.EndsWith('/'))
			appUrl += '/';

		return appUrl;
	}

	public static HtmlString GetCssStyleByStatus(int statusId, string customColor = null)
	{
		if (statusId == -1 || statusId == 1 || statusId == 3)
			return HtmlString.Empty;

		if (statusId == 2)
			return _cachedHtmlStr;

		return new HtmlString($"class='badge' style='background-color:{(string.IsNullOrWhiteSpace(customColor) ? _customColors[statusId % _customColors.Length] : "#"+customColor)}'");
	}

	//returns all ids of checkboxes that are checked after user clicks "submit" on a page with checkboxes
	public static List<int> GetCheckedIdsAfterPostback(this HttpRequest request, string checkBoxNamePrefix = "cbDel")
	{
		var result = new List<int>();
		if (!request.HasFormContentType)
			return result;

		foreach (var key in request.Form.Keys)
			if (key.StartsWith(checkBoxNamePrefix) && !string.IsNullOrEmpty((string)request.Form[key]))
			{
				var idStr = key.AsSpan(checkBoxNamePrefix.Length);
				if (int.TryParse(idStr, out int id))
					result.Add(id);
			}

		return result;
	}

	/// <summary>
	/// Description attribute value of enum element, if any
	/// </summary>
	/// <param name="value"></param>
	/// <returns></returns>
	public static string GetEnumDescription(this Enum value)
	{
		//produce the key as a long, where high 32 bits are type hash and low 32 bits are value hash
		//this is to avoid string concatenation and allocation (type name + value name) which are expensive
		//this is heavily used in HD so we need to optimize this
		//hashcodes are internally cached in .NET so this is fast
		long key = ((long)value.GetType().GetHashCode() << 32) | (uint)value.GetHashCode();

		return _enumDescriptionCache.GetOrAdd(key, _ =>
		{
			var fieldInfo = value.GetType().GetField(value.ToString());

			if (fieldInfo == null)
				return value.ToString();

			DescriptionAttribute attribute = Attribute.GetCustomAttribute(
				fieldInfo, typeof(DescriptionAttribute)) as DescriptionAttribute;
			return attribute != null ? attribute.Description : value.ToString();
		});
	}

	public static string GetEnumCaseSql<T>(string columnName) where T : Enum
	{
		var result = " CASE " + columnName;
		foreach (var value in Enum.GetValues(typeof(T)))
			result += $" WHEN {Convert.ToInt32(value)} THEN '{value}' ";
		return result + " END ";
	}

	public static string GetDescription(this Type type)
	{
		var attribute = (DescriptionAttribute[])type.GetCustomAttributes(typeof(DescriptionAttribute), false);
		return attribute.Length == 0 ? null : attribute[0].Description;
	}

	public static T Then<T>(this bool value, T result)
	{
		return !value ? default(T) : result;
	}

	public static T Then<T>(this bool value, Func<T> result)
	{
		return !value ? default(T) : result();
	}

	public static T Else<T>(this bool value, T result)
	{
		return (!value).Then(result);
	}

	public static string ToSize(this int bytes)
	{
		if (bytes == 0)
			return "";

		//we use KB format (1024) not kilobyte (1000)
		double len = bytes;
		var order = 0;
		while (len > 1024)
		{
			len /= 1024;
			order++;
		}
		// Adjust the format string to your preferences. 
		return $"{(int)Math.Round(len)}{_suffixes[order]}";
	}


	//decodes image links to file download URLs
	public static string DecodeBbCodeImgs(this string bbcode, int instanceId, string appUrl = null)
	{
		if (string.IsNullOrEmpty(bbcode))
			return "";

		appUrl ??= GetApplicationURL(instanceId);

		/*
		[img=57f3983]att[/img]
		*/

		// we support two versions of image embedding, bbcode and html
		// for html, we insert special marker that we can detect and replace bbcode urls by html urls

		if (bbcode.StartsWith("<!--html-->"))
			return bbcode.DecodeHtmlImgs(instanceId, appUrl);

		//real bbcode att attachments with id
		return Regex.Replace(bbcode, @"(\[img[^\]]*\])att", @"$1" + appUrl.TrimEnd('/') + "/File/Get/");
	}

	[GeneratedRegex("\\ssrc=[\"']att(\\d+)[\"']")]
	private static partial Regex HtmlInlineImgAttRegex();

	public static string DecodeHtmlImgs(this string input, int instanceId, string appUrl = null)
	{
		appUrl ??= GetApplicationURL(instanceId);

		//regex = " src=[\"']att(\d+)[\"']
		return HtmlInlineImgAttRegex().Replace(input, " src=\"" + appUrl.TrimEnd('/') + "/File/Get/$1\"");
	}

	//named pipe on windows identified by appid. we need AppCmd.exe app to be able to talk to our app
	public static string GetUniqueHdAppId(int instanceId)
	{
		//for single-app mode, append assembly hashcode to "named pipe" to allow multiple instances to run simultaneously
		//(typically used in testing)
		if (instanceId == 0)
			return "JitbitHelpdesk." + _assemblyPathHash + Environment.MachineName;

		//in multiinstance mode, the pipe-name is instanceSpecific, so AppCmd.exe can call the right instance
		return "JitbitHelpdesk." + instanceId;
	}

	//multi-instance-specific shared announcement (message on top of the app, visible to all users)
	//it is confusing to support individual announcements per-instance so it's centralized instead
	public static string GetGlobalAnnouncement() => _globalAnnouncement;

	public static void ResetUrlCache(int instanceId)
	{
		lock (_urlsCache)
			_urlsCache.Remove(instanceId);
	}


	/// <summary>
	/// used in Windows_Service solution in Application_Start event when we don't have regular httpcontext yet
	/// use this when you don't have HttpContext available
	/// </summary>
	/// <returns></returns>
	public static string GetApplicationURL(int instanceId)
	{
		//If Settings.AppURL is defined - it always supersedes calculated URLs
		if (instanceId == 0)
		{
			var suppliedUrl = Settings.Get(instanceId).AppURL;
			if (!string.IsNullOrWhiteSpace(suppliedUrl))
				return suppliedUrl.TrimEnd('/') + "/"; //return raw custom URL without any analysis
		}

		lock (_urlsCache)
		{
			if (_urlsCache.TryGetValue(instanceId, out string appUrl) && (instanceId != 0 || HttpContextHelper.Current == null))
				return appUrl;

			//if this is a multi-instance app (SaaS HelpDesk) - construct appURL from custom domain or from instance code
			//instance code is a subdomain
			//this ensures multi-instance custom URLS work because we have no HttpContext reference available (can't depend on HttpRequest, duh)
			if (instanceId != 0)
			{
				var instanceName = Jitbit.Utils.Instance.GetInstanceName(instanceId, out string customDomain);

				//can this instance be accessed by a custom domain?
				if (!string.IsNullOrWhiteSpace(customDomain))
					appUrl = "https://" + customDomain + "/helpdesk/";
				else
					appUrl = "https://" + instanceName + ".vendor.example/helpdesk/";

				_urlsCache.Add(instanceId, appUrl);
				return appUrl;
			}

			if (HttpContextHelper.Current != null)
			{
				//on-premise apps are always single-instance - we calculate url from the current request; the last one is kept for work outside requests
				appUrl = GetApplicationURL(HttpContextHelper.Current.Request);
				_urlsCache[instanceId] = appUrl;
				return appUrl;
			}

			//this for BatchSender console aPpllication, we never mean to enqueue anything that contains url, so it doesn't really matter
			//Because without an Internet connection unit tests fail at `Instance.GetInstanceName` - they couldn't resolve instanceurl from websites (there is no way to pass pri param)
			//Although all I wanted to do - access a static url field and fail somowhere else
			//In all the cases above we use url for Linked resources, but these linked resource will never appear
			return "http://localhost/";
		}
	}

	public static string GetAutoLoginUrl(string baseAppUrl, string autoLoginUserName, string autoLoginUserEmail, int instanceId)
	{
		var sharedSecret = Settings.Get(instanceId).AutoLoginSharedSecret;

		if (string.IsNullOrWhiteSpace(sharedSecret))
			return baseAppUrl; //same absolute domain, no /xyz path

		var autoLogin = "/User/AutoLogin?username={0}&email={1}&userHash={2}";

		autoLogin = string.Format(autoLogin,

			Uri.EscapeDataString(autoLoginUserName),

			Uri.EscapeDataString(autoLoginUserEmail),

			GetAutoLoginHash(autoLoginUserName, autoLoginUserEmail, sharedSecret, DateTime.UtcNow));

		return baseAppUrl.TrimEnd('/') + autoLogin;
	}

	public static string GetAutoLoginHash(string autoLoginUserName, string autoLoginUserEmail, string sharedSecret, DateTime date)
	{
		return CryptoUtils.MD5Hash(autoLoginUserName + autoLoginUserEmail + sharedSecret + date.Day.ToString("00") + date.Month.ToString("00"));
	}

	public static string RenderLastIssueCommentsForAReport(int issueId, int numberOfComments, Microsoft.Data.SqlClient.SqlConnection cn)
	{
		//get last N comments from hd issues and render them as simple html

		var q = @"SELECT TOP (@numberOfComments) hdComments.CommentDate, hdComments.Body, hdUsers.UserName
						FROM      hdComments WITH(NOLOCK) LEFT OUTER JOIN
						hdUsers ON hdComments.UserID = hdUsers.UserID
						WHERE     hdComments.IssueID=@issueId
						ORDER BY hdComments.CommentID DESC";

		var comments = cn.Query(q, new { issueId, numberOfComments });

		var commentsStr = "";
		foreach (var c in comments)
			commentsStr += string.Format("<span class='grey'>{0} <b>{1}</b></span>: {2}<br/>",
				Convert.ToDateTime(c.CommentDate).ToString("g"), c.UserName, StringUtils.StripHTMLFast(StringUtils.BBCode2HTML(c.Body)));

		return commentsStr;
	}

	public static string GetVersion()
	{
		return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version + " <b style='color:red'>trial version</b>. <u><a href='http://www.vendor.example/helpdesk-software/purchase/'>go full</a></u>";
	}

	public static string GetSpanLogoHtml(this IHtmlHelper htmlHelper, int instanceId)
	{
		var sb = "";

		if (Jitbit.Utils.Instance.IsMultiInstanceApp && UserUtils.IsCurrentUserAdmin())
		{
			var topHtml = "";

			DateTime validTillDate = Jitbit.Utils.Instance.GetInstanceExpirationDate(instanceId);
			int remainingDays = validTillDate.Subtract(DateTime.UtcNow).Days;

			if (Jitbit.Utils.Instance.IsTrial(instanceId))
			{
				string daysLeftText = remainingDays > 0 ? $"trial expires in {remainingDays} days" : "trial expired";
				topHtml += $" <span class='grey'>{daysLeftText} <a href='https://www.vendor.example/saas-helpdesk/purchase/?hdurl={Jitbit.Utils.Instance.GetInstanceName(instanceId)}'>upgrade</a></span> ";
			}

			int gracePeriodRemainingDays = (11 + remainingDays);
			if (validTillDate.AddDays(3) <= DateTime.UtcNow)
				topHtml += $" <span style='color:red'>expired on " + validTillDate.ToShortDateString() + $"</span>, the app will stop working in {gracePeriodRemainingDays} days ";

			if (!Jitbit.Utils.Instance.IsTrial(instanceId) && Jitbit.Utils.Instance.PlanInfo.Get(instanceId).IsPaidViaPO && remainingDays < 30 && remainingDays > 0)
				topHtml += $" <span style='color:#aea35b'>(the app will expire in " +
						  remainingDays + " days - consider <a style='color:#aea35b;text-decoration:underline' href='" +
						  Jitbit.Utils.Instance.PlanInfo.Get(instanceId).PoPaymentLink() + "' target='_blank'>submitting a new PO</a>)</span> ";

			sb += topHtml;
		}

		var trialInfo = $", <a href='http://www.vendor.example/helpdesk-software/purchase/' style='padding:0;' target='_blank'>see full version pricing</a>";

		sb += $" <span class='grey'>(trial version" + trialInfo + ")</span> ";

		return sb;
	}

	/// <summary>
	/// gets custom domains of all instances from all data centers
	/// </summary>
	/// <returns></returns>
	public static IEnumerable<string> GetAllActiveCustomDomains()
	{
		string q = "SELECT Instances.CustomDomain FROM Instances WHERE CustomDomain is not null and CustomDomain <> '' and ValidTill > dateadd(day, -45, getdate())";

		using (var cn = DBUtils.GetNewOpenConnection())
			return DBUtils.Query<string>(cn, q, null);
	}

	/// <summary>
	/// Asks the remote version service whether a newer version than the current one is available
	/// </summary>
	/// <returns>true if the version returned by the web request differs from the current version</returns>
	public static async Task<bool> IsNewVersionAvailable()
	{
		if (Jitbit.Utils.Instance.IsMultiInstanceApp)
			return false; //no sense on hosted setups

		if (_isNewVersionAvailable.HasValue)
			return _isNewVersionAvailable.Value;


		Task.Delay(TimeSpan.FromHours(6)).ContinueWith(_ => _isNewVersionAvailable = null);


		try
		{
			var os = "win";
			if (OperatingSystem.IsLinux())
				os = "linux";
			if (Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") == "Docker")
				os = "docker";

			var remoteUrl = "https://www.vendor.example/getversion.ashx?ProductID=13" + "&currentVersion=" + HttpUtility.UrlEncode(GetVersion()) + "&os=" + os;


			var message = new HttpMessage
			{
				RequestUri = new Uri(remoteUrl),
			};

			var versionInResponse = await JitbitHttpClient.SendAsync(message, 5000, default, true);

			_isNewVersionAvailable = !GetVersion().StartsWith(versionInResponse);
		}
		catch
		{
			_isNewVersionAvailable = false;
		}

		return _isNewVersionAvailable.Value;
	}
}
