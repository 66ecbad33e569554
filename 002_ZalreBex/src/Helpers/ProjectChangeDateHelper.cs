/*
 * Computes the ChangeDateTime a project gets when it is saved, starts a job, reports progress or
 * finishes, so that the Recent Projects list, ordered by that timestamp, places it relative to
 * other projects' queue states. Each public For... method first records the project with
 * ProjectListSyncTracker.Touch. It then returns either DateTime.Now or a value derived from other
 * projects' State and ChangeDateTime rows read through DatabaseContext. Any derived value that
 * fails IsPlausibleChangeDate falls back to now. Placement below an anchor subtracts one
 * millisecond (JustBelowOrNow), and placement between two rows may take a tick midpoint
 * (BetweenJobAndReady).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalreBex.Database;
using ZalreBex.Database.Models;

namespace ZalreBex.Helpers
{
    public static class ProjectChangeDateHelper
    {
        /// <summary>
        /// True for the four listed states, compared case-insensitively, and false for null or
        /// empty. ForNonProgressUpdate uses it to pick its anchor. It is a wider set than
        /// IsPendingOrRunning, which ForUserSave uses.
        /// </summary>
        public static bool IsActiveQueueState(string state)
        {
            if (string.IsNullOrEmpty(state))
            {
                return false;
            }

            return state.Equals("pending", StringComparison.OrdinalIgnoreCase) ||
                state.Equals("pending_baseroi", StringComparison.OrdinalIgnoreCase) ||
                state.Equals("timed", StringComparison.OrdinalIgnoreCase) ||
                state.Equals("running", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Timestamp is usable for Recent Projects ordering (not default / not far future).</summary>
        public static bool IsPlausibleChangeDate(DateTime value)
        {
            // Rejects default(DateTime), whose year is 1, and any value before the year 2000.
            if (value.Year < 2000)
            {
                return false;
            }

            // Guard against timestamps in the future
            if (value > DateTime.Now.AddMinutes(5))
            {
                return false;
            }

            return true;
        }

        /// <summary>Slightly before anchor so another project stays newer on ties; falls back to now if out of range.</summary>
        private static DateTime JustBelowOrNow(DateTime anchor)
        {
            // An implausible anchor gives no position to sit under, so the project goes to the top
            // with now.
            if (!IsPlausibleChangeDate(anchor))
            {
                return DateTime.Now;
            }

            DateTime below;
            try
            {
                // The catch covers a result that would fall below DateTime.MinValue.
                below = anchor.AddMilliseconds(-1);
            }
            catch (ArgumentOutOfRangeException)
            {
                return DateTime.Now;
            }

            // Rechecked because one millisecond can cross the lower bound, e.g. an anchor of
            // 2000-01-01 00:00:00.000 gives 1999-12-31 23:59:59.999, which fails the year check,
            // so now is returned.
            if (!IsPlausibleChangeDate(below))
            {
                return DateTime.Now;
            }

            return below;
        }

        /// <summary>Use when job finishes — keeps Recent Projects ordered by when jobs started.</summary>
        public static DateTime ForFinishedInStartOrder(Guid projectId, DateTime runOrderStamp)
        {
            // Returns the stamp the run was ordered by, so finishing does not lift the project to
            // the top; an implausible stamp falls back to now.
            ProjectListSyncTracker.Touch(projectId);
            if (!IsPlausibleChangeDate(runOrderStamp))
            {
                return DateTime.Now;
            }

            return runOrderStamp;
        }

        /// <summary>
        /// Progress always moves the project to now.
        /// </summary>
        public static DateTime ForProgressUpdate(Guid projectId)
        {
            ProjectListSyncTracker.Touch(projectId);
            return DateTime.Now;
        }

        /// <summary>
        /// Places a saved project just below the oldest pending or running project newer than the
        /// newest ready one. Example: ready at 10:00, pending at 10:05 and 10:10 gives
        /// 10:04:59.999. With no ready row it goes just below the oldest pending or running row,
        /// and with neither it returns now.
        /// </summary>
        public static DateTime ForUserSave(DatabaseContext dbContext, Guid projectId, Guid? ownerId = null)
        {
            ProjectListSyncTracker.Touch(projectId);
            if (dbContext == null)
            {
                return DateTime.Now;
            }

            // When ownerId is given, projects with no owner are also excluded from the comparison.
            IQueryable<Project> others = dbContext.Projects.Where(p => p.Id != projectId);
            if (ownerId.HasValue)
            {
                Guid oid = ownerId.Value;
                others = others.Where(p => p.Owner != null && p.Owner.Id == oid);
            }

            // The second ToList turns the rows into tuples in memory; later steps only take
            // minimums or re-sort, so this order is not relied on.
            List<(string State, DateTime ChangeDateTime)> rows = others
                .Select(p => new { p.State, p.ChangeDateTime })
                .OrderByDescending(p => p.ChangeDateTime)
                .ToList()
                .Select(p => (p.State, p.ChangeDateTime))
                .ToList();

            (string State, DateTime ChangeDateTime)? target = dbContext.Projects
                .Where(p => p.Id == projectId)
                .Select(p => new { p.State, p.ChangeDateTime })
                .FirstOrDefault() is var t && t != null
                    ? (t.State, t.ChangeDateTime)
                    : null;

            // Only other projects feed the two pending/running searches; the project's own row
            // joins just the ready search below.
            List<(string State, DateTime ChangeDateTime)> plausibleRows = rows
                .Where(p => IsPlausibleChangeDate(p.ChangeDateTime))
                .ToList();

            List<(string State, DateTime ChangeDateTime)> sortList = new List<(string State, DateTime ChangeDateTime)>(plausibleRows);
            // The project's own row can be the newest ready row, which sets the lower bound to its
            // current timestamp.
            if (target.HasValue && IsPlausibleChangeDate(target.Value.ChangeDateTime))
            {
                sortList.Add((target.Value.State, target.Value.ChangeDateTime));
            }

            // Sorted newest first, so the first ready row met in the loop is the newest one.
            sortList.Sort((a, b) => b.ChangeDateTime.CompareTo(a.ChangeDateTime));
            DateTime? ready = null;
            foreach ((string State, DateTime ChangeDateTime) item in sortList)
            {
                if (IsReadyState(item.State))
                {
                    ready = item.ChangeDateTime;
                    break;
                }
            }

            if (ready == null)
            {
                DateTime? stuckAnchor = null;
                foreach ((string State, DateTime ChangeDateTime) item in plausibleRows)
                {
                    // Takes the oldest row in "pending" or "running" state; "pending_baseroi" and
                    // "timed" are not counted here.
                    if (IsPendingOrRunning(item.State) && (!stuckAnchor.HasValue || item.ChangeDateTime < stuckAnchor.Value))
                    {
                        stuckAnchor = item.ChangeDateTime;
                    }
                }

                if (!stuckAnchor.HasValue)
                {
                    return DateTime.Now;
                }

                return JustBelowOrNow(stuckAnchor.Value);
            }

            // Finds the oldest pending or running row strictly newer than ready, which is the
            // nearest such row above it.
            DateTime? newerActive = null;
            foreach ((string State, DateTime ChangeDateTime) item in plausibleRows)
            {
                if (IsPendingOrRunning(item.State) && item.ChangeDateTime > ready.Value)
                {
                    if (!newerActive.HasValue || item.ChangeDateTime < newerActive.Value)
                    {
                        newerActive = item.ChangeDateTime;
                    }
                }
            }

            if (!newerActive.HasValue)
            {
                return DateTime.Now;
            }

            // Strictly greater in the loop guarantees newerActive is at least one tick after
            // ready.
            DateTime candidate = BetweenJobAndReady(newerActive.Value, ready.Value);
            if (!IsPlausibleChangeDate(candidate))
            {
                return DateTime.Now;
            }

            return candidate;
        }

        private static bool IsReadyState(string state)
        {
            return string.Equals(state, "ready", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsPendingOrRunning(string state)
        {
            if (string.IsNullOrEmpty(state))
            {
                return false;
            }

            return state.Equals("pending", StringComparison.OrdinalIgnoreCase) ||
                state.Equals("running", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Prefers one millisecond below newerJob while that stays above ready. Otherwise it takes
        /// the tick midpoint. Example: ready = T and newerJob = T + 4000 ticks give justAbove T −
        /// 6000 ≤ ready, so mid = T + 2000 is returned with newerJob's Kind.
        /// </summary>
        private static DateTime BetweenJobAndReady(DateTime newerJob, DateTime ready)
        {
            DateTime justAbove;
            try
            {
                justAbove = newerJob.AddMilliseconds(-1);
            }
            catch (ArgumentOutOfRangeException)
            {
                return DateTime.Now;
            }

            if (justAbove > ready)
            {
                return justAbove;
            }

            // Integer division rounds down, so a one-tick gap gives mid == ready and fails the
            // strict test below.
            long mid = ready.Ticks + ((newerJob.Ticks - ready.Ticks) / 2);
            if (mid > ready.Ticks && mid < newerJob.Ticks)
            {
                return new DateTime(mid, newerJob.Kind);
            }

            if (!IsPlausibleChangeDate(newerJob))
            {
                return DateTime.Now;
            }

            // With no room between the two, the project takes the same timestamp as newerJob.
            return newerJob;
        }

        /// <summary>
        /// When config/output saves and starts a job: place it just below the newest other active
        /// queue row; falls back to now when a newer non-queued row exists.
        /// </summary>
        public static DateTime ForNonProgressUpdate(
            DatabaseContext dbContext,
            Guid excludeProjectId,
            Guid? ownerId = null)
        {
            // Only other projects' rows matter; the excluded project is still marked as touched.
            ProjectListSyncTracker.Touch(excludeProjectId);
            if (dbContext == null)
            {
                return DateTime.Now;
            }

            IQueryable<Project> others = dbContext.Projects.Where(p => p.Id != excludeProjectId);
            if (ownerId.HasValue)
            {
                Guid oid = ownerId.Value;
                others = others.Where(p => p.Owner != null && p.Owner.Id == oid);
            }

            List<(string State, DateTime ChangeDateTime)> rows = others
                .Select(p => new { p.State, p.ChangeDateTime })
                .ToList()
                .Select(p => (p.State, p.ChangeDateTime))
                .ToList();

            // anchor is the newest row in any of the four active queue states, and latestPlausible
            // is the newest row of any state; implausible rows count for neither.
            DateTime? anchor = null;
            DateTime? latestPlausible = null;
            foreach ((string State, DateTime ChangeDateTime) item in rows)
            {
                if (!IsPlausibleChangeDate(item.ChangeDateTime))
                {
                    continue;
                }

                if (!latestPlausible.HasValue || item.ChangeDateTime > latestPlausible.Value)
                {
                    latestPlausible = item.ChangeDateTime;
                }

                if (!IsActiveQueueState(item.State))
                {
                    continue;
                }

                if (!anchor.HasValue || item.ChangeDateTime > anchor.Value)
                {
                    anchor = item.ChangeDateTime;
                }
            }

            if (!anchor.HasValue)
            {
                return DateTime.Now;
            }

            // A strictly newer non-queue row means the project cannot sit just under the newest
            // active row without falling below it, so it goes to now. A tie with the anchor
            // continues.
            if (latestPlausible.HasValue && latestPlausible.Value > anchor.Value)
            {
                return DateTime.Now;
            }

            // Example: active rows at 10:00 and 10:05 with a ready row at 9:50 give 10:04:59.999;
            // a ready row at 10:10 instead would have returned now.
            return JustBelowOrNow(anchor.Value);
        }
    }
}
