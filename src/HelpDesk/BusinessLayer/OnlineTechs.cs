using System;
using System.Collections.Generic;
using System.Runtime.Caching;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Jitbit.Utils;

namespace HelpDesk.BusinessLayer
{
	public static class OnlineTechs
	{
		private static MemoryCache _cache = new MemoryCache("onlinetechs");
		private static CacheEntryRemovedCallback _RemovedCallback = new CacheEntryRemovedCallback(TechCacheRemovedCallback); // required for a callback on expired tech cache entry


		public static Task AddOnlineTech(int instanceId, string username)
		{
			if (string.IsNullOrEmpty(username))
				return Task.CompletedTask;

			var currentList = _cache[instanceId.ToString()] as List<string>; //load cached list

			if (currentList == null)
				currentList = new List<string>();

			bool needToSend = false; //if we've added a NEW ONLINE USER -> there's no point to send yet another list, the UI wil be able to discard such "echo" messages(it knows who's online already)

			lock (currentList)
			{
				if (!currentList.Contains(username))
				{
					currentList.Add(username);
					needToSend = true;
				}
			}

			//cache this
			_cache.Add(instanceId.ToString(), currentList, new CacheItemPolicy
			{
				SlidingExpiration = TimeSpan.FromMinutes(10),
			});

			//also cache this random key with a callback, this will allow to track tech going offline

			_cache.Add(instanceId + ":" + username, (byte)1, new CacheItemPolicy
			{
				SlidingExpiration = TimeSpan.FromSeconds(20),
				RemovedCallback = _RemovedCallback
			});

			//broadcast
			if (needToSend)
				return HelpdeskSignalrHub.GetGridSubs(instanceId).SendCoreAsync("updateOnlineTechs", new object[] { currentList }, cancellationToken: default);
			else
				return Task.CompletedTask; //nothing to do
		}

		//this is a callback that gets ivoked when a tech went away (and cached cleared)
		private static void TechCacheRemovedCallback(CacheEntryRemovedArguments arguments)
		{

			var splitKey = arguments.CacheItem.Key.Split(':');
			string instanceID = splitKey[0];
			string tech = splitKey[1];
			
			var currentList = _cache[instanceID] as List<string>; //load cached list
			if (currentList != null) //and if the list is not empty, remove this tech from the list, broadcast this to all users
			{
				lock (currentList)
				{
					currentList.Remove(tech);
				}
			}

			//broadcast to all, so they see the change
			WebHelpers.SendAndForgetAsync(HelpdeskSignalrHub.GetGridSubs(instanceID.IntParseFast()), "updateOnlineTechs", new object[] { currentList });
		}

		
		public static List<string> GetOnlineTechs(int instanceId)
		{
			var currentList = _cache[instanceId.ToString()] as List<string>; //load cached list
			if (currentList != null)
				return currentList;
			else
				return new List<string>();
		}
	}
}
