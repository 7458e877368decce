/*
 * Tracks, per instance, when tickets last changed and tells each session whether a change happened
 * since that session's previous check.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Jitbit.Utils;

namespace HelpDesk.Controllers
{
    public class UpdateTrackerForTicketsGrid
    {
        /// <summary>
        /// Static, so shared by all requests; every access is locked.
        /// </summary>
        private static Dictionary<int, DateTime> _instanceUpdates = new Dictionary<int, DateTime>();

        public static void LogUpdate(int instanceId)
        {
            lock (_instanceUpdates)
            {
                _instanceUpdates[instanceId] = DateTime.Now;
            }
        }

        public static bool IsUpdated(int instanceId)
        {
            var sessionVariable = HttpContext.Current.Session["LastUpdateCheck"] as DateTime?;

            DateTime lastUpdateVisible = sessionVariable??DateTime.Now;

            // Renewing the check time before comparing means a session's first call counts only
            // updates after that moment, and each update is reported to a session once.
            HttpContext.Current.Session["LastUpdateCheck"] = DateTime.Now;

            lock (_instanceUpdates)
            {
                if (!_instanceUpdates.ContainsKey(instanceId)) return false;

                return _instanceUpdates[instanceId] > lastUpdateVisible;
            }
        }

        public static void ResetUpdateDateForCurrentSession()
        {
            HttpContext.Current.Session["LastUpdateCheck"] = DateTime.Now;
        }
    }
}
