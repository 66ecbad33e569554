using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace ZalreBex.Helpers
{
    /// <summary>
    /// Records which projects were saved or changed lifecycle so Recent Projects can
    /// bump them to the top when the user returns without reloading.
    /// </summary>
    public static class ProjectListSyncTracker
    {
        /// <summary>
        /// Project id mapped to its last touch, in local time, held in memory for this process.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, DateTime> TouchedAt =
            new ConcurrentDictionary<Guid, DateTime>();

        private static readonly TimeSpan Retention = TimeSpan.FromHours(6);

        public static void Touch(Guid projectId)
        {
            DateTime now = DateTime.Now;
            TouchedAt[projectId] = now;
            Prune(now);
        }

        public static List<Guid> GetTouchedSince(DateTime since)
        {
            // Strictly after since, so a touch at exactly that time is excluded.
            return TouchedAt
                .Where(kv => kv.Value > since)
                .Select(kv => kv.Key)
                .ToList();
        }

        /// <summary>
        /// Runs only from Touch, dropping entries older than six hours. Keys is a snapshot, so
        /// removal during the loop is allowed.
        /// </summary>
        private static void Prune(DateTime now)
        {
            DateTime cutoff = now - Retention;
            foreach (Guid key in TouchedAt.Keys)
            {
                if (TouchedAt.TryGetValue(key, out DateTime at) && at < cutoff)
                {
                    TouchedAt.TryRemove(key, out _);
                }
            }
        }
    }
}
