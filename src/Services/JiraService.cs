/*
 * Talks to the Jira REST API for the synchronizer. It pages through issues changed in a time
 * window; creates, updates, unlinks and deletes issues from TFS work items; and posts worklogs,
 * comments and attachments. It also keeps per-issue comment-ID pairs in an issue property. Most
 * instance methods read the URL and credentials from SynchronizationService.SyncProfile, so that
 * profile must be set before they run; the static overloads take connection details explicitly.
 * Field metadata is built from createmeta plus status, resolution, issue type and assignable-user
 * lookups, cached per profile for five minutes under one shared lock, and handed out as copies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using NodaTime;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;
using synchronizer.Helpers;
using synchronizer.Mapping;
using synchronizer.Models;
using synchronizer.Utils;
using System.Web;
using synchronizer.Services.Analytics;
using Unity;

namespace synchronizer.Services
{
    /// <summary>
    /// Collaborators are plain settable properties and must be assigned before use; the members
    /// below dereference them without null checks.
    /// </summary>
    public class JiraService : IJiraService, IConfigured
    {
        /// <summary>
        /// Path prefix appended to a profile's base URL by most requests here; a few build the same
        /// prefix inline as a literal string.
        /// </summary>
        public const string Api = "/rest/api/latest/";
        /// <summary>
        /// Per-profile cache of the full field metadata map, keyed by SyncProfile.Guid. An entry
        /// older than the age limit is rebuilt on the next read. This dictionary is also the lock
        /// object for both caches.
        /// </summary>
        private readonly Dictionary<Guid, CachedObject<Dictionary<string, JiraFieldMeta>>> _fieldsMetadataCache = new Dictionary<Guid, CachedObject<Dictionary<string, JiraFieldMeta>>>();
        /// <summary>
        /// Per-profile cache of the assignable-user metadata. It is guarded by the lock on
        /// _fieldsMetadataCache rather than its own, and ClearFieldsMetadataCache empties it
        /// together with the field cache.
        /// </summary>
        private readonly Dictionary<Guid, CachedObject<JiraFieldMeta>> _jiraUserFieldMetadataCache = new Dictionary<Guid, CachedObject<JiraFieldMeta>>();

        /// <summary>
        /// Issue property key under which the comment ID pairs are stored on each issue, read and
        /// written through the issue properties endpoint.
        /// </summary>
        private const string CommentsProperty = "com.evleno.tfs4jira.commentpairs";

        /// <summary>
        /// Shared age limit for both caches, compared with '&gt;', so an entry exactly 300 seconds
        /// old is still served.
        /// </summary>
        private const int MAX_FIELDSMETADATA_CACHE_AGE_IN_SECONDS = 300; // 5 minutes

        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof (JiraService));

        public IJiraIssueTransitionerService JiraIssueTransitionerService { get; set; }
        public ITfsService TfsService { get; set; }
        public ISyncProfileService ProfileService { get; set; }
        public ISynchronizationService SynchronizationService { get; set; }
        public ISubtaskSynchronizationService SubtasksSynchronizer { get; set; }
        public IInitialSyncLogService InitialSyncLogService { get; set; }
        public JiraSprintsService JiraSprintsService { get; set; }

        /// <summary>
        /// Only this property carries the Unity Dependency attribute; CreateIssue and UpdateIssue
        /// raise its events after all their steps succeed.
        /// </summary>
        [Dependency]
        public IRealtimeSynchronizationAnalyticsService RealtimeSynchronizationAnalyticsService { get; set; }

        /// <summary>
        /// Empty body: nothing runs when this IConfigured hook is called.
        /// </summary>
        public void configured()
        {
        }

        /// <summary>
        /// Collects only the keys of all matching issues. Pages of 10 are requested, with startAt
        /// advanced by 10 each round, until the collected count reaches the total reported by the
        /// latest page. For example, total 23 gives requests at 0, 10 and 20, collecting 10, 20 and
        /// then 23 keys. The stop condition depends on every page returning results while total
        /// exceeds what has been collected.
        /// </summary>
        public IEnumerable<string> GetAllIssuesToSyncKeys(DateTime newerThan, DateTime olderThan)
        {
            var issueKeys = new List<string>();
            const int maxResults = 10;

            int startAt = 0;
            int total;
            do
            {
                // total is overwritten by each page, so a change in the match count between
                // requests moves the stop condition.
                issueKeys.AddRange(GetIssuesToSync(newerThan, olderThan, startAt, maxResults, out total).Select(issue => issue["key"].Value<string>()));
                startAt += maxResults;
            } while (total > issueKeys.Count);

            Log.Debug("Found " + issueKeys.Count + " issue(s) to sync");
            return issueKeys;
        }

        /// <summary>
        /// DateTime.MaxValue is the sentinel that GetIssuesToSync and PrepareJql treat as no upper
        /// bound, so this overload queries everything updated since newerThan.
        /// </summary>
        public IEnumerable<JToken> GetAllIssuesToSync(DateTime newerThan)
        {
            return GetAllIssuesToSync(newerThan, DateTime.MaxValue);
        }

        /// <summary>
        /// Same paging loop as GetAllIssuesToSyncKeys, but it keeps the whole issue tokens instead
        /// of just their keys.
        /// </summary>
        public IEnumerable<JToken> GetAllIssuesToSync(DateTime newerThan, DateTime olderThan)
        {
            var issues = new List<JToken>();
            const int maxResults = 10;

            int startAt = 0;
            int total;
            do
            {
                issues.AddRange(GetIssuesToSync(newerThan, olderThan, startAt, maxResults, out total));
                startAt += maxResults;
            } while (total > issues.Count);

            Log.Debug("Found " + issues.Count + " issue(s) to sync");
            return issues;
        }

        /// <summary>
        /// Fetches one page of search results. Both cutoffs are shifted into the server's clock
        /// through AdjustCutoffTime. MaxValue is passed through untouched so that PrepareJql still
        /// recognises it and leaves out the upper bound. The out total is the match count of the
        /// whole query, not of this page.
        /// </summary>
        public List<JToken> GetIssuesToSync(DateTime newerThan, DateTime olderThan, int startAt, int maxResults, out int total)
        {
            var result = new List<JToken>();

            var queryResult = Query(startAt, maxResults, AdjustCutoffTime(newerThan),
                olderThan != DateTime.MaxValue ? AdjustCutoffTime(olderThan) : DateTime.MaxValue);

            total = int.Parse(queryResult["total"].ToString());

            var issues = queryResult["issues"].Select(issue => issue.Value<JToken>());
            result.AddRange(issues);

            return result;
        }

        /// <summary>
        /// Reads the linked work item ID from the profile's link custom field. Returns null when
        /// the field is missing from the issue JSON, empty, or not an integer; only the non-integer
        /// case is logged as a warning. A valid value is returned as the original text rather than
        /// as a number, for example '42' comes back as '42'.
        /// </summary>
        public string GetTfsWorkItemIdFromIssue(JToken issue, SyncProfile syncProfile)
        {
            var workItemIdToken = issue["fields"][syncProfile.JiraTfsCustomFieldId];
            string workItemIdText = null;
            if (workItemIdToken == null)
            {
                Log.Debug("Custom field " + syncProfile.JiraTfsCustomFieldId + " not found in JIRA in issue " + issue["key"].Value<string>());
            }
            else
            {
                workItemIdText = workItemIdToken.Value<string>();
                // An empty or null value means the issue is not linked, and it is reported
                // silently without a warning.
                if (string.IsNullOrEmpty(workItemIdText)) return null;;
                int workItemId;
                if (!int.TryParse(workItemIdText, out workItemId))
                {
                    Log.Warn("Custom field " + syncProfile.JiraTfsCustomFieldId + " in issue " + issue["key"].Value<string>() + " contains invalid (non-number) value: \"" + workItemIdText + "\"");
                    return null;
                }
            }

            // The token is non-null here only when its text parsed as an integer, so any non-null
            // result is a validated ID string.
            return workItemIdToken == null ? null : workItemIdText;
        }

        public JToken GetServerInfo(SyncProfile profile)
        {
            // The _ query parameter carries the current tick count, which makes every URL unique
            // and defeats HTTP caching between identical requests; most requests in this class use
            // the same pattern.
            string url = profile.JiraUrl + Api + "serverInfo?_=" + DateTime.Now.Ticks;
            return JsonService.GetJson(url, profile.JiraUser, profile.JiraPassword);
        }

        /// <summary>
        /// Uses the active profile. expand asks for HTML-rendered field values and the change
        /// history in the same response.
        /// </summary>
        public JToken GetIssue(string issueKey)
        {
            var profile = SynchronizationService.SyncProfile;

            string url = profile.JiraUrl + Api + "issue/" + issueKey +
                         "?expand=renderedFields,changelog&_=" + DateTime.Now.Ticks;

            return JsonService.GetJson(url, profile.JiraUser, profile.JiraPassword);
        }

        /// <summary>
        /// Same request as GetIssue, but for an explicitly given profile instead of the active one;
        /// it is virtual, so subclasses can replace the lookup.
        /// </summary>
        public virtual JToken GetIssueForProfile(string issueKey, SyncProfile profile)
        {
            string url = profile.JiraUrl + Api + "issue/" + issueKey +
                         "?expand=renderedFields,changelog&_=" + DateTime.Now.Ticks;
            return JsonService.GetJson(url, profile.JiraUser, profile.JiraPassword);
        }

        /// <summary>
        /// Creates an issue from a work item in a fixed order. It builds the field data, holds the
        /// sprint value aside, posts the issue, then moves it into the sprint once the key exists.
        /// After that it logs the TFS time as a worklog, copies attachments when asked, and seeds
        /// an empty comment mapping. Creation, worklog, attachment and mapping failures are
        /// rethrown wrapped with the work item details; a failed sprint move is only logged.
        /// createdSubs comes from GetIssueCreateData, which may create a parent issue on the way.
        /// </summary>
        public JContainer CreateIssue(WorkItem workItem, bool noSubtaskSync, bool syncAttachments, out List<Tuple<string, int>> createdSubs)
        {
            // An out parameter must be assigned on every path, including the one where
            // GetIssueCreateData throws before setting it.
            createdSubs = null;

            var timeSpent = 0.0;
            string localKey;
            JContainer createdIssue;

            try
            {
                var url = SynchronizationService.SyncProfile.JiraUrl + "/rest/api/latest/issue?_=" + DateTime.Now.Ticks;

                var data = GetIssueCreateData(workItem, noSubtaskSync, out createdSubs, out timeSpent);

                // The sprint value is removed from the create payload and applied afterwards
                // through TryAddIssueToSprint, which needs the new issue's key.
                var sprintField = data.GetSprintField();
                data.RemoveSprintField();
                logDebugInfoOfDataForNewIssue(data);
                // 201 Created is passed to PostJson as the expected status for a successful
                // create.
                createdIssue = JsonService.PostJson(url, SynchronizationService.SyncProfile.JiraUser, SynchronizationService.SyncProfile.JiraPassword, data, HttpStatusCode.Created);

                localKey = createdIssue["key"].Value<string>();

                Log.Info("Created JIRA issue " + localKey + " from work item #" + workItem.Id + " of " + workItem.Type.Name + " type which is in " + workItem.State + @" state");

                TryAddIssueToSprint(sprintField, localKey);
            }
            catch (Exception ex)
            {
                throw new Exception("Error creating JIRA issue" + " from work item #" + workItem.Id + " of " +
                                    workItem.Type.Name + " type which is in " + workItem.State + @" state", ex);
            }

            // Runs outside the try block above, so a worklog failure carries
            // MaybeUpdateIssueLoggedTime's own message. false posts with adjustEstimate=leave, so
            // the estimates just set on the new issue are not reduced by the logged time.
            MaybeUpdateIssueLoggedTime(timeSpent, localKey, workItem.Id, false);

            if (syncAttachments)
            {
                try
                {
                    if (SyncAttachments(TfsService, createdIssue, workItem) > 0)
                    {
                        Log.Info("Synchronized JIRA issue " + localKey + " attachments with data from TFS work item #" + workItem.Id);
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Error synchronizing JIRA issue " + localKey + " attachments with data from TFS work item #" + workItem.Id + " of " +
                                    workItem.Type.Name + " type which is in " + workItem.State + @" state", ex);
                }
            }

            try
            {
                // Whenever comment sync has a known direction, an empty mapping is stored right
                // away. GetCommentMappingFor then finds an existing property instead of going
                // through its not-found path.
                if (SynchronizationService.SyncProfile.CommentSyncDirection != (int)SynchronizationDirection.Unknown)
                {
                    SaveCommentMappingFor(localKey, new List<KeyValuePair<int, int>>());
                }
            }
            catch (Exception ex)
            {
                throw new Exception(@"Error creating comment mapping for JIRA issue " + localKey, ex);
            }

            // Reached only when creation, worklog, attachment and mapping steps all succeeded.
            RealtimeSynchronizationAnalyticsService.IssueCreatedEvent();
            return createdIssue;
        }

        /// <summary>
        /// Takes dynamic so it can read the fields dictionary of the update data and print each
        /// entry's Key and Value.
        /// </summary>
        private void logDebugInfoOfDataForNewIssue(dynamic data)
        {
            Log.Debug("Trying to create JIRA Issue with following data: ");
            if (data.fields == null)
            {
                Log.Debug("there are no fields in JIRA Issue data.");
            }
            else
            {
                foreach (var e in data.fields)
                {
                    Log.Debug("\t" + e.Key + ": " + PrintableFieldValue(e.Value));
                }
            }
        }

        /// <summary>
        /// Pushes a work item's current state into its linked issue. The work item must contain the
        /// profile's issue-key field unless the profile finds links through TFS history instead.
        /// The order matters. The issue is fetched first so that time already logged can be
        /// subtracted, and the difference is posted as a worklog. Fields are then applied through a
        /// workflow transition or a plain PUT, the sprint is set, missing attachments are copied,
        /// and an initial-sync log entry is written.
        /// </summary>
        public void UpdateIssue(WorkItem workItem)
        {
            // Check if work item has been updated by synchronizer
            if (!workItem.Fields.Contains(SynchronizationService.SyncProfile.TfsJiraCustomFieldName) && !SynchronizationService.SyncProfile.UseTfsHistory)
            {
                throw new Exception("Error updating JIRA issue with data from TFS work item #" + workItem.Id + " - work item does not contain custom field " + SynchronizationService.SyncProfile.TfsJiraCustomFieldName);
            }

            var issueKey = TfsService.GetJiraIssueKeyFromWorkItem(workItem, SynchronizationService.SyncProfile);

            var issue = GetIssue(issueKey);

            if (issue == null)
            {
                throw new Exception("Unable to retrieve JIRA issue " + issueKey + " to update with data from TFS work item #" + workItem.Id);
            }

            double timeSpent;

            // timespent is stored in seconds; GetTimeSpentValue turns it into minutes, the unit of
            // the TFS figure computed below.
            var issueTimeSpent = GetTimeSpentValue(issue["fields"]["timespent"]);

            // A copy of the cached metadata, so the mapper and transitioner can change it without
            // touching the cache.
            var fieldsMetadata = GetCachedFieldsMetadata(SynchronizationService.SyncProfile);
            
            var mappedFields = FieldMapper.GetJiraFieldsMapped(SynchronizationService.SyncProfile.FieldMappings, false);

            var projectCollectionObject = TfsService.GetProjectCollectionObject(SynchronizationService.SyncProfile, SynchronizationService.SyncProfile.TfsCollection);
            
            var data = GetIssueUpdateData(projectCollectionObject, fieldsMetadata, mappedFields, issue, workItem, out timeSpent);

            // Only the difference is logged. For example, 150 minutes in TFS against 5400 seconds
            // (90 minutes) already in the issue gives a 60-minute worklog. A zero or negative
            // difference posts nothing.
            var updatedTimeSpent = timeSpent - issueTimeSpent;

            // Runs before any field is changed and outside the following try block, so a worklog
            // failure stops the update with its own message.
            MaybeUpdateIssueLoggedTime(updatedTimeSpent, issueKey, workItem.Id, true);

            try
            {
                // data is null when no mapped field produced a change; the null-conditional calls
                // let that case continue so a transition can still be attempted.
                var sprintField = data?.GetSprintField();
                data?.RemoveSprintField();
                // When the transitioner reports that it did not apply the update itself, a plain
                // PUT is sent, and only when there is data to send.
                if (!JiraIssueTransitionerService.TransitionAndUpdateIssueIfNeeded(
                    projectCollectionObject,
                    fieldsMetadata,
                    mappedFields,
                    issue, workItem, data))
                {
                    if (data != null)
                    {
                        UpdateIssue(SynchronizationService.SyncProfile.JiraUrl, SynchronizationService.SyncProfile.JiraUser, SynchronizationService.SyncProfile.JiraPassword, issueKey, data);
                    }
                }

                TryAddIssueToSprint(sprintField, issueKey);

                Log.Info("Updated JIRA issue " + issueKey + " with data from TFS work item #" + workItem.Id);
            }
            catch (Exception ex)
            {
                throw new Exception("Error updating JIRA issue " + issueKey + " with data from TFS work item #" + workItem.Id, ex);
            }

            try
            {
                // issue is the copy fetched before this update, so its attachment list is the one
                // used to decide what is missing.
                if (SyncAttachments(TfsService, issue, workItem) > 0)
                {
                    Log.Info("Synchronized JIRA issue " + issueKey + " attachments with data from TFS work item #" + workItem.Id);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error synchronizing JIRA issue " + issueKey + " attachments with data from TFS work item #" + workItem.Id, ex);
            }

            // Add event into Initial Synchronization Log
            InitialSyncLogService.AddLog(SynchronizationService.SyncProfile, synchronizer.Services.InitialSyncLogService.InitialSyncLogType.Synchronized, string.Format("Work item #{0} was synchronized with issue {1}.", workItem.Id, issueKey));

            RealtimeSynchronizationAnalyticsService.IssueUpdatedEvent();
        }



        /// <summary>
        /// Breaks the link from the issue side only. The link custom field is set to an empty
        /// string with a plain PUT, and the work item is left as it is. The work item ID is read
        /// beforehand only for the log message.
        /// </summary>
        public void UnlinkIssue(string issueKey)
        {
            var issue = GetIssue(issueKey);

            var workItemId = GetTfsWorkItemIdFromIssue(issue, SynchronizationService.SyncProfile);

            
            var issueUpdateData = new JiraIssueTransitionerService.IssueUpdateData();
            issueUpdateData.fields[SynchronizationService.SyncProfile.JiraTfsCustomFieldId] = "";

            UpdateIssue(SynchronizationService.SyncProfile.JiraUrl, SynchronizationService.SyncProfile.JiraUser, SynchronizationService.SyncProfile.JiraPassword, issueKey, issueUpdateData);

            Log.Info(string.Format("Unlinked JIRA issue {0} that was previously linked with TFS work item #{1}", issueKey, workItemId));
        }

        /// <summary>
        /// Sprint assignment is best effort. A null value means no sprint was mapped, and any
        /// exception from the sprints service is logged as a warning and swallowed, so the calling
        /// create or update still succeeds.
        /// </summary>
        private void TryAddIssueToSprint(JiraSprintsService.JiraSprintFieldValue sprintDetails, string issueKey)
        {
            if (sprintDetails != null)
                try
                {
                    JiraSprintsService.MoveIssueToSprint(SynchronizationService.SyncProfile, issueKey,
                                                         sprintDetails.Value<string>(), sprintDetails.ValueType);
                }
                catch (Exception ex)
                {
                    Log.WarnFormat("Issue {0} cannot be added to sprint: {1}", issueKey, ex.Message);
                }
        }


        /// <summary>
        /// Rounds minutes to a whole number before posting. For example, 29.6 becomes 30 and 0.4
        /// becomes 0, which posts nothing. Math.Round rounds midpoints to even by default, so 2.5
        /// becomes 2. Posting errors are rethrown with the issue key and work item ID.
        /// </summary>
        private void MaybeUpdateIssueLoggedTime(double timeSpent, string issueKey, int workItemId, bool calculateNewEstimate)
        {
            int estimateDelta = Convert.ToInt32(Math.Round(timeSpent));
            if (estimateDelta > 0)
            {
                try
                {
                    UpdateIssueLoggedTime(SynchronizationService.SyncProfile.JiraUrl,
                        SynchronizationService.SyncProfile.JiraUser, SynchronizationService.SyncProfile.JiraPassword,
                        issueKey, estimateDelta, calculateNewEstimate);
                    Log.Info("Updated JIRA issue " + issueKey + " logged time with data from TFS work item #" + workItemId);
                }
                catch (Exception ex)
                {
                    throw new Exception("Error updating JIRA issue " + issueKey + " logged time with data from TFS work item #" + workItemId, ex);
                }
            }
        }

        /// <summary>
        /// Converts a seconds value to minutes, for example 5400 gives 90. Any value that does not
        /// parse as an invariant-culture number, including a missing or null token, yields 0
        /// instead of throwing.
        /// </summary>
        public double GetTimeSpentValue(dynamic timeSpentObject)
        {
            try
            {
                return double.Parse(timeSpentObject.ToString(), CultureInfo.InvariantCulture) / 60;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Static helper listing every status as an id/name pair, with connection details passed in
        /// rather than taken from the active profile.
        /// </summary>
        public static List<KeyValuePair<int, string>> GetStatuses(string url, string user, string password)
        {
            var statuses = JsonService.GetJson(url + "/rest/api/latest/status" + "?_=" + DateTime.Now.Ticks, user, password);
            return statuses.Select(status => new KeyValuePair<int, string>(status["id"].Value<int>(), status["name"].Value<string>())).ToList();
        }

        /// <summary>
        /// Converts the TFS HTML to Jira markup and appends suffix after conversion, so the suffix
        /// is not run through the converter. Returns the new comment's numeric ID, parsed from the
        /// string id in the response, for use in the comment mappings.
        /// </summary>
        public int AddComment(string issueKey, string commentHtml, string suffix)
        {
            var url = SynchronizationService.SyncProfile.JiraUrl + "/rest/api/latest/issue/" + issueKey + "/comment?_=" + DateTime.Now.Ticks;
            var comment = ValueCaster.HtmlToJiraMarkup(commentHtml) + suffix;
            var data = new Dictionary<string, object>();
            data["body"] = comment;
            var response = JsonService.PostJson(url, SynchronizationService.SyncProfile.JiraUser, SynchronizationService.SyncProfile.JiraPassword, data, HttpStatusCode.Created);
            return int.Parse(response["id"].Value<string>());
        }

        /// <summary>
        /// Static PUT of issue fields; 204 No Content is the only status passed as success.
        /// </summary>
        public static void UpdateIssue(string url, string user, string password, string key, JiraIssueTransitionerService.IssueUpdateData data)
        {
            JsonService.PutJson(url + "/rest/api/latest/issue/" + key + "?_=" + DateTime.Now.Ticks, user, password, data, HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Posts a worklog in minutes, for example 30 becomes timeSpent '30m'. adjustEstimate
        /// 'auto' lets the server reduce the remaining estimate by the logged time, while 'leave'
        /// keeps the estimate unchanged. Both 201 and 204 are accepted as success.
        /// </summary>
        private static void UpdateIssueLoggedTime(string url, string user, string password, string key, int timeSpentInMinutes, bool calculateNewEstimate)
        {
            var adjust = calculateNewEstimate ? "auto" : "leave";
            var data = new
                       {
                           timeSpent = timeSpentInMinutes + "m",
                           comment = "Synchronized by TFS4JIRA"
                       };
            JsonService.PostJson(url + "/rest/api/latest/issue/" + key + "/worklog?adjustEstimate=" + adjust + "&_=" + DateTime.Now.Ticks, user, password, data, new List<HttpStatusCode> { HttpStatusCode.NoContent, HttpStatusCode.Created });
        }

        /// <summary>
        /// Deletes through the static overload using the active profile's connection, logging
        /// before and after.
        /// </summary>
        public void DeleteIssue(string issueKey)
        {
            Log.Debug("Deleting JIRA issue " + issueKey);
            DeleteIssue(SynchronizationService.SyncProfile.JiraUrl, SynchronizationService.SyncProfile.JiraUser, SynchronizationService.SyncProfile.JiraPassword, issueKey);
            Log.Info("Deleted JIRA issue " + issueKey);
        }

        private static void DeleteIssue(string url, string user, string password, string key)
        {
            // deleteSubtasks=true lets the server delete an issue that has sub-tasks, removing
            // those sub-tasks with it.
            JsonService.DeleteJson(url + "/rest/api/latest/issue/" + key + "?deleteSubtasks=true&_=" + DateTime.Now.Ticks, user, password, null, HttpStatusCode.NoContent);
        }

        /// <summary>
        /// A connection counts as working only when the project list request succeeds and returns
        /// at least one project; otherwise GetProjects throws.
        /// </summary>
        public void TestConnection(string url, string user, string password)
        {
            GetProjects(url, user, password);
        }

        /// <summary>
        /// Throws on a null or empty result, so callers never receive an empty project container.
        /// </summary>
        public JContainer GetProjects(string url, string user, string password)
        {
            JContainer json = JsonService.GetJson(url + "/rest/api/latest/project/" + "?_=" + DateTime.Now.Ticks, user, password);

            if (json == null || !json.HasValues)
            {
                throw new Exception("Empty project list - probably not authenticated");
            }

            return json;
        }

        /// <summary>
        /// Returns the project's key and display name, or null when the request yields no JSON.
        /// </summary>
        public KeyValuePair<string, string>? GetProject(SyncProfile syncProfile, string jiraProject)
        {
            string url = syncProfile.JiraUrl + Api + "project/" + jiraProject + "?_=" + DateTime.Now.Ticks;
            var json = JsonService.GetJson(url, syncProfile.JiraUser, syncProfile.JiraPassword);

            return json == null ? (KeyValuePair<string, string>?)null : new KeyValuePair<string, string>(json["key"].Value<string>(), json["name"].Value<string>());
        }

        private static JContainer GetCreateMeta(SyncProfile syncProfile)
        {
            return GetCreateMeta(syncProfile.JiraUrl, syncProfile.JiraProject, syncProfile.JiraUser, syncProfile.JiraPassword);
        }

        /// <summary>
        /// createmeta with expand=projects.issuetypes.fields lists, per issue type, every field
        /// that can be set on create. It is the source for both the field choices and the field
        /// metadata below.
        /// </summary>
        private static JContainer GetCreateMeta(string url, string project, string user, string password)
        {
            return JsonService.GetJson(url + "/rest/api/latest/issue/createmeta" + "?projectKeys=" + project + "&expand=projects.issuetypes.fields" + "&_=" + DateTime.Now.Ticks, user, password);
        }

        /// <summary>
        /// Reads the comment ID pairs stored in the issue property as a JSON array of {Key, Value}
        /// objects, the shape SaveCommentMappingFor writes. When the property does not exist,
        /// reported either as a 404 WebException or as HttpNotFoundException, an empty mapping is
        /// saved so later reads find it, and an empty list is returned. A property whose value is
        /// not an array also yields an empty list.
        /// </summary>
        public List<KeyValuePair<int, int>> GetCommentMappingFor(string issueKey)
        {
            var mappings = new List<KeyValuePair<int, int>>();

            try
            {
                var url = SynchronizationService.SyncProfile.JiraUrl + "/rest/api/latest/issue/" + issueKey + "/properties/" + CommentsProperty + "?_=" + DateTime.Now.Ticks;
                var json = JsonService.GetJson(url, SynchronizationService.SyncProfile.JiraUser, SynchronizationService.SyncProfile.JiraPassword);
                var array = json["value"] as JArray;
                if (array != null)
                {
                    for (var i = 0; i < array.Count; i++)
                    {
                        mappings.Add(new KeyValuePair<int, int>(array[i]["Key"].Value<int>(), array[i]["Value"].Value<int>()));
                    }
                }
            }
            catch (WebException e) when ((e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound)
            {
                Log.Debug("Comment mappings do not exist for issue " + issueKey);
                SaveCommentMappingFor(issueKey, mappings);
            }
            catch (HttpNotFoundException)
            {
                Log.Debug("Comment mappings do not exist for issue " + issueKey);
                SaveCommentMappingFor(issueKey, mappings);
            }

            return mappings;
        }

        /// <summary>
        /// Writes the whole list, replacing whatever is stored. The property PUT answers 201 when
        /// it creates the property and 200 when it overwrites it, so both codes are expected.
        /// </summary>
        public void SaveCommentMappingFor(string issueKey, List<KeyValuePair<int, int>> mappings)
        {
            var expectedCodes = new List<HttpStatusCode>();
            expectedCodes.Add(HttpStatusCode.Created);
            expectedCodes.Add(HttpStatusCode.OK);

            var url = SynchronizationService.SyncProfile.JiraUrl + "/rest/api/latest/issue/" + issueKey + "/properties/" + CommentsProperty +"?_=" + DateTime.Now.Ticks;
            JsonService.PutJson(url, SynchronizationService.SyncProfile.JiraUser, SynchronizationService.SyncProfile.JiraPassword, mappings, expectedCodes);
            Log.Debug("Comment mappings added for issue " + issueKey);
        }

        /// <summary>
        /// Removes the stored pairs entirely; 204 No Content is the expected success code.
        /// </summary>
        public void DeleteCommentMappingFor(string issueKey)
        {
            Log.Debug("Attempt to delete comment mappings from issue " + issueKey);
            var url = SynchronizationService.SyncProfile.JiraUrl + "/rest/api/latest/issue/" + issueKey + "/properties/" + CommentsProperty +"?_=" + DateTime.Now.Ticks;
            JsonService.DeleteJson(url, SynchronizationService.SyncProfile.JiraUser, SynchronizationService.SyncProfile.JiraPassword, null, HttpStatusCode.NoContent);
            Log.Debug("Comment mappings removed from issue " + issueKey);
        }

        /// <summary>
        /// Field choices for a profile, with the compound timetracking field replaced by three
        /// separate entries for estimated, remaining and logged time.
        /// </summary>
        public List<KeyValuePair<string, string>> GetFieldsWithKeyLike(SyncProfile syncProfile, string filter = null)
        {
            List<KeyValuePair<string, string>> customFields = GetFieldsWithKeyLike(filter,
                                                                                   syncProfile.JiraUrl,
                                                                                   syncProfile.JiraProject,
                                                                                   syncProfile.JiraUser,
                                                                                   syncProfile.JiraPassword);
            ExplodeTimeTrackingField(customFields);
            return customFields;
        }

        /// <summary>
        /// For example, a list holding 'timetracking' and 'summary' ends as 'summary' plus the
        /// three timetracking* entries, while a list without 'timetracking' is left unchanged. The
        /// added keys match those registered in GetFieldsMetadata.
        /// </summary>
        private void ExplodeTimeTrackingField(List<KeyValuePair<string, string>> customFieldsList)
        {
            int removedCount = customFieldsList.RemoveAll(customField => customField.Key == "timetracking");

            if (removedCount > 0)
            {
                customFieldsList.Add(new KeyValuePair<string, string>("timetrackingestimated", "Time Tracking Estimated"));
                customFieldsList.Add(new KeyValuePair<string, string>("timetrackingremaining", "Time Tracking Remaining"));
                customFieldsList.Add(new KeyValuePair<string, string>("timetrackinglogged", "Time Tracking Logged"));
            }
        }

        /// <summary>
        /// Collects fields from every issue type in the project's createmeta, keyed by field key,
        /// so a key seen under several issue types appears once with the last name read. With no
        /// filter, every named field is returned plus the status and resolution entries. With a
        /// filter, only text field or text area custom fields whose key starts with the filter are
        /// returned, and those two entries are not added.
        /// </summary>
        public List<KeyValuePair<string, string>> GetFieldsWithKeyLike(string filter, string url, string project, string user, string password)
        {
            var customFields = new Dictionary<string, string>();

            var meta = GetCreateMeta(url, project, user, password);
            var issueTypes = meta["projects"].Children()["issuetypes"].Values();
            if (issueTypes != null)
            {
                foreach (var issueType in issueTypes)
                {
                    MaybeAddFieldsForIssueType(filter, issueType, customFields);
                }
            }

            var result = customFields.ToList();
            if (string.IsNullOrEmpty(filter))
            {
                result.Add(new KeyValuePair<string, string>("###TFS4JIRA###.JIRA.Status", "Status"));
                result.Add(new KeyValuePair<string, string>("###TFS4JIRA###.JIRA.Resolution", "Resolution"));
            }

            return result;
        }

        /// <summary>
        /// Returns the first field matched by GetFieldsWithKeyLike, or null. Matching is by key
        /// prefix, so an ID also matches longer IDs that begin with it.
        /// </summary>
        public KeyValuePair<string, string>? GetCustomField(SyncProfile syncProfile, string jiraTfsCustomFieldId)
        {
            var customFields = GetFieldsWithKeyLike(jiraTfsCustomFieldId, syncProfile.JiraUrl, syncProfile.JiraProject, syncProfile.JiraUser, syncProfile.JiraPassword);

            return customFields.Count > 0 ? customFields[0] : (KeyValuePair<string, string>?)null;
        }

        /// <summary>
        /// Drops both cached entries for the profile under the shared lock, so the next read
        /// rebuilds them from the server.
        /// </summary>
        public void ClearFieldsMetadataCache(SyncProfile syncProfile)
        {
            lock (_fieldsMetadataCache)
            {
                var id = syncProfile.Guid;
                Log.DebugFormat("Clearing FieldsMetadata cache for profile {0}", id);
                _fieldsMetadataCache.Remove(id);
                _jiraUserFieldMetadataCache.Remove(id);
            }
        }

        /// <summary>
        /// Rebuilds the metadata when it is missing or older than 300 seconds, and always returns a
        /// copy, so callers can change their map without altering the cached one. The network fetch
        /// runs while the lock is held, so concurrent callers for any profile wait for it.
        /// </summary>
        public Dictionary<string, JiraFieldMeta> GetCachedFieldsMetadata(SyncProfile syncProfile)
        {
            lock (_fieldsMetadataCache)
            {
                var id = syncProfile.Guid;
                if (!_fieldsMetadataCache.ContainsKey(id) || _fieldsMetadataCache[id].GetCacheAgeInSeconds() > MAX_FIELDSMETADATA_CACHE_AGE_IN_SECONDS)
                {
                    Log.Debug("Fetching new FieldsMetadata");
                    var fieldsMetadata = GetFieldsMetadata(syncProfile);
                    _fieldsMetadataCache[id] = new CachedObject<Dictionary<string, JiraFieldMeta>>(fieldsMetadata);
                }
                return DeepCopyOf(_fieldsMetadataCache[id].Value);
            }
        }

        /// <summary>
        /// Copies the dictionary and calls Clone on each JiraFieldMeta; how much Clone duplicates
        /// is up to JiraFieldMeta. A null source gives null.
        /// </summary>
        public static Dictionary<string, JiraFieldMeta> DeepCopyOf(Dictionary<string, JiraFieldMeta> source)
        {
            return source == null ? null : source.ToDictionary(jiraFieldMeta => jiraFieldMeta.Key, jiraFieldMeta => jiraFieldMeta.Value.Clone());
        }

        /// <summary>
        /// Builds the metadata map in a fixed order. Entries for status, resolution, issue type,
        /// sub-task issue type and the three time tracking parts go in first. Then each named field
        /// from every issue type in createmeta is added, keeping the first entry for a repeated
        /// key. Finally each entry gets the extra default options. One call makes several requests,
        /// including the user and sprint lookups, which is why callers normally go through
        /// GetCachedFieldsMetadata.
        /// </summary>
        public Dictionary<string, JiraFieldMeta> GetFieldsMetadata(SyncProfile syncProfile)
        {
            var fieldsMetadata = new Dictionary<string, JiraFieldMeta>();

            var meta = GetCreateMeta(syncProfile);
            var issueTypes = meta["projects"].Children()["issuetypes"].Values();

            // When createmeta yields no issue types, the map comes back empty, without the fixed
            // entries or the extra options.
            if (issueTypes == null) return fieldsMetadata;

            fieldsMetadata.Add("###TFS4JIRA###.JIRA.Status", GetStatusFieldMetadata(syncProfile));
            fieldsMetadata.Add("###TFS4JIRA###.JIRA.Resolution", GetResolutionFieldMetadata(syncProfile));
            fieldsMetadata.Add("issuetype", GetIssueTypeFieldMetadata(syncProfile, false));
            fieldsMetadata.Add("###TFS4JIRA###.JIRA.subtask.issuetype", GetIssueTypeFieldMetadata(syncProfile, true));

            fieldsMetadata.Add("timetrackingestimated", GetTimeTrackingEstimatedFieldMeta("Time Tracking Estimated"));
            fieldsMetadata.Add("timetrackinglogged", GetTimeTrackingLoggedFieldMeta("Time Tracking Logged"));
            fieldsMetadata.Add("timetrackingremaining", GetTimeTrackingRemainingFieldMeta("Time Tracking Remaining"));

            foreach (var issueType in issueTypes)
            {
                foreach (var field in issueType["fields"])
                {
                    var fieldObject = field.First();

                    // Fields without a name are left out of the metadata.
                    if (fieldObject["name"] == null) continue;

                    // The property name is the field key, such as 'summary' or a custom field ID.
                    var jiraName = ((JProperty)field).Name;
                    // The first issue type to list a key wins, and the fixed entries added above
                    // are never replaced by a createmeta field with the same key.
                    if (!fieldsMetadata.ContainsKey(jiraName))
                        fieldsMetadata.Add(jiraName, GetFieldMetadata(syncProfile, fieldObject));
                }
            }

            // Raise-error is inserted at index 0 and empty is appended. A plain field therefore
            // ends as [-error-, -empty-], the issue type entry as [-error-, -skip-], and the
            // sub-task issue type keeps only [-skip-].
            AddRaiseErrorOption(fieldsMetadata);
            AddEmptyOption(fieldsMetadata);

            return fieldsMetadata;
        }




        /// <summary>
        /// Appends an 'Empty value' choice (-empty-) to every field except status and the two issue
        /// type entries, creating the list when it is null.
        /// </summary>
        private static void AddEmptyOption(Dictionary<string, JiraFieldMeta> fieldsMetadata)
        {
            var fieldsWithoutEmptyOption = new[] {"###TFS4JIRA###.JIRA.Status", "issuetype", "###TFS4JIRA###.JIRA.subtask.issuetype"};

            foreach (var fieldMetadata in fieldsMetadata.Where(fieldMetadata => !fieldsWithoutEmptyOption.Contains(fieldMetadata.Key)))
            {
                if (fieldMetadata.Value.AllowedDefaultValuesWithLabels == null)
                    fieldMetadata.Value.AllowedDefaultValuesWithLabels = new List<ValueWithLabel>();

                fieldMetadata.Value.AllowedDefaultValuesWithLabels.Add(new ValueWithLabel
                                                                       {
                                                                           Value = "-empty-",
                                                                           Label = "Empty value"
                                                                       });
            }
        }

        /// <summary>
        /// Puts a 'Raise error' choice (-error-) in front of every field's defaults except the
        /// sub-task issue type, creating the list when it is null.
        /// </summary>
        private static void AddRaiseErrorOption(Dictionary<string, JiraFieldMeta> fieldsMetadata)
        {
            var fieldsWithoutRaiseErrorOption = new[] { "###TFS4JIRA###.JIRA.subtask.issuetype" };
            foreach (var fieldMetadata in fieldsMetadata.Where(fieldMetadata => !fieldsWithoutRaiseErrorOption.Contains(fieldMetadata.Key)))
            {
                if (fieldMetadata.Value.AllowedDefaultValuesWithLabels == null)
                    fieldMetadata.Value.AllowedDefaultValuesWithLabels = new List<ValueWithLabel>();
                fieldMetadata.Value.AllowedDefaultValuesWithLabels.Insert(0, new ValueWithLabel
                                                                             {
                                                                                 Value = "-error-",
                                                                                 Label = "Raise error"
                                                                             });
            }
        }

        /// <summary>
        /// Looks up the metadata of a mapping's Jira field in a fresh copy from the cache; returns
        /// null when the mapping is null or the field key is unknown.
        /// </summary>
        public JiraFieldMeta GetFieldMetadata(SyncProfile syncProfile, FieldMapping mapping)
        {
            if (mapping == null)
                return null;

            var fieldsMetaData = GetCachedFieldsMetadata(syncProfile);
            if (!fieldsMetaData.ContainsKey(mapping.JiraField))
                return null;

            return fieldsMetaData[mapping.JiraField];
        }

        #region JIRA Attachment

        /// <summary>
        /// Attachment details read from an issue's JSON. Size is parsed from the token's string
        /// form, so a non-integer size makes the constructor throw.
        /// </summary>
        public class JiraAttachment
        {
            public readonly int Size;
            public readonly string ContentUrl;
            public readonly string Name;

            public JiraAttachment(string contentUrl, string size, string name)
            {
                ContentUrl = contentUrl;
                Size = int.Parse(size);
                Name = name;
            }
        }

        /// <summary>
        /// Returns an empty list when the issue JSON has no attachment field.
        /// </summary>
        public static IEnumerable<JiraAttachment> GetJiraAttachments(JToken issue)
        {
            var attachments = issue["fields"]["attachment"];

            var result = new List<JiraAttachment>();
            if (attachments != null)
            {
                result.AddRange(attachments.Select(attachment => new JiraAttachment(attachment["content"].Value<string>(), attachment["size"].Value<string>(), attachment["filename"].Value<string>())));
            }

            return result;
        }

        /// <summary>
        /// Uploads work item attachments the issue lacks and returns how many were uploaded, or 0
        /// when the profile's attachment mode does not include the TFS-to-Jira direction. An
        /// attachment counts as present when an existing one has the same byte length and an
        /// exactly equal, case-sensitive file name. Nothing is ever removed from the issue. The
        /// missing set is materialised with ToList before any upload starts.
        /// </summary>
        private int SyncAttachments(ITfsService tfsService, JToken issue, WorkItem wi)
        {
            // Return 0 when attachments synchronization is disabled
            if ((SynchronizationService.SyncProfile.AttachmentMappingMode & AttachmentMappingMode.TfsToJira) == AttachmentMappingMode.None)
            {
                return 0;
            }

            var key = issue["key"].Value<string>();

            var existing = GetJiraAttachments(issue);

            var copied = 0;
            // Check each attachment from TFS - only copy the ones missing in JIRA
            foreach (var attachment in wi.Attachments.Cast<Attachment>().Select(attachment => new
                                                                                               {
                                                                                                   found = existing.Any(ja => attachment.Length == ja.Size && attachment.Name.Equals(ja.Name)),
                                                                                                   attachment = attachment
                                                                                               })
                                                                        .Where(c => !c.found)
                                                                        .Select(c => c.attachment)
                                                                        .ToList())
            {
                PostAttachment(tfsService, key, attachment);
                copied++;
            }
            return copied;
        }

        #endregion JIRA Attachment

        /// <summary>
        /// Asks the cloud licensing endpoint whether a site URL may synchronize, sending this
        /// build's version and the URL-encoded site address without credentials. A reply with the
        /// error flag set returns a denied license plus the server's message. Otherwise granted and
        /// isEvaluation are read as they stand, and a missing one of them makes Value&lt;bool&gt;
        /// throw.
        /// </summary>
        public License CheckLicenseForOnDemandJira(string jiraUrl, out bool error, out string errorMessage)
        {
            string url = BuildInfo.Tfs4JiraOdDeploymentUrl;
            url += "/rest/synchronizer";

            var json = JsonService.GetJson(url + "?myVersion=" + BuildInfo.Version + "&url=" + HttpUtility.UrlEncode(jiraUrl), null, null);

            // Comparing with == true turns the grouped check into a plain bool that is true only
            // when the error token exists and is true.
            if ((json["error"] != null && json["error"].Value<bool>()) == true)
            {
                error = true;
                errorMessage = "TFS4JIRA Cloud server returned: " + (json["errorMessage"] != null ? json["errorMessage"].Value<string>() : "");

                return new License(false, false);
            }

            error = false;
            errorMessage = null;

            bool allowed = json["granted"].Value<bool>();
            bool isEvaluation = json["isEvaluation"].Value<bool>();

            return new License(allowed, isEvaluation);
        }

        /// <summary>
        /// Checks the license through the server plug-in's REST endpoint. An error reply gives a
        /// denied license with its message. allowed=false gives a denial without error. A missing
        /// isEvaluation gives an error asking for a plug-in update. Otherwise the license is
        /// allowed only when the maintenance expiry is on or after this build's date. A 404 becomes
        /// an exception saying the plug-in is missing.
        /// </summary>
        public License CheckLicenseForBtfJira(string jiraUrl, string jiraUser, string jiraPassword, out bool error, out string errorMessage)
        {
            error = false;
            errorMessage = null;

            try
            {
                var json = JsonService.GetJson(jiraUrl + "/rest/com.evleno.jira.plugins.bork/1.0/sync/information?version=" + BuildInfo.Version, jiraUser, jiraPassword);

                if ((json["error"] != null && json["error"].Value<bool>()) == true)
                {
                    error = true;
                    errorMessage = json["errorMessage"] != null ? json["errorMessage"].Value<string>() : "";

                    return new License(false, false);
                }

                if (json["allowed"].Value<bool>() == false)
                {
                    return new License(false, false);
                }

                var isEvaluationToken = json["isEvaluation"];
                if (isEvaluationToken == null)
                {
                    error = true;
                    errorMessage = "You have too old version of TFS4JIRA plug-in" +
                                   (json["pluginVersion"] != null ? " ("+json["pluginVersion"].Value<string>()+")" : "") +
                                   ", please update plug-in to at least version 4.2";
                    return new License(false, false);
                }
                var isEvaluation = isEvaluationToken.Value<bool>();

                var licenseExpirationDate =  json["maintenanceExpiration"] != null ? json["maintenanceExpiration"].Value<string>() : "";

                try
                {
                    // Both dates use d-MM-yyyy, a one- or two-digit day and a two-digit month. An
                    // expiry on the build day or later passes, and one a day earlier fails.
                    var expDate = DateTime.ParseExact(licenseExpirationDate, "d-MM-yyyy", null);
                    var buildDate = DateTime.ParseExact(BuildInfo.SynchronizerBuildDate, "d-MM-yyyy", null);

                    return new License(expDate >= buildDate, isEvaluation);
                }
                catch (FormatException) { }

                // Reached when either date fails to parse, including a missing expiry read as an
                // empty string.
                return new License(false, false);
            }
            catch (WebException ex)
            {
                // The 404 may arrive directly or wrapped inside another WebException, so the inner
                // exception is examined when there is one.
                var innerException = ex.InnerException as WebException ?? ex;
                if (innerException.Status == WebExceptionStatus.ProtocolError)
                {
                    var response = innerException.Response as HttpWebResponse;
                    if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                    {
                        throw new Exception("tfs4jira plugin has not been found on JIRA server " + jiraUrl);
                    }

                }
                // Any other web failure is rethrown unchanged with its original stack trace.
                throw;
            }
        }

        /// <summary>
        /// Downloads an attachment into a shared folder under the temp path and returns the full
        /// file path. The name must resolve inside that folder, so a name containing '..' segments
        /// or a rooted path is refused with an IOException. Basic authentication is built from the
        /// active profile's user and password.
        /// </summary>
        public string SaveJiraAttachmentContents(JiraAttachment attachment)
        {
            using (var client = new WebClient())
            {
                var filepath = Path.GetTempPath() + "tfs4jira-jiraattachmentscache";
                Directory.CreateDirectory(filepath);
                var filename = filepath + Path.DirectorySeparatorChar + attachment.Name;
                // The trailing separator makes the prefix check exact, so a sibling folder whose
                // name merely begins with the cache folder's name does not pass.
                var cacheFolder = Path.GetFullPath(filepath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!Path.GetFullPath(filename).StartsWith(cacheFolder, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("Attachment file name '" + attachment.Name + "' points outside of the attachments cache folder");
                }
                File.Delete(filename); // so we're not using old file by accident if downloading fails

                var encodedCredentials = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(SynchronizationService.SyncProfile.JiraUser + ":" + SynchronizationService.SyncProfile.JiraPassword));
                client.Headers[HttpRequestHeader.Authorization] = "Basic " + encodedCredentials;

                Log.DebugFormat("Download file '{0}' from url '{1}'", filename, attachment.ContentUrl);

                client.DownloadFile(attachment.ContentUrl, filename);

                return filename;
            }
        }





        /// <summary>
        /// Issue type choices from the global issue type list: only sub-task types when subtasks is
        /// true, only standard types otherwise, sorted afterwards. The metadata starts with a
        /// single default option, 'Do nothing' (-skip-).
        /// </summary>
        private static JiraFieldMeta GetIssueTypeFieldMetadata(SyncProfile syncProfile, bool subtasks)
        {
            var issueTypes = JsonService.GetJson(syncProfile.JiraUrl + Api + "issuetype" + "?_=" + DateTime.Now.Ticks, syncProfile.JiraUser, syncProfile.JiraPassword);

            var result = new JiraFieldMeta
                         {
                             Name = "Issue Type",
                             Type = "String",
                             AllowedValues = new List<ValueWithLabel>(),
                             HasCompoundValue = true,
                             CompoundValueAttributeName = "name",
                             AllowedDefaultValuesWithLabels = new List<ValueWithLabel>()
                         };

            foreach (var issueType in issueTypes)
            {
                if (subtasks && issueType["subtask"].Value<bool>() == true)
                {
                    result.AllowedValues.Add(issueType["name"].Value<string>());
                }
                else if (!subtasks && issueType["subtask"].Value<bool>() == false)
                {
                    result.AllowedValues.Add(issueType["name"].Value<string>());
                }
            }
            result.AllowedDefaultValuesWithLabels.Add(new ValueWithLabel
                                                                           {
                                                                               Value = "-skip-",
                                                                               Label = "Do nothing"
                                                                           });

            result.AllowedValues = result.AllowedValues.OrderBy(v => v).ToList();

            return result;
        }

        /// <summary>
        /// Resolution choices from the global resolution list, sorted, marked compound with 'name'
        /// as the attribute. No default options are set here.
        /// </summary>
        private static JiraFieldMeta GetResolutionFieldMetadata(SyncProfile syncProfile)
        {
            var resolutions = JsonService.GetJson(syncProfile.JiraUrl + Api + "resolution" + "?_=" + DateTime.Now.Ticks, syncProfile.JiraUser, syncProfile.JiraPassword);

            var result = new JiraFieldMeta
                         {
                             Name = "Resolution",
                             Type = "String",
                             AllowedValues = new List<ValueWithLabel>(),
                             HasCompoundValue = true,
                             CompoundValueAttributeName = "name"
                         };

            foreach (var resolution in resolutions)
            {
                result.AllowedValues.Add(resolution["name"].Value<string>());
            }

            result.AllowedValues = result.AllowedValues.OrderBy(v => v).ToList();

            return result;
        }

        /// <summary>
        /// Status choices from the global status list, built the same way as the resolution
        /// choices.
        /// </summary>
        private static JiraFieldMeta GetStatusFieldMetadata(SyncProfile syncProfile)
        {
            var statuses = JsonService.GetJson(syncProfile.JiraUrl + Api + "status" + "?_=" + DateTime.Now.Ticks, syncProfile.JiraUser, syncProfile.JiraPassword);

            var result = new JiraFieldMeta
                         {
                             Name = "Status",
                             Type = "String",
                             AllowedValues = new List<ValueWithLabel>(),
                             HasCompoundValue = true,
                             CompoundValueAttributeName = "name"
                         };

            foreach (var status in statuses)
            {
                result.AllowedValues.Add(status["name"].Value<string>());
            }

            result.AllowedValues = result.AllowedValues.OrderBy(v => v).ToList();

            return result;
        }

        /// <summary>
        /// Turns one createmeta field into metadata. User fields reuse a clone of the cached
        /// assignable-user metadata renamed to this field. Otherwise array fields are judged by
        /// item type: group and project are marked compound on name and key, and anything else
        /// takes its allowedValues when present. Cascading select custom fields are then reset to a
        /// parent/child shape without a value list. Sprint fields get every board sprint as a
        /// choice, for example a sprint with Id 12 becomes value '12' labelled with its name and
        /// board.
        /// </summary>
        private JiraFieldMeta GetFieldMetadata(SyncProfile syncProfile, JToken field)
        {
            var result = new JiraFieldMeta
                         {
                             Name = field["name"].Value<string>(),
                             Type = field["schema"]["type"].Value<string>(),
                             ArrayItemsType = field["schema"]["items"] != null ? field["schema"]["items"].Value<string>() : null,
                             CustomFieldName = field["schema"]["custom"] != null ? field["schema"]["custom"].Value<string>() : null
                         };

            if (result.Type == "user")
            {
                // Cloned because the cached instance is shared by every user field and its Name is
                // changed on the next line.
                var userFieldMetadata = GetCachedUserFieldMetadata(syncProfile).Clone();
                userFieldMetadata.Name = result.Name;
                return userFieldMetadata;
            }
            // For example, a field of type 'array' with items 'group' is handled like a single
            // 'group' field.
            var type = "array".Equals(result.Type) ? result.ArrayItemsType : result.Type;
            if ("group".Equals(type))
            {
                result.HasCompoundValue = true;
                result.CompoundValueAttributeName = "name";
              
            }
            else if ("project".Equals(type))
            {
                result.HasCompoundValue = true;
                result.CompoundValueAttributeName = "key";
            }
            else
            {
                bool isCompoundValue;
                string compoundValueAttributeName;
                result.AllowedValues = GetFieldAllowedValues(field, out isCompoundValue, out compoundValueAttributeName);
                // Fields without allowedValues keep whatever compound settings a new JiraFieldMeta
                // starts with.
                if (result.AllowedValues != null)
                {
                    result.HasCompoundValue = isCompoundValue;
                    result.CompoundValueAttributeName = compoundValueAttributeName;
                }
            }

            if (result.CustomFieldName != null && result.CustomFieldName.Equals("com.atlassian.jira.plugin.system.customfieldtypes:cascadingselect"))
            {
                result.Type = "cascadingselect";
                result.ArrayItemsType = null;
                result.AllowedValues = null;

                result.HasChildValue = true;
                result.ChildValueAttributeName = "child";
            }

            if (result.IsSprintField)
            {
                var sprints = JiraSprintsService.GetAllGhSprints(syncProfile)
                    .Select(sprint => new ValueWithLabel(sprint.Id.ToString(CultureInfo.InvariantCulture), sprint.Name, sprint.BoardName));
                result.AllowedValues = sprints.ToList();
            }
            return result;
        }

        /// <summary>
        /// Reads the allowed values and how they are written. Plain values are taken as strings;
        /// objects give their 'value' property, or 'name' when there is no 'value'; objects with
        /// neither are skipped. Both out flags follow the last plain or recognised element, for
        /// example [{value:'A'},{value:'B'}] gives compound on 'value'. Returns null when the field
        /// has no allowedValues, and an empty list when none of its entries are usable.
        /// </summary>
        private static List<ValueWithLabel> GetFieldAllowedValues(JToken field, out bool isCompoundValue, out string compoundValueAttributeName)
        {
            isCompoundValue = false;
            compoundValueAttributeName = "";

            var allowedValues = field["allowedValues"];
            if (allowedValues == null) return null;

            // When the first element is itself an array, that inner array replaces the outer one
            // as the list of values.
            if (allowedValues.HasValues && allowedValues.First is JArray)
            {
                allowedValues = allowedValues.First;
            }

            var result = new List<ValueWithLabel>();

            var resultIsCompoundValue = false;
            var resultCompoundValueAttributeName = "value";

            foreach (var value in allowedValues)
            {
                string val = null;

                // A plain value resets the compound flag even if earlier elements were objects.
                if (value as JValue != null)
                {
                    val = value.Value<string>();
                    resultIsCompoundValue = false;
                }
                else if (value as JObject != null)
                {
                    if (value["value"] != null)
                    {
                        val = value["value"].Value<string>();
                        resultCompoundValueAttributeName = "value";
                        resultIsCompoundValue = true;
                    }
                    else if (value["name"] != null)
                    {
                        val = value["name"].Value<string>();
                        resultCompoundValueAttributeName = "name";
                        resultIsCompoundValue = true;
                    }
                }

                if (val != null && !result.Contains(val))
                    result.Add(val);
            }

            isCompoundValue = resultIsCompoundValue;
            if (isCompoundValue)
            {
                compoundValueAttributeName = resultCompoundValueAttributeName;
            }

            return result;
        }

        /// <summary>
        /// Same age rule and lock object as the fields cache. This runs while
        /// GetCachedFieldsMetadata already holds the lock on the same thread; C# locks are
        /// reentrant, so this nesting does not deadlock. It returns the cached instance itself,
        /// which is why GetFieldMetadata clones it before changing it.
        /// </summary>
        private JiraFieldMeta GetCachedUserFieldMetadata(SyncProfile syncProfile)
        {
            lock (_fieldsMetadataCache)
            {
                var id = syncProfile.Guid;
                if (!_jiraUserFieldMetadataCache.ContainsKey(id) || _jiraUserFieldMetadataCache[id].GetCacheAgeInSeconds() > MAX_FIELDSMETADATA_CACHE_AGE_IN_SECONDS)
                {
                    Log.Debug("Fetching new UserFieldMetadata");
                    var userFieldMetadata = GetUserFieldMetadata(syncProfile);
                    _jiraUserFieldMetadataCache[id] = new CachedObject<JiraFieldMeta>(userFieldMetadata);
                }
                return _jiraUserFieldMetadataCache[id].Value;
            }
        }

        /// <summary>
        /// Collects the names of users assignable in the project, 1000 per request, with startAt
        /// equal to the number collected so far. It stops at the first page shorter than 1000 or
        /// after 100 requests, so at most 100,000 names, and logs a warning when the hundredth page
        /// is still full. A null entry is added to the choices before sorting.
        /// </summary>
        private static JiraFieldMeta GetUserFieldMetadata(SyncProfile syncProfile)
        {
            var result = new JiraFieldMeta
                         {
                             Name = "assignee",
                             Type = "user",
                             AllowedValues = new List<ValueWithLabel>(),
                             HasCompoundValue = true,
                             CompoundValueAttributeName = "name"
                         };

            // i counts requests from 1 to 100; paging itself advances through AllowedValues.Count
            // rather than through i.
            for (var i = 1; i <= 100; i++)
            {
                var url = syncProfile.JiraUrl + Api + string.Format("user/assignable/search?project={0}&maxResults={1}&startAt={2}&_={3}", syncProfile.JiraProject, 1000, result.AllowedValues.Count, DateTime.Now.Ticks);
                var users = JsonService.GetJson(url, syncProfile.JiraUser, syncProfile.JiraPassword);

                foreach (var user in users)
                {
                    result.AllowedValues.Add(user["name"].Value<string>());
                }

                if (users.Count < 1000)
                {
                    break;
                }

                if (i == 100) //try this up to 100 times!
                {
                    //Just in case something goes wrong and this would end up being an infinity loop..
                    Log.WarnFormat("Requests limit reached. Contact support@evleno.com with this log included.");
                }
            }

            // Added after paging, so it is never sent as part of a request.
            result.AllowedValues.Add(null);
            result.AllowedValues = result.AllowedValues.OrderBy(v => v).ToList();

            return result;
        }

        /// <summary>
        /// Entry for the original estimate, read from the timetracking object's
        /// originalEstimateSeconds and registered under the key timetrackingestimated.
        /// </summary>
        private static JiraFieldMeta GetTimeTrackingEstimatedFieldMeta(string name)
        {
            return new JiraFieldMeta
            {
                Name = name,
                Type = "number",
                HasCompoundValue = true,
                CompoundValueAttributeName = "originalEstimateSeconds",
                IsTimeTracking = true
            };
        }

        /// <summary>
        /// Entry for the remaining estimate, read from remainingEstimateSeconds and registered
        /// under timetrackingremaining.
        /// </summary>
        private static JiraFieldMeta GetTimeTrackingRemainingFieldMeta(string name)
        {
            return new JiraFieldMeta
            {
                Name = name,
                Type = "number",
                HasCompoundValue = true,
                CompoundValueAttributeName = "remainingEstimateSeconds",
                IsTimeTracking = true
            };
        }

        /// <summary>
        /// Entry for logged time, read from timeSpentSeconds and registered under
        /// timetrackinglogged.
        /// </summary>
        private static JiraFieldMeta GetTimeTrackingLoggedFieldMeta(string name)
        {
            return new JiraFieldMeta
            {
                Name = name,
                Type = "number",
                HasCompoundValue = true,
                CompoundValueAttributeName = "timeSpentSeconds",
                IsTimeTracking = true
            };
        }

        /// <summary>
        /// Runs one page of the JQL search by POST, so the query travels in the body rather than
        /// the URL; 200 OK is the expected status.
        /// </summary>
        private JContainer Query(int startAt, int maxResults, DateTime newerThan, DateTime olderThan)
        {
            var jql = PrepareJql(newerThan, olderThan);

            var data = new
            {
                jql,
                startAt,
                maxResults
            };

            var url = SynchronizationService.SyncProfile.JiraUrl + "/rest/api/latest/search" + "?_=" + DateTime.Now.Ticks;

            Log.Debug("Sending query: " + jql);
            return JsonService.PostJson(url, SynchronizationService.SyncProfile.JiraUser, SynchronizationService.SyncProfile.JiraPassword, data, HttpStatusCode.OK);
        }


        /// <summary>
        /// Builds the search JQL for the active project. Backslashes are escaped before quotes, so
        /// the backslashes added for quotes are not doubled again. For example, A"B becomes A\"B
        /// and C\D becomes C\\D inside the quoted project name. A null project gives an empty
        /// quoted name. Bounds have minute precision and are inclusive, and results are ordered
        /// oldest update first.
        /// </summary>
        private string PrepareJql(DateTime newerThan, DateTime olderThan)
        {
            var project = (SynchronizationService.SyncProfile.JiraProject ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
            var jql = "project = \"" + project + "\"";
            // MinValue and MaxValue mean no lower and no upper bound. With neither set, the query
            // is just the project clause plus the ordering.
            if (newerThan != DateTime.MinValue)
            {
                jql += " and updated >= \"" + newerThan.ToString("yyyy-MM-dd HH:mm") + "\"";
            }
            if (olderThan != DateTime.MaxValue)
            {
                jql += " and updated <= \"" + olderThan.ToString("yyyy-MM-dd HH:mm") + "\"";
            }
            jql += " order by updated asc";
            return jql;
        }

        /// <summary>
        /// Adds a field when it has a name and either no filter is given, or its key starts with
        /// the filter and its schema marks it as a text field or text area custom field. A later
        /// issue type overwrites an earlier one's name for the same key.
        /// </summary>
        private void MaybeAddFieldsForIssueType(string filter, JToken issueType, Dictionary<string, string> customFields)
        {
            if (issueType == null)
            {
                return;
            }
            var fields = issueType["fields"];

            foreach (var field in fields)
            {
                var uniqueFieldName = ((JProperty)field).Name;

                var name = fields[uniqueFieldName]["name"];
                var schemaCustom = fields[uniqueFieldName]["schema"]["custom"].NullableToString();

                var hasName = name != null;

                var issueFilterMatches = !string.IsNullOrEmpty(filter) && uniqueFieldName.StartsWith(filter);
                var isTextField = "com.atlassian.jira.plugin.system.customfieldtypes:textfield" == schemaCustom ||
                                  "com.atlassian.jira.plugin.system.customfieldtypes:textarea" == schemaCustom;
                var isCleanList = hasName && string.IsNullOrEmpty(filter);

                // && binds tighter than ||, so this reads as (named, matching and text) or (named
                // and unfiltered).
                if (hasName && issueFilterMatches && isTextField || isCleanList)
                {
                    var customFieldName = name.Value<string>();
                    customFields[uniqueFieldName] = customFieldName;
                }
            }
        }

        /// <summary>
        /// Writes nulls as a visible marker so they cannot be confused with empty strings in the
        /// debug log.
        /// </summary>
        private static string PrintableFieldValue(object value)
        {
            if (value == null) return "***null***";
            return value.ToString();
        }

        /// <summary>
        /// Assembles the create payload: project key, issue type, an optional parent, each mapped
        /// field that yields a value, and the work item ID in the link field. When the work item is
        /// mapped as a sub-task and sub-task sync is on, the parent's issue is fetched by its key,
        /// or created first through SynchronizationService when the parent has no link yet. That
        /// creation is where createdSubs is filled.
        /// </summary>
        private JiraIssueTransitionerService.IssueUpdateData GetIssueCreateData(WorkItem wi, bool noSubtaskSync, out List<Tuple<string, int>> createdSubs, out double tfsTimeSpent)
        {
            createdSubs = null;
            tfsTimeSpent = 0;

            var fieldsMeta = GetCachedFieldsMetadata(SynchronizationService.SyncProfile);
            var mappedFields = FieldMapper.GetJiraFieldsMapped(SynchronizationService.SyncProfile.FieldMappings, true);

            var data = new JiraIssueTransitionerService.IssueUpdateData();

            data.fields["project"] = JObject.FromObject(new { key = SynchronizationService.SyncProfile.JiraProject });

            var parentWi = SubtasksSynchronizer.GetParentIfMappedAsSubtask(wi);
            // noSubtaskSync forces a standard issue even when the work item has a mapped parent.
            var createAsSubtask = !noSubtaskSync && parentWi != null;
            var collection = TfsService.GetProjectCollectionObject(SynchronizationService.SyncProfile, SynchronizationService.SyncProfile.TfsCollection);
            data.fields["issuetype"] = FieldMapper.GetJiraIssueType(collection, createAsSubtask, SynchronizationService.SyncProfile, fieldsMeta, wi, false);
            if (createAsSubtask)
            {
                Log.Debug("Creating or retrieving parent for new subtask issue.");
                var parentKey = TfsService.GetJiraIssueKeyFromWorkItem(parentWi, SynchronizationService.SyncProfile);
                var createdParent = string.IsNullOrEmpty(parentKey);
                // Creating the parent goes back through the synchronizer, which may create further
                // issues and report them in createdSubs.
                var parent = createdParent ? SynchronizationService.SynchronizeWorkItem(parentWi.Id.ToString(CultureInfo.InvariantCulture), out createdSubs) : GetIssue(parentKey);
                data.fields["parent"] = JObject.FromObject(new { key = parent["key"].Value<string>() });
                Log.Debug("Parent for new subtask issue " + (createdParent ? "created" : "retrieved") + " with id: " + parent["key"].Value<string>());
            }

            // Status, resolution and both issue type entries stay out of this loop; issue type was
            // already chosen above.
            foreach (var field in mappedFields.Where(field => !"###TFS4JIRA###.JIRA.Status".Equals(field))
                .Where(field => !"###TFS4JIRA###.JIRA.Resolution".Equals(field))
                .Where(field => !"issuetype".Equals(field))
                .Where(field => !"###TFS4JIRA###.JIRA.subtask.issuetype".Equals(field)))
            {
                var mappedFieldValue = FieldMapper.GetJiraFieldValueFromWorkItem(SynchronizationService.SyncProfile, collection, SynchronizationService.SyncProfile.FieldMappings, fieldsMeta, field, wi, null, false);
                
                if (mappedFieldValue.HasValue)
                {
                    if (SyncProfileService.IsTimeTrackingField(field))
                    {
                        double localTimeSpent;
                        SetTimeTrackingData(field, mappedFieldValue.Get(), data.fields, out localTimeSpent);
                        // Only a positive logged value replaces the running total, so a later zero
                        // does not erase an earlier figure.
                        tfsTimeSpent = localTimeSpent > 0 ? localTimeSpent : tfsTimeSpent;
                    }
                    else
                    {
                        data.fields[field] = mappedFieldValue.Get();
                    }
                }
            }

            // Written last, so a field mapping targeting the same key cannot overwrite the link to
            // the work item.
            data.fields[SynchronizationService.SyncProfile.JiraTfsCustomFieldId] = wi.Id.ToString(CultureInfo.InvariantCulture);

            return data;
        }

        /// <summary>
        /// Builds the field changes for an existing issue, passing each field's current issue value
        /// to the mapper. It skips issue type, fields without a mapped value, and the status and
        /// resolution entries. Logged time is returned through the out parameter instead of being
        /// put in the payload. Returns null when nothing is to be sent.
        /// </summary>
        private JiraIssueTransitionerService.IssueUpdateData GetIssueUpdateData(TfsTeamProjectCollection collection, Dictionary<string, JiraFieldMeta> fieldsMeta, IEnumerable<string> mappedFields, JToken issue, WorkItem wi, out double tfsTimeSpent)
        {
            tfsTimeSpent = 0;

            var data = new JiraIssueTransitionerService.IssueUpdateData();

            foreach (var field in mappedFields)
            {
                if ("issuetype".Equals(field)) continue;
                // The mapping key is turned into the key used in the issue JSON before the current
                // value is read and before the payload entry is written.
                var dataFieldName = FieldMapper.ToJiraRealFieldName(field);
                var issueFieldValueToken = issue["fields"][dataFieldName];
                var mappedFieldValue = FieldMapper.GetJiraFieldValueFromWorkItem(SynchronizationService.SyncProfile, collection, SynchronizationService.SyncProfile.FieldMappings, fieldsMeta, field, wi, issueFieldValueToken, false);
                                
                if (!mappedFieldValue.HasValue || "###TFS4JIRA###.JIRA.Status".Equals(field) || "###TFS4JIRA###.JIRA.Resolution".Equals(field)) continue;
                if (SyncProfileService.IsTimeTrackingField(field))
                {
                    double localTimeSpent;
                    SetTimeTrackingData(field, mappedFieldValue.Get(), data.fields, out localTimeSpent);
                    tfsTimeSpent = localTimeSpent > 0 ? localTimeSpent : tfsTimeSpent;
                }
                else if (mappedFieldValue.Get() is TfsIdentityCaster.NullJiraJtoken)
                {
                    // This marker value is replaced by a real null, so the PUT sends null for the
                    // field and clears it.
                    data.fields[FieldMapper.ToJiraRealFieldName(field)] = null;
                }
                else
                {
                    data.fields[FieldMapper.ToJiraRealFieldName(field)] = mappedFieldValue.Get();
                }

            }

            // The link field is added only when something else is being sent, so an issue with no
            // mapped changes gets no PUT at all.
            if (data.fields.Count > 0)
            {
                Log.Debug("JIRA issue " + issue["key"].Value<string>() + " fields to update from TFS work item #" + wi.Id + ":");
                foreach (var d in data.fields)
                {
                    Log.Debug("\t" + d.Key + ": " + PrintableFieldValue(d.Value));
                }

                data.fields[SynchronizationService.SyncProfile.JiraTfsCustomFieldId] = wi.Id.ToString(CultureInfo.InvariantCulture);

                return data;
            }

            return null;
        }

        /// <summary>
        /// The mapped value is a token whose first child is a property. Logged time is not sent as
        /// a field: the property's value is read in minutes, for example '90m' gives 90, and
        /// returned for a worklog. Estimate and remaining values are copied as properties into one
        /// shared 'timetracking' object in the payload. A token with no children changes nothing
        /// and returns 0.
        /// </summary>
        private void SetTimeTrackingData(string field, JToken value, JiraIssueTransitionerService.IssueUpdateFields dataFields, out double tfsTimeSpent)
        {
            tfsTimeSpent = 0;
            if (!value.HasValues) return; // value is JTOKEN without value, dont update

            if ("timetrackinglogged".Equals(field))
            {
                tfsTimeSpent = double.Parse(((JValue)value.First.First).ToString().TrimEnd('m'), CultureInfo.InvariantCulture);
            }
            else
            {
                // The object is created on first use so both estimate parts end up inside it.
                // JObject.Add throws on a duplicate name, so each part may appear only once per
                // payload.
                if (!dataFields.ContainsKey("timetracking"))
                {
                    dataFields["timetracking"] = new JObject();
                }
                ((JObject)dataFields["timetracking"]).Add(value.First);
            }
        }

        /// <summary>
        /// Creates a work item from an issue, then writes the new work item ID into the issue's
        /// link field. If that write fails, the work item is deleted on a best-effort basis and the
        /// error is rethrown with both identifiers. When no work item is created, a warning is
        /// logged and the same exception is thrown.
        /// </summary>
        public WorkItem CreateTfsWorkItemFromIssue(JToken issue, ref List<Tuple<string, int>> createdSubPairs)
        {
            var wi = TfsService.CreateWorkItem(issue, false, ref createdSubPairs);
            var localKey = issue["key"].ToString();

            if (wi != null)
            {
                // Update JIRA issue custom field TFS-Work-Item-Id with Work Item Id (for fast reverse data access)
                try
                {
                    var updateData = new JiraIssueTransitionerService.IssueUpdateData();
                    updateData.fields[SynchronizationService.SyncProfile.JiraTfsCustomFieldId] = wi.Id.ToString(CultureInfo.InvariantCulture);

                    UpdateIssue(SynchronizationService.SyncProfile.JiraUrl, SynchronizationService.SyncProfile.JiraUser, SynchronizationService.SyncProfile.JiraPassword, localKey, updateData);

                    Log.Info("Linked JIRA issue " + localKey + " with TFS work item #" + wi.Id + " (custom field value set)");
                }
                catch (Exception ex)
                {
                    // Runs before the rethrow, so a work item that could not be linked does not
                    // stay behind unless its deletion also fails.
                    TryDeleteWorkItem(wi.Id);
                    throw new Exception("Error linking JIRA issue " + localKey + " with work TFS work item #" + wi.Id + " (error setting custom field value)", ex);
                }

                // Update TFS work item by respecting attachments and comments created during this synchronization
                issue = GetIssue(localKey);
                // The issue fetched again after linking carries the link field value, so this
                // update works from the issue's current state.
                TfsService.UpdateWorkItem(issue, ref createdSubPairs);
            }
            else
            {
                var ex = new Exception("Failed to synchronize new issue " + localKey + "- TFS work item not created");
                Log.Warn("Not updated JIRA issue " + localKey + " - TFS work item not created", ex);
                throw ex;
            }

            return wi;
        }

        /// <summary>
        /// Deletion errors are logged and swallowed, so the caller's linking error is the one that
        /// propagates.
        /// </summary>
        private void TryDeleteWorkItem(int workItemId)
        {
            try
            {
                TfsService.DeleteWorkItem(workItemId);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to delete work item " + workItemId + " - ", ex);
            }
        }

        /// <summary>
        /// Thin pass-through to TfsService; no issue field is written here.
        /// </summary>
        public void UpdateTfsWorkItemFromIssue(JToken issue, ref List<Tuple<string, int>> createdSubPairs)
        {
            TfsService.UpdateWorkItem(issue, ref createdSubPairs);
        }

        /// <summary>
        /// Saves the TFS attachment to a local file, uploads it as multipart form data, and deletes
        /// the local file in every case through the finally block. The nocheck value in the
        /// X-Atlassian-Token header lets this upload past the server's cross-site request check on
        /// attachment posts. Any status other than 200 OK throws a WebException.
        /// </summary>
        private void PostAttachment(ITfsService tfsService, string issueKey, Attachment attachment)
        {
            Log.Debug("Posting attachment: " + attachment.Name + " (" + attachment.Length + ") to JIRA issue " + issueKey);

            var filename = tfsService.SaveTfsAttachmentContents(attachment);

            try
            {
                var url = SynchronizationService.SyncProfile.JiraUrl + "/rest/api/latest/issue/" + issueKey + "/attachments";
                Action<HttpWebRequest> action = r =>
                {
                    // Authentication and the token header are applied inside the callback, so they
                    // are set on the request that FormUpload creates.
                    BasicAuth.Create(SynchronizationService.SyncProfile.JiraUser, SynchronizationService.SyncProfile.JiraPassword, null).SetAuthentication(r);
                    r.Headers["X-Atlassian-Token"] = "nocheck";
                };
                var @params = new Dictionary<string, string>();
                @params.Add("file", "file://" + filename);

                using (var response = FormUpload.multipartFormDataPost(url, action, @params))
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new WebException("Failed to upload attachment, error code: " + response.StatusCode);
                    }

                    using (var stream = response.GetResponseStream())
                    {
                        if (stream != null)
                        {
                            using (var reader = new StreamReader(stream))
                            {
                                reader.ReadToEnd();  // don't care, we just want to make sure it's readable
                            }
                        }
                    }
                }

            }
            finally
            {
                File.Delete(filename);
            }
        }

        /// <summary>
        /// Converts a local time into the server's clock. It measures how far the server clock is
        /// ahead of this machine from serverInfo, reads the sync user's time zone, and passes both
        /// to CalculateTimeWithOffset. Any failure, whether network, parsing or date overflow, is
        /// logged and the unadjusted time returned, so queries still run. Each call makes two
        /// requests.
        /// </summary>
        private DateTime AdjustTime(DateTime time)
        {
            DateTime adjusted = time;
            try
            {
                var serverInfoResponseString = JsonService.GetString(SynchronizationService.SyncProfile.JiraUrl + Api + "serverInfo", SynchronizationService.SyncProfile.JiraUser, SynchronizationService.SyncProfile.JiraPassword);
                var userInfoResponseString = JsonService.GetString(SynchronizationService.SyncProfile.JiraUrl + Api + "user?username=" + SynchronizationService.SyncProfile.JiraUser, SynchronizationService.SyncProfile.JiraUser, SynchronizationService.SyncProfile.JiraPassword);

                var serverInfo = JiraServerInfo.FromJson(serverInfoResponseString);
                var userInfo = JiraUserInfo.FromJson(userInfoResponseString);

                // The machine's zone comes from the NodaTime TZDB provider, so it is a TZDB zone
                // rather than a Windows zone ID.
                var systemTimeZone = DateTimeZoneProviders.Tzdb.GetSystemDefault();

                // Positive when the server is ahead. For example, a server reading 12:00:30 while
                // this machine reads 12:00:00 gives +30 seconds.
                var serverTimeIsAheadOfOurs = serverInfo.ServerTime.Subtract(DateTimeOffset.Now);
                adjusted = CalculateTimeWithOffset(time, serverTimeIsAheadOfOurs, userInfo.TimeZone, systemTimeZone, SynchronizationService.SyncProfile.JiraUrl);
            }
            catch (Exception ex)
            {
                Log.Warn("Adjusting time '" + time + "' failed for result '" + adjusted + "', error message: " + ex.Message, ex);
            }


            return adjusted;
        }

        /// <summary>
        /// Adds the measured clock difference to time. It also computes the Jira user's and this
        /// machine's UTC offsets at the same instant and logs both with their difference. Static
        /// and free of service state, so it can be called with any zones and any time difference.
        /// </summary>
        public static DateTime CalculateTimeWithOffset(DateTime time, TimeSpan timeDiff, DateTimeZone userTimeZone, DateTimeZone systemTimeZone, string jiraUrl)
        {
            var unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc); //UTC reference

            // The instant is built from ticks since the Unix epoch, so the wall-clock value of
            // time is read as UTC whatever its Kind.
            var instant = Instant.FromUnixTimeTicks(time.Ticks - unixEpoch.Ticks);

            var offsetOfJiraUserTz = userTimeZone.GetUtcOffset(instant);
            Log.Debug("Local system time zone is " + systemTimeZone);
            var offsetOfOurTimeZone = systemTimeZone.GetUtcOffset(instant);
            var timeZoneOffsetDifference = offsetOfJiraUserTz - offsetOfOurTimeZone;

            // new DateTime(ticks) has Kind Unspecified, regardless of the input's Kind.
            var adjusted = new DateTime(time.Ticks);
            adjusted = adjusted.Add(timeDiff);
            adjusted = adjusted.AddMilliseconds(timeZoneOffsetDifference.Milliseconds);

            Log.Debug("Time difference between us and JIRA at " + jiraUrl + " is " + timeDiff);
            Log.Debug("Time zone difference between us and JIRA at " + jiraUrl + " is " + timeZoneOffsetDifference + " (" + offsetOfOurTimeZone + " to " + offsetOfJiraUserTz + ")");
            return adjusted;
        }

        /// <summary>
        /// Used for both query bounds; logs each cutoff before and after adjustment so the shift
        /// can be checked in the debug log.
        /// </summary>
        private DateTime AdjustCutoffTime(DateTime time)
        {
            var adjusted = AdjustTime(time);
            Log.Debug("Original query cutoff time: " + time);
            Log.Debug("Query cutoff time after adding time difference: " + adjusted);
            return adjusted;
        }
    }
}
