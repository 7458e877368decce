using Jitbit.Utils;
using System;


namespace HelpDesk.BusinessLayer
{

    //main purpose of this class is to find online users on HTTP-only webhost
    //we cache logged in users and store the information in memory for 10 minutes
    //AddOrRefresh() is called on every proper pageload
    public static class ActiveUserSessions
    {
        /// <summary>
        /// The username-and-host entry is the real record; the by-id cache only points to its key,
        /// so GetUserInfo(int) returns null once the main entry is gone.
        /// </summary>
        private static FastCache<string, UserInfo> _cacheByUsernameAndHost = new FastCache<string, UserInfo>(300000);
        private static FastCache<int, string> _cacheById = new FastCache<int, string>(300100);

        public static void AddOrRefresh(UserInfo userInfo, string hostName)
        {
            if (string.IsNullOrEmpty(hostName) || userInfo == null || userInfo.Username==null)
                return;

            // Username is lower-cased so lookups ignore case, but the host part is kept as given,
            // so host spelling must match exactly.
            var key = $"{userInfo.Username.ToLowerInvariant()}|{hostName}";
            _cacheByUsernameAndHost.AddOrUpdate(key, userInfo, TimeSpan.FromMinutes(10));
            // One user id keeps only its latest key, so a user seen on two hosts can be found by
            // id only on the last one.
            _cacheById.AddOrUpdate(userInfo.UserID, key, TimeSpan.FromMinutes(10));
        }

        public static UserInfo GetUserInfo(string userName, string hostName)
        {
            if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(hostName))
                return null;

            _cacheByUsernameAndHost.TryGet($"{userName.ToLowerInvariant()}|{hostName}", out var userInfo);
            return userInfo;
        }

        public static UserInfo GetUserInfo(int userId)
        {
            if (_cacheById.TryGet(userId, out var userNameAndHostKey))
            {
                if (_cacheByUsernameAndHost.TryGet(userNameAndHostKey, out var userInfo))
                    return userInfo;
            }
            return null;
        }

        public static void Remove(string userName, string hostName)
        {
            //not usin userid, it is more safe than id in some cases
            if (string.IsNullOrEmpty(userName))
                return;

            // Only the main entry is removed; the by-id pointer stays until it expires, and
            // GetUserInfo(int) returns null because its target is gone.
            _cacheByUsernameAndHost.Remove($"{userName.ToLowerInvariant()}|{hostName}");
        }
        public static void Remove(int userId)
        {
            if (_cacheById.TryGet(userId, out var userNameAndHostKey))
                _cacheByUsernameAndHost.Remove(userNameAndHostKey);

            _cacheById.Remove(userId);
        }
    }
}
