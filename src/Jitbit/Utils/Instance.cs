/*
 * Maps requests, host names and incoming e-mail to an instance ID, and reads that instance's plan
 * and expiry from the Instances table. Lookups are cached in MemoryCache.Default under keys
 * starting with hdinstance, hdhost, hdplan and hdbiginstance, so the setters must remove the
 * matching keys after writing. When the database has no instance other than 0, request and host
 * lookups answer 0 without further queries. Host resolution throws InstanceNotFoundException for
 * unknown instances and for those past the grace period.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using Dapper;
using HelpDesk.BusinessLayer;
using MimeKit;

namespace Jitbit.Utils;

/// <summary>
/// Which instance a request, host name or e-mail belongs to, and what its record in the Instances table says.
/// A missing record reads as an expired trial that allows no techs.
/// </summary>
public static class Instance
{
	/// <summary>
	/// Shared lifetime of the cached record, host and plan entries. A change made outside the
	/// setters shows up within this time.
	/// </summary>
	private static readonly TimeSpan _cacheTime = TimeSpan.FromMinutes(5);

	//the expiry banner promises the app keeps working this many days after ValidTill
	private const int GracePeriodDays = 11;

	private const int BigInstanceTicketCount = 1_000_000;

	/// <summary>
	/// A row of Instances that Dapper fills by column name. IsTrial starts true, so the empty
	/// record used for a missing row reads as a trial with ValidTill at DateTime.MinValue and zero
	/// MaxTechs.
	/// </summary>
	private class InstanceRecord
	{
		public string InstanceName { get; set; }
		public string CustomDomain { get; set; }
		public DateTime ValidTill { get; set; }
		public bool IsTrial { get; set; } = true;
		public int MaxTechs { get; set; }
		public bool IsPaidViaPO { get; set; }
	}

	/// <summary>
	/// The empty record for a missing row is cached like a real one, so a row added later can still
	/// read as missing for up to five minutes.
	/// </summary>
	private static InstanceRecord GetRecord(int instanceId) =>
		MemoryCache.Default.GetOrAdd("hdinstance" + instanceId, () =>
		{
			using var cn = DBUtils.GetNewOpenConnection();
			return cn.QueryFirstOrDefault<InstanceRecord>(
				"SELECT InstanceName, CustomDomain, ValidTill, IsTrial, MaxTechs, IsPaidViaPO FROM Instances WHERE InstanceID=@instanceId",
				new { instanceId }) ?? new InstanceRecord();
		}, _cacheTime);

	/// <summary>
	/// Counted once per process, so an instance other than 0 added later is not seen until restart.
	/// </summary>
	private static readonly Lazy<bool> _isMultiInstanceApp = new(() =>
	{
		using var cn = DBUtils.GetNewOpenConnection();
		return cn.ExecuteScalar<int>("SELECT COUNT(*) FROM Instances WHERE InstanceID <> 0") > 0;
	});

	/// <summary>
	/// A single-instance app has only instance 0.
	/// </summary>
	public static bool IsMultiInstanceApp => _isMultiInstanceApp.Value;

	public static int CurrentInstanceID => GetCurrentInstanceID();

	public static int GetCurrentInstanceID()
	{
		if (!IsMultiInstanceApp)
			return 0;

		// In multi-instance mode the instance comes only from the request host, so a call made
		// outside a request throws.
		var request = HttpContextHelper.Current?.Request ?? throw new InstanceNotFoundException("No request to find the instance from");
		return GetInstanceIdByHostname(request.Host.Host);
	}

	/// <summary>
	/// The host is an instance's custom domain, or its first label is the instance name.
	/// </summary>
	public static int GetInstanceIdByHostname(string hostname)
	{
		if (!IsMultiInstanceApp)
			return 0;

		hostname = (hostname ?? "").ToLowerInvariant();
		if (!MemoryCache.Default.TryGet("hdhost" + hostname, out int instanceId))
		{
			int? id;
			using (var cn = DBUtils.GetNewOpenConnection())
				id = cn.QueryFirstOrDefault<int?>("SELECT InstanceID FROM Instances WHERE CustomDomain=@hostname", new { hostname });

			// Falls back to the first label. For acme.example.com the custom domain
			// acme.example.com is tried first, then the instance name acme.
			id ??= GetInstanceIdByName(hostname.Split('.')[0]);
			// Misses are not cached, so each unknown host costs two queries on every call.
			if (id == null)
				throw new InstanceNotFoundException("Help desk not found: " + hostname);

			instanceId = id.Value;
			MemoryCache.Default.Set("hdhost" + hostname, instanceId, _cacheTime);
		}

		// Checked on cache hits too, because only the ID is cached and expiry comes from the
		// record.
		if (IsInstanceExpired(instanceId))
			throw new InstanceNotFoundException("This help desk has expired") { RedirectToJitbitCom = true };

		return instanceId;
	}

	private static int? GetInstanceIdByName(string name)
	{
		using var cn = DBUtils.GetNewOpenConnection();
		return cn.QueryFirstOrDefault<int?>("SELECT InstanceID FROM Instances WHERE InstanceName=@name", new { name });
	}

	/// <summary>
	/// Finds the instance from the recipients: the first label of the recipient's domain is the instance name,
	/// and "name+123@" asks for category 123. sanitizedTo is that recipient without the category.
	/// </summary>
	public static int? GetInstanceIdFromEmail(MimeMessage msg, out int? categoryId, out string sanitizedTo)
	{
		categoryId = null;
		sanitizedTo = null;

		// Recipients are tried in order: To, then Cc, then Delivered-To header values. The first
		// address whose domain names an instance wins.
		var recipients = msg.To.Mailboxes.Concat(msg.Cc.Mailboxes).Select(m => m.Address)
			.Concat(msg.Headers.Where(h => h.Field.Equals("Delivered-To", StringComparison.OrdinalIgnoreCase)).Select(h => h.Value.Trim()));

		foreach (var address in recipients)
		{
			var at = address?.IndexOf('@') ?? -1;
			// Skips values without '@' and values that start with it, since they have no local
			// part.
			if (at < 1)
				continue;

			var local = address[..at];
			var domain = address[(at + 1)..].ToLowerInvariant();

			// In single-instance mode the first address with a local part is taken as instance 0.
			int? instanceId = IsMultiInstanceApp ? GetInstanceIdByName(domain.Split('.')[0]) : 0;
			if (instanceId == null)
				continue;

			var plus = local.IndexOf('+');
			if (plus > -1)
			{
				if (int.TryParse(local[(plus + 1)..], out var catId))
					categoryId = catId;
				local = local[..plus];
			}

			sanitizedTo = local + "@" + domain;
			return instanceId;
		}

		return null;
	}

	public static string GetInstanceName(int instanceId) => GetRecord(instanceId).InstanceName;

	public static string GetInstanceName(int instanceId, out string customDomain)
	{
		var record = GetRecord(instanceId);
		customDomain = record.CustomDomain;
		return record.InstanceName;
	}

	public static void SetInstanceName(int instanceId, string name)
	{
		using (var cn = DBUtils.GetNewOpenConnection())
			cn.Execute("UPDATE Instances SET InstanceName=@name WHERE InstanceID=@instanceId", new { name, instanceId });

		MemoryCache.Default.Remove("hdinstance" + instanceId);
	}

	public static bool CheckInstanceNameAvailability(string name) => GetInstanceIdByName(name) == null;

	public static string GetInstanceCustomDomain(int instanceId) => GetRecord(instanceId).CustomDomain;

	public static void SetInstanceCustomDomain(int instanceId, string domain, string oldDomain)
	{
		domain = string.IsNullOrWhiteSpace(domain) ? null : domain.Trim().ToLowerInvariant();

		using (var cn = DBUtils.GetNewOpenConnection())
			cn.Execute("UPDATE Instances SET CustomDomain=@domain WHERE InstanceID=@instanceId", new { domain, instanceId });

		// The old host entry is removed too; otherwise requests to the old domain would keep
		// resolving for up to five minutes.
		MemoryCache.Default.Remove("hdinstance" + instanceId);
		if (oldDomain != null)
			MemoryCache.Default.Remove("hdhost" + oldDomain.ToLowerInvariant());
	}

	public static List<int> GetInstanceIDs()
	{
		using var cn = DBUtils.GetNewOpenConnection();
		return cn.Query<int>("SELECT InstanceID FROM Instances").AsList();
	}

	public static DateTime GetInstanceExpirationDate(int instanceId) => GetRecord(instanceId).ValidTill;

	/// <summary>
	/// The grace period counts from ValidTill: a ValidTill at midnight of day D reads as expired
	/// only after midnight of day D+11. A missing record's DateTime.MinValue is always expired.
	/// </summary>
	public static bool IsInstanceExpired(int instanceId) => GetInstanceExpirationDate(instanceId).AddDays(GracePeriodDays) < DateTime.UtcNow;

	public static bool IsTrial(int instanceId) => GetRecord(instanceId).IsTrial;

	public static bool IsTrial() => IsTrial(CurrentInstanceID);

	/// <summary>
	/// Instances with so many tickets that the costly queries take a cheaper path.
	/// </summary>
	public static bool IsBigSlowInstance(int instanceId) =>
		MemoryCache.Default.GetOrAdd("hdbiginstance" + instanceId, () =>
		{
			using var cn = DBUtils.GetNewOpenConnection();
			// The strict comparison is cached for a day, so crossing the threshold can take up to
			// a day to show.
			return cn.ExecuteScalar<int>("SELECT COUNT(*) FROM hdIssues WHERE InstanceID=@instanceId", new { instanceId }) > BigInstanceTicketCount;
		}, TimeSpan.FromDays(1));

	/// <summary>
	/// The instance's plan: techs allowed and in use, payment by purchase order, paid features.
	/// </summary>
	public class PlanInfo
	{
		public int CurrentTechCount { get; private set; }
		public int MaxTechsAllowed { get; private set; }
		public bool IsPaidViaPO { get; private set; }
		private string _instanceName;

		/// <summary>
		/// With 5 allowed, adding is possible up to a count of 4; at 5 this is false.
		/// </summary>
		public bool IsAddingTechsAllowed() => CurrentTechCount < MaxTechsAllowed;

		/// <summary>
		/// More than double: with 5 allowed, 11 techs exceed the limit and 10 do not. With 0
		/// allowed, any tech does.
		/// </summary>
		public bool SeverelyExceededAllowedTechCount() => CurrentTechCount > MaxTechsAllowed * 2;

		public string PoPaymentLink() => "https://www.vendor.example/saas-helpdesk/purchase/?hdurl=" + _instanceName;

		public static PlanInfo Get(int instanceId) =>
			MemoryCache.Default.GetOrAdd("hdplan" + instanceId, () =>
			{
				var record = GetRecord(instanceId);
				using var cn = DBUtils.GetNewOpenConnection();
				// Techs are enabled users who are administrators or who hold any category
				// permission.
				return new PlanInfo
				{
					MaxTechsAllowed = record.MaxTechs,
					IsPaidViaPO = record.IsPaidViaPO,
					_instanceName = record.InstanceName,
					CurrentTechCount = cn.ExecuteScalar<int>(@"SELECT COUNT(*) FROM hdUsers WHERE InstanceID=@instanceId AND Disabled=0
						AND (IsAdministrator=1 OR UserID IN (SELECT UserID FROM hdCategoryPermissions))", new { instanceId })
				};
			}, _cacheTime);

		/// <summary>
		/// Removes the record entry too, because Get builds from the cached record and would
		/// otherwise rebuild from stale data.
		/// </summary>
		public static void InvalidateCache(int instanceId)
		{
			MemoryCache.Default.Remove("hdplan" + instanceId);
			MemoryCache.Default.Remove("hdinstance" + instanceId);
		}

		//paid features come with a paid plan that has not expired
		public static bool IsFeatureAvailable(Features feature, int instanceId) => feature switch
		{
			Features.HidePoweredBy => !IsTrial(instanceId) && !IsInstanceExpired(instanceId),
			_ => false
		};
	}
}
