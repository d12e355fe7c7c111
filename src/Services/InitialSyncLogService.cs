/*
 * Collects log lines of an initial synchronization in memory, one list per profile keyed by its
 * Guid, until they are fetched. Writers add entries through AddLog or the two generic-error
 * helpers, which record a Skipped entry that points to the synchronization errors.
 * GetLogsAndClearLogList hands over the whole list and removes it, so each entry is returned only
 * once. Both paths lock the shared dictionary, so adds and fetches from different threads do not
 * interleave.
 */
using System;
using System.Collections.Generic;
using synchronizer.Domain;
using synchronizer.Domain.Entity;

namespace synchronizer.Services
{
    public class InitialSyncLogService : IInitialSyncLogService
    {
        public enum InitialSyncLogType
        {
            Synchronized,
            Skipped
        }

        private readonly Dictionary<Guid, List<InitialSyncLog>> _logs = new Dictionary<Guid, List<InitialSyncLog>>();

        public void AddLog(SyncProfile syncProfile, InitialSyncLogType type, string message)
        {
            lock (_logs)
            {
                List<InitialSyncLog> logs;
                if (!_logs.TryGetValue(syncProfile.Guid, out logs))
                {
                    logs = new List<InitialSyncLog>();
                    _logs[syncProfile.Guid] = logs;
                }
                logs.Add(new InitialSyncLog(type, message));
            }
        }

        public void AddGenericErrorForIssue(SyncProfile syncProfile, string issueKey)
        {
            AddLog(syncProfile, InitialSyncLogType.Skipped, string.Format("Issue {0} was not synchronized because of an error. See the synchronization errors for details.", issueKey));
        }

        public void AddGenericErrorForWorkItem(SyncProfile syncProfile, string workItemId)
        {
            AddLog(syncProfile, InitialSyncLogType.Skipped, string.Format("Work item #{0} was not synchronized because of an error. See the synchronization errors for details.", workItemId));
        }

        public List<InitialSyncLog> GetLogsAndClearLogList(SyncProfile syncProfile)
        {
            lock (_logs)
            {
                List<InitialSyncLog> logs;
                if (!_logs.TryGetValue(syncProfile.Guid, out logs))
                {
                    return new List<InitialSyncLog>();
                }
                // The list object itself is returned after removal, so later AddLog calls start a
                // fresh list and leave the caller's list unchanged.
                _logs.Remove(syncProfile.Guid);
                return logs;
            }
        }
    }
}
