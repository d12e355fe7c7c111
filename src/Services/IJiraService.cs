/*
 * Jira-side gateway for the synchronizer. It reads, creates, updates, unlinks and deletes issues,
 * and it builds or updates TFS work items from issue JSON. It also adds comments and keeps their
 * mappings, queries projects and field metadata, pages through issues in a date window, and checks
 * licenses. Issue data travels as Newtonsoft JToken or JContainer, and TFS data as WorkItem.
 */
using System;
using System.Collections.Generic;
using log4net.Repository.Hierarchy;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;
using synchronizer.Models;

namespace synchronizer.Services
{
    public interface IJiraService : IConfigured
    {
        /// <summary>
        /// createdSubPairs is passed by ref, so the implementation may append to or replace the
        /// caller's list of string/int pairs, and the caller sees the result after the call.
        /// </summary>
        WorkItem CreateTfsWorkItemFromIssue(JToken issue, ref List<Tuple<string, int>> createdSubPairs);

        void UpdateTfsWorkItemFromIssue(JToken issue, ref List<Tuple<string, int>> createdSubPairs);

        /// <summary>
        /// createdSubs is an out parameter, so it is assigned on normal return and any earlier
        /// value is discarded; noSubtaskSync and syncAttachments switch those parts of creation.
        /// </summary>
        JContainer CreateIssue(WorkItem workItem, bool noSubtaskSync, bool syncAttachments, out List<Tuple<string, int>> createdSubs);
        JToken GetIssue(string issueKey);
        JToken GetIssueForProfile(string issueKey, SyncProfile profile);
        void UpdateIssue(WorkItem workItem);
        void UnlinkIssue(string issueKey);
        void DeleteIssue(string issueKey);

        int AddComment(string issueKey, string commentHtml, string suffix);

        void TestConnection(string url, string user, string password);

        /// <summary>
        /// The result is nullable, so callers must check HasValue before using the key/value pair.
        /// </summary>
        KeyValuePair<string, string>? GetProject(SyncProfile syncProfile, string jiraProject);
        /// <summary>
        /// This overload and TestConnection take a raw url, user and password instead of a profile,
        /// so they can be used without a SyncProfile.
        /// </summary>
        JContainer GetProjects(string url, string user, string password);

        void ClearFieldsMetadataCache(SyncProfile syncProfile);
        Dictionary<string, JiraFieldMeta> GetCachedFieldsMetadata(SyncProfile syncProfile);
        Dictionary<string, JiraFieldMeta> GetFieldsMetadata(SyncProfile syncProfile);
        JiraFieldMeta GetFieldMetadata(SyncProfile syncProfile, FieldMapping mapping);

        JToken GetServerInfo(SyncProfile profile);

        /// <summary>
        /// One overload takes explicit connection data; the other takes it from the profile and
        /// makes the filter optional.
        /// </summary>
        List<KeyValuePair<string, string>> GetFieldsWithKeyLike(string filter, string url, string project, string user, string password);
        List<KeyValuePair<string, string>> GetFieldsWithKeyLike(SyncProfile syncProfile, string filter = null);
        KeyValuePair<string, string>? GetCustomField(SyncProfile syncProfile, string jiraTfsCustomFieldId);

        /// <summary>
        /// Comment mappings are int pairs stored per issue key, and they are read, saved as a whole
        /// list, or deleted.
        /// </summary>
        List<KeyValuePair<int, int>> GetCommentMappingFor(string issueKey);
        void SaveCommentMappingFor(string issueKey, List<KeyValuePair<int, int>> mappings);
        void DeleteCommentMappingFor(string issueKey);
        /// <summary>
        /// Date-window queries return keys only, full issues with just a lower bound, or full
        /// issues with both bounds.
        /// </summary>
        IEnumerable<string> GetAllIssuesToSyncKeys(DateTime newerThan, DateTime olderThan);
        IEnumerable<JToken> GetAllIssuesToSync(DateTime newerThan);
        IEnumerable<JToken> GetAllIssuesToSync(DateTime newerThan, DateTime olderThan);
        /// <summary>
        /// Paged variant: startAt and maxResults select a page, and total reports the full count
        /// through an out parameter, so a caller can loop with startAt 0, 50, 100 while it stays
        /// below total.
        /// </summary>
        List<JToken> GetIssuesToSync(DateTime newerThan, DateTime olderThan, int startAt, int maxResults, out int total);
        string GetTfsWorkItemIdFromIssue(JToken issue, SyncProfile syncProfile);
        /// <summary>
        /// Both license checks report failure through the out error flag and message alongside the
        /// returned License.
        /// </summary>
        License CheckLicenseForBtfJira(string jiraUrl, string jiraUser, string jiraPassword, out bool error, out string errorMessage);
        License CheckLicenseForOnDemandJira(string jiraUrl, out bool error, out string errorMessage);
        string SaveJiraAttachmentContents(JiraService.JiraAttachment attachment);
        /// <summary>
        /// The sprints helper is settable, so it can be assigned after construction.
        /// </summary>
        JiraSprintsService JiraSprintsService { get; set; }
    }
}
