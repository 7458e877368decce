/*
 * Counts tickets for the signed-in user and for a whole instance, keeping every count in one
 * static FastCache under string keys. GetStatsForCurrUser serves the four shared counts from
 * InstanceStatsUtil when the user is an admin or the instance has SeeEveryonesIssues set.
 * Otherwise it checks the user's reset marker, then the per-user cache, then queries hdIssues.
 * Resets work through a counter stored under instance-wide marker keys: on the next read, a user
 * whose copy of the marker differs has that cached stat dropped. InstanceStatsUtil keeps no state
 * beyond its ID, so every instance count lives in the shared cache.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Security.Claims;
using Dapper;
using Jitbit.Utils;
using Microsoft.Data.SqlClient;
namespace HelpDesk.BusinessLayer;

public static class TicketStats
{
	/// <summary>
	/// One cache holds three kinds of entry: per-user counts ("{userId}userstats{type}"), reset
	/// markers ("resetSessionCache{type}|{instanceId}", optionally prefixed with a user ID) and
	/// instance counts ("stat{type}|{instanceId}"). Each write passes its own lifetime.
	/// </summary>
	private static FastCache<string, int> _cache = new(600000);

	/// <summary>
	/// Value written into the reset markers; only a change in it makes users' cached counts stale.
	/// </summary>
	private static int _resetCommandNumber = 0;

	/// <summary>
	/// cache user stats
	/// </summary>
	public static async Task<int> GetStatsForCurrUser(this ClaimsPrincipal user, UserStat type)
	{
		var userId = user.GetUserID();
		// A zero user ID yields 0 without touching the cache or the database.
		if (userId == 0) return 0;
		var instanceId = user.GetUserInfo().InstanceID;

		// A user who is not a tech, in an instance without SeeEveryonesIssues, only gets
		// SubmittedByMe and AssignedToMe; any other type returns 0.
		if ((type == UserStat.SubmittedByMe 
			|| type == UserStat.AssignedToMe) 
			|| user.IsTech() 
			|| Settings.Get(instanceId).SeeEveryonesIssues)
		{
			// The four shared types come from the instance cache here. SubmittedByMe, AssignedToMe
			// and non-admin techs fall through to the per-user path below.
			if (user.IsAdmin() || Settings.Get(instanceId).SeeEveryonesIssues)
			{
				{
					if (type == UserStat.NewTickets)
						return await InstanceStats(instanceId).Get(GlobalStat.NewTickets);
					if (type == UserStat.Unanswered)
						return await InstanceStats(instanceId).Get(GlobalStat.Unanswered);
					if (type == UserStat.Unassigned)
						return await InstanceStats(instanceId).Get(GlobalStat.Unassigned);
					if (type == UserStat.Unclosed)
						return await InstanceStats(instanceId).Get(GlobalStat.Unclosed);
				}
			}
		}
		else
		{
			return 0;
		}

		// This must run before the lookup so that a count made stale by a reset is removed first.
		// For example, user 42 asking for type 3 reads "42userstats3".
		CheckIfCacheShouldBeReset(userId, instanceId, type);


		int stat;
		if (_cache.TryGet($"{userId}userstats{(int)type}", out stat))
			return stat;

		// These parameters are shared by every query below; GetSqlByPermissions may add
		// @allowedCategories to them.
		var parameters = new Dapper.DynamicParameters();
		parameters.Add("@UserID", userId);
		parameters.Add("@InstanceID", instanceId);

		var result = 0;
		using(var connection = DBUtils.GetNewOpenConnection())
			switch (type)
			{
				case UserStat.SubmittedByMe:
				{
					// Counts tickets the user submitted whose StatusID is above -1 and not 3.
					result = connection.ExecuteScalar<int>(@"SELECT COUNT(IssueID) FROM hdIssues WITH(NOLOCK)
                                                             WHERE StatusID>-1 AND StatusID<>3
                                                             AND UserID=@UserID
					                                         AND InstanceID=@InstanceID", parameters);
					break;
				}
					
				case UserStat.AssignedToMe:
				{
					result = connection.ExecuteScalar<int>(@"SELECT COUNT(IssueID) FROM hdIssues WITH(NOLOCK)
                                                             WHERE StatusID>-1 AND StatusID<>3
                                                             AND AssignedToUserID=@UserID
					                                         AND InstanceID=@InstanceID", parameters);
					break;
				}
					
				default:
				{
					// Narrows the count to allowed categories or the user's own tickets. It
					// appends nothing when the tech may see every category.
					var sqlWhere = GetSqlByPermissions((HDUserPrincipal)user, parameters);

					// One query returns all four counts, and each is cached so later requests for
					// the sibling types hit the cache. Unlike the instance query, Unanswered here
					// ignores DueDate.
					var fromDb = connection.Query(@"SELECT COUNT(IssueID) As Unclosed
							, count(case when hdIssues.StatusID=1 then IssueID else null end) as New
							, count(case when AssignedToUserID IS NULL then IssueID else null end) as Unassigned
							, count(case when (hdIssues.UpdatedByUser=1 OR hdIssues.UpdatedForTechView=1 OR hdIssues.StatusID=1) then IssueID else null end) as Unanswered
							FROM hdIssues WITH(NOLOCK)
							WHERE StatusID>-1 AND StatusID<>3 AND InstanceID=@InstanceID" + sqlWhere, parameters).FirstOrDefault();
					SetStatsForCurrUser(userId, instanceId, UserStat.Unclosed, fromDb.Unclosed);
					SetStatsForCurrUser(userId, instanceId, UserStat.Unassigned, fromDb.Unassigned);
					SetStatsForCurrUser(userId, instanceId, UserStat.Unanswered, fromDb.Unanswered);
					SetStatsForCurrUser(userId, instanceId, UserStat.NewTickets, fromDb.New);
					result = type switch
					{
						UserStat.Unclosed => fromDb.Unclosed,
						UserStat.Unassigned => fromDb.Unassigned,
						UserStat.NewTickets => fromDb.New,
						UserStat.Unanswered => fromDb.Unanswered,
						_ => 0
					};

					break;
				}
			}

		// For the two simple types this is the only cache write; for the others it rewrites the
		// entry just stored.
		SetStatsForCurrUser(userId, instanceId, type, result);
		return result;
	}
    
    
	private static string GetSqlByPermissions(HDUserPrincipal user, DynamicParameters sqlParameters)
	{
		var sqlWhere = " AND (";

		var techAllowedCategories = user.UserInfo.GetAllowedTechCategories();
        
		//filter access
		if (techAllowedCategories.Any())
		{
            bool allCategoriesAreAllowed = TicketCategories.GetCategories(user.UserInfo.InstanceID).Select(c => c.CategoryID).IsSubsetOf(techAllowedCategories);

            if (allCategoriesAreAllowed)
            {
	            return "";
            }

            sqlWhere += " hdIssues.CategoryID IN @allowedCategories OR ";

			sqlParameters.Add("@allowedCategories", techAllowedCategories.Take(2000));
		}

		sqlWhere += " hdIssues.UserID=@UserID)";
		return sqlWhere;
	}
    
	
	/// <summary>
	/// Caches a user's count for 20 minutes. When the current user is an admin or
	/// SeeEveryonesIssues is on, it also mirrors Unanswered, Unassigned and Unclosed into the
	/// instance counts. NewTickets is not mirrored.
	/// </summary>
	public static void SetStatsForCurrUser(int userId, int instanceId, UserStat type, int count)
	{
		if (userId == 0) return;

		_cache.AddOrUpdate($"{userId}userstats{(int)type}", count, TimeSpan.FromMinutes(20));
		// Storing a fresh per-user value records the instance-wide reset marker for this user and
		// stat, so later checks in CheckIfCacheShouldBeReset skip until the next reset.
		if (_cache.TryGet($"resetSessionCache{(int)type}|{instanceId}", out var reg))
			_cache.AddOrUpdate($"{userId}resetSessionCache{(int)type}|{instanceId}", reg, TimeSpan.FromMinutes(20));
		// The admin check is made on the current user, not on userId.
		if (UserUtils.IsCurrentUserAdmin() || Settings.Get(instanceId).SeeEveryonesIssues)
		{
			{
				if (type == UserStat.Unanswered)
					InstanceStats(instanceId).Set(GlobalStat.Unanswered, count);
				if (type == UserStat.Unassigned)
					InstanceStats(instanceId).Set(GlobalStat.Unassigned, count);
				if (type == UserStat.Unclosed)
					InstanceStats(instanceId).Set(GlobalStat.Unclosed, count);
			}
		}

		// Zero unclosed tickets means zero for every subset, so the other five per-user counts are
		// zeroed. These recursive calls never pass Unclosed, so they stop after one level.
		if (type is UserStat.Unclosed && count == 0)
		{
			SetStatsForCurrUser(userId,instanceId, UserStat.AssignedToMe, 0);
			SetStatsForCurrUser(userId,instanceId, UserStat.NewTickets, 0);
			SetStatsForCurrUser(userId,instanceId, UserStat.SubmittedByMe, 0);
			SetStatsForCurrUser(userId,instanceId, UserStat.Unanswered, 0);
			SetStatsForCurrUser(userId,instanceId, UserStat.Unassigned, 0);
		}
	}

	public static InstanceStatsUtil InstanceStats(int instanceId) => InstanceStatsUtil.GetInstanceStats(instanceId);


	/// <summary>
	/// sets new global reset command number. Used in sticky sessions when one session resets the stats
	/// </summary>
	public static void ResetSessionCacheForAllSessions(int instanceId, UserStat? type = null)
	{
		if (type == null)
		{
			_resetCommandNumber++;
			_cache.AddOrUpdate($"resetSessionCache{(int)UserStat.SubmittedByMe}|{instanceId}", _resetCommandNumber, TimeSpan.FromMinutes(10));
			_cache.AddOrUpdate($"resetSessionCache{(int)UserStat.Unanswered}|{instanceId}", _resetCommandNumber, TimeSpan.FromMinutes(10));
			_cache.AddOrUpdate($"resetSessionCache{(int)UserStat.Unassigned}|{instanceId}", _resetCommandNumber, TimeSpan.FromMinutes(10));
			_cache.AddOrUpdate($"resetSessionCache{(int)UserStat.AssignedToMe}|{instanceId}", _resetCommandNumber, TimeSpan.FromMinutes(10));
			_cache.AddOrUpdate($"resetSessionCache{(int)UserStat.Unclosed}|{instanceId}", _resetCommandNumber, TimeSpan.FromMinutes(10));
			_cache.AddOrUpdate($"resetSessionCache{(int)UserStat.NewTickets}|{instanceId}", _resetCommandNumber, TimeSpan.FromMinutes(10));
			return;
		}
		_cache.AddOrUpdate($"resetSessionCache{(int)type}|{instanceId}", _resetCommandNumber++, TimeSpan.FromMinutes(10));
	}

	/// <summary>
	/// A user's cached stat is dropped when that user holds no reset marker or one that differs
	/// from the instance-wide one, and the instance-wide marker is then recorded for the user.
	/// </summary>
	private static void CheckIfCacheShouldBeReset(int userId, int instanceId, UserStat type)
	{
		if (userId == 0) return;
        
		int reg;
		// With no instance marker, whether never set or expired, the user's cached count is kept.
		if (_cache.TryGet($"resetSessionCache{(int)type}|{instanceId}", out reg))
		{
			//local 
			int session;
			if(!_cache.TryGet($"{userId}resetSessionCache{(int)type}|{instanceId}", out session) || session!=reg)
			{
				_cache.Remove($"{userId}userstats{(int)type}");
				_cache.AddOrUpdate($"{userId}resetSessionCache{(int)type}|{instanceId}", reg, TimeSpan.FromMinutes(20));
			}
		}
	}

	/// <summary>
	/// Removes the five instance counts so the next Get reloads them, then moves every per-user
	/// marker.
	/// </summary>
	public static void ResetAllStats(int instanceId)
	{
		var instanceStats = InstanceStats(instanceId);

		instanceStats.Reset(GlobalStat.NewTickets);
		instanceStats.Reset(GlobalStat.TotalTicketsCount);
		instanceStats.Reset(GlobalStat.Unanswered);
		instanceStats.Reset(GlobalStat.Unassigned);
		instanceStats.Reset(GlobalStat.Unclosed);

		ResetSessionCacheForAllSessions(instanceId);
	}

	/// <summary>
	/// A new wrapper is made on each InstanceStats call, holding only the ID; all values are read
	/// and written through the shared cache.
	/// </summary>
	public class InstanceStatsUtil
	{
		public int InstanceID { get; private set; }

		private object _incrementLocker = new();

		private InstanceStatsUtil(int instanceId)
		{
			this.InstanceID = instanceId;
		}

		public static InstanceStatsUtil GetInstanceStats(int instanceId)
		{
			return new InstanceStatsUtil(instanceId);
		}

		/// <summary>
		/// loads a global stat
		/// </summary>
		public async Task<int> Get(GlobalStat type)
		{
			//from cache
			int value;
			// For type 2 in instance 7 the key is "stat2|7".
			if (_cache.TryGet($"stat{(int)type}|{InstanceID}", out value)) return value;

			//named lock allow only one db call. FastCache takes some milliseconds enough for a lock...
			await NamedLock.WaitAsync($"stats{InstanceID}", 1);

			try
			{
				// Checked again after the lock, since another caller may have loaded the value
				// while this one waited.
				if (_cache.TryGet($"stat{(int)type}|{InstanceID}", out value)) return value;

				//get from db
				using (var connection = DBUtils.GetNewOpenConnection())
				{
					var result = 0;

					if (type == GlobalStat.TotalTicketsCount)
					{
						// The total also counts tickets with StatusID 3. Get caches it for 40
						// minutes.
						result = connection.ExecuteScalar<int>("SELECT COUNT(IssueID) FROM hdIssues WITH(NOLOCK) WHERE InstanceID=@InstanceID AND StatusID>-1", new Params { ["InstanceID"] = InstanceID });
					}
					else
					{
						// Here Unanswered also counts tickets whose DueDate is earlier than the
						// instance's current time.
						var unclosedUnassignedUnansweredNew = connection.Query(@"SELECT COUNT(IssueID) As Unclosed
							, count(case when AssignedToUserID IS NULL then IssueID else null end) as Unassigned
							, count(case when (hdIssues.UpdatedByUser=1 OR hdIssues.UpdatedForTechView=1 OR hdIssues.StatusID=1 OR hdIssues.DueDate < @nowdate) then IssueID else null end) as Unanswered
							, count(case when hdIssues.StatusID=1 then IssueID else null end) as New
							FROM hdIssues WITH(NOLOCK)
							WHERE StatusID>-1 AND StatusID<>3 AND InstanceID=@InstanceID", new Params { ["InstanceID"] = InstanceID, ["nowdate"] = DateTimeUtils.GetCurrTime(InstanceID) }).First();


						// All four counts are cached from the one query, so later Gets for the
						// other types skip the database.
						InstanceStats(InstanceID).Set(GlobalStat.Unclosed, unclosedUnassignedUnansweredNew.Unclosed);
						InstanceStats(InstanceID).Set(GlobalStat.Unassigned, unclosedUnassignedUnansweredNew.Unassigned);
						InstanceStats(InstanceID).Set(GlobalStat.Unanswered, unclosedUnassignedUnansweredNew.Unanswered);
						InstanceStats(InstanceID).Set(GlobalStat.NewTickets, unclosedUnassignedUnansweredNew.New);

						result = type switch
						{
							GlobalStat.Unclosed => unclosedUnassignedUnansweredNew.Unclosed,
							GlobalStat.Unassigned => unclosedUnassignedUnansweredNew.Unassigned,
							GlobalStat.NewTickets => unclosedUnassignedUnansweredNew.New,
							GlobalStat.Unanswered => unclosedUnassignedUnansweredNew.Unanswered,
							_ => 0
						};
					}

					//set cache
					_cache.AddOrUpdate($"stat{(int)type}|{InstanceID}", result, type == GlobalStat.TotalTicketsCount ? TimeSpan.FromMinutes(40) : TimeSpan.FromMinutes(20));
					return result;
				}
			}
			finally
			{
				// Released in finally so that a failing query does not leave the lock held.
				NamedLock.Release($"stats{InstanceID}");
			}
		}

		/// <summary>
		/// Always caches for 20 minutes, including TotalTicketsCount, which Get caches for 40. A
		/// zero total zeroes the four other counts.
		/// </summary>
		public void Set(GlobalStat type, int value)
		{
			_cache.AddOrUpdate($"stat{(int)type}|{InstanceID}", value, TimeSpan.FromMinutes(20));
			if (value == 0 && type == GlobalStat.TotalTicketsCount)
			{
				Set(GlobalStat.NewTickets, 0);
				Set(GlobalStat.Unanswered, 0);
				Set(GlobalStat.Unassigned, 0);
				Set(GlobalStat.Unclosed, 0);
			}
		}

		/// <summary>
		/// Only adjusts a count that is already cached; a missing entry stays missing so the next
		/// Get reloads it. The result never goes below 0: a count of 0 stays 0.
		/// </summary>
		public void Decrement(GlobalStat type)
		{
			lock (_incrementLocker)
			{
				int val;
				if (_cache.TryGet($"stat{(int)type}|{InstanceID}", out val))
				{
					Set(type, Math.Max(val - 1, 0));
				}
			}
		}

		/// <summary>
		/// Like Decrement, this only changes a cached count; an uncached one is left for Get to
		/// load.
		/// </summary>
		public void Increment(GlobalStat type)
		{
			lock (_incrementLocker)
			{
				int val;
				if (_cache.TryGet($"stat{(int)type}|{InstanceID}", out val))
				{
					Set(type, val + 1);
				}
			}
		}

		public void Reset(GlobalStat type)
		{
			// Removing the entry forces the next Get to query the database.
			_cache.Remove($"stat{(int)type}|{InstanceID}");
		}
	}
}
