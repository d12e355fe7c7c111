/*
 * TFS-side service: it creates, updates, unlinks and deletes work items from Jira issue JSON,
 * creates or updates Jira issues from work items, and fetches work items by date window or by id.
 * It also browses a TFS server for collections, projects and fields, either through a SyncProfile
 * or from raw connection details: hosted flag, URL, user, domain and password. Single-item lookups
 * return nullable key/value pairs, and several members expose field metadata and the link types
 * used for subtasks.
 */
using System;
using System.Collections.Generic;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;

namespace synchronizer.Services
{
    public interface ITfsService : IConfigured
    {
       /// <summary>
       /// Returns a string and reports created sub-pairs through the out list, which the
       /// implementation must assign on every return path.
       /// </summary>
       String CreateJiraIssueFromTfs(WorkItem workItem, bool noSubtaskSync, out List<Tuple<string, int>> createdSubPairs);

       void UpdateJiraIssueFromTfs(WorkItem workItem);

       WorkItem GetWorkItem(int workItemId);
       
        /// <summary>
        /// createdSubPairs is passed by ref, so the caller must assign the list before the call and
        /// may find it modified or replaced afterwards.
        /// </summary>
        WorkItem CreateWorkItem(JToken issue, bool syncAttachments, ref List<Tuple<string, int>> createdSubPairs);

        void UpdateWorkItem(JToken issue, ref List<Tuple<string, int>> createdSubPairs);

        void UnlinkWorkItem(int workItemId);
        
        void DeleteWorkItem(int workItemId);

        string GetJiraIssueKeyFromWorkItem(WorkItem workItem, SyncProfile syncProfile);

        IEnumerable<WorkItem> GetWorkItemsToSync(DateTime newerThan);
        /// <summary>
        /// Takes both a newerThan and an olderThan bound, whereas GetWorkItemsToSync takes only the
        /// lower one.
        /// </summary>
        IEnumerable<WorkItem> GetAllWorkItemIds(DateTime newerThan, DateTime olderThan);
        IEnumerable<WorkItem> GetWorkItemsForIds(int[] ids);
        List<KeyValuePair<string, string>> GetTfsCollections(bool hostedTfs, string url, string user, string domain, string password);
        /// <summary>
        /// Needs the same connection details as GetTfsCollections plus a collection guid, and
        /// returns projects as string key/value pairs.
        /// </summary>
        List<KeyValuePair<string, string>> GetTfsProjects(bool hostedTfs, string url, string user, string domain, string password, string collectionguid);

        bool IsFieldDefined(SyncProfile syncProfile, string fieldName);
        IEnumerable<WorkItemLinkType> GetLinkTypesForSubtasks(SyncProfile syncProfile);

        List<KeyValuePair<string, string>> GetFieldNames(SyncProfile syncProfile, bool all);
        /// <summary>
        /// Overload taking raw connection details with collection and project instead of a
        /// SyncProfile; the all flag appears in both overloads.
        /// </summary>
        List<KeyValuePair<string, string>> GetFieldNames(bool hostedTfs, string url, string user, string domain, string pwd, string collection, string proj, bool all);

        /// <summary>
        /// These lookups return nullable pairs, so callers must check HasValue before reading Key
        /// or Value.
        /// </summary>
        KeyValuePair<string, string>? GetProjectCollection(SyncProfile syncProfile, string tfsCollectionGuid);
        TfsTeamProjectCollection GetProjectCollectionObject(SyncProfile syncProfile, string tfsCollectionGuid);
        KeyValuePair<string, string>? GetTfsProject(SyncProfile syncProfile, string tfsCollectionGuid, string tfsProjectGuid);
        KeyValuePair<string, string>? GetCustomField(SyncProfile syncProfile, string tfsCollectionGuid, string tfsProjectGuid, string tfsJiraCustomFieldName);

        TfsFieldMeta GetFieldMetadata(SyncProfile syncProfile, FieldMapping mapping);
        String GetIssueMappedType(SyncProfile syncProfile, JToken issue);

        string SaveTfsAttachmentContents(Attachment attachment);

        void TestConnection(bool hostedTfs, string url, string user, string domain, string password);

        /// <summary>
        /// Takes the same collection, field-metadata dictionary and mapped-field list shape as the
        /// transitioner services, and returns an int.
        /// </summary>
        int GetWorkItemUpdateData(TfsTeamProjectCollection collection, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IEnumerable<string> mappedFields, WorkItem workItem, JToken issue);

        bool ValidateAndSaveWorkItem(WorkItem workItem);
    }
}
