/*
 * Tracks which techs are viewing each ticket, per instance, in a static two-level map from
 * instance ID to ticket ID to a list of tech names, and pushes changes to SignalR subscribers.
 * Each add appends the name and schedules its own removal after an expiry, so the list holds one
 * entry per pending add and a name stays listed while any of its timers is pending. Removing a
 * name takes out one entry, then drops emptied tickets and instances from the map.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace HelpDesk.BusinessLayer;

public static class ViewingTechs
{
    private static ConcurrentDictionary<int, ConcurrentDictionary<int, List<string>>> _cache
        = new ConcurrentDictionary<int, ConcurrentDictionary<int, List<string>>>();

    public static async Task AddViewingTech(int ticketId, UserInfo techUserInfo, int instanceId, TimeSpan expireAfter = default)
    {
        // A zero expiry also lands here, because default TimeSpan is zero.
        if (expireAfter == default)
            expireAfter = TimeSpan.FromMinutes(10);

        var techName = UserUtils.GetUserFullName(techUserInfo);
        var users = _cache.GetOrAdd(instanceId, i => new ConcurrentDictionary<int, List<string>>()).GetOrAdd(ticketId, i => new List<string>());
        var userWasAdded = false;
        string[] usersCopy;

        lock (users)
        {
            if (!users.Contains(techName))
            {
                userWasAdded = true;
            }
            // Appended even when the name is already listed, so the count of entries matches the
            // count of scheduled removals; two adds then one removal keep the name listed.
            users.Add(techName);
            usersCopy = users.Distinct().ToArray();
        }

        // Fire-and-forget: the timer's task and the removal's broadcasts are not awaited by this
        // caller.
        _ = Task.Delay(expireAfter).ContinueWith(task => RemoveViewingTech(ticketId, techUserInfo, instanceId));

        // Only a newly listed name triggers a broadcast; repeated views just extend the timer.
        if (userWasAdded)
        {
            await HelpdeskSignalrHub.GetGridSubs(instanceId).SendCoreAsync("updateViewingTechs", new object[] { ticketId, usersCopy });
            await HelpdeskSignalrHub.GetTicketSubs(ticketId, techsOnly: true).SendCoreAsync("updateViewingTechs", new object[] { ticketId, usersCopy });
        }
    }

    public static async Task RemoveViewingTech(int ticketId, UserInfo techUserInfo, int instanceId)
    {
        var techName = UserUtils.GetUserFullName(techUserInfo);

        if (_cache.TryGetValue(instanceId, out var ticketDict) && ticketDict.TryGetValue(ticketId, out var users))
        {
            string[] usersCopy;

            lock (users)
            {
                // List.Remove drops only the first matching entry, undoing a single add.
                users.Remove(techName);
                usersCopy = users.Distinct().ToArray();
            }

            // cleanup
            if (users.Count == 0)
            {
                ticketDict.TryRemove(ticketId, out _);
                if (ticketDict.IsEmpty)
                {
                    _cache.TryRemove(instanceId, out _);
                }
            }

            // Sent after every removal, even if the name was not in the list.
            await HelpdeskSignalrHub.GetTicketSubs(ticketId, techsOnly: true).SendCoreAsync("updateViewingTechs", new object[] { ticketId, usersCopy });
            await HelpdeskSignalrHub.GetGridSubs(instanceId).SendCoreAsync("updateViewingTechs", new object[] { ticketId, usersCopy });
        }
    }

    /// <summary>
    /// Return true if anyone is viewing the ticket, false otherwise
    /// </summary>
    public static bool IsTechLookingAtTicket(int ticketId, int instanceId)
    {
        // A ticket key exists from its first add until the removal that empties its list.
        return _cache.TryGetValue(instanceId, out var ticketDict) && ticketDict.ContainsKey(ticketId);
    }

    /// <summary>
    /// Return a comma separated string of Tech names who are viewing the ticket excluding yourself
    /// </summary>
    public static string GetViewingTechString(int ticketId, int instanceId, UserInfo excludeUserInfo = null)
    {
        if (_cache.TryGetValue(instanceId, out var ticketDict) && ticketDict.TryGetValue(ticketId, out var users))
        {
            lock (users)
            {
                if (users.Count > 0)
                {
                    // Names are deduplicated, and the excluded user is matched by full name.
                    return string.Join(", ", users.Distinct().Where(u => u != UserUtils.GetUserFullName(excludeUserInfo)));
                }
            }
        }

        return "";
    }

    public static IEnumerable<Viewers> GetViewingTechsForAllTickets(int instanceId)
    {
        if (!_cache.TryGetValue(instanceId, out var instance))
        {
            return Enumerable.Empty<Viewers>();
        }

        // Each ticket in the instance yields one Viewers item with its distinct names.
        return instance.Select(p => new Viewers { TicketID = p.Key, ViewingTechs = p.Value?.Distinct() });
    }

    public class Viewers
    {
        public int TicketID { get; set; }

        public IEnumerable<string> ViewingTechs { get; set; }
    }
}
