/*
 * Collects commits from TFS Git pushes in bounded batches, scanning either forward or backward
 * from a given date. Both public methods fetch pushes through ITfsGitClient over a window widened
 * to whole days and then apply the exact boundary locally. They pass the resulting list to
 * ScanPushes, which requests each push's commits one at a time until the list ends or a push or
 * commit cap is reached. The returned TfsGitScanResult holds the collected commits, the oldest and
 * newest dates among the pushes processed, and how many pushes were processed.
 */
using log4net;
using Unity;
using synchronizer.Models.Git;
using synchronizer.Domain.scan;
using System;
using System.Collections.Generic;
using System.Linq;

namespace synchronizer.Services
{
    public class TfsGitScanningService : ITfsGitScanningService
    {
        /// <summary>
        /// The constructor sets Commits to an empty list. Both date fields stay null when no push
        /// is processed.
        /// </summary>
        public class TfsGitScanResult
        {
            public List<Commit> Commits;
            public DateTime? OldestRetrievedPushDateTime;
            public DateTime? LatestRetrievedPushDateTime;
            public int PushesIncluded;

            public TfsGitScanResult()
            {
                Commits = new List<Commit>();
            }
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsGitScanningService));

        private const int PUSHES_PER_SCAN_LIMIT = 100;

        private const int COMMITS_PER_SCAN_LIMIT = 500;

        private const int CONCURRENT_TASKS = 4;

        [Dependency]
        public ITfsGitClient TfsGitClient { get; set; }

        public TfsGitScanResult ScanCommitsUpFromDate(TfsRepository tfsRepository, DateTime newerThan)
        {
            Log.Debug("Scan repository " + tfsRepository.Url + " : " + tfsRepository.GitRepoId + " up from date: " + newerThan.ToString("O"));

            // The request starts at midnight of the previous day; for example, a value at 14:30 on
            // day D gives 00:00 on day D-1. The strict > filter then excludes a push dated exactly
            // newerThan.
            var previousDay = PreviousDay(newerThan);
            var tfsGitPushes = TfsGitClient.FetchPushesList(tfsRepository, previousDay, null)
                .Where(push => push.Date > newerThan);

            // FetchPushesList has already returned before Count() runs, so counting here and
            // calling ToList below re-run only the local filter, not the request.
            Log.Debug("Found " + tfsGitPushes.Count() + " pushes newer than given date");

            // Reverses the order returned by the server. Because ScanPushes stops at its caps,
            // this order decides which end of the range is kept when the caps are hit.
            tfsGitPushes = tfsGitPushes.Reverse();
            return ScanPushes(tfsRepository, tfsGitPushes.ToList());
        }

        public TfsGitScanResult ScanCommitsDownFromDate(TfsRepository tfsRepository, DateTime olderThan, DateTime? newerThan)
        {
            Log.Debug("Scan repository " + tfsRepository.Url + " : " + tfsRepository.GitRepoId + " down from date: " + olderThan.ToString("O"));

            var nextDay = NextDay(olderThan);
            // A null newerThan sends an empty fromdate, leaving the range without a lower bound.
            // The upper bound is midnight after olderThan, and the strict < filter trims the
            // result back to olderThan.
            var tfsGitPushes = TfsGitClient.FetchPushesList(tfsRepository, newerThan, nextDay)
                .Where(push => push.Date < olderThan);

            Log.Debug("Found " + tfsGitPushes.Count() + " pushes older than given date");

            return ScanPushes(tfsRepository, tfsGitPushes.ToList());
        }

        private TfsGitScanResult ScanPushes(TfsRepository tfsRepository, List<Push> tfsGitPushes)
        {
            var scanResult = new TfsGitScanResult();

            //it looks like that .SelectMany(push => FetchPushCommits) does not work good with Tfs endpoint. Increases response time, even if try to implement multi-threading approach
            //it looks better to fetch commits by push separately
            var commits = new List<Commit>();
            foreach (var push in tfsGitPushes)
            {
                commits.AddRange(TfsGitClient.FetchPushCommits(tfsRepository, push.PushId));

                // Tracks the minimum and maximum dates directly, so the result does not depend on
                // the list's order, which is reversed for upward scans.
                if (!scanResult.OldestRetrievedPushDateTime.HasValue || scanResult.OldestRetrievedPushDateTime > push.Date)
                    scanResult.OldestRetrievedPushDateTime = push.Date;
                if (!scanResult.LatestRetrievedPushDateTime.HasValue || scanResult.LatestRetrievedPushDateTime < push.Date)
                    scanResult.LatestRetrievedPushDateTime = push.Date;

                scanResult.PushesIncluded++;

                // Both caps are checked only after a push's commits are added. For example, 490
                // commits followed by a push with 20 commits ends with 510.
                if (scanResult.PushesIncluded >= PUSHES_PER_SCAN_LIMIT)
                {
                    Log.DebugFormat("Reached max pushes limit, scanned {0} pushes", scanResult.PushesIncluded);
                    break;
                }

                if (commits.Count >= COMMITS_PER_SCAN_LIMIT)
                {
                    Log.DebugFormat("Commits limit has been exceeded, scanned {0} commits", commits.Count);
                    break;
                }
            }

            scanResult.Commits.AddRange(commits);

            // The "left" figure counts pushes in the list that were not processed because a cap
            // stopped the loop.
            Log.DebugFormat("Scan repository {0} : {1} finished, processed {2} pushes, {3} left", tfsRepository.Url, tfsRepository.GitRepoId,
                scanResult.PushesIncluded, tfsGitPushes.Count - scanResult.PushesIncluded);

            return scanResult;
        }

        private static DateTime NextDay(DateTime dateTime)
        {
            return dateTime.Date.AddDays(1);
        }

        private static DateTime PreviousDay(DateTime dateTime)
        {
            // new DateTime(0) is DateTime.MinValue. The guard returns it on the first
            // representable day, where AddDays(-1) would throw ArgumentOutOfRangeException.
            return dateTime.Date < new DateTime(0).AddDays(1) ? new DateTime(0) : dateTime.Date.AddDays(-1);
        }

    }
}
