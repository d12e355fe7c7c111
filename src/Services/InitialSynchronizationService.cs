/*
 * Runs a resumable initial synchronization between Jira issues and TFS work items for one sync
 * profile, one batch per call. Each InitialSynchronize call picks a phase from the profile's
 * direction and status. The remove phase unlinks and deletes existing counterparts; the create
 * phase creates or updates them. The phase works through the next ten or fewer items of a key or
 * id list that is cached per profile Guid, using the profile's Processed counter as the cursor
 * into that list. After the batch, the call checks for a stop request, an invalid license, the
 * error limit, completion and the evaluation limit, then saves the profile. Progress therefore
 * needs repeated calls. SetJiraReadOnlyStatuses must run before any Jira-to-TFS batch for that
 * profile.
 */
using log4net;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;
using synchronizer.Helpers;
using synchronizer.Models;
using synchronizer.Services.Analytics;
using synchronizer.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Unity;

namespace synchronizer.Services
{
    public class InitialSynchronizationService : IInitialSynchronizationService
    {
        /// <summary>
        /// The cap applies to the Synchronized counter of the active direction, and only while the
        /// license is an evaluation license and OnDemandJira is false.
        /// </summary>
        public const int EVALUATION_LICENSE_SYNCHRONIZED_ITEMS_LIMIT = 30;

        private static readonly ILog Log = LogManager.GetLogger(typeof(InitialSynchronizationService));

        /// <summary>
        /// These service properties are plain settable properties that the caller or container
        /// assigns; each must be set before InitialSynchronize runs.
        /// </summary>
        public IJiraService JiraService { get; set; }
        public ITfsService TfsService { get; set; }
        public ISyncProfileService ProfileService { get; set; }
        public ISynchronizationService SynchronizationService { get; set; }
        public IInitialSyncLogService InitialSyncLogService { get; set; }
        public IFilterService FilterService { get; set; }
        public ILicenseService LicenseService { get; set; }
        public JiraSprintsService JiraSprintsService { get; set; }

        /// <summary>
        /// Unity's Dependency attribute marks this property for property injection.
        /// </summary>
        [Dependency]
        public IInitialSynchronizationAnalyticsService InitialSynchronizationAnalyticsService { get; set; }

        /// <summary>
        /// Holds the ordered TFS work item ids for each profile Guid, captured when a TFS-to-Jira
        /// run starts. The profile's InitialSyncWorkItemsProcessed is an index into this list. The
        /// list lives only in this instance's memory.
        /// </summary>
        private readonly Dictionary<Guid, List<int>> _initialSyncWorkItemsIds = new Dictionary<Guid, List<int>>();
        /// <summary>
        /// Holds the ordered Jira issue keys for each profile Guid. InitialSyncIssuesProcessed
        /// indexes into it, and both the remove and create phases of a Jira-to-TFS run walk the
        /// same list.
        /// </summary>
        private readonly Dictionary<Guid, List<string>> _initialSyncIssueKeys = new Dictionary<Guid, List<string>>();
        /// <summary>
        /// Holds the Jira status names per profile that must not be touched. The Jira-to-TFS paths
        /// index this dictionary directly, so a missing entry throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<Guid, List<string>> _initialSyncJiraReadOnlyStatuses = new Dictionary<Guid, List<string>>();
        /// <summary>
        /// Holds pending stop requests as Guid strings. An entry is consumed by the next
        /// InitialSynchronize call for a profile whose Guid.ToString() matches it exactly.
        /// </summary>
        private readonly List<string> _initialSyncProfilesToStop = new List<string>();

        /// <summary>
        /// Advances the initial synchronization by one step and decides whether it stops. The final
        /// status depends on this order: a stop request, then an invalid license, then the phase
        /// batch, then the error limit, then completion, then the evaluation limit. Each stopping
        /// branch sets its status, saves the profile, sends one analytics event and returns.
        /// Otherwise the profile is saved with its updated counters so the next call resumes from
        /// them.
        /// </summary>
        public void InitialSynchronize(SyncProfile syncProfile)
        {
            // This is set before any phase runs. The later SynchronizeIssue, SynchronizeWorkItem
            // and SynchronizePair calls pass no profile.
            SynchronizationService.SyncProfile = syncProfile;
            // The direction is captured once and passed to every analytics event sent below.
            SynchronizationDirection initialSyncDirection = syncProfile.InitialSyncDirection;
            // A pending stop request is honoured before the license check and whatever the current
            // status is, and it is removed so it applies only once.
            if (_initialSyncProfilesToStop.Contains(syncProfile.Guid.ToString()))
            {
                syncProfile.StopInitialSync();
                _initialSyncProfilesToStop.Remove(syncProfile.Guid.ToString());
                ProfileService.Save(syncProfile);
                InitialSynchronizationAnalyticsService.SendSynchronizationStoppedEvent(syncProfile.GetInitialSyncDuration(), initialSyncDirection, GetInitialSyncNumberOfItemsSynchronized(syncProfile));
                return;
            }
            // The license is read on every call, so a license that becomes invalid mid-run stops
            // the next batch before it starts.
            License license = LicenseService.GetLicense(syncProfile);
            if (syncProfile.IsInitialSyncInProgress && !license.IsLicenseValid)
            {
                syncProfile.InitialSyncStatus = InitialSynchronizationStatus.StoppedLicenseInvalid;
                Log.Info($"Initial Synchronization for profile '{syncProfile.Name}' has stopped because your license is not valid");
                ProfileService.Save(syncProfile);

                InitialSynchronizationAnalyticsService.SendSynchronizationInvalidLicenseEvent(
                    syncProfile.GetInitialSyncDuration(),
                    initialSyncDirection,
                    GetInitialSyncNumberOfItemsSynchronized(syncProfile));

                return;
            }

            // Only these four direction and status pairs run a batch. For any other pair, the call
            // goes straight to the limit and completion checks.
            if (syncProfile.InitialSyncDirection == SynchronizationDirection.JiraToTfs &&
                syncProfile.InitialSyncStatus == InitialSynchronizationStatus.RunningRemovePhase)
            {
                RemoveCounterpartsOfJiraIssues(syncProfile);
            }
            else if (syncProfile.InitialSyncDirection == SynchronizationDirection.JiraToTfs &&
                     syncProfile.InitialSyncStatus == InitialSynchronizationStatus.RunningCreatePhase)
            {
                InitialSynchronizeJiraToTfs(syncProfile);
            }
            else if (syncProfile.InitialSyncDirection == SynchronizationDirection.TfsToJira &&
                     syncProfile.InitialSyncStatus == InitialSynchronizationStatus.RunningRemovePhase)
            {
                RemoveCounterpartsOfTfsWorkItems(syncProfile);
            }
            else if (syncProfile.InitialSyncDirection == SynchronizationDirection.TfsToJira &&
                     syncProfile.InitialSyncStatus == InitialSynchronizationStatus.RunningCreatePhase)
            {
                InitialSynchronizeTfsToJira(syncProfile);
            }

            // Only the error counter of the active direction counts. For example, a JiraToTfs run
            // with 7 issue errors and 12 stale work item errors totals 7 and continues.
            int issuesErrors = syncProfile.InitialSyncDirection == SynchronizationDirection.JiraToTfs ? syncProfile.InitialSyncIssuesErrors : 0;
            int workItemsErrors = syncProfile.InitialSyncDirection == SynchronizationDirection.TfsToJira ? syncProfile.InitialSyncWorkItemsErrors : 0;

            // The threshold is 10 errors in total for the run, so 9 continues and 10 stops.
            syncProfile.InitialSyncErrorsLimitReached = (issuesErrors + workItemsErrors) >= 10;

            // This is read after the phase may have changed the status. Because the error check
            // comes first, a run that both finished and reached 10 errors ends as
            // StoppedErrorsLimit.
            var done = !syncProfile.IsInitialSyncInProgress;

            if (syncProfile.InitialSyncErrorsLimitReached)
            {
                syncProfile.InitialSyncStatus = InitialSynchronizationStatus.StoppedErrorsLimit;
                Log.Info($"Initial Synchronization for profile '{syncProfile.Name}' has stopped.");
                ProfileService.Save(syncProfile);

                InitialSynchronizationAnalyticsService.SendSynchronizationLimitReachedEvent(
                    syncProfile.GetInitialSyncDuration(),
                    initialSyncDirection,
                    GetInitialSyncNumberOfItemsSynchronized(syncProfile));

                return;
            }

            // A phase sets StoppedDone when its batch comes back empty or when its cursor reaches
            // the total.
            if (done)
            {
                syncProfile.InitialSyncStatus = InitialSynchronizationStatus.StoppedDone;
                Log.Info($"Initial Synchronization for profile '{syncProfile.Name}' has ended.");
                ProfileService.Save(syncProfile);

                InitialSynchronizationAnalyticsService.SendSynchronizationSuccessEvent(
                    syncProfile.GetInitialSyncDuration(),
                    initialSyncDirection,
                    GetInitialSyncNumberOfItemsSynchronized(syncProfile));

                return;
            }


            //check evaluation limit
            if (syncProfile.IsInitialSyncInProgress && !syncProfile.OnDemandJira && license.IsEvaluation)
            {
                // Only the active direction's synchronized counter is used. Skipped, filtered or
                // failed items do not count toward the limit.
                int jiraIssuesSynchronized = syncProfile.InitialSyncDirection == SynchronizationDirection.JiraToTfs ? syncProfile.InitialSyncIssuesSynchronized : 0;
                int tfsWorkItemsSynchronized = syncProfile.InitialSyncDirection == SynchronizationDirection.TfsToJira ? syncProfile.InitialSyncWorkItemsSynchronized : 0;

                // The check runs after a whole batch, so the count can pass 30 before it stops.
                // For example, 28 synchronized items plus a batch of 10 successes reaches 38, and
                // the run stops then.
                if ((jiraIssuesSynchronized + tfsWorkItemsSynchronized) >= EVALUATION_LICENSE_SYNCHRONIZED_ITEMS_LIMIT)
                {
                    syncProfile.InitialSyncStatus = InitialSynchronizationStatus.StoppedEvaluationLimit;
                    Log.Info($"Initial Synchronization for profile '{syncProfile.Name}' has stopped because of limitation of evaluation license.");
                    ProfileService.Save(syncProfile);

                    InitialSynchronizationAnalyticsService.SendSynchronizationEvaluationLicenseLimitEvent(
                        syncProfile.GetInitialSyncDuration(),
                        initialSyncDirection,
                        GetInitialSyncNumberOfItemsSynchronized(syncProfile));

                    return;
                }
            }

            // Saving here persists the Processed cursor and the counters, which the next call uses
            // to choose its batch.
            ProfileService.Save(syncProfile);
        }

        /// <summary>
        /// Returns the synchronized counter that matches the profile's direction, and 0 for any
        /// other direction.
        /// </summary>
        private static int GetInitialSyncNumberOfItemsSynchronized(SyncProfile profile)
        {
            int numberOfItemsSynchronized = 0;
            if (profile.InitialSyncDirection == SynchronizationDirection.JiraToTfs)
            {
                numberOfItemsSynchronized = profile.InitialSyncIssuesSynchronized;
            }

            if (profile.InitialSyncDirection == SynchronizationDirection.TfsToJira)
            {
                numberOfItemsSynchronized = profile.InitialSyncWorkItemsSynchronized;
            }

            return numberOfItemsSynchronized;
        }

        /// <summary>
        /// This only records the request, once per string. The run actually stops on the next
        /// InitialSynchronize call for that profile.
        /// </summary>
        public void StopInitialSync(string guid)
        {
            if (!_initialSyncProfilesToStop.Contains(guid))
            {
                _initialSyncProfilesToStop.Add(guid);
            }
        }

        /// <summary>
        /// Replaces any earlier list for the Guid. The list is compared against issue status names
        /// with an exact, case-sensitive List.Contains.
        /// </summary>
        public void SetJiraReadOnlyStatuses(Guid guid, List<string> statuses)
        {
            _initialSyncJiraReadOnlyStatuses[guid] = statuses;
        }

        /// <summary>
        /// Handles one batch of the Jira-to-TFS remove phase. For each linked issue whose status is
        /// not read-only, it deletes the paired TFS work item and unlinks both sides. An empty
        /// batch ends the phase: the cursor is reset to 0 and the status moves to
        /// RunningCreatePhase. The create phase then walks the same cached key list from the
        /// beginning.
        /// </summary>
        private void RemoveCounterpartsOfJiraIssues(SyncProfile syncProfile)
        {
            // The subset is a deferred Select over GetIssue, so Any, Count and the filters below
            // each call GetIssue again for the keys they enumerate.
            IEnumerable<JToken> issuesSubset = GetIssuesSubsetToSynchronize(syncProfile);
            if (!issuesSubset.Any())
            {
                syncProfile.InitialSyncIssuesProcessed = 0;
                syncProfile.InitialSyncStatus = InitialSynchronizationStatus.RunningCreatePhase;
                return;
            }

            var fieldsMetadata = JiraService.GetCachedFieldsMetadata(syncProfile);
            TfsTeamProjectCollection projectCollection = TfsService.GetProjectCollectionObject(syncProfile, syncProfile.TfsCollection);
            // Issues removed by RemoveIssuesToSkip or FilterIssues are counted as processed in one
            // step. The per-issue increments then bring the total advance to the batch size. For
            // example, a batch of 10 with 3 filtered out gives 3 plus 7, so the cursor moves by
            // 10.
            IEnumerable<JToken> jiraIssuesFiltered = FilterService.FilterIssues(syncProfile, fieldsMetadata, SynchronizationService.RemoveIssuesToSkip(projectCollection, issuesSubset));
            syncProfile.InitialSyncIssuesProcessed += issuesSubset.Count() - jiraIssuesFiltered.Count();

            Log.Debug($"Removing counterparts for all synchronized JIRA issues.");

            foreach (JToken issue in jiraIssuesFiltered)
            {
                var issueKey = issue["key"].Value<string>();
                var issueStatus = issue["fields"]["status"]["name"].Value<string>();
                var linkedWorkItemId = JiraService.GetTfsWorkItemIdFromIssue(issue, syncProfile);
                // The read-only lookup only runs for linked issues because of the short-circuit,
                // so unlinked issues do not need an entry in the statuses dictionary here.
                if (!String.IsNullOrEmpty(linkedWorkItemId) && !_initialSyncJiraReadOnlyStatuses[syncProfile.Guid].Contains(issueStatus))
                {
                    Log.DebugFormat("Initial synchronization: JIRA issue {0} is already paired with TFS work item #{1} and synchronization mode is ResyncCreate -- trying to unlink, remove existing TFS work item and create a new TFS work item", issueKey, linkedWorkItemId);
                    // Exceptions from this call are not caught in this method, so they end the
                    // whole InitialSynchronize call before the profile is saved.
                    RemoveAndUnlinkTfsWorkItemLinkedToJiraIssue(issueKey, linkedWorkItemId);
                    InitialSyncLogService.AddLog(syncProfile, synchronizer.Services.InitialSyncLogService.InitialSyncLogType.Synchronized, $"TFS work item #{linkedWorkItemId} was removed and unlinked from JIRA issue {issueKey}.");
                }
                syncProfile.InitialSyncIssuesProcessed++;
            }
        }

        /// <summary>
        /// Deletes the TFS side of a pair and then clears the link on the Jira side. A missing or
        /// denied work item and a failed comment-mapping removal are logged and ignored, but
        /// UnlinkIssue runs unguarded. A non-numeric id makes int.Parse throw FormatException,
        /// which is not caught here.
        /// </summary>
        private void RemoveAndUnlinkTfsWorkItemLinkedToJiraIssue(string issueKey, string linkedWorkItemId)
        {
            try
            {
                // The unlink comes before the delete. If it throws DeniedOrNotExistException, the
                // delete is skipped as well.
                TfsService.UnlinkWorkItem(int.Parse(linkedWorkItemId.NullableToString()));
                TfsService.DeleteWorkItem(int.Parse(linkedWorkItemId.NullableToString()));
            }
            catch (DeniedOrNotExistException)
            {
                Log.DebugFormat("Initial synchronization: TFS work item issue {0} linked to JIRA issue {1} not found -- processing anyway", linkedWorkItemId, issueKey);
            }

            // Every exception from removing comment mappings is swallowed, so the Jira unlink
            // below still runs.
            try
            {
                JiraService.DeleteCommentMappingFor(issueKey);
            }
            catch (Exception)
            {
                Log.DebugFormat("Initial synchronization: Could not remove comments mappings from issue {0} -- processing anyway", issueKey);
            }

            JiraService.UnlinkIssue(issueKey);
        }

        /// <summary>
        /// Handles one batch of the Jira-to-TFS create phase. Unlinked issues are created in TFS.
        /// Linked issues are updated in ResyncUpdate mode and skipped in other modes. Issues in a
        /// read-only status are skipped and logged. A failure on one issue is logged, counted in
        /// InitialSyncIssuesErrors and does not stop the batch.
        /// </summary>
        private void InitialSynchronizeJiraToTfs(SyncProfile syncProfile)
        {
            IEnumerable<JToken> issuesSubset = GetIssuesSubsetToSynchronize(syncProfile);

            // An empty batch means the cursor has reached the end of the key list, so the run is
            // marked done.
            if (!issuesSubset.Any())
            {
                syncProfile.InitialSyncStatus = InitialSynchronizationStatus.StoppedDone;
                return;
            }

            var fieldsMetadata = JiraService.GetCachedFieldsMetadata(syncProfile);
            TfsTeamProjectCollection projectCollection = TfsService.GetProjectCollectionObject(syncProfile, syncProfile.TfsCollection);
            IEnumerable<JToken> jiraIssuesFiltered = FilterService.FilterIssues(syncProfile, fieldsMetadata, SynchronizationService.RemoveIssuesToSkip(projectCollection, issuesSubset));
            // Filtered-out issues advance the cursor here, so the processed-versus-total check
            // inside the loop sees them.
            syncProfile.InitialSyncIssuesProcessed += issuesSubset.Count() - jiraIssuesFiltered.Count();

            Log.DebugFormat("Performing initial JIRA -> TFS synchronization (mode = {0}, IssuesProcessed={1}, IssuesTotal={2})",
                syncProfile.InitialSyncMode,
                syncProfile.InitialSyncIssuesProcessed,
                syncProfile.InitialSyncIssuesTotal);

            // Holds the keys that an earlier synchronization in this batch already touched, such
            // as issues pulled in while syncing another issue. The set lives only for this batch.
            var alreadyProcessedIssueKeys = new HashSet<string>();

            foreach (JToken issue in jiraIssuesFiltered)
            {
                // This stops at the total even when the batch still holds items. For example, with
                // a total of 25 the loop ends once Processed reaches 25.
                if (syncProfile.InitialSyncIssuesProcessed >= syncProfile.InitialSyncIssuesTotal)
                {
                    syncProfile.InitialSyncStatus = InitialSynchronizationStatus.StoppedDone;
                    return;
                }
                var issueKey = issue["key"].Value<string>();
                // An issue already handled within this batch is not synchronized again, but it
                // still counts toward the cursor so the next GetRange offset stays aligned.
                if (alreadyProcessedIssueKeys.Contains(issueKey))
                {
                    syncProfile.InitialSyncIssuesProcessed++;
                    continue;
                }
                var issueStatus = issue["fields"]["status"]["name"].Value<string>();
                var linkedWorkItemId = JiraService.GetTfsWorkItemIdFromIssue(issue, syncProfile);
                Log.DebugFormat("Initial synchronization: processing JIRA issue {0} (linked work item id={1}, status={2})", issueKey, linkedWorkItemId, issueStatus);
                // The dictionary indexer here sits outside the try block. If
                // SetJiraReadOnlyStatuses was never called for this profile, the
                // KeyNotFoundException ends the whole call.
                if (!_initialSyncJiraReadOnlyStatuses[syncProfile.Guid].Contains(issueStatus))
                {
                    try
                    {
                        ISet<string> processedIssueKeys;
                        if (String.IsNullOrEmpty(linkedWorkItemId))
                        {
                            processedIssueKeys = ProcessUnlinkedIssue(syncProfile, issueKey);
                        }
                        else
                        {
                            processedIssueKeys = ProcessLinkedIssue(syncProfile, issueKey, linkedWorkItemId);
                        }
                        // The keys returned by the sync, and in ResyncUpdate the issue's own key,
                        // are merged so that later issues in this batch with those keys are
                        // skipped.
                        alreadyProcessedIssueKeys.UnionWith(processedIssueKeys);
                    }
                    catch (Exception exception)
                    {
                        // The error is reported with the inner exception from GetInnerException
                        // and counted for the error-limit check in InitialSynchronize.
                        InitialSynchronizationAnalyticsService.SendSynchronizationErrorEvent(exception.GetInnerException(), SynchronizationDirection.JiraToTfs);

                        InitialSyncLogService.AddGenericErrorForIssue(syncProfile, issueKey);
                        syncProfile.InitialSyncIssuesErrors++;
                        Log.Error(exception);
                    }
                }
                else
                {
                    var message = $"Issue {issueKey} was skipped because status {issueStatus} is selected as read-only in JIRA.";
                    InitialSyncLogService.AddLog(syncProfile, synchronizer.Services.InitialSyncLogService.InitialSyncLogType.Skipped, message);
                    Log.Info(message);
                }

                // Every path through the loop body increments the cursor, so each batch item
                // counts as processed once: skipped, failed or synchronized.
                syncProfile.InitialSyncIssuesProcessed++;
            }
        }

        /// <summary>
        /// Returns the next ten or fewer issues after the cursor. The key list is queried and
        /// cached when Total is 0 or this instance has no list for the Guid, and Total is
        /// overwritten with the new count. The cursor is not reset, so a re-query resumes at the
        /// stored offset. GetRange requires 0 &lt;= Processed &lt;= Total and Processed &lt;=
        /// count, otherwise it throws ArgumentException.
        /// </summary>
        private IEnumerable<JToken> GetIssuesSubsetToSynchronize(SyncProfile syncProfile)
        {
            if (syncProfile.InitialSyncIssuesTotal == 0 || !_initialSyncIssueKeys.ContainsKey(syncProfile.Guid))
            {
                //initial sync has just started -- query and store issue keys within synchronization time frame
                _initialSyncIssueKeys[syncProfile.Guid] = JiraService.GetAllIssuesToSyncKeys(
                    syncProfile.InitialSyncJiraToTfsStartTime,
                    syncProfile.InitialSyncJiraToTfsFinishTime).ToList();

                syncProfile.InitialSyncIssuesTotal = _initialSyncIssueKeys[syncProfile.Guid].Count;
            }

            //get next 10 issue keys that haven't yet been processed
            int numIssuesToProcess = Math.Min(syncProfile.InitialSyncIssuesTotal - syncProfile.InitialSyncIssuesProcessed, 10);

            // For example, with Total 25 and Processed 20, the count is Min(5, 10) = 5 and the
            // keys at indexes 20 to 24 are fetched. With Processed 25, the count is 0 and an empty
            // sequence ends the phase.
            return _initialSyncIssueKeys[syncProfile.Guid].GetRange(
                    syncProfile.InitialSyncIssuesProcessed,
                    numIssuesToProcess).ToArray().Select(key => JiraService.GetIssue(key));

        }

        /// <summary>
        /// Creates a TFS work item for an issue that has no pair. The issue counts as synchronized
        /// only when SynchronizeIssue returns non-null. The result holds the Jira keys (Item1) of
        /// every item that call reported, or an empty set when it returned null.
        /// </summary>
        private ISet<string> ProcessUnlinkedIssue(SyncProfile syncProfile, string issueKey)
        {
            Log.DebugFormat("Initial synchronization: JIRA issue {0} is unpaired -- trying to create a new TFS work item", issueKey);
            List<Tuple<string, int>> synchronizedItemKeys;
            if ((SynchronizationService.SynchronizeIssue(issueKey, out synchronizedItemKeys)) != null)
            {
                syncProfile.InitialSyncIssuesSynchronized++;
                return new HashSet<string> (synchronizedItemKeys.Select((pair) => pair.Item1));
            }
            return new HashSet<string>();
        }

        /// <summary>
        /// Outside ResyncUpdate mode, a linked issue is never changed here. It is logged as skipped
        /// and contributes no keys to the batch's processed set.
        /// </summary>
        private ISet<string> ProcessLinkedIssue(SyncProfile syncProfile, string issueKey, string linkedWorkItemId)
        {
            if (syncProfile.InitialSyncMode == InitialSynchronizationMode.ResyncUpdate)
            {
                return ProcessLinkedIssueInResyncUpdateMode(syncProfile, issueKey, linkedWorkItemId);
            }

            var logMessage = $"Issue {issueKey} was skipped because it's already linked with TFS work item #{linkedWorkItemId}.";
            Log.Info(logMessage);
            InitialSyncLogService.AddLog(syncProfile, synchronizer.Services.InitialSyncLogService.InitialSyncLogType.Skipped, logMessage);
            return new HashSet<string>();
        }

        /// <summary>
        /// Pushes the issue's current state onto its paired work item and counts it as synchronized
        /// whatever SynchronizePair returns. The returned set holds the Jira keys of all changed
        /// items plus this issue's own key, so the batch does not revisit it.
        /// </summary>
        private ISet<string> ProcessLinkedIssueInResyncUpdateMode(SyncProfile syncProfile, string issueKey, string linkedWorkItemId)
        {
            Log.DebugFormat("Initial synchronization: JIRA issue {0} is already paired with TFS work item #{1} and synchronization mode is ResyncUpdate -- trying to update the work item", issueKey, linkedWorkItemId);
            IEnumerable<Tuple<string, int>> changedItemKeys = SynchronizationService.SynchronizePair(issueKey, linkedWorkItemId, true, SynchronizationDirection.JiraToTfs);
            syncProfile.InitialSyncIssuesSynchronized++;
            var processedKeys = new HashSet<string>(changedItemKeys.Select((pair) => pair.Item1));
            processedKeys.Add(issueKey);
            return processedKeys;
        }

        /// <summary>
        /// Handles one batch of the TFS-to-Jira remove phase. For each linked work item, it deletes
        /// the paired Jira issue and unlinks both sides. Unlike the Jira direction, no read-only
        /// status is checked. An empty batch resets the cursor to 0 and moves to RunningCreatePhase
        /// over the same cached id list.
        /// </summary>
        private void RemoveCounterpartsOfTfsWorkItems(SyncProfile syncProfile)
        {
            IEnumerable<WorkItem> workItemsSubset = GetWorkItemsSubsetToSynchronize(syncProfile);

            if (!workItemsSubset.Any())
            {
                syncProfile.InitialSyncWorkItemsProcessed = 0;
                syncProfile.InitialSyncStatus = InitialSynchronizationStatus.RunningCreatePhase;
                return;
            }

            TfsTeamProjectCollection projectCollection = TfsService.GetProjectCollectionObject(syncProfile, syncProfile.TfsCollection);

            // Skipped and filtered work items advance the cursor together. The loop increments
            // then bring the total advance to the batch size.
            IEnumerable<WorkItem> workItemsFiltered = FilterService.FilterWorkItems(syncProfile, SynchronizationService.RemoveWorkitemsToSkip(projectCollection, workItemsSubset));
            syncProfile.InitialSyncWorkItemsProcessed += workItemsSubset.Count() - workItemsFiltered.Count();

            Log.Debug($"Removing counterparts for all synchronized TFS work items.");

            foreach (WorkItem workItem in workItemsFiltered)
            {
                var linkedIssueKey = TfsService.GetJiraIssueKeyFromWorkItem(workItem, syncProfile);
                // Work items without a Jira key are left alone but still counted as processed.
                if (!String.IsNullOrEmpty(linkedIssueKey))
                {
                    Log.DebugFormat("Initial synchronization: TFS work item #{0} is already paired with JIRA issue {1} and synchronization mode is ResyncCreate -- trying to unlink and remove exsting JIRA issue", workItem.Id, linkedIssueKey);
                    RemoveAndUnlinkJiraIssueLinkedToTfsWorkItem(workItem.Id, linkedIssueKey);
                    InitialSyncLogService.AddLog(syncProfile, synchronizer.Services.InitialSyncLogService.InitialSyncLogType.Synchronized, $"JIRA issue {linkedIssueKey} was removed and unlinked from TFS work item #{workItem.Id}.");
                }

                syncProfile.InitialSyncWorkItemsProcessed++;
            }
        }

        /// <summary>
        /// Deletes the Jira side of a pair and then clears the link on the TFS work item.
        /// Not-found, forbidden and other WebException failures on the Jira side are logged and
        /// ignored. TfsService.UnlinkWorkItem runs unguarded, so its exceptions propagate out of
        /// InitialSynchronize.
        /// </summary>
        private void RemoveAndUnlinkJiraIssueLinkedToTfsWorkItem(int workItemId, string linkedIssueKey)
        {
            try
            {
                // The unlink comes before the delete. If the unlink throws one of the caught
                // exceptions, the Jira issue is not deleted.
                JiraService.UnlinkIssue(linkedIssueKey);
                JiraService.DeleteIssue(linkedIssueKey);
            }
            catch (HttpNotFoundException)
            {
                Log.DebugFormat("Initial synchronization: JIRA issue {0} linked to TFS work item {1} not found -- processing anyway", linkedIssueKey, workItemId);
            }
            catch (HttpForbiddenException)
            {
                Log.DebugFormat("Initial synchronization: JIRA issue {0} linked to TFS work item {1} cannot be deleted (forbidden) -- processing anyway", linkedIssueKey, workItemId);
            }
            catch (WebException e)
            {
                Log.DebugFormat("Initial synchronization: Error while removing JIRA issue {0} linked to TFS work item {1}: {2} -- processing anyway", linkedIssueKey, workItemId, e.Message);
            }

            // This runs after any of the handled Jira failures, so the TFS side is unlinked even
            // when the Jira issue still exists.
            TfsService.UnlinkWorkItem(workItemId);
        }

        /// <summary>
        /// Handles one batch of the TFS-to-Jira create phase. Unlinked work items get a new Jira
        /// issue. Linked ones are updated in ResyncUpdate mode and skipped in other modes. There is
        /// no read-only status filter in this direction. Per-item failures are counted in
        /// InitialSyncWorkItemsErrors and the batch continues.
        /// </summary>
        private void InitialSynchronizeTfsToJira(SyncProfile syncProfile)
        {
            IEnumerable<WorkItem> workItemsSubset = GetWorkItemsSubsetToSynchronize(syncProfile);

            // An empty batch covers both the end of the id list and the fallback empty id array
            // from GetWorkItemsSubsetToSynchronize.
            if (!workItemsSubset.Any())
            {
                syncProfile.InitialSyncStatus = InitialSynchronizationStatus.StoppedDone;
                return;
            }

            TfsTeamProjectCollection projectCollection = TfsService.GetProjectCollectionObject(syncProfile, syncProfile.TfsCollection);

            IEnumerable<WorkItem> workItemsFiltered = FilterService.FilterWorkItems(syncProfile, SynchronizationService.RemoveWorkitemsToSkip(projectCollection, workItemsSubset));
            syncProfile.InitialSyncWorkItemsProcessed += workItemsSubset.Count() - workItemsFiltered.Count();

            Log.DebugFormat("Performing initial TFS -> JIRA synchronization (mode = {0})", syncProfile.InitialSyncMode.ToString());

            // Holds the ids that earlier synchronizations in this batch reported through Item2.
            // They are skipped but still counted.
            var alreadyProcessedWorkItemIds = new HashSet<int>();

            foreach (WorkItem workItem in workItemsFiltered)
            {
                // This ends the run once the cursor reaches the total, even if filtered items
                // pushed it there before the loop started.
                if (syncProfile.InitialSyncWorkItemsProcessed >= syncProfile.InitialSyncWorkItemsTotal)
                {
                    syncProfile.InitialSyncStatus = InitialSynchronizationStatus.StoppedDone;
                    return;
                }
                var workItemId = workItem.Id;
                if (alreadyProcessedWorkItemIds.Contains(workItemId))
                {
                    syncProfile.InitialSyncWorkItemsProcessed++;
                    continue;
                }
                var linkedIssueKey = TfsService.GetJiraIssueKeyFromWorkItem(workItem, syncProfile);
                Log.DebugFormat("Initial synchronization: processing TFS work item #{0} (linked work issue key={1})", workItemId, linkedIssueKey);
                try
                {
                    ISet<int> processedWorkItemIds;
                    if (String.IsNullOrEmpty(linkedIssueKey))
                    {
                        processedWorkItemIds = ProcessUnlinkedWorkItem(syncProfile, workItemId);
                    }
                    else
                    {
                        processedWorkItemIds = ProcessLinkedWorkItem(syncProfile, workItemId, linkedIssueKey);
                    }
                    // The returned ids, plus the item's own id in ResyncUpdate mode, stop later
                    // work items in the same batch from being synchronized twice.
                    alreadyProcessedWorkItemIds.UnionWith(processedWorkItemIds);
                }
                catch (Exception exception)
                {
                    InitialSynchronizationAnalyticsService.SendSynchronizationErrorEvent(exception.GetInnerException(), SynchronizationDirection.TfsToJira);

                    InitialSyncLogService.AddGenericErrorForWorkItem(syncProfile, workItemId.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    syncProfile.InitialSyncWorkItemsErrors++;
                    Log.Error(exception);
                }

                // The cursor advances for success, skip and failure alike, which keeps the next
                // batch's GetRange offset in step with the id list.
                syncProfile.InitialSyncWorkItemsProcessed++;
            }
        }

        /// <summary>
        /// Returns the work items for the next ten or fewer cached ids after the cursor. It
        /// re-queries and overwrites Total when Total is 0 or no list is cached for the Guid, and
        /// leaves the cursor as it is. Unlike the issue variant, it clamps the range to the list
        /// and falls back to an empty id array when GetRange still throws.
        /// </summary>
        private IEnumerable<WorkItem> GetWorkItemsSubsetToSynchronize(SyncProfile syncProfile)
        {
            if (syncProfile.InitialSyncWorkItemsTotal == 0 || !_initialSyncWorkItemsIds.ContainsKey(syncProfile.Guid))
            {
                //initial sync has just started -- query and store work item ids
                var workItems = TfsService.GetAllWorkItemIds(syncProfile.InitialSyncTfsToJiraStartTime,
                    syncProfile.InitialSyncTfsToJiraFinishTime);
                // Only the ids are kept. The work items are fetched again in batches through
                // GetWorkItemsForIds.
                _initialSyncWorkItemsIds[syncProfile.Guid] = workItems.Select(item => item.Id).ToList();

                syncProfile.InitialSyncWorkItemsTotal = _initialSyncWorkItemsIds[syncProfile.Guid].Count;
            }

            //get next 10 work item ids that haven't yet been processed
            int numWorkItemsToProcess = Math.Min(syncProfile.InitialSyncWorkItemsTotal - syncProfile.InitialSyncWorkItemsProcessed, 10);
            // This empty array is what gets passed on when the range below cannot be computed.
            var subsetOfWorkItemIds = new int[0];
            try
            {
                // The start is clamped to the list length so an oversized cursor does not point
                // past the end.
                int firstToGet = Math.Min(syncProfile.InitialSyncWorkItemsProcessed, _initialSyncWorkItemsIds[syncProfile.Guid].Count);
                // The count is clamped to what remains after the start. It can still be negative
                // when the cursor exceeds Total. For example, with Total 18 and Processed 20, the
                // count is Min(-2, 0) = -2 and GetRange throws.
                int subsetCount =Math.Min(numWorkItemsToProcess, _initialSyncWorkItemsIds[syncProfile.Guid].Count - firstToGet);
                subsetOfWorkItemIds = _initialSyncWorkItemsIds[syncProfile.Guid].GetRange(
                    firstToGet,
                    subsetCount).ToArray();
            }
            catch (ArgumentException ae)
            {
                // GetRange's ArgumentOutOfRangeException derives from ArgumentException and is
                // caught here. It is logged with the cursor, batch size and list length, and the
                // empty id array is used instead.
                Log.Debug("Problem determining the workitems to sync (" + syncProfile.InitialSyncWorkItemsProcessed + ", " + numWorkItemsToProcess + ", " + _initialSyncWorkItemsIds[syncProfile.Guid].Count + "): " + ae.Message);
            }

            return TfsService.GetWorkItemsForIds(subsetOfWorkItemIds);
        }

        /// <summary>
        /// Creates a Jira issue for a work item that has no pair. Unlike ProcessUnlinkedIssue, it
        /// ignores SynchronizeWorkItem's return value and always counts the item as synchronized.
        /// The result holds the TFS ids (Item2) that the call reported.
        /// </summary>
        private ISet<int> ProcessUnlinkedWorkItem(SyncProfile syncProfile, int workItemId)
        {
            Log.DebugFormat("Initial synchronization: TFS work item {0} is unpaired -- trying to create a new JIRA issue", workItemId);
            List<Tuple<string, int>> synchronizedItemKeys;
            // The id is formatted with the invariant culture so that its string form does not
            // depend on the current culture.
            SynchronizationService.SynchronizeWorkItem(workItemId.ToString(System.Globalization.CultureInfo.InvariantCulture), out synchronizedItemKeys);
            syncProfile.InitialSyncWorkItemsSynchronized++;
            return new HashSet<int>(synchronizedItemKeys.Select((pair) => pair.Item2));
        }

        /// <summary>
        /// Outside ResyncUpdate mode, a linked work item is only logged as skipped and returns no
        /// ids.
        /// </summary>
        private ISet<int> ProcessLinkedWorkItem(SyncProfile syncProfile, int workItemId, string linkedIssueKey)
        {
            if (syncProfile.InitialSyncMode == InitialSynchronizationMode.ResyncUpdate)
            {
                return ProcessLinkedWorkItemInResyncUpdateMode(syncProfile, workItemId, linkedIssueKey);
            }

            var logMessage = $"Work item #{workItemId} was skipped because it's already linked with JIRA issue {linkedIssueKey}.";
            Log.Info(logMessage);
            InitialSyncLogService.AddLog(syncProfile, synchronizer.Services.InitialSyncLogService.InitialSyncLogType.Skipped, logMessage);
            return new HashSet<int>();
        }

        /// <summary>
        /// Pushes the work item's state onto its paired Jira issue with the TfsToJira direction and
        /// counts it as synchronized unconditionally. The returned set holds the changed items' TFS
        /// ids plus this work item's own id.
        /// </summary>
        private ISet<int> ProcessLinkedWorkItemInResyncUpdateMode(SyncProfile syncProfile, int workItemId, string linkedIssueKey)
        {
            Log.DebugFormat("Initial synchronization: TFS work item #{0} is already paired with JIRA issue {1} and synchronization mode is ResyncUpdate -- trying to update the issue", workItemId, linkedIssueKey);
            IEnumerable<Tuple<string, int>> changedItemKeys = SynchronizationService.SynchronizePair(linkedIssueKey, workItemId.ToString(System.Globalization.CultureInfo.InvariantCulture), true, SynchronizationDirection.TfsToJira);
            syncProfile.InitialSyncWorkItemsSynchronized++;
            var processedIds = new HashSet<int>(changedItemKeys.Select((pair) => pair.Item2));
            processedIds.Add(workItemId);
            return processedIds;
        }
    }
}
