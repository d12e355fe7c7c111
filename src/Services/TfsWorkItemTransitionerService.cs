using log4net;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;
using synchronizer.Mapping;
using System;
using System.Collections.Generic;
using System.Linq;

namespace synchronizer.Services
{


    /// <summary>
    /// Handles transition if needed of TFS Work Item to the state of JIRA issue.
    /// The first approach is "classic", following the order of statuses that the issue went through,
    /// if it's possible. It means, for example, that TFS work item will not be able to go from "New" to "Closed" directly.
    /// If "classic" approach for some reason fails, it forcefully sets work item status to one resulted from current data, without transitions check
    /// </summary>
    /// <example>
    ///     <para>For example, when using the "classic" approach, if work item has current state "Active" and JIRA issue status is "Closed",
    ///     we will have to transition: "Active" => "Resolved" (if such mapping exists) => "Closed".
    ///     If JIRA issue status is "Closed" and work item state is "New", then work item state will "Closed" after sync
    ///     (although, if we assume, that this is initial sync, then the very probably the work item had never been in "New" state before,
    ///     and might have never seen the issues status "Open")
    ///     </para>
    /// </example>
    public class TfsWorkItemTransitionerService : ITfsWorkItemTransitionerService, IConfigured
    {
      
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsWorkItemTransitionerService));

        public ISynchronizationService SynchronizationService { get; set; }

        public ITfsService TfsService { get; set; }

        #region IConfigured

        public void configured() { }

        #endregion IConfigured

        public void TransitionWorkItemIfNeeded(TfsTeamProjectCollection collection,
            Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IEnumerable<string> tfsMappedFields,
            WorkItem workItem, JToken issue)
        {
            if (NeedTransition(collection, jiraFieldsMeta, workItem, issue))
            {
                TransitionWorkItem(collection, jiraFieldsMeta, tfsMappedFields, workItem, issue);
            }
        }

        /// <summary>
        /// Looks only at "System.State", and only when it is mapped and present on the work item;
        /// otherwise it returns false. The boxed values are compared with Equals, so a transition
        /// is needed when either the type or the value differs.
        /// </summary>
        private bool NeedTransition(TfsTeamProjectCollection collection,
            Dictionary<string, JiraFieldMeta> jiraFieldsMeta, WorkItem workItem, JToken issue)
        {
            IEnumerable<string> tfsMappedFields = FieldMapper.GetTfsFieldsMapped(SynchronizationService.SyncProfile.FieldMappings, false);
            foreach (string fieldName in tfsMappedFields)
            {
                if ("System.State".Equals(fieldName) && workItem.Fields.Contains(fieldName))
                {
                    object currentWorkItemState = workItem.Fields[fieldName].Value;
                    object desiredWorkItemState = FieldMapper.GetTfsFieldValueFromIssue(
                        SynchronizationService.SyncProfile, collection, SynchronizationService.SyncProfile.FieldMappings,
                        jiraFieldsMeta, fieldName, issue, currentWorkItemState);
                    return (!currentWorkItemState.Equals(desiredWorkItemState));
                }
            }
            return false;
        }

        private void TransitionWorkItem(TfsTeamProjectCollection collection,
            Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IEnumerable<string> tfsMappedFields,
            WorkItem workItem, JToken issue)
        {
            // Any exception from history following, including a failed save partway through, falls
            // back to forcing. Steps already saved stay saved, so forcing starts from whatever
            // state was reached. Only the forcing failure is rethrown, wrapped. The history
            // failure is only logged.
            try
            {
                TransitionWorkItemByFollowingIssueHistory(
                    collection, jiraFieldsMeta, tfsMappedFields, workItem, issue);
            }
            catch (Exception historyException)
            {
                Log.Debug(string.Format("Failed to transition TFS work item #{0} from JIRA issue {1} using history following method: {2}",
                    workItem.Id, issue["key"], historyException.Message));
                try
                {
                    TransitionWorkItemByForcefullySettingState(
                        collection, jiraFieldsMeta, tfsMappedFields, workItem, issue);
                }
                catch (Exception forceException)
                {
                    Log.Debug(string.Format(
                        "Failed to transition TFS work item #{0} from JIRA issue {1} by forcefully setting state: {2}",
                        workItem.Id, issue["key"], forceException.Message));
                    throw new Exception(string.Format("Could not transition work item #{0} with data from JIRA issue {1}",
                        workItem.Id, issue["key"]), forceException);
                }
            }
        }

        /// <summary>
        /// Either returns true or throws. A throw makes TransitionWorkItem fall back to forcing the
        /// state.
        /// </summary>
        private bool TransitionWorkItemByFollowingIssueHistory(TfsTeamProjectCollection collection,
            Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IEnumerable<string> tfsMappedFields,
            WorkItem workItem, JToken issue)
        {
            Log.Debug(string.Format("Trying to transition TFS work item #{0} from JIRA issue {1} in status {2} using issue history following",
                workItem.Id, issue["key"], issue["fields"]["status"]["name"]));

            // get all issue statuses from the beginning
            // also get resolutions from the issue
            List<Tuple<string, string>> resolutions;
            // issueStatuses and resolutions are index-aligned: resolutions[i] belongs to status
            // change i and may be null.
            List<Tuple<string, string>> issueStatuses = GetIssueStatusesFromHistory(issue, out resolutions);

            // no history to follow if issue only has creation data and has not changed its status to date
            // or if first status of the issue (creation) still can not be mapped
            if (!issueStatuses.Any())
            {
                throw new Exception(String.Format(
                    "JIRA issue #{0} is in its first status -- no status history to follow for TFS work item #{1}",
                    issue["key"].Value<string>(), workItem.Id));
            }

            // First we need to find out whether something in issue status history matches current work item state
            // this way we will know from which state in the history start following the states
            // the trick is, that "live" issue data might
            // have lost "history" - for example, issue status could be changed from A to B and back from B to A (ABA),
            // so the value "B" in history would be useless for us
            int issueStatusHistoryIndex =
                FindLastMatchingStatus(issueStatuses, SynchronizationService.SyncProfile, collection,
                    SynchronizationService.SyncProfile.FieldMappings, jiraFieldsMeta,
                    "###TFS4JIRA###.JIRA.Status", workItem.Fields["System.State"].Value);

            // Having no matches either means, that initial state wasn't mapped correctly, or it was not first status in history list
            // In both cases, throw an error
            if (issueStatusHistoryIndex < 0)
            {
                // FindLastMatchingStatus returned -1: no "from" status in the history maps to the
                // work item's current state.
                throw new Exception(String.Format(
                    "no status in history of JIRA issue matches current state ({0}) in TFS work item; the issue never had a status that is mappable to current state of the work item, so no transition is possible",
                    workItem.Fields["System.State"].Value));
            }


            // now we change work item state to some match for every issue status from history
            // that is: TFS states are changed one at a time in the correct order, the order
            // statuses in JIRA issue were appearing

            // start following statuses from found issue status history item
            for (int i = issueStatusHistoryIndex; i < issueStatuses.Count; i++)
            {
                // The match used Item1, the "from" status. Here Item2, the "to" status, is applied
                // from the matched change onward. For example, with history Open→In Progress, In
                // Progress→Resolved, Resolved→Closed and a state that maps to In Progress, index 1
                // is found, and the mapped Resolved and then Closed are applied.
                string issueStatus = issueStatuses[i].Item2;

                // need to construct full issue status JToken, that contains name field only
                // so TFS->JIRA mapping, which expects only JSON objects will be able to translate it
                // to simple string
                var issueStatusJToken = new JObject();
                issueStatusJToken["name"] = issueStatus;

                // map next issue status to TFS target state
                // according to JIRA -> TFS mappings
                object nextWorkItemTargetState = FieldMapper.GetTfsFieldValue(
                    SynchronizationService.SyncProfile, collection, SynchronizationService.SyncProfile.FieldMappings,
                    jiraFieldsMeta, "System.State", issueStatusJToken, workItem.Fields["System.State"].Value);

                // prepare work item to update state as JIRA issue did
                // and save the work item
                TfsService.GetWorkItemUpdateData(collection, jiraFieldsMeta, tfsMappedFields, workItem, issue);
                // State is assigned after GetWorkItemUpdateData, so it overrides any State value
                // that call may have set.
                workItem.Fields["System.State"].Value = nextWorkItemTargetState;

                // Reason is touched only when this status change carried a resolution change in
                // the same history entry.
                if (resolutions[i] != null)
                {
                    SetReason(collection, jiraFieldsMeta, workItem, resolutions[i].Item2);
                }

                Log.Debug(String.Format("Transitioning work item #{0} to state {1}",
                    workItem.Id, nextWorkItemTargetState));
                // Each intermediate state is a separate save, so TFS validates every step rather
                // than a direct jump.
                TfsService.ValidateAndSaveWorkItem(workItem);
            }

            object desiredWorkItemState;
            // History following can end on a state other than the one mapped from the issue's
            // current status. In that case it fails, which triggers forcing.
            if (!IsWorkItemInDesiredTargetState(collection, jiraFieldsMeta, issue, workItem, out desiredWorkItemState))
            {
                throw new Exception(String.Format(
                    "resulting TFS work item state ({0}) differs from desired target value ({1})",
                    workItem.Fields["System.State"].Value, desiredWorkItemState));
            }
            Log.Info(String.Format("Transitioned TFS work item #{0} with data from JIRA issue {1}", workItem.Id, issue["key"]));
            return true;
        }

        /// <summary>
        /// Returns the last index whose "from" status equals the JIRA status mapped from the work
        /// item's current value, or -1 when none does. Taking the last match skips loops. For
        /// example, with A→B, B→A, A→C and a state that maps to A, the index is 2 and only C is
        /// applied.
        /// </summary>
        private int FindLastMatchingStatus(List<Tuple<string, string>> issueStatuses,
            SyncProfile syncProfile, TfsTeamProjectCollection teamProjectCollection,
            List<FieldMapping> fieldMappings, Dictionary<string, JiraFieldMeta> fieldsMeta,
            string fieldName, object currentWorkitemValue)
        {
            return issueStatuses.FindLastIndex(s =>
            {
                string issueStatusFromHistory = s.Item1;

                // check if issue status as fetched from issue changelog matches previously mapped value from TFS
                // if yes, it means that this is the beginning, where history should be followed
                JToken jTokenFieldValue = FieldMapper.GetJiraFieldValue(
                    syncProfile, teamProjectCollection, fieldMappings, fieldsMeta, fieldName,
                    currentWorkitemValue, issueStatusFromHistory);
                // A null mapping result never matches a non-null history status.
                return string.Equals(issueStatusFromHistory, jTokenFieldValue?["name"].Value<string>());
            });
        }


        /// <summary>
        /// Jumps straight to the state mapped from the issue's current status in one save, with no
        /// intermediate steps. Reason is taken from the issue's current resolution.
        /// </summary>
        private void TransitionWorkItemByForcefullySettingState(TfsTeamProjectCollection collection,
            Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IEnumerable<string> tfsMappedFields,
            WorkItem workItem, JToken issue)
        {
            Log.Debug(String.Format("Trying to transition work item #{0} from JIRA issue {1} in status {2} by forcefully setting state",
                workItem.Id, issue["key"], issue["fields"]["status"]["name"]));

            // Get desired target value of work item state, according to current description of the issue in JIRA
            object desiredWorkItemState = GetWorkItemTargetState(collection, jiraFieldsMeta, issue,
                workItem.Fields["System.State"].Value);

            TfsService.GetWorkItemUpdateData(collection, jiraFieldsMeta, tfsMappedFields, workItem, issue);
            workItem.Fields["System.State"].Value = desiredWorkItemState;

            // also set the work item reason field value, if it should be mapped from JIRA
            if (issue["fields"]["resolution"].HasValues)
            {
                SetReason(collection, jiraFieldsMeta, workItem,
                    issue["fields"]["resolution"]["name"].Value<string>());
            }


            Log.Debug(String.Format("Transitioning work item #{0} to state {1}",
                workItem.Id, desiredWorkItemState));
            TfsService.ValidateAndSaveWorkItem(workItem);

            object finalTargetTfsValue;
            if (!IsWorkItemInDesiredTargetState(collection, jiraFieldsMeta, issue, workItem, out finalTargetTfsValue))
            {
                throw new Exception(String.Format(
                    "resulting TFS work item state ({0}) differs from desired target value ({1})",
                    workItem.Fields["System.State"].Value, finalTargetTfsValue));
            }
            Log.Info(string.Format("Transitioned TFS work item #{0} with data from JIRA issue {1}", workItem.Id, issue["key"]));
        }

        /// <summary>
        /// The value is mapped through the ResolvedReason mapping but written to the core Reason
        /// field. Nothing changes unless such a mapping exists and the mapped value is among
        /// Reason's allowed values.
        /// </summary>
        private void SetReason(TfsTeamProjectCollection collection, Dictionary<string, JiraFieldMeta> jiraFieldsMeta,
            WorkItem workItem, string resolution)
        {
            var resolutionJToken = new JObject();
            resolutionJToken["name"] = resolution;
            bool mappedReason = SynchronizationService.SyncProfile.FieldMappings.Where(
                m => "Microsoft.VSTS.Common.ResolvedReason".Equals(m.TfsField)).FirstOrDefault() != null;
            object reasonValue = mappedReason ? FieldMapper.GetTfsFieldValue(
                SynchronizationService.SyncProfile, collection, SynchronizationService.SyncProfile.FieldMappings,
                jiraFieldsMeta, "Microsoft.VSTS.Common.ResolvedReason", resolutionJToken, null) : null;
            if (mappedReason && workItem.Fields[CoreField.Reason].AllowedValues.Contains((string)reasonValue))
            {
                Log.Debug(String.Format("Setting TFS work item #{0} reason field value ({1}) to {2}",
                    workItem.Id, CoreField.Reason, reasonValue));
                workItem.Fields[CoreField.Reason].Value = reasonValue;
            }
        }

        private object GetWorkItemTargetState(TfsTeamProjectCollection collection,
            Dictionary<string, JiraFieldMeta> jiraFieldsMeta, JToken issue, object currentTfsValue)
        {
            return FieldMapper.GetTfsFieldValue(SynchronizationService.SyncProfile, collection, SynchronizationService.SyncProfile.FieldMappings,
                jiraFieldsMeta, "System.State", issue["fields"]["status"], currentTfsValue);
        }

        /// <summary>
        /// Checks whether current result value of work item State field is the same as desired target value
        /// </summary>
        private bool IsWorkItemInDesiredTargetState(TfsTeamProjectCollection collection,
            Dictionary<string, JiraFieldMeta> jiraFieldsMeta, JToken issue, WorkItem workItem, out object desiredWorkItemState)
        {
            desiredWorkItemState = GetWorkItemTargetState(collection, jiraFieldsMeta,
                issue, workItem.Fields["System.State"].Value);
            // Equals on the boxed values means both the type and the value must match.
            return (desiredWorkItemState.Equals(workItem.Fields["System.State"].Value));
        }

        /// <summary>
        /// Gets the time ordered list of issue status changes from the issue history.
        /// Resolution is part of the status change. If this doesn't exist it's null.
        /// </summary>
        /// <param name="issue"></param>
        /// <param name="resolutions"></param>
        /// <returns></returns>
        private static List<Tuple<string, string>> GetIssueStatusesFromHistory(JToken issue, out List<Tuple<string, string>> resolutions)
        {
            // Needs the issue fetched with its changelog. If one history entry has several status
            // items, the last wins. A resolution change is recorded only when its entry also
            // changes status; otherwise it is dropped.
            IEnumerable<JToken> histories = issue["changelog"]["histories"];
            List<Tuple<string, string>> issueStatusHistory = new List<Tuple<string, string>>(); // status change tuple with previous and new values
            resolutions = new List<Tuple<string, string>>();  //The resolution associated with the status change.

            foreach (JToken history in histories)
            {
                Tuple<string, string> statusHistoryItem = null;
                Tuple<string, string> resolutionHistoryItem = null;
                IEnumerable<JToken> historyItems = history["items"];
                foreach (JToken historyItem in historyItems)
                {
                    if ("status".Equals(historyItem["field"].Value<string>()))
                    {
                        statusHistoryItem = Tuple.Create(historyItem["fromString"].Value<string>(), historyItem["toString"].Value<string>());
                    }
                    if ("resolution".Equals(historyItem["field"].Value<string>()))
                    {
                        resolutionHistoryItem = Tuple.Create(historyItem["fromString"].Value<string>(), historyItem["toString"].Value<string>());
                    }
                }

                if(statusHistoryItem != null)
                {
                    issueStatusHistory.Add(statusHistoryItem);
                    // Added even when null, so resolutions stays the same length as
                    // issueStatusHistory.
                    resolutions.Add(resolutionHistoryItem);
                }
            }

            return issueStatusHistory;
        }
    }
}
