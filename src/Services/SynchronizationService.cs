/*
 * Runs one synchronization pass for a profile between JIRA issues and TFS work items. Synchronize
 * gathers changed items for each enabled direction, drops unmapped types and disabled subtasks,
 * applies the profile filters, adds items marked for forced synchronization, and pairs issues with
 * work items through their stored cross-references. SynchronizePairs then handles each pair. A
 * linked pair is updated in the direction chosen by GetSynchronizationDirection and the filters,
 * and an unlinked item gets a counterpart created on the other side. Per-profile marks are stored
 * in dictionaries keyed by profile Guid: forced marks are cleared when each pass ends, and
 * already-changed marks are drained when forced work items are gathered. Synchronize stores the
 * profile in SyncProfile, which most other methods read instead of taking it as a parameter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using log4net;
using Unity;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;
using synchronizer.Helpers;
using synchronizer.Mapping;
using synchronizer.Services.Analytics;

namespace synchronizer.Services
{
  public class SynchronizationService : ISynchronizationService
  {
    /// <summary>
    /// One static logger, named after the declaring type found through reflection, is shared by all
    /// instances and by the static helpers below.
    /// </summary>
    private static readonly ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Issue keys queued for forced synchronization, one set per profile Guid; filled by
    /// MarkIssueForForcedSynchronization and removed in Synchronize's finally block.
    /// </summary>
    private readonly Dictionary<System.Guid, HashSet<string>> _issuesMarkedForForcedSynchronizationKeys =new Dictionary<Guid, HashSet<string>>();

    /// <summary>
    /// Work item ids, held as strings, queued for forced synchronization per profile; they have the
    /// same lifetime as the issue keys above.
    /// </summary>
    private readonly Dictionary<System.Guid, HashSet<string>> _workItemsMarkedForForcedSynchronizationIds = new Dictionary<Guid, HashSet<string>>();
    /// <summary>
    /// Work item ids reported as already changed, per profile;
    /// GetWorkItemsMarkedForForcedSynchronization merges them into the forced set and removes them,
    /// so they count as forced for one pass.
    /// </summary>
    private readonly Dictionary<System.Guid, HashSet<string>> _alreadyChangedWorkItemIds = new Dictionary<Guid, HashSet<string>>();

    public IJiraService JiraService { get; set; }

    public ITfsService TfsService { get; set; }

    public IFilterService FilterService { get; set; }

    public ISyncProfileService ProfileService { get; set; }

    public ICommentSynchronizationService CommentsSynchronizer { get; set; }

    public ISubtaskSynchronizationService SubtasksSynchronizer { get; set; }

    public IInitialSyncLogService InitialSyncLogService { get; set; }

    /// <summary>
    /// Unity's Dependency attribute marks this property for injection when the container builds the
    /// service.
    /// </summary>
    [Dependency]
    public IRealtimeSynchronizationAnalyticsService RealtimeSynchronizationAnalyticsService { get; set; }

    /// <summary>
    /// Set at the start of every Synchronize call; the filtering, pairing and pair-sync methods
    /// read the profile from here, so calling them directly needs it set first.
    /// </summary>
    public SyncProfile SyncProfile { get; set; }

    public void Synchronize(SyncProfile syncProfile)
    {
      // Assigned before anything else because every helper below reads SyncProfile rather than the
      // parameter.
      SyncProfile = syncProfile;

      try
      {
        // The stopped event and its elapsed time are sent only when the whole pass returns
        // normally, because they sit inside the try and not in the finally.
        var startTime = DateTime.UtcNow;
        RealtimeSynchronizationAnalyticsService.SendSynchronizationStartedEvent();

        TfsIdentityCaster.Cache.prune(syncProfile.TfsCollection, howOld: TimeSpan.FromHours(1)); // no point in keeping TFS identity casting cache info very long since identities may be deleted or changed

        var collection = TfsService.GetProjectCollectionObject(SyncProfile, SyncProfile.TfsCollection);

        var allFieldsMetadata = JiraService.GetCachedFieldsMetadata(SyncProfile);

        // Empty defaults mean that a disabled direction contributes no items, so pairing then sees
        // only the other side's items.
        IEnumerable<JToken> jiraIssues = new List<JToken>();
        IEnumerable<JToken> issuesToForceSynchronize = new List<JToken>();
        IEnumerable<WorkItem> workItems = new List<WorkItem>();
        IEnumerable<WorkItem> workItemsToForceSynchronize = new List<WorkItem>();

        // Tests the JiraToTfs bit of the profile's direction flags; a profile set to TfsToJira
        // only skips reading JIRA changes entirely.
        if(((SynchronizationDirection)SyncProfile.SyncDirection & SynchronizationDirection.JiraToTfs) != SynchronizationDirection.Unknown)
        {
          // Issues changed since the last successful scan lose their unmapped types (and subtasks
          // when subtask sync from JIRA is off) before the profile filters run; forced issues
          // below go through the filters but not through RemoveIssuesToSkip.
          jiraIssues = FilterService.FilterIssues(SyncProfile, allFieldsMetadata, RemoveIssuesToSkip(collection,
                                                                                                    JiraService.GetAllIssuesToSync(syncProfile.LastSuccessfulScan)));

          issuesToForceSynchronize = FilterService.FilterIssues(SyncProfile, allFieldsMetadata, GetIssuesMarkedForForcedSynchronization());
        }

        if(((SynchronizationDirection)SyncProfile.SyncDirection & SynchronizationDirection.TfsToJira) != SynchronizationDirection.Unknown)
        {
          // Mirror of the issue branch: changed work items lose those mapped to "-skip-" and then
          // pass the profile's work item filters.
          workItems = FilterService.FilterWorkItems(SyncProfile, RemoveWorkitemsToSkip(collection,
                                                                                       TfsService.GetWorkItemsToSync(syncProfile.LastSuccessfulScan)));

          // Reading the forced work items also consumes the profile's already-changed ids, so that
          // set is drained only when TFS to JIRA is enabled.
          workItemsToForceSynchronize = FilterService.FilterWorkItems(SyncProfile, GetWorkItemsMarkedForForcedSynchronization());
        }

        var pairs = PairIssuesAndWorkItems(syncProfile, jiraIssues, issuesToForceSynchronize, workItems, workItemsToForceSynchronize);
        SynchronizePairs(pairs);

        var totalTime = DateTime.UtcNow - startTime;
        RealtimeSynchronizationAnalyticsService.SendSynchronizationStoppedEvent(totalTime);
      }
      finally
      {
        // Runs even when the pass throws, so a forced mark lasts at most one pass; the key is the
        // parameter's Guid, which is also the Guid that SyncProfile now holds.
        _issuesMarkedForForcedSynchronizationKeys.Remove(syncProfile.Guid);
        _workItemsMarkedForForcedSynchronizationIds.Remove(syncProfile.Guid);
      }
    }

    public bool IsIssueMarkedForForcedSynchronization(Guid synchronizationProfileGuid, string issueKey)
    {
      // A mark answers true only until the current pass for that profile finishes and the finally
      // block drops the set.
      return _issuesMarkedForForcedSynchronizationKeys.GetOrInsertNew(synchronizationProfileGuid).Contains(issueKey);
    }

    public bool IsWorkItemMarkedForForcedSynchronization(Guid synchronizationProfileGuid, string workItemId)
    {
      return _workItemsMarkedForForcedSynchronizationIds.GetOrInsertNew(synchronizationProfileGuid).Contains(workItemId);
    }

    public void MarkIssueForForcedSynchronization(Guid synchronizationProfileGuid, string issueKey)
    {
      // Adding the same key twice has no effect because the set is a HashSet; the mark is read at
      // the start of the next Synchronize for this profile.
      _issuesMarkedForForcedSynchronizationKeys.GetOrInsertNew(synchronizationProfileGuid).Add(issueKey);
    }

    public void MarkWorkItemForForcedSynchronization(Guid synchronizationProfileGuid, string workItemId)
    {
      _workItemsMarkedForForcedSynchronizationIds.GetOrInsertNew(synchronizationProfileGuid).Add(workItemId);
    }

    public void MarkWorkItemAsAlreadyChanged(Guid synchronizationProfileGuid, string workItemId)
    {
        // These ids are not cleared by Synchronize's finally block; they stay until a pass with
        // TFS to JIRA enabled reads and removes them.
        _alreadyChangedWorkItemIds.GetOrInsertNew(synchronizationProfileGuid).Add(workItemId);
    }

    private IEnumerable<JToken> GetIssuesMarkedForForcedSynchronization()
    {
      // The keys are copied before each issue is fetched, issues that GetIssue returns as null are
      // dropped, and ToList makes every fetch happen now rather than on later enumeration.
      return new HashSet<string>(_issuesMarkedForForcedSynchronizationKeys.GetOrInsertNew(SyncProfile.Guid)).Select(issueKey => JiraService.GetIssue(issueKey)).Where(issue => issue != null).ToList();
    }

    private IEnumerable<WorkItem> GetWorkItemsMarkedForForcedSynchronization()
    {
      // The union means that a work item marked both forced and already changed is fetched only
      // once.
      var forcedWorkItemIds = new HashSet<string>(_workItemsMarkedForForcedSynchronizationIds.GetOrInsertNew(SyncProfile.Guid));
      forcedWorkItemIds.UnionWith(new HashSet<string>(_alreadyChangedWorkItemIds.GetOrInsertNew(SyncProfile.Guid)));
      // The already-changed set is removed before fetching, so those ids are consumed even if a
      // fetch below throws.
      _alreadyChangedWorkItemIds.Remove(SyncProfile.Guid);
      // int.Parse needs every stored id to be a plain decimal integer string, such as "42".
      return forcedWorkItemIds.Select(workItemId => TfsService.GetWorkItem(int.Parse(workItemId))).Where(workItem => workItem != null).ToList();
    }

    /// <summary>
    /// Builds the list of pairs to synchronize in two passes: first from the issues, using the work
    /// item id stored on each issue, then from the work items that pass one did not pair, using the
    /// issue key read from each work item.
    /// </summary>
    private IEnumerable<PairToSynchronize> PairIssuesAndWorkItems(SyncProfile syncProfile,
                                                                  IEnumerable<JToken> issuesToSynchronize,
                                                                  IEnumerable<JToken> issuesToForceSynchronize,
                                                                  IEnumerable<WorkItem> workItemsToSynchronize,
                                                                  IEnumerable<WorkItem> workItemsToForceSynchronize)
    {
      // ToDictionary throws ArgumentException if one input list holds the same key twice; work
      // item ids are rendered with the invariant culture so they match the string ids used
      // elsewhere.
      var issuesMap = issuesToSynchronize.ToDictionary(issue => issue["key"].Value<string>());
      var forcedIssuesMap = issuesToForceSynchronize.ToDictionary(issue => issue["key"].Value<string>());
      var workitemsMap = workItemsToSynchronize.ToDictionary(workItem => workItem.Id.ToString(CultureInfo.InvariantCulture));
      var forcedWorkitemsMap = workItemsToForceSynchronize.ToDictionary(workItem => workItem.Id.ToString(CultureInfo.InvariantCulture));

      var allIssuesByKeyMap = issuesMap.Merge(forcedIssuesMap);
      var allWorkItemsByIdMap = workitemsMap.Merge(forcedWorkitemsMap);

      var pairs = new List<PairToSynchronize>();
      var pairsByIssueKeyMap = new Dictionary<string, PairToSynchronize>();
      var pairsByWorkItemIdMap = new Dictionary<string, PairToSynchronize>();
      
      // Starts with every work item id; pass one removes each id it pairs (through
      // maybeAddNewPairForWorkItemId), leaving only unlinked work items for pass two.
      var workItemsToPairKeys = new HashSet<string>(allWorkItemsByIdMap.Keys);

      foreach (var issueKey in new HashSet<string>(allIssuesByKeyMap.Keys))
      {
        // JObject's indexer returns null when the issue has no field with the profile's custom
        // field id, which routes the issue to the error branch.
        var workItemId = allIssuesByKeyMap[issueKey]["fields"][SyncProfile.JiraTfsCustomFieldId];
        if(workItemId == null)
        {
          SaveMissingCustomFieldError(syncProfile, allIssuesByKeyMap, issueKey);
        }
        else
        {
          var workItemIdAsString = workItemId.ToString();
          // The pair is forced when either side was marked, whether the issue key or the linked
          // work item id.
          var force = forcedIssuesMap.ContainsKey(issueKey) || forcedWorkitemsMap.ContainsKey(workItemIdAsString);

          AddPairToSynchronizeForIssueIfNecessary(issueKey,
                                                  workItemIdAsString,
                                                  allIssuesByKeyMap,
                                                  pairsByIssueKeyMap,
                                                  pairsByWorkItemIdMap,
                                                  workItemsToPairKeys,
                                                  pairs,
                                                  force);
        }
      }

      // pass 2, only for work items not linked with any jira issue of this profile
      foreach(var workItemId in workItemsToPairKeys)
      {
        var issueKey = TfsService.GetJiraIssueKeyFromWorkItem(allWorkItemsByIdMap[workItemId], SyncProfile);
        var force = forcedIssuesMap.ContainsKey(issueKey) || forcedWorkitemsMap.ContainsKey(workItemId);
        AddPairToSynchronizeForWorkItemIfNecessary(workItemId,
                                                   issueKey,
                                                   allWorkItemsByIdMap,
                                                   pairsByIssueKeyMap,
                                                   pairsByWorkItemIdMap,
                                                   pairs,
                                                   force);
      }

      // Pairs from pass one come first, but a pair replaced by maybeAddNewPairForWorkItemId is
      // removed and appended again at the end.
      return pairs;
    }

    /// <summary>
    /// Records an error-only entry (SaveError flag, no work item id) for an issue that lacks the
    /// link field; no pair is created, so the issue is not synchronized this pass.
    /// </summary>
    private void SaveMissingCustomFieldError(SyncProfile syncProfile, Dictionary<string, JToken> allIssuesByKeyMap, string issueKey)
    {
      var issueType = allIssuesByKeyMap[issueKey]["fields"]["issuetype"]["name"];

      var message = string.Format("JIRA Issue \"{0}\" of type \"{1}\" has no custom field ({2}) for releated work item id",
                                   issueKey,
                                   issueType,
                                   SyncProfile.JiraTfsCustomFieldId);
      
      Log.Error(message);
      ProfileService.SaveSynchronizationOrError(syncProfile,
                                                issueKey,
                                                workItemId: null,
                                                exception: new SynchronizationException(message),
                                                flags: SaveSynchronizationFlags.SaveError);
    }

    /// <summary>
    /// Pass-one step for one issue. The workItemId argument is only checked for null; the pair is
    /// keyed by the id that JiraService.GetTfsWorkItemIdFromIssue returns. If that id is null, the
    /// pair is created with no work item, and SynchronizePairs then creates one through
    /// SynchronizeIssue.
    /// </summary>
    private void AddPairToSynchronizeForIssueIfNecessary(string issueKey,
                                                         string workItemId,
                                                         IDictionary<string, JToken> allIssuesByKeyMap,
                                                         IDictionary<string, PairToSynchronize> pairsByIssueKeyMap,
                                                         IDictionary<string, PairToSynchronize> pairsByWorkItemIdMap,
                                                         ICollection<string> workItemsToPairKeys,
                                                         List<PairToSynchronize> pairs,
                                                         bool force)
    {
      var issue = allIssuesByKeyMap[issueKey];
      Log.DebugJiraIssueData(issue);

      if(workItemId == null)
      {
        var errorMessage = "TFS work item id is not found in issue " + issue["key"] +
                            ", probably custom field in JIRA is not set" +
                            " for '" + issue["fields"]["issuetype"]["name"] + "' issue type.";
        ProfileService.SaveSynchronizationOrError(SyncProfile, issueKey, null, new SynchronizationException(errorMessage), SaveSynchronizationFlags.SaveError);
        Log.Warn(errorMessage);
        return;
      }

      // A pair that already holds this work item id makes the issue a candidate for merging into
      // it instead of creating a new pair.
      var savedWorkItemId = JiraService.GetTfsWorkItemIdFromIssue(issue, SyncProfile);
      PairToSynchronize pairOfTheWorkItem = null;
      if(savedWorkItemId != null)
      {
        pairsByWorkItemIdMap.TryGetValue(savedWorkItemId, out pairOfTheWorkItem);
      }

      // A false result means that the existing pair already has both an issue and a work item; in
      // that case pairOfTheWorkItem is non-null, and the first issue keeps the link.
      if(!maybeAddNewPairForWorkItemId(savedWorkItemId, pairs, pairOfTheWorkItem, issueKey, pairsByIssueKeyMap, pairsByWorkItemIdMap, workItemsToPairKeys, force))
        Log.Warn(String.Format("Duplicate link detected: JIRA issues {0} and {1} are linked to the same TFS work item #{2} - ignoring the latter", pairOfTheWorkItem.IssueKey, issueKey, savedWorkItemId));
    }

    /// <summary>
    /// Pass-two step for a work item that pass one did not pair. It needs the TFS link field unless
    /// the profile reads links from history, and it attaches to an issue-only pair from pass one
    /// when the keys match.
    /// </summary>
    private void AddPairToSynchronizeForWorkItemIfNecessary(string workItemId,
                                                            string issueKey,
                                                            IDictionary<string, WorkItem> allWorkItemsByIdMap,
                                                            IDictionary<string, PairToSynchronize> pairsByIssueKeyMap,
                                                            IDictionary<string, PairToSynchronize> pairsByWorkItemIdMap,
                                                            List<PairToSynchronize> pairs,
                                                            bool force)
    {
      var workitem = allWorkItemsByIdMap[workItemId];

      Log.Debug(String.Format("Trying to pair TFS work item #{0}", workItemId));

      if(!workitem.Fields.Contains(SyncProfile.TfsJiraCustomFieldName) && !SyncProfile.UseTfsHistory)
      {
        var message = string.Format("TFS work item #{0} of type {1} does not contain custom field {2}",
                                      workItemId,
                                      workitem.Type.Name,
                                      SyncProfile.TfsJiraCustomFieldName);
        // The id string came from an invariant-culture int, so Convert.ToInt32 reads it back to
        // the same number.
        ProfileService.SaveSynchronizationOrError(SyncProfile, null, Convert.ToInt32(workItemId), new SynchronizationException(message), SaveSynchronizationFlags.SaveError);
        Log.Warn(message);
        return;
      }

      PairToSynchronize pairOfTheIssue = null;
      // A null or empty key skips the lookup, so a new work-item-only pair is made, and
      // SynchronizeWorkItem later creates its JIRA issue.
      if(!string.IsNullOrEmpty(issueKey))
      {
        pairsByIssueKeyMap.TryGetValue(issueKey, out pairOfTheIssue);
      }
      
      if(!maybeAddNewPairForWorkItemId(workItemId, pairs, pairOfTheIssue, issueKey, pairsByIssueKeyMap, pairsByWorkItemIdMap, null, force))
        Log.Warn(String.Format("Duplicate link detected: TFS work items #{0} and #{1} are linked to the same JIRA issue {2} - ignoring the latter", pairOfTheIssue.WorkItemId, workItemId, issueKey));
    }

    /// <summary>
    /// Returns true and registers a pair when none exists or when the existing pair lacks one side;
    /// returns false when the existing pair is complete. Example: pass one leaves ("ABC-1", null)
    /// for an issue with no saved id; in pass two work item "42" names ABC-1, so that pair is
    /// found, its empty WorkItemId triggers removal, and ("ABC-1", "42") is added.
    /// </summary>
    public static bool maybeAddNewPairForWorkItemId(string workItemId,
                                                    List<PairToSynchronize> pairs,
                                                    PairToSynchronize pair,
                                                    string jiraIssueKey,
                                                    IDictionary<string, PairToSynchronize> pairsByIssueKeyMap,
                                                    IDictionary<string, PairToSynchronize> pairsByWorkItemIdMap,
                                                    ICollection<string> workItemsToPairKeys,
                                                    bool force)
    {
      PairToSynchronize pairToAdd = pair;
      var update = false;

      if(pairToAdd == null)
      {
        // An empty key becomes null, because SynchronizePairs uses a null IssueKey to mean "create
        // the JIRA issue".
        pairToAdd = new PairToSynchronize(!string.IsNullOrEmpty(jiraIssueKey) ? jiraIssueKey : null, workItemId, force);
        update = true;
      }
      else
      {
        if(string.IsNullOrEmpty(pairToAdd.WorkItemId))
        {
          // Removes every pair that carries this issue key, so the list never holds both the half
          // pair and its completed replacement.
          pairs.RemoveAll(p => pair.IssueKey.Equals(p.IssueKey));

          pairToAdd = new PairToSynchronize(pair.IssueKey, workItemId, force);
          update = true;
        }
        else if(string.IsNullOrEmpty(pairToAdd.IssueKey))
        {
          // RemoveAll runs before pairToAdd is reassigned on the next line, so the closure still
          // compares against the existing pair's work item id.
          pairs.RemoveAll(p => pairToAdd.WorkItemId.Equals(p.WorkItemId));

          pairToAdd = new PairToSynchronize(jiraIssueKey, pairToAdd.WorkItemId, force);
          update = true;
        }
      }

      if(update)
      {
        // An issue-only pair has no work item id, so it is registered only by issue key.
        if(!string.IsNullOrEmpty( workItemId))
        {
          pairsByWorkItemIdMap[workItemId] = pairToAdd;
          // Removing the id here is how pass one keeps pass two from pairing the same work item
          // again.
          if(workItemsToPairKeys != null)
            workItemsToPairKeys.Remove(workItemId);
        }

        if(!string.IsNullOrEmpty(jiraIssueKey))
        {
          pairsByIssueKeyMap[jiraIssueKey] = pairToAdd;
        }

        pairs.Add(pairToAdd);
      }

      return update;
    }

    /// <summary>
    /// The where clause is evaluated lazily for each pair as the loop reaches it, so pairs whose
    /// items were already handled as related pairs of an earlier pair are skipped. An exception
    /// from one pair is logged and the loop moves on, but that pair's related pairs are then not
    /// marked as processed.
    /// </summary>
    private void SynchronizePairs(IEnumerable<PairToSynchronize> pairs)
    {
      var processedWis = new HashSet<int>();
      var processedIssues = new HashSet<string>();
      foreach(var pair in from pair in pairs
                          where !IsAlreadyProcessed(processedIssues, processedWis, pair)
                          select pair)
      {
        try
        {
          if(pair.IssueKey != null && pair.WorkItemId != null) // synchronize two related objects
          {
            // The returned pairs include any that the update created, and those items are then
            // excluded from later pairs.
            var relatedPairs = SynchronizePair(pair.IssueKey, pair.WorkItemId, pair.IsMarkedForForcedSynchronization);
            AddToProcessed(processedIssues, processedWis, relatedPairs);
          }
          else if(pair.IssueKey == null) // sync not related work item
          {
            List<Tuple<string, int>> relatedPairs;
            // A pair with no issue key means that the work item has no JIRA counterpart, so one is
            // created.
            SynchronizeWorkItem(pair.WorkItemId, out relatedPairs);
            AddToProcessed(processedIssues, processedWis, relatedPairs);
          }
          else // sync not related issue
          {
            List<Tuple<string, int>> relatedPairs;
            // The remaining case is an issue with no work item, so a TFS work item is created for
            // it.
            SynchronizeIssue(pair.IssueKey, out relatedPairs);
            AddToProcessed(processedIssues, processedWis, relatedPairs);
          }
        }
        catch(Exception ex)
        {
          Log.Error(ex);
        }
      }
    }

    /// <summary>
    /// Processed work items are stored as ints, so the string id is parsed: a pair with "42" is
    /// skipped when 42 is in the set. A non-numeric id only logs a warning and returns false, so
    /// that pair is still attempted.
    /// </summary>
    private static bool IsAlreadyProcessed(ICollection<string> processedIssues, ICollection<int> processedWis, PairToSynchronize pair)
    {
      if(pair.IssueKey != null && processedIssues.Contains(pair.IssueKey))
        return true;

      if(pair.WorkItemId == null) 
        return false;
      
      int workItemId;

      if(Int32.TryParse(pair.WorkItemId, out workItemId))
      {
        return processedWis.Contains(workItemId);
      }

      Log.WarnFormat("Given TFS work item id is invalid: '{0}'. Please clean work item id field in JIRA issue '{1}'", pair.WorkItemId, pair.IssueKey);

      return false;
    }

    /// <summary>
    /// Each created pair marks both its issue key and its work item id as processed; a null list
    /// leaves the sets unchanged.
    /// </summary>
    private static void AddToProcessed(ISet<string> processedIssues, ISet<int> processedWis, IEnumerable<Tuple<string, int>> list)
    {
      if(list == null)
        return;
      
      foreach(var pair in list)
      {
        processedWis.Add(pair.Item2);
        processedIssues.Add(pair.Item1);
      }
    }

    /// <summary>
    /// A non-null exception saves both the synchronization and the error; otherwise only the
    /// synchronization is saved. Any failure while saving is logged and swallowed, so a caller that
    /// is about to rethrow its own exception still throws that one.
    /// </summary>
    private void SaveSynchronizationOrError(string issueKey, string workItemId, SynchronizationException exception)
    {
      try
      {
        if(exception != null)
        {
          ProfileService.SaveSynchronizationOrError(SyncProfile, issueKey, workItemId.ToNullableInt32(), exception, SaveSynchronizationFlags.SaveSynchronization | SaveSynchronizationFlags.SaveError);
        }
        else
        {
          ProfileService.SaveSynchronizationOrError(SyncProfile, issueKey, workItemId.ToNullableInt32(), null, SaveSynchronizationFlags.SaveSynchronization);
        }
      }
      catch(Exception ex)
      {
        Log.Error("There was some problem during saving synchronization or error", ex);
      }
    }

    /// <summary>
    /// Creates a TFS work item for an issue that has no linked work item and returns it, or returns
    /// null when the issue is skipped. Any failure is recorded as a JiraToTfs error and rethrown as
    /// a SynchronizationException.
    /// </summary>
    public WorkItem SynchronizeIssue(string issueKey, out List<Tuple<string, int>> createdPairs)
    {
      Log.Debug("Processing not linked JIRA issue: " + issueKey);
      try
      {
        // Assigned first, so the out parameter is already an empty list when the method returns
        // null on a skip.
        createdPairs = new List<Tuple<string, int>>();
        var issueObject = JiraService.GetIssue(issueKey);
        if (issueObject == null)
          throw new Exception("JIRA issue " + issueKey + " linked with no TFS work item not found");

        var isSubtask = issueObject["fields"]["issuetype"]["subtask"].Value<bool>();
        // A subtask is skipped when the profile's subtask direction lacks the JiraToTfs bit; the
        // skip goes to the initial sync log.
        if (isSubtask && ((SynchronizationDirection)SyncProfile.SubtaskSyncDirection & SynchronizationDirection.JiraToTfs) == 0)
        {
          var logMessage = string.Format("Issue {0} was skipped because this issue is a subtask and subtask synchronization from JIRA to TFS is not enabled.", issueKey);
          Log.Info(logMessage);
          InitialSyncLogService.AddLog(SyncProfile, synchronizer.Services.InitialSyncLogService.InitialSyncLogType.Skipped, logMessage);
          return null;
        }

        if (isSubtask)
        {
          var parentIssue = SubtasksSynchronizer.GetParentIfMappedAsSubtask(issueObject);
          // "-skip-" as the mapped type marks the parent's issue type as not mapped, and then the
          // subtask is skipped too.
          var isParentMapped = !TfsService.GetIssueMappedType(SyncProfile, parentIssue).Equals("-skip-");

          if (!isParentMapped)
          {
            var logMessage = string.Format("Issue {0} was skipped because this issue's parent {1} is of type {2} that is not mapped.",
              issueKey, parentIssue["key"], parentIssue["fields"]["issuetype"]["name"]);
            Log.Info(logMessage);
            InitialSyncLogService.AddLog(SyncProfile, synchronizer.Services.InitialSyncLogService.InitialSyncLogType.Skipped, logMessage);
            return null;
          }
        }
        // Passing createdPairs by ref lets the creation add the pairs it makes itself, ahead of
        // the issue's own pair added next.
        var tfsWorkItem = JiraService.CreateTfsWorkItemFromIssue(issueObject, ref createdPairs);

        createdPairs.Add(Tuple.Create(issueKey, tfsWorkItem.Id));

        // Re-fetched so that comment sync works on the issue as it stands after the work item was
        // created, not on the copy read before.
        issueObject = JiraService.GetIssue(issueKey);
        CommentsSynchronizer.SynchronizeComments(issueObject, tfsWorkItem);

        // The success record carries only the issue key, because this call passes a null work item
        // id.
        SaveSynchronizationOrError(issueKey, null, null);

        return tfsWorkItem;
      }
      catch(Exception exception)
      {
        var synchronizationException = new SynchronizationException(SynchronizationDirection.JiraToTfs, exception);
        SaveSynchronizationOrError(issueKey, null, synchronizationException);
        throw synchronizationException;
      }
    }

    /// <summary>
    /// Creates a JIRA issue for a work item that has no linked issue and returns the new issue.
    /// Failures are recorded as TfsToJira errors and rethrown as a SynchronizationException.
    /// </summary>
    public JToken SynchronizeWorkItem(string workItemId, out List<Tuple<string, int>> createdPairs)
    {
      Log.Debug("Processing not linked TFS work item: " + workItemId);
      try
      {
        var tfsWorkItem = TfsService.GetWorkItem(int.Parse(workItemId));
        if (tfsWorkItem == null)
          throw new Exception("TFS work item " + workItemId + " linked with no JIRA issue not found");

        // True when the profile's subtask direction lacks the TfsToJira bit; it is passed on so
        // the creation step decides how to treat subtask work items.
        var skipSubtask = ((SynchronizationDirection)SyncProfile.SubtaskSyncDirection & SynchronizationDirection.TfsToJira) == 0;
        var jiraIssueKey = TfsService.CreateJiraIssueFromTfs(tfsWorkItem, skipSubtask, out createdPairs);

        // The creation step may return a null list, which is replaced so that the new pair can be
        // appended.
        if(createdPairs == null)
        {
          createdPairs = new List<Tuple<string, int>>();
        }
        createdPairs.Add(Tuple.Create(jiraIssueKey, tfsWorkItem.Id));

        // Fetched after creation so that comments sync against the stored issue.
        var issueObject = JiraService.GetIssue(jiraIssueKey);
        CommentsSynchronizer.SynchronizeComments(issueObject, tfsWorkItem);

        SaveSynchronizationOrError(null, workItemId, null);

        return issueObject;
      }
      catch(Exception exception)
      {
        var synchronizationException = new SynchronizationException(SynchronizationDirection.TfsToJira, exception);
        SaveSynchronizationOrError(null, workItemId, synchronizationException);
        throw synchronizationException;
      }
    }

    /// <summary>
    /// Fetches both sides and picks a direction unless forceDirection is given. It checks both
    /// projects against the profile, lets the filters adjust the direction, applies at most one
    /// update, then re-syncs comments and records the result. It returns any pairs created during
    /// the update. A failure is saved and rethrown with the direction reached so far, which is
    /// Unknown if the failure came before the direction was chosen.
    /// </summary>
    public IEnumerable<Tuple<string, int>> SynchronizePair(string issueKey, string workItemId, bool force, SynchronizationDirection forceDirection = SynchronizationDirection.Unknown)
    {
      Log.Debug(string.Format("Processing JIRA issue / TFS work item pair: {0}, #{1} (force={2}, forceDirection={3})", issueKey, workItemId, force, forceDirection.ToString()));

      var createdPairs = new List<Tuple<string, int>>();

      var synchronizationDirection = SynchronizationDirection.Unknown;

      try
      {
        JToken jiraIssue;
        try
        {
          jiraIssue = JiraService.GetIssue(issueKey);
          // NoNullAllowedException only turns a null result into an exception, so a missing issue
          // and a failed fetch both reach the same descriptive message below.
          if (jiraIssue == null)
            throw new NoNullAllowedException();
        }
        catch (Exception exception)
        {
          throw new Exception("JIRA issue '" + issueKey + "' linked with TFS work item " + workItemId + " not found", exception);
        }

        WorkItem tfsWorkItem;
        try
        {
          tfsWorkItem = TfsService.GetWorkItem(int.Parse(workItemId));
          if (tfsWorkItem == null)
            throw new NoNullAllowedException();
        }
        catch (Exception exception)
        {
          throw new Exception("TFS work item '" + workItemId + "' linked with JIRA issue " + issueKey + " not found", exception);
        }


        // Unknown means that the caller forces no direction, so the direction is computed from
        // dates, revisions and the saved history.
        if (forceDirection == SynchronizationDirection.Unknown)
          synchronizationDirection = GetSynchronizationDirection(jiraIssue, tfsWorkItem, force);
        else
          synchronizationDirection = forceDirection;

        // A pair outside the profile's projects is recorded as synchronized and returns an empty
        // list, with no update and no comment sync.
        if (!ProjectsMatchSynchronizationSettings(tfsWorkItem, jiraIssue))
        {
          Log.WarnFormat("Skipping synchronization of TFS work item #{0} and JIRA issue {1} because one of them is not in project defined in Synchronization Profile.", tfsWorkItem.Id, jiraIssue["key"].Value<string>());
          SaveSynchronizationOrError(issueKey, workItemId, null);
          return createdPairs;
        }

        // Runs after the project check, so the filters are consulted only for pairs inside the
        // profile's projects.
        synchronizationDirection = GetSynchronizationDirectionBasingOnFilters(synchronizationDirection, jiraIssue, tfsWorkItem);

        if (synchronizationDirection == SynchronizationDirection.JiraToTfs)
        {
          Log.Debug("Synchronizing JIRA -> TFS");
          JiraService.UpdateTfsWorkItemFromIssue(jiraIssue, ref createdPairs);
          // After a successful update, any error stored for this pair is removed; the same happens
          // for the other direction below.
          ProfileService.RemoveSynchronizationError(SyncProfile, issueKey, workItemId);
        }
        else if (synchronizationDirection == SynchronizationDirection.TfsToJira)
        {
          Log.Debug("Synchronizing TFS -> JIRA");
          TfsService.UpdateJiraIssueFromTfs(tfsWorkItem);
          ProfileService.RemoveSynchronizationError(SyncProfile, issueKey, workItemId);
        }

        // Both sides are re-read after the update, so comments sync against current data; this
        // also runs when the direction is Unknown and nothing was updated.
        tfsWorkItem = TfsService.GetWorkItem(int.Parse(workItemId));
        jiraIssue = JiraService.GetIssue(issueKey);
        CommentsSynchronizer.SynchronizeComments(jiraIssue, tfsWorkItem);

        SaveSynchronizationOrError(issueKey, workItemId, null);

        Log.Debug(string.Format("JIRA issue / TFS work item pair: {0}, #{1} is synchronized.", issueKey, workItemId));

        return createdPairs;
      }
      catch (Exception exception)
      {
        var synchronizationException = new SynchronizationException(synchronizationDirection, exception);
        SaveSynchronizationOrError(issueKey, workItemId, synchronizationException);
        throw synchronizationException;
      }
    }

    /// <summary>
    /// Both checks use ordinal string comparison: the Guid's default lowercase hyphenated text must
    /// equal TfsProject exactly, and the issue's project key must equal JiraProject exactly.
    /// </summary>
    private bool ProjectsMatchSynchronizationSettings(WorkItem workItem, JToken issue)
    {
      if (workItem.Project.Guid.ToString() != SyncProfile.TfsProject)
      {
        Log.Debug("TFS work item " + workItem.Id + " is not in project defined in Synchronization Profile.");
        return false;
      }
      if (issue["fields"]["project"]["key"].Value<string>() != SyncProfile.JiraProject)
      {
        Log.Debug("JIRA issue " + issue["key"].Value<string>() + " is not in project defined in Synchronization Profile.");
        return false;
      }

      return true;
    }

    /// <summary>
    /// A forced pair whose issue update date and work item revision both equal the last error's
    /// snapshot reuses that error's direction. Otherwise the side changed later wins, and a tie
    /// goes to TFS. Example: issue updated 10:05, work item changed 10:00, last sync saw the issue
    /// at 10:01, so the direction is JiraToTfs. A direction disabled in the profile then becomes
    /// Unknown.
    /// </summary>
    private SynchronizationDirection GetSynchronizationDirection(JToken issue, WorkItem workItem, bool force)
    {
      var synchronizationDirection = SynchronizationDirection.Unknown;

      var jiraIssueKey = issue["key"].Value<string>();
      var tfsWorkItemId = workItem.Id.ToString(CultureInfo.InvariantCulture);

      // DateTime comparisons here use ticks only and ignore Kind, so the issue date and
      // ChangedDate must be in the same time zone for the ordering to hold.
      var issueLastUpdateDate = issue["fields"]["updated"].Value<DateTime>();

      var lastSynchronization = SyncProfile.GetLastSynchronizationFor(jiraIssueKey, tfsWorkItemId);
      var lastSynchronizationError = SyncProfile.GetLastSynchronizationErrorFor(jiraIssueKey, tfsWorkItemId);

      Log.Debug("issueLastUpdateDate = " + issueLastUpdateDate.ToFullPrecisionString());
      Log.Debug("workItem.ChangedDate = " + workItem.ChangedDate.ToFullPrecisionString());
      Log.Debug("workItem.Revision = " + workItem.Revision);

      Log.DebugLastSynchronization(lastSynchronization);
      Log.DebugLastSynchronizationError(lastSynchronizationError);

      if (force && lastSynchronizationError != null && issueLastUpdateDate.Equals(lastSynchronizationError.JiraIssueUpdateDate) && workItem.Revision == lastSynchronizationError.TfsWorkItemRevision)
      {
        synchronizationDirection = lastSynchronizationError.SynchronizationDirection;
        Log.Debug(string.Format("Force synchronization flag is set and both JIRA issue {0} and TFS work item #{1} were not updated since last synchronization error - forcing direction to {2}", jiraIssueKey, tfsWorkItemId, synchronizationDirection));
      }
      else if(issueLastUpdateDate.CompareTo(workItem.ChangedDate) > 0)
      {
        // With no earlier synchronization, the newer side always wins; force also wins even when
        // the issue has not changed since the last sync.
        if((lastSynchronization == null || issueLastUpdateDate.CompareTo(lastSynchronization.JiraIssueUpdateDate) > 0) || force)
        {
          synchronizationDirection = SynchronizationDirection.JiraToTfs;
        }
        else
        {
          Log.Debug("No need to perform JIRA -> TFS synchronization - JIRA issue " + jiraIssueKey + " (update date now = " + issueLastUpdateDate.ToFullPrecisionString() + ") has not been updated since last sychronization (update date then = " + lastSynchronization.JiraIssueUpdateDate.ToFullPrecisionString() + ")");
        }
      }
      else
      {
        // Example: revision 7 with a last-synced revision of 7 and no force gives no direction,
        // and only the debug message below is logged.
        if((lastSynchronization == null || workItem.Revision > lastSynchronization.TfsWorkItemRevision) || force)
        {
          synchronizationDirection = SynchronizationDirection.TfsToJira;
        }
        else
        {
          Log.Debug("No need to perform TFS -> JIRA synchronization - TFS work item " + tfsWorkItemId + " (rev no now = " + workItem.Revision + ") has not been updated since last sychronization (rev no then = " + lastSynchronization.TfsWorkItemRevision + ")");
        }
      }

      // The two checks below mask the chosen direction with the profile's direction flags, so a
      // one-way profile never updates the other side.
      if (synchronizationDirection == SynchronizationDirection.JiraToTfs && ((SynchronizationDirection)SyncProfile.SyncDirection & SynchronizationDirection.JiraToTfs) == SynchronizationDirection.Unknown)
      {
        synchronizationDirection = SynchronizationDirection.Unknown;
        Log.Debug(string.Format("JIRA -> TFS direction was chosen for JIRA issue {0} and TFS work item #{1}, but JIRA -> TFS synchronization is not enabled for the profile", jiraIssueKey, tfsWorkItemId));
      }

      if (synchronizationDirection == SynchronizationDirection.TfsToJira && ((SynchronizationDirection)SyncProfile.SyncDirection & SynchronizationDirection.TfsToJira) == SynchronizationDirection.Unknown)
      {
        synchronizationDirection = SynchronizationDirection.Unknown;
        Log.Debug(string.Format("TFS -> JIRA direction was chosen for JIRA issue {0} and TFS work item #{1}, but TFS -> JIRA synchronization is not enabled for the profile", jiraIssueKey, tfsWorkItemId));
      }
      return synchronizationDirection;
    }

    /// <summary>
    /// When the filters reject the side chosen as source, the direction flips to the opposite one
    /// if the profile allows it. Example: JiraToTfs is chosen, the issue fails the filters, and the
    /// profile syncs both ways, so the result is TfsToJira. Otherwise the masked value has no
    /// direction bit, and SynchronizePair runs neither update branch.
    /// </summary>
    private SynchronizationDirection GetSynchronizationDirectionBasingOnFilters(SynchronizationDirection direction,
                                                                                JToken issue,
                                                                                WorkItem workitem)
    {
      switch (direction)
      {
        case SynchronizationDirection.JiraToTfs:
          var allFieldsMetadata = JiraService.GetCachedFieldsMetadata(SyncProfile);
          return
            FilterService.FilterIssues(SyncProfile, allFieldsMetadata, new List<JToken> { issue }).Any() ? 
            SynchronizationDirection.JiraToTfs : 
            SynchronizationDirection.TfsToJira & (SynchronizationDirection)SyncProfile.SyncDirection;
        case SynchronizationDirection.TfsToJira:
          return
            FilterService.FilterWorkItems(SyncProfile, new[] { workitem }.ToList()).Any() ?
            SynchronizationDirection.TfsToJira : 
            SynchronizationDirection.JiraToTfs & (SynchronizationDirection)SyncProfile.SyncDirection;
        default:
          return direction;
      }
    }

    public IEnumerable<JToken> RemoveIssuesToSkip(TfsTeamProjectCollection collection, IEnumerable<JToken> issues)
    {
      // Subtasks are dropped first when subtask sync from JIRA is off, so they never reach the
      // type mapping.
      if (((SynchronizationDirection)SyncProfile.SubtaskSyncDirection & SynchronizationDirection.JiraToTfs) == 0)
    	  issues = RemoveSubtasks(issues);

      var issuesFiltered = new List<JToken>();

      var skippedIssuesCount = 0;
      
      var allFieldsMetadata = JiraService.GetCachedFieldsMetadata(SyncProfile);

      foreach (var issue in issues)
      {
      	try
      	{
      		// A MappingException from this lookup is swallowed below, and the issue is kept, so
      		// only issues whose mapping resolves to "-skip-" are removed.
      		var tfsIssueType = FieldMapper.GetTfsIssueType(collection,
                                                          SyncProfile,
                                                          allFieldsMetadata,
      													                             issue);

      		// Contains matches any mapped type string that includes "-skip-", and a null result
      		// keeps the issue.
      		if (tfsIssueType != null && tfsIssueType.Contains("-skip-"))
      		{
      			var logMessage = string.Format("Issue {0} was skipped because issue type {1} is not mapped.", issue["key"], issue["fields"]["issuetype"]["name"]);
      			Log.Info(logMessage);
            InitialSyncLogService.AddLog(SyncProfile, synchronizer.Services.InitialSyncLogService.InitialSyncLogType.Skipped, logMessage);
            skippedIssuesCount++;
      			continue;
      		}
      	}
      	catch (MappingException)
		  {}
      
      	issuesFiltered.Add(issue);
      }

      if (skippedIssuesCount > 0)
        Log.Debug("Found " + skippedIssuesCount + " issue(s) mapped for -skip-");
      
      return issuesFiltered;
    }

    /// <summary>
    /// Drops every issue whose issue type is flagged as a subtask and logs each one to the initial
    /// sync log; the remaining issues keep their original order.
    /// </summary>
    private IEnumerable<JToken> RemoveSubtasks(IEnumerable<JToken> issues)
    {
      var issuesFiltered = new List<JToken>();

      var skippedIssuesCount = 0;

      foreach (var issue in issues)
      {
        if (issue["fields"]["issuetype"]["subtask"].Value<bool>())
        {
          var logMessage = string.Format("Issue {0} was skipped because issue is a subtask.", issue["key"]);
          Log.Info(logMessage);
          InitialSyncLogService.AddLog(SyncProfile, synchronizer.Services.InitialSyncLogService.InitialSyncLogType.Skipped, logMessage);
          skippedIssuesCount++;
        }
        else
        {
          issuesFiltered.Add(issue);
        }
      }
      if (skippedIssuesCount > 0)
      Log.Debug("Skipped " + skippedIssuesCount + " subtask issue(s)");

      return issuesFiltered;
    }

    /// <summary>
    /// Removes work items whose JIRA issue type maps to "-skip-", looking up a parent first so that
    /// subtask work items are mapped as subtasks. A MappingException keeps the work item. The
    /// subtask direction is not checked here; SynchronizeWorkItem passes it on when creating
    /// issues.
    /// </summary>
    public IEnumerable<WorkItem> RemoveWorkitemsToSkip(TfsTeamProjectCollection collection, IEnumerable<WorkItem> workitems)
    {
      var workitemsFiltered = new List<WorkItem>();

      var skippedWorkItemsCount = 0;
      
      var allFieldsMetadata = JiraService.GetCachedFieldsMetadata(SyncProfile);

      foreach (var workitem in workitems)
      {
      	try
      	{
          var parent = SubtasksSynchronizer.GetParentIfMappedAsSubtask(workitem);
          var isSubtask = parent != null;

      		var jiraIssueType = FieldMapper.GetJiraIssueType(collection,
                                                             isSubtask,
                                                             SyncProfile,
                                                             allFieldsMetadata,
                                                             workitem,
                                                             true);

      		// The mapping result is compared through its string form, so any value whose text
      		// contains "-skip-" excludes the work item.
      		if (jiraIssueType != null && jiraIssueType.ToString().Contains("-skip-"))
      		{
            // Only subtasks name their parent in the log message; other work items get an empty
            // string there.
            var parentMessage = isSubtask ? "(parent: #" + parent.Id + " [" + parent.Type.Name + "])" : "";
            var logMessage = string.Format("Work item #{0} {1} was skipped because work item type {2} is not mapped.", workitem.Id, parentMessage, workitem.Type.Name);
      			Log.Info(logMessage);
            InitialSyncLogService.AddLog(SyncProfile, synchronizer.Services.InitialSyncLogService.InitialSyncLogType.Skipped, logMessage);
            skippedWorkItemsCount++;
      			continue;
      		}
      	}
      	catch (MappingException)
		  {}
      
      	workitemsFiltered.Add(workitem);
      }

      if (skippedWorkItemsCount > 0)
        Log.Debug("Found " + skippedWorkItemsCount + " work item(s) mapped for -skip-");
      
      return workitemsFiltered;
    }
  }
}
