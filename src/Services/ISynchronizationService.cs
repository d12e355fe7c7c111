/*
 * Drives synchronization between Jira issues and TFS work items, either for a whole SyncProfile or
 * for a single issue, work item or pair. The single-item calls report the pairs they created as
 * Tuple<string, int> entries, through an out list or as the return value. Forced-synchronization
 * marks are set and queried per profile Guid and per item. The two skip filters take a project
 * collection and return the issues or work items that remain. A settable SyncProfile property is
 * exposed alongside these calls.
 */
using System;
using System.Collections.Generic;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;

namespace synchronizer.Services
{
    public interface ISynchronizationService
    {
        void Synchronize(SyncProfile syncProfile);
        /// <summary>
        /// createdPairs is an out parameter, so the implementation must assign it before returning,
        /// even when nothing was created.
        /// </summary>
        WorkItem SynchronizeIssue(string issueKey, out List<Tuple<string, int>> createdPairs);
        JToken SynchronizeWorkItem(string workItemId, out List<Tuple<string, int>> createdPairs);
        /// <summary>
        /// force and forceDirection are passed together; the pairs created are returned rather than
        /// reported through an out list.
        /// </summary>
        IEnumerable<Tuple<string, int>> SynchronizePair(string issueKey, string workItemId, bool force, SynchronizationDirection forceDirection);

        SyncProfile SyncProfile { get; set; }

        bool IsIssueMarkedForForcedSynchronization(Guid synchronizationProfileGuid, string issueKey);
        bool IsWorkItemMarkedForForcedSynchronization(Guid synchronizationProfileGuid, string workItemId);
        void MarkIssueForForcedSynchronization(Guid synchronizationProfileGuid, string issueKey);
        void MarkWorkItemForForcedSynchronization(Guid synchronizationProfileGuid, string workItemId);
        /// <summary>
        /// Uses the same profile-Guid and work-item-id keying as the forced-synchronization marks
        /// above.
        /// </summary>
        void MarkWorkItemAsAlreadyChanged(Guid synchronizationProfileGuid, string workItemId);
        IEnumerable<JToken> RemoveIssuesToSkip(TfsTeamProjectCollection collection, IEnumerable<JToken> issues);
        IEnumerable<WorkItem> RemoveWorkitemsToSkip(TfsTeamProjectCollection collection, IEnumerable<WorkItem> workitems);
    }
}
