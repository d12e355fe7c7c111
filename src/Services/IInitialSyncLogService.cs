/*
 * Collects initial-sync log entries per sync profile, either as typed messages or as generic
 * errors for an issue or work item. Entries are read back with GetLogsAndClearLogList. The log
 * type is nested in the concrete InitialSyncLogService class.
 */
using System.Collections.Generic;
using synchronizer.Domain;
using synchronizer.Domain.Entity;

namespace synchronizer.Services
{
    public interface IInitialSyncLogService
    {
        void AddLog(SyncProfile syncProfile, InitialSyncLogService.InitialSyncLogType type, string message);
        void AddGenericErrorForIssue(SyncProfile syncProfile, string issueKey);
        void AddGenericErrorForWorkItem(SyncProfile syncProfile, string workItemId);
        List<InitialSyncLog> GetLogsAndClearLogList(SyncProfile syncProfile);
    }
}
