using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;
using synchronizer.Mapping;
using synchronizer.Services;
using synchronizer.Utils;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;


namespace synchronizer.Services
{
    /// <summary>
    /// Moves a JIRA issue to the status mapped from a TFS work item's state. It also sends mapped
    /// field values, either on the transition screen or in a separate update.
    /// </summary>
    public class JiraIssueTransitionerService : IJiraIssueTransitionerService, IConfigured
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(JiraIssueTransitionerService));

        /// <summary>
        /// Keys are JIRA field names. Values of type JiraSprintsService.JiraSprintFieldValue are
        /// handled separately from other fields.
        /// </summary>
        public class IssueUpdateFields : Dictionary<string, JToken>
        {
        }

        public class IssueUpdateData
        {
            public IssueUpdateData(IssueUpdateFields fieldsDictionary)
            {
                fields = fieldsDictionary;
            }

            /// <summary>
            /// empty constructor
            /// </summary>
            public IssueUpdateData()
            {
                fields = new IssueUpdateFields();
            }

            /// <summary>
            /// Returns the first sprint-typed value, or null when there is none.
            /// </summary>
            public JiraSprintsService.JiraSprintFieldValue GetSprintField()
            {
                var sprintFields = fields.Where(field => field.Value is JiraSprintsService.JiraSprintFieldValue).ToArray();
                if (!sprintFields.Any())
                    return null;
                return sprintFields.First().Value as JiraSprintsService.JiraSprintFieldValue;
            }

            public IssueUpdateFields fields { get; private set; }

            /// <summary>
            /// Removes only the first sprint-typed entry; any others stay in place.
            /// </summary>
            public void RemoveSprintField()
            {
                var sprintFields = fields.Where(field => field.Value is JiraSprintsService.JiraSprintFieldValue).ToArray();
                if (sprintFields.Any())
                {
                    fields.Remove(sprintFields.First().Key);
                }
            }
        }

        public ISynchronizationService SynchronizationService { get; set; }

        public void configured()
        {
        }

        public bool TransitionAndUpdateIssueIfNeeded(TfsTeamProjectCollection collection, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IEnumerable<string> jiraMappedFields, JToken issue, WorkItem workItem, IssueUpdateData issueUpdateData)
        {
            // True only after a successful transition; a failed transition throws instead of
            // returning false.
            if (ShouldTransition(collection, jiraFieldsMeta, jiraMappedFields, issue, workItem))
            {
                TransitionAndUpdateIssue(collection, jiraFieldsMeta, workItem, issue, issueUpdateData);
                return true;
            }

            return false;
        }

        private bool ShouldTransition(TfsTeamProjectCollection collection, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IEnumerable<string> jiraMappedFields, JToken issue, WorkItem workItem)
        {
            foreach (var jiraFieldName in jiraMappedFields)
            {
                // Only the status mapping can trigger a transition. Other mapped fields never do,
                // and a mapping with no value means no transition.
                if ("###TFS4JIRA###.JIRA.Status".Equals(jiraFieldName))
                {
                    var issueFields = issue["fields"];
                    var issueStatus = issueFields["status"];
                    string issueStatusName = issueStatus["name"].Value<string>();

                    var optionalJiraStatus = FieldMapper.GetJiraFieldValueFromWorkItem(SynchronizationService.SyncProfile, collection, SynchronizationService.SyncProfile.FieldMappings, jiraFieldsMeta, jiraFieldName, workItem, issueStatus);
                    if (optionalJiraStatus.HasValue)
                    {
                        string jiraStatusName = optionalJiraStatus.Get()["name"].Value<string>();
                        if (!issueStatusName.Equals(jiraStatusName))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        private void TransitionAndUpdateIssue(TfsTeamProjectCollection collection, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, WorkItem workItem, JToken issue, IssueUpdateData issueUpdateData)
        {
            // Replaying the history is tried first. Setting the target status in one step is the
            // fallback.
            try
            {
                TransitionAndUpdateIssueByFollowingWorkItemHistory(collection, jiraFieldsMeta, workItem, issue, issueUpdateData);
            }
            catch (Exception historyException)
            {
                Log.Debug($"Failed to transition JIRA issue {issue["key"]} from TFS work item #{workItem.Id} of type {workItem.Type.Name} which is in {workItem.State} state using work item history because: {historyException.Message}");
                try
                {
                    TransitionAndUpdateIssueByForcefullySettingStatus(collection, jiraFieldsMeta, workItem, issue, issueUpdateData);
                }
                catch(Exception forceException) 
                {
                    Log.Debug($"Failed to transition JIRA issue {issue["key"]} from TFS work item #{workItem.Id} by forcefully setting status: {forceException.Message}");
                    // The inner exception is the history failure; the forceful-path failure is
                    // only logged.
                    throw new Exception($"Could not transition JIRA issue {issue["key"]} with data from TFS work item #{workItem.Id} of type {workItem.Type.Name} which is in {workItem.State} state", historyException);
                }
            }
        }

        /// <summary>
        /// Attempts to follow Status transitions, as recorded in the work item history, updating issue state with issue data accordingly
        /// ...this is the preferred technique, because Status transitions can have multiple intermediate steps, checkpoints, etc
        ///    and side-effects may block an automated transition to the "date" Status needed by the sync. (so, we progressively update Status)
        /// </summary>
        /// <returns>true, iff the workItem's last status in its history can be matched to the JIRA issue's Status
        ///          and all subsequent status changes are successfully made, ending with a match to the workItem's current Status,
        ///          before any other fields are updated
        /// </returns>
        private bool TransitionAndUpdateIssueByFollowingWorkItemHistory(TfsTeamProjectCollection collection, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, WorkItem workItem, JToken issue, IssueUpdateData issueUpdateData)
        {
            Log.Debug($"Trying to transition JIRA issue {issue["key"]} from TFS work item #{workItem.Id} of type {workItem.Type.Name} in state {workItem.State} using issue history following");

            var issueKey = issue["key"].Value<string>();
            var workItemStatusHistory = GetWorkItemStateHistory(workItem);
            Log.Debug("Work item state history: " + string.Join(", ", workItemStatusHistory));

            // A deduplicated history of one entry or none contains no state change to replay.
            // Throwing here makes the caller fall back to setting the status directly.
            if (workItemStatusHistory.Count() <= 1)
            {
                throw new Exception("work item has no history of State transitions.");
            }

            // find latest entry in history that matches current issue state:
            var mostRecentMatchingStatus = FindLastMatchingStatus(collection, jiraFieldsMeta, issue, workItemStatusHistory);

            if (mostRecentMatchingStatus < 0)
            {
                throw new ArgumentException($"no state in history of TFS work item matches current status ({issue["fields"]["status"]["name"].Value<string>()}) in JIRA issue; the work item has never been in a state that is mappable to current status of the issue, so no transition is possible");
            }

            // Transition issue state through each status matching an element in the work item's Status transition history,
            // starting from the transition _after_ the state that matches the current issue state..
            // 
            // If the transition ends in a different state than expected, it means intermediate transitions are blocked and we bail..

            string currentIssueStatusSet = null;
            bool issueFieldsUpdated = false;
            var currentIssueStatusSetJToken = issue["fields"]["status"];
            // The tracked status token starts as the issue's real status and is then advanced to
            // each mapped target without re-reading JIRA. If the matching entry is already the
            // last one, no step runs and currentIssueStatusSet stays null. The check below then
            // fails, which sends the caller to the forceful path.
            for (var i = mostRecentMatchingStatus + 1; i < workItemStatusHistory.Count; i++)
            {
                Log.Debug("Transitioning JIRA issue " + issue["key"] + " from TFS state " + workItemStatusHistory[i - 1].Item1 + " to TFS state " + workItemStatusHistory[i].Item1);
                // The result is true if any step needed an extra field update beyond its
                // transition screen. A failing step throws and stops the replay.
                issueFieldsUpdated |= TransitionAndUpdateIssueToStatus(collection, jiraFieldsMeta, issueKey, workItemStatusHistory[i], issueUpdateData, out currentIssueStatusSet, ref currentIssueStatusSetJToken);
            }

            string desiredTargetIssueStatus;
            var isInDesiredStatus = IsIssueInDesiredTargetStatus(collection, jiraFieldsMeta, workItem, currentIssueStatusSet, out desiredTargetIssueStatus, currentIssueStatusSetJToken);
            if (!isInDesiredStatus)
            {
                throw new Exception($"resulting JIRA issue status ({currentIssueStatusSet}) differs from desired target value ({desiredTargetIssueStatus})");
            }

            if (issueFieldsUpdated)
            {
                Log.Info("Transitioned and updated JIRA issue " + issue["key"] + " with data from TFS work item #" + workItem.Id);
            }
            else
            {
                Log.Info("Transitioned JIRA issue " + issue["key"] + " with data from TFS work item #" + workItem.Id);
            }

            return true;
        }

        /// <summary>
        /// ..if we just need the Status to match, it is permitted to just immediately reset the status
        /// </summary>
        private void TransitionAndUpdateIssueByForcefullySettingStatus(TfsTeamProjectCollection collection, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, WorkItem workItem, JToken issue, IssueUpdateData issueUpdateData)
        {
            Log.Debug($"Trying to transition JIRA issue {issue["key"]} from TFS work item #{workItem.Id} in state {workItem.State} by forcefully setting status");

            var issueKey = issue["key"].Value<string>();
            string currentIssueStatusSet;
            // With a null current token, the current status name is null. It therefore differs
            // from any named target, so a transition is always attempted from here.
            JToken currentIssueStatusSetJToken = null;
            var workItemStatusHistory = GetWorkItemStateHistory(workItem);
            // Last() throws on an empty history. That exception is logged by the caller, which
            // then rethrows with the history failure as the inner exception.
            var lastStatus = workItemStatusHistory.Last();
            var issueFieldsUpdated = TransitionAndUpdateIssueToStatus(collection, jiraFieldsMeta, issueKey, lastStatus, issueUpdateData, out currentIssueStatusSet, ref currentIssueStatusSetJToken);

            string desiredTargetIssueStatus;
            var isInDesiredStatus = IsIssueInDesiredTargetStatus(collection, jiraFieldsMeta, workItem, currentIssueStatusSet, out desiredTargetIssueStatus, currentIssueStatusSetJToken);
            if (!isInDesiredStatus)
            {
                throw new Exception($"resulting JIRA issue status ({currentIssueStatusSet}) differs from desired target value ({desiredTargetIssueStatus})");
            }

            if (issueFieldsUpdated)
            {
                Log.Info("Transitioned and updated JIRA issue " + issue["key"] + " with data from TFS work item #" + workItem.Id);
            }
            else
            {
                Log.Info("Transitioned JIRA issue " + issue["key"] + " with data from TFS work item #" + workItem.Id);
            }
        }

        private bool TransitionAndUpdateIssueToStatus(TfsTeamProjectCollection collection, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, 
            string issueKey, Tuple<string, string> workItemStateAndResolution, IssueUpdateData issueUpdateData,
            out string issueStatusSet, ref JToken currentIssueStatusSetJToken)
        {
            issueStatusSet = null;
            // The tracked status token is passed as the current value, so each mapping is resolved
            // relative to the status reached by the previous step.
            var targetJiraStatus = FieldMapper.GetJiraFieldValue(SynchronizationService.SyncProfile, collection, SynchronizationService.SyncProfile.FieldMappings, jiraFieldsMeta, "###TFS4JIRA###.JIRA.Status", workItemStateAndResolution.Item1, currentIssueStatusSetJToken);
            if (targetJiraStatus == null)
            {
                throw new ArgumentException("Could not get JIRA status from Work Item state \"" + workItemStateAndResolution.Item1 + "\" to trantition issue \"" + issueKey + "\" to it");
            }

            // first check if we really need this transition
            var issueCurrentStatus = currentIssueStatusSetJToken != null ? currentIssueStatusSetJToken["name"].Value<string>() : null;
            var issueTargetStatus = targetJiraStatus["name"].Value<string>();
            var issueCurrentStatusNotEqualsTargetStatus = !string.Equals(issueCurrentStatus, issueTargetStatus);

            // The out and ref values advance to the target before the equality check, so the
            // caller's tracked status moves on even when this step is skipped.
            issueStatusSet = issueTargetStatus;
            currentIssueStatusSetJToken = targetJiraStatus;

            if (!issueCurrentStatusNotEqualsTargetStatus)
            {
                Log.Debug($"Current and target status of issue \"{issueKey}\" are the same (\"{issueCurrentStatus}\"). Skipping.");
                // there is nothing to do, we're in the correct state already
                return false;
            }

            // now get transition from JIRA
            var transitionToState = GetTransitionToState(issueKey, issueTargetStatus);
            // Throws when none of the issue's available transitions leads to the target status
            // name.
            if (issueTargetStatus == null || transitionToState == null)
            {
                throw new ArgumentException("No transition to status \"" + issueTargetStatus + "\" for JIRA issue " + issueKey + " found");
            }

            // now perform the transition and also update other fields beyond transition

            IssueUpdateData issueDataNotUpdatedBeyondTransition;
            JToken issueStatusResolution = null;
            // A resolution is sent only when Resolution is mapped and this history entry carries a
            // non-empty resolved reason.
            if (FieldMapper.IsJiraFieldMapped(SynchronizationService.SyncProfile.FieldMappings, "###TFS4JIRA###.JIRA.Resolution") && workItemStateAndResolution.Item2 != null)
            {
                issueStatusResolution = FieldMapper.GetJiraFieldValue(SynchronizationService.SyncProfile, collection, SynchronizationService.SyncProfile.FieldMappings, jiraFieldsMeta, "###TFS4JIRA###.JIRA.Resolution", workItemStateAndResolution.Item2, null);
            }
            object post = GetTransitionIssuePostData(issueUpdateData, issueStatusResolution, transitionToState, out issueDataNotUpdatedBeyondTransition);

            // For Closed, fields the transition screen does not accept are written by UpdateIssue
            // before the transition, while the issue is still in its previous status. For every
            // other status they are written after it.
            if ("Closed".Equals(issueTargetStatus))
            {
                if (issueDataNotUpdatedBeyondTransition != null)
                {
                    // we need to set made use of "Default Screen" for final update operation
                    Log.Debug("Need to update some fields in JIRA issue beyond transition. Using Default Screen for this purpose.");
                    JiraService.UpdateIssue(SynchronizationService.SyncProfile.JiraUrl, SynchronizationService.SyncProfile.JiraUser, SynchronizationService.SyncProfile.JiraPassword, issueKey, issueDataNotUpdatedBeyondTransition);
                }
                TransitionIssue(issueKey, post);
            }
            else
            {
                TransitionIssue(issueKey, post);
                if (issueDataNotUpdatedBeyondTransition != null)
                {
                    // we need to set made use of "Default Screen" for final update operation
                    Log.Debug("Need to update some fields in JIRA issue beyond transition. Using Default Screen for this purpose.");
                    JiraService.UpdateIssue(SynchronizationService.SyncProfile.JiraUrl, SynchronizationService.SyncProfile.JiraUser, SynchronizationService.SyncProfile.JiraPassword, issueKey, issueDataNotUpdatedBeyondTransition);
                }
            }
            // with "update issue" we'll update all other fields in JIRA issue

            return issueDataNotUpdatedBeyondTransition != null;
        }

        /// <summary>
        /// find the last status in the work item history which matches with the current JIRA issue status
        /// will also match unset values on both sides, e.g work item has no State and JIRA issue has no Status and will return index for latest occurrence of "no value"
        /// <returns>index in workItemStatusHistory or -1 if no match found</returns>
        /// </summary>
        private int FindLastMatchingStatus(TfsTeamProjectCollection collection, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, JToken issue, List<Tuple<string, string>> workItemStatusHistory)
        {
            // Returns -1 when no entry matches. When the mapping yields no status and the issue's
            // status name is null, string.Equals(null, null) counts as a match.
            return workItemStatusHistory.FindLastIndex(
                s => {
                    var issueStatus = issue["fields"]["status"];
                    var matchingJiraStatus = FieldMapper.GetJiraFieldValue(SynchronizationService.SyncProfile, collection, SynchronizationService.SyncProfile.FieldMappings, jiraFieldsMeta, "###TFS4JIRA###.JIRA.Status", s.Item1, issueStatus);
                    return string.Equals(issueStatus["name"].Value<string>(), matchingJiraStatus?["name"].Value<string>());
                }
            );
        }

        /// <summary>
        /// finds the JSON object of the transition target state, given the target state name as a string
        /// if none of the issue's available transitions targets that state, the null is returned
        /// </summary>
        private JToken GetTransitionToState(string issueKey, string issueStatus)
        {
            // The ticks parameter makes every request URL distinct, so a cached transition list is
            // not reused. The match on the target name is exact and case-sensitive. It returns the
            // first matching transition, or null when none matches.
            return JsonService.GetJson(SynchronizationService.SyncProfile.JiraUrl + "/rest/api/latest/issue/" + issueKey + "/transitions?expand=transitions.fields&_=" + DateTime.Now.Ticks, SynchronizationService.SyncProfile.JiraUser, SynchronizationService.SyncProfile.JiraPassword)["transitions"].FirstOrDefault(t => t["to"]["name"].Value<string>().Equals(issueStatus));
        }

        private static object GetTransitionIssuePostData(IssueUpdateData issueData, JToken resolution, JToken transition, out IssueUpdateData dataToUpdateBeyondTransition)
        {
            dataToUpdateBeyondTransition = null;
            var transitionIdentifier = transition["id"].Value<string>();

            // With neither field data nor a resolution, only the transition id is posted.
            if (issueData == null && resolution == null)
            {
                return new
                {
                    transition = new
                    {
                        id = transitionIdentifier
                    }
                };
            }

            // The resolution is written into the caller's issueData, and a null value is stored as
            // well. The same issueData is reused for every history step, so each step overwrites
            // the previous step's resolution.
            var resolutionFieldName = FieldMapper.ToJiraRealFieldName("###TFS4JIRA###.JIRA.Resolution");
            if (issueData == null)
            {
                issueData = new IssueUpdateData(new IssueUpdateFields { { resolutionFieldName, resolution } });
            } else
            {
                issueData.fields[resolutionFieldName] = resolution;
            }

            var fieldsForTransition = GetValidFieldsForTransition(transition, issueData.fields, out dataToUpdateBeyondTransition);
            // Null means the transition screen accepted none of the fields, so only the transition
            // id is posted.
            if (fieldsForTransition != null)
            {
                return new
                {
                    transition = new
                    {
                        id = transitionIdentifier
                    },
                    fields = fieldsForTransition
                };
            }

            return new
            {
                transition = new
                {
                    id = transitionIdentifier
                }
            };
        }

        private static IssueUpdateFields GetValidFieldsForTransition(JToken transition, IssueUpdateFields fields, out IssueUpdateData rejected)
        {
            var transitionFields = new IssueUpdateFields();
            var rejectedFields = new IssueUpdateData();
            foreach (var field in fields)
            {
                if (field.Key == null)
                {
                    continue;
                }
                // A null resolution is dropped only when the key is exactly "resolution".
                if ("resolution".Equals(field.Key) && field.Value == null)
                {
                    // don't allow resolution to be cleared
                    continue;
                }

                // The transitions request expands transition fields, so a missing key means the
                // transition screen cannot take that field. Sprint values always go to the
                // rejected set and are sent through the separate update call.
                if (transition["fields"][field.Key] == null || field.Value is JiraSprintsService.JiraSprintFieldValue)      // skip fields that are not valid for the transition, except Sprint fields, which need a special case to prevent failures..
                {
                    rejectedFields.fields[field.Key] = field.Value;
                }
                else
                {
                    transitionFields[field.Key] = field.Value;
                }
            }
            // Each result is null rather than empty, so callers test for null to decide whether a
            // post or update is needed.
            rejected = rejectedFields.fields.Count > 0 ? rejectedFields : null;
            return transitionFields.Count > 0 ? transitionFields : null;
        }

        private void TransitionIssue(string issueKey, object post)
        {
            // The post must answer 204 No Content.
            JsonService.PostJson(SynchronizationService.SyncProfile.JiraUrl + "/rest/api/latest/issue/" + issueKey + "/transitions", SynchronizationService.SyncProfile.JiraUser, SynchronizationService.SyncProfile.JiraPassword, post, System.Net.HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Extracts state transition data from TFS work item history
        /// </summary>
        /// <param name="workItem">TFS work item for which transition history is to be extracted</param>
        /// <returns>List of tuple state transitions</returns>
        static private List<Tuple<string, string>> GetWorkItemStateHistory(WorkItem workItem)
        {
            var itemStates = new List<Tuple<string, string>>();
            foreach (Revision revision in workItem.Revisions)
            {
                // System.State may be null. An empty ResolvedReason is normalised to null so it
                // does not count as a resolution.
                var itemState = revision.Fields["System.State"].Value;
                var itemResolution = revision.Fields.Contains("Microsoft.VSTS.Common.ResolvedReason") &&
                                     revision.Fields["Microsoft.VSTS.Common.ResolvedReason"].Value != null
                    ? string.IsNullOrEmpty(revision.Fields["Microsoft.VSTS.Common.ResolvedReason"].Value.ToString())
                        ? null
                        : revision.Fields["Microsoft.VSTS.Common.ResolvedReason"].Value
                    : null;
                itemStates.Add(Tuple.Create(itemState?.ToString(), itemResolution?.ToString()));
            }
            // return only entries where there is a change from the previous item ("prev")
            string prev = null;
            var deduplicatedItemStates = new List<Tuple<string, string>>();
            // The Where predicate is evaluated lazily, so it sees prev as updated by the loop
            // body; it keeps an entry only when its state differs from the last kept one. For
            // example New, New, Active, Active, Resolved becomes New, Active, Resolved. The
            // resolution kept is the one from the first revision of each run. A null state sets
            // prev to null, so the entry after it is always kept.
            foreach (var s in itemStates.Where(s => prev == null || !string.Equals(prev, s.Item1)))
            {
                prev = s.Item1;
                deduplicatedItemStates.Add(s);
            }
            return deduplicatedItemStates;
        }

        /// <summary>
        /// Checks if JIRA issue is in a state which is mapped as a target state for work item state
        /// </summary>
        /// <param name="workItem">TFS work item holding the target state</param>
        /// <param name="currentIssueStatus">JIRA issue state name</param>
        /// <param name="desiredTargetIssueStatus">Out parameter for issue status that includes workItem state and resolution</param>
        /// <param name="currentJiraStatusJToken">current JIRA status object</param>
        /// <returns><code>True</code>if JIRA issue is in the actual state for the given work item, <code>False</code> otherwise</returns>
        private bool IsIssueInDesiredTargetStatus(TfsTeamProjectCollection collection, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, WorkItem workItem, string currentIssueStatus, out string desiredTargetIssueStatus, JToken currentJiraStatusJToken)
        {
            var desiredJiraState = FieldMapper.GetJiraFieldValue(SynchronizationService.SyncProfile, collection, SynchronizationService.SyncProfile.FieldMappings, jiraFieldsMeta, "###TFS4JIRA###.JIRA.Status", workItem.State, currentJiraStatusJToken);
            // The mapping of the work item's current state must yield a status with a name, or
            // this line throws. The comparison is exact against the status tracked by the caller.
            desiredTargetIssueStatus = desiredJiraState["name"].Value<string>();
            return desiredTargetIssueStatus.Equals(currentIssueStatus);
        }
    }
}
