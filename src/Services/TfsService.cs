/*
 * Links TFS work items with JIRA issues over the TFS client object model. Every connection goes
 * through GetConfigurationServer, which opens and authenticates a new configuration server. Hosted
 * servers get basic credentials and local servers get network credentials. The discovery methods
 * list collections, projects, fields and link types for setup screens. Most instance methods read
 * the shared SynchronizationService.SyncProfile, so it must be set before they run. Work items are
 * selected with WIQL, built from JIRA issue JSON through FieldMapper, linked by storing the issue
 * key in a custom field or a prefixed history comment, and then given JIRA attachments and subtask
 * links.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.TeamFoundation.Framework.Common;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;
using synchronizer.Mapping;
using log4net;
using System.Linq;
using System.Net;
using System.IO;
using System.Text;
using synchronizer.Helpers;
using synchronizer.Utils;
using System.Globalization;
using synchronizer.Services.Analytics;
using Unity;

namespace synchronizer.Services
{
    /// <summary>
    /// Works as both a TFS discovery helper and the TFS side of the synchronizer. It keeps no
    /// connection between calls. Each public operation builds its own configuration server, project
    /// collection and WorkItemStore from the profile it is given or from the current SyncProfile.
    /// </summary>
    public class TfsService : ITfsService, IConfigured
    {
        /// <summary>
        /// These collaborator properties carry no injection attribute here, so each must be
        /// assigned before a method that uses it runs. For example, CreateWorkItem needs
        /// SynchronizationService, JiraService and RealtimeSynchronizationAnalyticsService.
        /// </summary>
        public ITfsWorkItemTransitionerService TfsWorkItemTransitionerService { get; set; }
        public IJiraService JiraService { get; set; }
        public ISynchronizationService SynchronizationService { get; set; }
        public ISubtaskSynchronizationService SubtasksSynchronizer { get; set; }
        public IInitialSyncLogService InitialSyncLogService { get; set; }
        /// <summary>
        /// Unity injects this property through the Dependency attribute. It is only called after a
        /// work item has been created or updated successfully.
        /// </summary>
        [Dependency]
        public IRealtimeSynchronizationAnalyticsService RealtimeSynchronizationAnalyticsService { get; set; }
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsService));

        /// <summary>
        /// Marks the history comment that holds the issue key. GetIssueKeyFromHistoryFieldValue
        /// reads the key as the text between this prefix and the first space. For example,
        /// "##TFS4JIRA_PRJ-12 - this is..." yields "PRJ-12".
        /// </summary>
        public const string TfsHistoryPrefix = "##TFS4JIRA_";
        /// <summary>
        /// Written after the prefix when the key is null or empty, so an unlink leaves a readable
        /// marker. Reading it back gives "" rather than a key.
        /// </summary>
        public const string TfsHistoryNoIssueKeySpecialValue = "NONE";
            
        /// <summary>
        /// Overwrites the in-memory AppSettings entry, not the config file. The value is the
        /// application's physical root plus App_Data\TFSClientCache, so it only has effect for code
        /// that reads the setting after this runs.
        /// </summary>
        public void configured()
        {
            // configure WorkItemTrackingCacheRoot to App_Data folder (point to writable folder in Azure):
            System.Web.Configuration.WebConfigurationManager.AppSettings["WorkItemTrackingCacheRoot"] = Path.Combine(System.Web.HttpRuntime.AppDomainAppPath, "App_Data", "TFSClientCache");

        }

        /// <see cref="synchronizer.Services.ITfsService.GetCustomField"/>
        public KeyValuePair<string, string>? GetCustomField(SyncProfile syncProfile, string tfsCollectionGuid, string tfsProjectGuid, string tfsJiraCustomFieldName)
        {
            // In history mode the key lives in a history comment instead of a field. A pair with
            // empty key and name is returned so callers see a non-null result without a server
            // round trip.
            if (syncProfile.UseTfsHistory)
            {
                return new KeyValuePair<string, string>("", "");
            }
            // With all set to false, only custom string fields are fetched, meaning fields outside
            // the System. and Microsoft. namespaces. Each call opens and authenticates a new
            // server connection.
            List<KeyValuePair<string, string>> fields = GetFieldNames(syncProfile.HostedTfs,
                syncProfile.TfsUrl, syncProfile.TfsUser, syncProfile.TfsDomain, syncProfile.TfsPassword,
                tfsCollectionGuid, tfsProjectGuid, false);

            if (fields == null)
            {
                return null;
            }
            // Returns the first field whose reference name matches exactly, using a case-sensitive
            // comparison. If no field matches, the method falls through to null.
            foreach (var customField in fields.Where(customField => customField.Key == tfsJiraCustomFieldName))
            {
                return customField;
            }
            return null;
        }

        public IEnumerable<WorkItem> GetWorkItemsToSync(DateTime newerThan)
        {
            // Steps back 30 seconds so changes stamped near the last poll time are fetched again.
            // For example, 12:00:30 becomes 12:00:00. DateTime.MinValue is left alone because
            // subtracting from it would throw ArgumentOutOfRangeException, and it also selects the
            // no-date query below.
            DateTime changedSince = newerThan == DateTime.MinValue ? newerThan : newerThan.Subtract(new TimeSpan(0, 0, 30));

            // GetTfsProject returns the project id as Key and the display name as Value. If the
            // project is not found, .Value on the null result throws InvalidOperationException.
            KeyValuePair<string, string>? tfsProject = GetTfsProject(
                SynchronizationService.SyncProfile,
                SynchronizationService.SyncProfile.TfsCollection, SynchronizationService.SyncProfile.TfsProject);

            // Single quotes in the project name are doubled to keep the WIQL string literal
            // intact, so O'Brien becomes O''Brien. The "K" format appends "Z" for UTC times, an
            // offset for local times, and nothing for unspecified kinds. With MinValue there is no
            // date filter, so every work item in the project is returned.
            var wiql = changedSince == DateTime.MinValue
                ? "Select [System.Id], [System.Title] From WorkItems Where [System.TeamProject] = '" + tfsProject.Value.Value.Replace("'", "''") + "' Order By [System.ChangedDate] Desc"
                : "Select [System.Id], [System.Title] From WorkItems Where [System.TeamProject] = '" + tfsProject.Value.Value.Replace("'", "''") + "' and [System.ChangedDate] >= '" +
                  changedSince.ToString("yyyy-MM-ddTHH:mm:ssK", CultureInfo.InvariantCulture) + "' Order By [System.ChangedDate] Desc";

            WorkItemCollection workItemCollection = Query(wiql);

            Log.Debug("Found " + workItemCollection.Count + " work item(s) to sync");

            // Sets how many work items the collection fetches per page as the caller enumerates.
            // The Count logged above is read before this setting is changed.
            workItemCollection.PageSize = 50;

            // OfType is lazy, so work item pages are only pulled from the server while the caller
            // iterates.
            return workItemCollection.OfType<WorkItem>();
        }

        /// <summary>
        /// Both date bounds are inclusive and no 30-second margin is applied. Results come oldest
        /// first, unlike GetWorkItemsToSync, which returns newest first.
        /// </summary>
        public IEnumerable<WorkItem> GetAllWorkItemIds(DateTime newerThan, DateTime olderThan)
        {
            KeyValuePair<string, string>? tfsProject = GetTfsProject(
                SynchronizationService.SyncProfile,
                SynchronizationService.SyncProfile.TfsCollection,
                SynchronizationService.SyncProfile.TfsProject);

            var wiql = "SELECT [System.Id] " +
                       "FROM WorkItems " +
                       "WHERE [System.TeamProject] = '" + tfsProject.Value.Value.Replace("'", "''") + "' " +
                       "AND [System.ChangedDate] >= '" + newerThan.ToString("yyyy-MM-ddTHH:mm:ssK", CultureInfo.InvariantCulture) + "' " +
                       "AND [System.ChangedDate] <= '" + olderThan.ToString("yyyy-MM-ddTHH:mm:ssK", CultureInfo.InvariantCulture) + "' " +
                       "ORDER BY [System.ChangedDate] ASC";

            return Query(wiql).OfType<WorkItem>();
        }

        public IEnumerable<WorkItem> GetWorkItemsForIds(int[] ids)
        {
            // An empty array returns an empty list without contacting TFS. It also avoids building
            // an invalid "IN ()" clause.
            if (ids.Count() == 0)
                return new List<WorkItem>();

            KeyValuePair<string, string>? tfsProject = GetTfsProject(
                SynchronizationService.SyncProfile,
                SynchronizationService.SyncProfile.TfsCollection,
                SynchronizationService.SyncProfile.TfsProject);

            // The ids are joined without quoting because they are integers. For example, {3, 7}
            // gives "[System.Id] IN (3,7)". Ids from another project are filtered out by the
            // TeamProject condition.
            var wiql = "SELECT [System.Id], " +
                "[System.Title] " +
            "FROM WorkItems " +
            "WHERE [System.TeamProject] = '" + tfsProject.Value.Value.Replace("'", "''") + "' " +
                    "AND [System.Id] IN (" + string.Join(",", ids) + ") " + 
            "ORDER BY [System.ChangedDate] DESC";

            return Query(wiql).OfType<WorkItem>();
        }

        /// <summary>
        /// Queries TFS and returns list of work items in collection.
        /// </summary>
        /// <param name="wiql">Work Item Query Language string.</param>
        private WorkItemCollection Query(string wiql)
        {
            // Logs the full WIQL text at debug level, including the project name.
            Log.Debug("Sending query: " + wiql);

            // Always runs against the current SyncProfile's store. The null context means the
            // query uses no macro values. The final argument turns off day precision, so the time
            // part of the ChangedDate literals is respected.
            var wiqlQuery = new Query(GetWorkItemStore(), wiql, null, false);

            // The asynchronous begin call is followed at once by EndQuery, so the call blocks
            // until TFS returns the result collection.
            var queryAsyncResult = wiqlQuery.BeginQuery();
            return wiqlQuery.EndQuery(queryAsyncResult);
        }

        /// <summary>
        /// Used to test access to tfs. Just test, if the connection is working. 
        /// </summary>
        /// <param name="hostedTfs">If true, then it connects to Visual Studio Online service, else to local TFS server.</param>
        /// <param name="url">TFS url, for example: https://myname.visualstudio.com/</param>
        /// <param name="user">TFS user, for example: myname</param>
        /// <param name="domain">TFS domain</param>
        /// <param name="password">TFS password</param>
        public void TestConnection(bool hostedTfs, string url, string user, string domain, string password)
        {
            // GetConfigurationServer authenticates and wraps any failure in an exception. Success
            // is therefore signalled only by this method returning normally.
            GetConfigurationServer(hostedTfs, url, user, domain, password);
            // no exception is thrown = true connections is successful
        }

        /// <summary>
        /// Gets list of available project collections.
        /// </summary>
        /// <param name="hostedTfs">If true, then it connects to Visual Studio Online service, else to local TFS server.</param>
        /// <param name="url">TFS url, for example: https://myname.visualstudio.com/</param>
        /// <param name="user">TFS user, for example: myname</param>
        /// <param name="domain">TFS domain</param>
        /// <param name="password">TFS password</param>
        public List<KeyValuePair<string, string>> GetTfsCollections(bool hostedTfs, string url, string user, string domain, string password)
        {

            // Lists only collections that pass EnsureAuthenticated for these credentials. Each key
            // is the collection's InstanceId in lowercase hyphenated Guid format.
            return GetProjectCollectionsFrom(GetConfigurationServer(hostedTfs, url, user, domain, password));
        }

        /// <summary>
        /// Gets TFS project collection.
        /// </summary>
        /// <param name="syncProfile"></param>
        /// <param name="tfsCollectionGuid">TFS project collection guid. Note: guid type is a string because of web DDL values attribute.</param>
        /// <returns>Or null when not found.</returns>
        public virtual KeyValuePair<string, string>? GetProjectCollection(SyncProfile syncProfile, string tfsCollectionGuid)
        {

            // Opens and authenticates a new connection, then lists every collection the
            // credentials can reach.
            List<KeyValuePair<string, string>> collections = GetProjectCollectionsFrom(GetConfigurationServer(syncProfile));

            if (collections == null)
            {
                return null;
            }
            // The comparison is an exact string match against Guid.ToString(), so
            // tfsCollectionGuid must be lowercase with hyphens. Braces or uppercase letters would
            // find nothing and return null.
            foreach (var coll in collections.Where(coll => coll.Key == tfsCollectionGuid))
            {
                return coll;
            }
            return null;
        }

        /// <summary>
        /// Gets TFS project collection object (TfsTeamProjectCollection).
        /// </summary>
        /// <returns>Or null when not found.</returns>
        public TfsTeamProjectCollection GetProjectCollectionObject(SyncProfile syncProfile, string tfsCollectionGuid)
        {

            // Uses the same exact string comparison as GetProjectCollection. The collections were
            // already authenticated when they were listed.
            var collections = GetProjectCollectionObjectsFrom(GetConfigurationServer(syncProfile));

            if (collections != null)
            {
                return collections.FirstOrDefault(coll => coll.InstanceId.ToString().Equals(tfsCollectionGuid));
            }

            return null;
        }

        /// <summary>
        /// Gets list of available TFS projects.
        /// </summary>
        /// <param name="hostedTfs">If true, then we are using Visual Studio Online service, else local TFS server.</param>
        /// <param name="url">Tfs url, for example: https://myname.visualstudio.com/</param>
        /// <param name="user">TFS user</param>
        /// <param name="domain">TFS domain</param>
        /// <param name="password">TFS password</param>
        /// <param name="collectionguid">TFS collection guid</param>
        public List<KeyValuePair<string, string>> GetTfsProjects(bool hostedTfs, string url, string user, string domain, string password, string collectionguid)
        {
            // new Guid throws FormatException when collectionguid is not a valid Guid string, and
            // that happens before any project is listed.
            return GetTfsProjectsFrom(GetConfigurationServer(hostedTfs, url, user, domain, password), new Guid(collectionguid));
        }

        /// <summary>
        /// Gets TFS project.
        /// </summary>
        /// <param name="syncProfile"></param>
        /// <param name="tfsCollectionGuid"></param>
        /// <param name="tfsProjectGuid">TFS project id. Note: id type is a string because of web DDL values attribute.</param>
        /// <returns>Or null when not found.</returns>
        public virtual KeyValuePair<string, string>? GetTfsProject(SyncProfile syncProfile, string tfsCollectionGuid, string tfsProjectGuid)
        {

            // Lists the collection's direct team project catalog nodes. Each key is the catalog's
            // ProjectId property and each value is the project's display name.
            List<KeyValuePair<string, string>> projects = GetTfsProjectsFrom(GetConfigurationServer(syncProfile), new Guid(tfsCollectionGuid));

            if (projects == null)
            {
                return null;
            }
            // Matches on the ProjectId string exactly, so the id must use the same form the
            // catalog returns.
            foreach (var proj in projects.Where(proj => proj.Key == tfsProjectGuid))
            {
                return proj;
            }
            return null;
        }

        /// <summary>
        /// Gets available fields.
        /// </summary>
        /// <param name="hostedTfs">If true, then we are using Visual Studio Online service, else local TFS server.</param>
        /// <param name="url"></param>
        /// <param name="user">TFS user login (if local TFS), or user login or email address for VSO.</param>
        /// <param name="domain">TFS domain (if local TFS), empty for VSO.</param>
        /// <param name="password">TFS password, or personal access token for VSO.</param>
        /// <param name="collectionguid">TFS collection id.</param>
        /// <param name="projectguid">TFS project id.</param>
        /// <param name="all">If false, returns only custom fields. If true, returns all fields.</param>
        private static IEnumerable<KeyValuePair<string, string>> GetFields(bool hostedTfs, string url, string user, string domain, string password,
            string collectionguid, string projectguid, bool all)
        {
            // Finds the project by checking whether its URI path ends with "/" plus the id,
            // ignoring case. For example, ".../Project/5f0c..." matches "5F0C...". When no project
            // matches, GetFieldsFromProject receives null and returns an empty list.
            return GetFieldsFromProject(GetWorkItemStore(GetConfigurationServer(hostedTfs, url, user, domain, password).GetTeamProjectCollection(new Guid(collectionguid))).Projects
                .Cast<Project>()
                .FirstOrDefault(p => p.Uri.AbsolutePath.ToLowerInvariant().EndsWith("/" + projectguid.ToLowerInvariant())), all);
        }

        /// <summary>
        /// Checks if fieldName is present in TFS workitem definition
        /// </summary>
        public bool IsFieldDefined(SyncProfile syncProfile, string fieldName)
        {
            // Requests all fields, including System. and Microsoft. ones. The match on reference
            // name is exact and case-sensitive.
            var fields = GetFieldNames(syncProfile, true);

            return fields.Any(f => f.Key.Equals(fieldName));
        }

        /// <summary>
        /// Gets available TFS link types that could be used for synchronizing issue - sub task synchronizing.
        /// </summary>
        /// <returns>List of TFS link types.</returns>
        public IEnumerable<WorkItemLinkType> GetLinkTypesForSubtasks(SyncProfile syncProfile)
        {
            // Uses the profile's collection and opens a new server connection for each call.
            TfsTeamProjectCollection teamProjectColl = GetConfigurationServer(syncProfile).GetTeamProjectCollection(new Guid(syncProfile.TfsCollection));
            WorkItemStore workItemStore = teamProjectColl.GetService<WorkItemStore>();

            // Keeps active link types that are non-circular, directional and have tree topology.
            // These are parent/child-style link types where each item has at most one parent. The
            // query is lazy and runs when the caller enumerates it.
            var activeLinks = workItemStore.WorkItemLinkTypes.Where(type => type.IsActive);
            var noncircularLinks = from type in activeLinks
                                   where type.IsNonCircular
                                   select type;
            var directionalLinks = from type in noncircularLinks
                                   where type.IsDirectional
                                   select type;
            var treeLinks = from type in directionalLinks
                            where type.LinkTopology == WorkItemLinkType.Topology.Tree
                            select type;

            return treeLinks;
        }

        /// <summary>
        /// Gets available fields.
        /// </summary>
        /// <param name="syncProfile"></param>
        /// <param name="all">If false, returns only custom fields. If true, returns all fields.</param>
        public List<KeyValuePair<string, string>> GetFieldNames(SyncProfile syncProfile, bool all)
        {
            // Uses the profile's collection and project ids.
            return GetFieldNames(syncProfile.HostedTfs, syncProfile.TfsUrl, syncProfile.TfsUser, syncProfile.TfsDomain, 
                syncProfile.TfsPassword, syncProfile.TfsCollection, syncProfile.TfsProject, all);
        }

        /// <summary>
        /// Get fields
        /// </summary>
        /// <param name="hostedTfs">If true, then we are using Visual Studio Online service, else local TFS server.</param>
        /// <param name="url">Tfs url, for example: https://myname.visualstudio.com/</param>
        /// <param name="user">TFS user</param>
        /// <param name="domain">TFS domain</param>
        /// <param name="pwd">TFS password</param>
        /// <param name="collection">TFS collection guid. Note: guid type is a string because of web DDL values attribute.</param>
        /// <param name="proj">TFS project guid. Note: guid type is a string because of web DDL values attribute.</param>
        /// <param name="all">If false, returns only custom fields. If true, returns all fields.</param>
        public List<KeyValuePair<string, string>> GetFieldNames(bool hostedTfs, string url, string user, string domain, string pwd, string collection, string proj, bool all)
        {
            // Materializes the lazy field query. Callers get a list that may be empty but is never
            // null.
            return GetFields(hostedTfs, url, user, domain, pwd, collection, proj, all).ToList();
        }

        /// <summary>
        /// Gets metadata about specific tfsField which relates to jiraField.
        /// </summary>
        /// <param name="syncProfile"></param>
        /// <param name="mapping">Mapping between TFS work item and JIRA issue.</param>
        /// <returns>Returns metadata about specific TFS field which relates to JIRA field.</returns>
        public TfsFieldMeta GetFieldMetadata(SyncProfile syncProfile, FieldMapping mapping)
        {
            // Walks every work item type in the project and collects each definition of the
            // requested field. Name and type come from the first definition found, while allowed
            // values are merged from all of them. Any exception is logged at debug level and
            // rethrown unchanged.
            try
            {
                Log.Debug("calling GetConfigurationServer()...");

                TfsConfigurationServer cfgs = GetConfigurationServer(syncProfile);

                Log.Debug("calling GetTeamProjectCollection()...");

                TfsTeamProjectCollection teamProjectColl = cfgs.GetTeamProjectCollection(new Guid(syncProfile.TfsCollection));

                Log.Debug("calling GetService()...");

                WorkItemStore workItemStore = (WorkItemStore) teamProjectColl.GetService(typeof(WorkItemStore));
                // Finds the project by matching the end of its URI path against the profile's
                // project id, ignoring case. If no project matches, an exception is thrown.
                Project project = workItemStore.Projects.Cast<Project>().FirstOrDefault(p => p.Uri.AbsolutePath.ToLowerInvariant().EndsWith("/" + syncProfile.TfsProject.ToLowerInvariant()));

                if (project == null)
                {
                    throw new Exception("Unable to find project " + syncProfile.TfsProject);
                }

                string tfsFieldName = mapping.TfsField;

                Log.Debug("trying to get meta for field: " + tfsFieldName);

                // Subtask work item type mapping uses the profile's work item type field.
                if (tfsFieldName.Equals("###TFS4JIRA###.JIRA.subtask.System.WorkItemType"))
                {
                    // Only the local lookup name is replaced. mapping.TfsField still holds the
                    // pseudo name, which is what stops AddRaiseErrorOption from adding a "-error-"
                    // option.
                    tfsFieldName = syncProfile.TfsWorkItemTypeField;
                }

                // Stays null when no work item type defines the field. In that case the method
                // returns null and no options are added.
                TfsFieldMeta meta = null;
                // Flattens all types' field definitions into one sequence, so a field shared by
                // Bug and Task appears twice.
                var fieldDefinitions = project.WorkItemTypes.Cast<WorkItemType>()
                    .SelectMany(type => type.FieldDefinitions.Cast<FieldDefinition>(), (type, fd) => new {type, fd})
                    .Where(c => c.fd.ReferenceName.Equals(tfsFieldName))
                    .Select(c => c.fd);
                foreach (FieldDefinition field in fieldDefinitions)
                {
                    // Name and type are taken from the first matching definition only. Later
                    // definitions just add allowed values.
                    if (meta == null)
                    {
                        meta = new TfsFieldMeta
                        {
                            Name = field.Name,
                            Type = field.FieldType.ToString(),
                        };
                    }

                    // Runs once per matching definition. The helper checks for an existing
                    // "-error-" entry before inserting another.
                    AddRaiseErrorOption(mapping.TfsField, meta);

                    // Tree path mappings return after the first matching definition. Their allowed
                    // values are replaced by every iteration or area node path, unsorted, and no
                    // "-empty-" option is appended.
                    if (mapping.IsTreePathMapping)
                    {
                        // meta.allowedValues should contain all possible TreePath values for selected field
                        meta.AllowedValues = GetTreePathFieldAllowedValues(syncProfile, teamProjectColl, mapping);
                        return meta;
                    }

                    // Work Item Type field: show all TFS work item types as options
                    if ("System.WorkItemType".Equals(tfsFieldName))
                    {
                        return GetWorkItemTypesFromProject(meta, project);
                    }

                    // A custom type field configured in the profile also gets the "Do nothing"
                    // option. The helper adds it only once.
                    if (syncProfile.TfsWorkItemTypeField.Equals(tfsFieldName))
                    {
                        AddDoNothingOption(meta);
                    }
                    
                    // Merges values across types, and the where clause drops values the list
                    // already reports as present. For example, Bug {A,B} and Task {B,C} give
                    // {A,B,C}.
                    if (field.AllowedValues != null && field.AllowedValues.Count > 0)
                    {
                        if (meta.AllowedValues == null)
                        {
                            meta.AllowedValues = new List<ValueWithLabel>();
                        }
                        foreach (var v in from object value in field.AllowedValues
                                           let v = value.ToString()
                                           where !meta.AllowedValues.Contains(v)
                                           select v)
                        {
                            meta.AllowedValues.Add(v);
                        }
                    }
                }

                // Sorting happens after all types are merged, so the order does not depend on type
                // order.
                if (meta != null && meta.AllowedValues != null)
                {
                    meta.AllowedValues = meta.AllowedValues.OrderBy(v => v).ToList();
                }

                if (meta != null)
                {
                    // "-empty-" is appended after "-error-" was inserted at the front, so a
                    // typical default list reads "-error-", ..., "-empty-".
                    AddEmptyOption(tfsFieldName, meta);
                }

                return meta;

            }
            catch (Exception ex)
            {
                Log.Debug(ex.Message, ex);

                throw;
            }
        }

        /// <summary>
        /// Iterates trough nodes recursively.
        /// </summary>
        /// <param name="nodeCollection"></param>
        /// <returns></returns>
        private static IEnumerable<Microsoft.TeamFoundation.WorkItemTracking.Client.Node> GetTreePathNodesRecursively(NodeCollection nodeCollection)
        {
            // Performs a depth-first pre-order walk, listing each node before its descendants. For
            // example, root A with children B (child C) and D gives A, B, C, D. An empty
            // collection gives an empty list.
            var nodesAndChildren = new List<Microsoft.TeamFoundation.WorkItemTracking.Client.Node>();

            foreach (Microsoft.TeamFoundation.WorkItemTracking.Client.Node node in nodeCollection)
            {
                nodesAndChildren.Add(node);
                nodesAndChildren.AddRange(GetTreePathNodesRecursively(node.ChildNodes));
            }

            return nodesAndChildren;
        }

        /// <summary>
        /// Gets Allowed TFS Tree paths.
        /// </summary>
        /// <param name="syncProfile"></param>
        /// <param name="projectCollection"></param>
        /// <param name="mapping"></param>
        /// <returns></returns>
        public static List<ValueWithLabel> GetTreePathFieldAllowedValues(SyncProfile syncProfile, TfsTeamProjectCollection projectCollection, FieldMapping mapping)
        {

            // Opens the WorkItemStore from the given collection and finds the project by URI
            // suffix, as GetFieldMetadata does.
            var wis = (WorkItemStore) (projectCollection.GetService(typeof(WorkItemStore)));
            var project = wis.Projects.Cast<Project>().FirstOrDefault(p => p.Uri.AbsolutePath.ToLowerInvariant().EndsWith("/" + syncProfile.TfsProject.ToLowerInvariant()));

            if (project == null)
            {
                throw new Exception("Unable to find project " + syncProfile.TfsProject);
            }

            NodeCollection rootNodeCollection;

            // Only the exact reference names System.IterationPath and System.AreaPath are
            // accepted. Any other field throws.
            if ("System.IterationPath".Equals(mapping.TfsField))
            {
                rootNodeCollection = project.IterationRootNodes;
            }
            else if ("System.AreaPath".Equals(mapping.TfsField))
            {
                rootNodeCollection = project.AreaRootNodes;
            }
            else
            {
                throw new Exception("TreePath mapping is supported only for fields IterationPath and AreaPath");
            }

            // Each option is the node's full path, so nested nodes carry every ancestor's name.
            return GetTreePathNodesRecursively(rootNodeCollection)
                .Select(node => new ValueWithLabel(node.Path))
                .ToList();
        }

        private static void AddEmptyOption(string tfsFieldName, TfsFieldMeta fieldMeta)
        {
            // Work item type and state are never offered an "-empty-" default.
            if (new[] { "System.WorkItemType", "System.State" }.Contains(tfsFieldName))
            {
                return;
            }

            // There is no duplicate check here, so the method relies on GetFieldMetadata calling
            // it at most once per result.
            if (fieldMeta.AllowedDefaultValuesWithLabels == null)
            {
                fieldMeta.AllowedDefaultValuesWithLabels = new List<ValueWithLabel>();
            }

            fieldMeta.AllowedDefaultValuesWithLabels.Add(new ValueWithLabel {
                Value = "-empty-",
                Label = "Empty value"
            });
        }

        private static void AddRaiseErrorOption(string tfsFieldName, TfsFieldMeta fieldMeta)
        {
            // The subtask type pseudo-field never gets a "Raise error" option.
            if (new[] { "###TFS4JIRA###.JIRA.subtask.System.WorkItemType" }.Contains(tfsFieldName))
            {
                return;
            }

            if (fieldMeta.AllowedDefaultValuesWithLabels == null)
            {
                fieldMeta.AllowedDefaultValuesWithLabels = new List<ValueWithLabel>();
            }
            // Guards against duplicates because GetFieldMetadata calls this once per matching type
            // definition.
            if (fieldMeta.AllowedDefaultValuesWithLabels.Contains("-error-"))
            {
                return;
            }
            // Inserted at index 0 so "Raise error" is always the first default option.
            fieldMeta.AllowedDefaultValuesWithLabels.Insert(0, new ValueWithLabel {
                Value = "-error-", Label = "Raise error"
            });
        }

        /// <summary>
        /// A null meta passes straight through. Otherwise the project's type names are appended,
        /// the list is sorted and "Do nothing" is added to the defaults.
        /// </summary>
        private static TfsFieldMeta GetWorkItemTypesFromProject(TfsFieldMeta meta, Project project)
        {
            if (meta != null)
            {
                if (meta.AllowedValues == null)
                {
                    meta.AllowedValues = new List<ValueWithLabel>();
                }
                foreach (Microsoft.TeamFoundation.WorkItemTracking.Client.WorkItemType type in project.WorkItemTypes)
                {
                    meta.AllowedValues.Add(type.Name);
                }

                meta.AllowedValues = meta.AllowedValues.OrderBy(v => v).ToList();
                AddDoNothingOption(meta);
                
            }
            return meta;
        }

        /// <summary>
        /// Appends "-skip-" once. The Contains check skips it if it is already present.
        /// </summary>
        private static void AddDoNothingOption(TfsFieldMeta meta)
        {
            if (meta.AllowedDefaultValuesWithLabels == null)
            {
                meta.AllowedDefaultValuesWithLabels = new List<ValueWithLabel>();
            }
            if (meta.AllowedDefaultValuesWithLabels.Contains("-skip-"))
            {
                return;
            }
            meta.AllowedDefaultValuesWithLabels.Add(new ValueWithLabel
            {
                Value = "-skip-",
                Label = "Do nothing"
            });
        }

        /// <summary>
        /// Queries only the direct ProjectCollection children of the catalog. Each collection is
        /// resolved by its InstanceId property, and collections that are null or fail
        /// authentication are dropped. ToList forces every authentication attempt to happen during
        /// this call.
        /// </summary>
        private static IEnumerable<TfsTeamProjectCollection> GetProjectCollectionObjectsFrom(TfsConfigurationServer cfgs)
        {
            Log.Debug(String.Format("Retrieving project collection objects from server: {0}, with catalog node: {1}", cfgs, cfgs.CatalogNode));
            Preconditions.checkNotNull(cfgs.CatalogNode, "Project list retrieved from TFS is empty, check if you have correct permissions to access it.");

            return cfgs.CatalogNode
                .QueryChildren(new[] {CatalogResourceTypes.ProjectCollection}, false, CatalogQueryOptions.None)
                .Select(collectionNode => new Guid(collectionNode.Resource.Properties["InstanceId"]))
                .Select(cfgs.GetTeamProjectCollection)
                .Where(collection => collection != null)
                .Where(IsTeamProjectCollectionAuthenticated)
                .ToList();
        }

        /// <summary>
        /// Returns false instead of throwing, so one inaccessible collection is left out without
        /// stopping the listing of the others. The reason is logged at debug level only.
        /// </summary>
        private static bool IsTeamProjectCollectionAuthenticated(TfsTeamProjectCollection collection)
        {
            try
            {
                collection.EnsureAuthenticated();
                return true;
            }
            catch(Exception e)
            {
                Log.Debug(string.Format("Collection {0} cannot be enabled because: {1}", collection.Name, e.Message));
                return false;
            }
        }

        /// <summary>
        /// Gets available project collections
        /// </summary>
        /// <param name="cfgs">TFS configuration server connection.</param>
        private static List<KeyValuePair<string, string>> GetProjectCollectionsFrom(TfsConfigurationServer cfgs)
        {
            Log.Debug(String.Format("Get tfs project from {0}", cfgs));
            Preconditions.checkNotNull(cfgs, "Configuration cannot be retrieved from TFS, check if you have correct permissions to access it.");

            // Every collection returned here has already passed EnsureAuthenticated.
            IEnumerable<TfsTeamProjectCollection> teamProjectCollections = GetProjectCollectionObjectsFrom(cfgs);

            var projectCollections = new List<KeyValuePair<string, string>>();

            foreach (var teamProjectCollection in teamProjectCollections)
            {
                if (teamProjectCollection != null)
                {
                    Guid projectCollectionId = teamProjectCollection.InstanceId;
                    string projectCollectionName = teamProjectCollection.Name;
                    // Keeps the text after the last "/" when one is present, otherwise after the
                    // last "\". LastIndexOf returns -1 when a character is absent, so Substring(0)
                    // keeps the whole name. For example, "server\Fabrikam" becomes "Fabrikam".
                    projectCollectionName = projectCollectionName.Contains("/") ? projectCollectionName.Substring(projectCollectionName.LastIndexOf("/", StringComparison.Ordinal) + 1) : projectCollectionName.Substring(projectCollectionName.LastIndexOf("\\", StringComparison.Ordinal) + 1);
                    // A name ending in a separator leaves an empty string, which is shown as
                    // "DefaultCollection".
                    if (string.IsNullOrEmpty(projectCollectionName))
                    {
                        projectCollectionName = "DefaultCollection";
                    }

                    // The key is InstanceId.ToString(), which is lowercase with hyphens.
                    // GetProjectCollection and GetProjectCollectionObject compare against exactly
                    // this form.
                    projectCollections.Add(new KeyValuePair<string, string>(projectCollectionId.ToString(), projectCollectionName));
                }
            }

            return projectCollections;
        }

        /// <summary>
        /// Gets available TFS project from a collection.
        /// </summary>
        /// <param name="cfgs">TFS configuration server connection.</param>
        /// <param name="collectionGuid">Guid of collection containing the projects.</param>
        private static List<KeyValuePair<string, string>> GetTfsProjectsFrom(TfsConfigurationServer cfgs, Guid collectionGuid)
        {
            Log.Debug(String.Format("Get tfs project from {0}", collectionGuid));
            Preconditions.checkNotNull(cfgs, "cfgs shouldn't be null");
            Preconditions.checkNotNull(collectionGuid, "collectionGuid shouldn't be null");

            // Resolves the collection by Guid on the configuration server and lists its team
            // projects.
            ReadOnlyCollection<CatalogNode> projects = getCatalogOfTeamProjectsFromCollection(cfgs.GetTeamProjectCollection(collectionGuid));

            Preconditions.checkNotNull(projects, "projects shouldn't be null");

            // create key values pair to each item in projects 
            return projects.Select(project => 
            {
                Preconditions.checkNotNull(project, "project shouldn't be null");
                Preconditions.checkNotNull(project.Resource, "project.Resource shouldn't be null");

                // The key is the catalog's ProjectId string and the value is the project display
                // name. CreateWorkItem later uses that display name to index
                // WorkItemStore.Projects.
                return new KeyValuePair<string, string>(
                    project.Resource.Properties["ProjectId"],
                    project.Resource.DisplayName
                    );
            
            }).ToList();
        }

        /// <summary>
        /// Gets projects from given collection.
        /// </summary>
        private static ReadOnlyCollection<CatalogNode> getCatalogOfTeamProjectsFromCollection(TfsTeamProjectCollection teamProjectCollection)
        {
            Preconditions.checkNotNull(teamProjectCollection, "teamProjectCollection shouldn't be null");

            // Passing false keeps the query to direct children, so only team projects directly
            // under the collection node are returned.
            return teamProjectCollection.CatalogNode.QueryChildren(new[] { CatalogResourceTypes.TeamProject }, false, CatalogQueryOptions.None);
        }

        /// <summary>
        /// A null project yields an empty list. Otherwise the fields are deduplicated by reference
        /// name across all work item types.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> GetFieldsFromProject(Project project, bool all)
        {
            var distinctFields = new List<KeyValuePair<string, string>>();

            var distinctFieldSources = new Dictionary<string, string>();

            if (project == null)
            {
                return distinctFields;
            }

            // Because && binds tighter than ||, the filter is all || (not System. && not
            // Microsoft. && string type). With all set, every field passes. Otherwise only custom
            // string fields pass.
            var fields = project.WorkItemTypes
                .Cast<Microsoft.TeamFoundation.WorkItemTracking.Client.WorkItemType>()
                .SelectMany(type => type.FieldDefinitions.Cast<FieldDefinition>(), (type, fd) => new { type, fd })
                .Where(c => all 
                    || !c.fd.ReferenceName.StartsWith("System.") 
                    && !c.fd.ReferenceName.StartsWith("Microsoft.")  
                    && c.fd.SystemType.Equals(typeof(string)))
                .Select(c => c.fd);

            foreach (FieldDefinition fieldDefinition in fields)
            {
                // When types share a reference name, the last definition's display name overwrites
                // earlier ones. The result order follows dictionary enumeration.
                distinctFieldSources[fieldDefinition.ReferenceName] = fieldDefinition.Name;
            }
            distinctFields.AddRange(distinctFieldSources);
            return distinctFields;
        }

        /// <summary>
        /// Create TfsConfigurationServer - constructor version with syncProfile
        /// </summary>
        private static TfsConfigurationServer GetConfigurationServer(SyncProfile syncProfile)
        {
            return GetConfigurationServer(syncProfile.HostedTfs, 
                syncProfile.TfsUrl, syncProfile.TfsUser, syncProfile.TfsDomain, syncProfile.TfsPassword);
        }

        /// <summary>
        /// Create TfsConfigurationServer
        /// </summary>
        /// <param name="hostedTfs">If true, creates connection to VSO service. Otherwise connects to local TFS server.</param>
        /// <param name="url">TFS url, for example: https://myname.visualstudio.com/</param>
        /// <param name="user">TFS user</param>
        /// <param name="domain">TFS domain</param>
        /// <param name="password">TFS password</param>
        public static TfsConfigurationServer GetConfigurationServer(bool hostedTfs, string url, string user, string domain, string password)
        {
            // Hosted servers get basic credentials, with interactive prompting disabled so a
            // failure throws instead of waiting for a login dialog. Local servers get a
            // NetworkCredential built from user, password and domain.
            TfsConfigurationServer cfgs;

            if (hostedTfs) // http creds needed
            {
                TfsClientCredentials tfsCreds = new TfsClientCredentials(new BasicAuthCredential(new NetworkCredential(user, password, domain)));
                cfgs = new TfsConfigurationServer(new Uri(url), tfsCreds);
                cfgs.ClientCredentials.AllowInteractive = false;
            } else // pw creds needed
            {
                cfgs = new TfsConfigurationServer(new Uri(url), new NetworkCredential(user, password, domain));
            }

            try
            {
                // Authenticates immediately, so bad URLs or credentials fail here rather than on
                // the first later call.
                cfgs.Authenticate();
            }
            catch (Exception ex)
            {
                // The message embeds HTML line breaks for display. The original exception is kept
                // as InnerException.
                throw new Exception("Error while connecting to TFS server: " + ex.Message +
                                    "<br><br>\nPlease ensure that 'Visual Studio Online' checkbox, TFS server URL, user login, domain and password are set correctly.", ex);
            }
            return cfgs;
        }

        /// <summary>
        /// Updates JIRA issue by fetched TFS work item.
        /// </summary>
        public void UpdateJiraIssueFromTfs(WorkItem workItem)
        {
            // Passes the work item to JiraService, which updates the already-linked JIRA issue.
            JiraService.UpdateIssue(workItem);
        }

        /// <summary>
        /// Creates a new JIRA issue
        /// </summary>
        public string CreateJiraIssueFromTfs(WorkItem workItem, bool noSubtaskSync, out List<Tuple<string, int>> createdSubPairs)
        {
            // The order is: create the JIRA issue, write its key into the work item, then validate
            // and save. If saving fails, the JIRA issue is deleted again. The issue is only
            // updated from the work item once the link has been saved.
            JObject jiraRsp = (JObject)JiraService.CreateIssue(workItem, noSubtaskSync, false, out createdSubPairs);

            // Reads the new issue key from the "key" property of the JIRA response.
            string issueKey = jiraRsp["key"].Value<string>();

            // Only changes the in-memory work item. Nothing reaches TFS until
            // ValidateAndSaveWorkItem saves it below.
            SaveJiraIssueKeyInWorkItem(issueKey, workItem, this.SynchronizationService.SyncProfile);

            bool useTfsHistory = this.SynchronizationService.SyncProfile.UseTfsHistory;

            try
            {
                // A false result covers both an invalid work item and a concurrent server-side
                // change. Both are turned into an exception, so the catch block deletes the new
                // JIRA issue.
                if (!ValidateAndSaveWorkItem(workItem))
                {
                    throw new Exception("TFS work item #" + workItem.Id + " could not be saved");
                }

                string msg = "Linked TFS work item #" + workItem.Id + " with JIRA issue " + issueKey;
                if (useTfsHistory)
                {
                    Log.Info(msg + " (history set)");
                }
                else
                {
                    Log.Info(msg + " (custom field value set)");
                }

            }
            catch (Exception ex)
            {
                // In case the JIRA issue could not be saved in TFS, delete newly created issue preventing duplicates on the next try
                TryDeleteJiraIssue(issueKey);

                string msgErr = "Error linking TFS work item #" + workItem.Id + " with JIRA issue key " + issueKey;
                if (useTfsHistory)
                {
                    msgErr +=  " (error setting history)";
                }
                else
                {
                    msgErr += " (error setting custom field value)";
                }

                // The original exception becomes the inner exception of the message that names the
                // linking step.
                throw new Exception(msgErr, ex);
            }


            // Reached only after the work item save succeeded, so the JIRA issue is updated from a
            // work item that already stores its key.
            JiraService.UpdateIssue(workItem);

            return issueKey;
        }

        /// <summary>
        /// Saves JIRA issue key to TFS work item.
        /// </summary>
        /// <remarks>
        /// SyncProfile.UseTfsHistory is true => saves to TFS History
        /// SyncProfile.UseTfsHistory is false => saves to custom TFS field value
        /// </remarks>
        private void SaveJiraIssueKeyInWorkItem(string issueKey, WorkItem workItem, SyncProfile syncProfile)
        {
            if (syncProfile.UseTfsHistory)
            {
                // The comment gets the prefix, then the key or "NONE" when the key is empty, then
                // fixed text. A space follows the key, which GetIssueKeyFromHistoryFieldValue
                // relies on. Setting History adds a new history entry when the work item is next
                // saved.
                workItem.History = TfsHistoryPrefix + (string.IsNullOrEmpty(issueKey) ? TfsHistoryNoIssueKeySpecialValue : issueKey) + " - this is special comment added by TFS4JIRA Synchronizer";
                return;
            }

            // The field name comes from the shared SyncProfile, not the syncProfile argument.
            workItem.Fields[this.SynchronizationService.SyncProfile.TfsJiraCustomFieldName].Value = issueKey;

        }

        private void SaveJiraIssueKeyInWorkItemIfItNotExist(string issueKey, WorkItem workItem, SyncProfile syncProfile)
        {
            // Scans the revision history even in custom field mode, because this call comes before
            // the mode check.
            string issueKeyOld = GetJiraIssueKeyFromHistory(workItem);

            // The condition reduces to: not in history mode, or the stored key differs. Custom
            // field mode always rewrites the same value. History mode only adds a comment when the
            // latest key changed, so repeated updates do not pile up identical history entries.
            if (!syncProfile.UseTfsHistory || (syncProfile.UseTfsHistory && !issueKeyOld.Equals(issueKey)))
            {
                SaveJiraIssueKeyInWorkItem(issueKey, workItem, syncProfile);
            }
        }

        /// <summary>
        /// Try-runs JiraService.DeleteIssue wrapped with try-catch
        /// </summary>
        private void TryDeleteJiraIssue(string issueKey)
        {
            // Errors are logged and swallowed, so the caller's own exception is the one that
            // propagates.
            try
            {
                JiraService.DeleteIssue(issueKey);
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("There was a problem with deleting JIRA issue: " + ex.Message);
            }
        }

        /// <summary>
        /// Gets work item with specified [System.Id]. 
        /// Raises exception if WorkItemStore is null or unable to get work item.
        /// </summary>
        /// <param name="workItemId">Work item id.</param>
        public WorkItem GetWorkItem(int workItemId)
        {
            Log.Debug("Getting work item with id #" + workItemId);
            // Uses the current SyncProfile's store and opens a new connection for each call.
            return GetWorkItemStore().GetWorkItem(workItemId);
        }

        public WorkItem GetWorkItem(int workItemId, SyncProfile profile)
        {
            Log.Debug("Getting work item with id #" + workItemId);
            
            WorkItemStore wis;

            // A null profile falls back to SynchronizationService.SyncProfile. That throws if the
            // shared profile is not set either.
            if (profile == null)
            {
                wis = GetWorkItemStore();
            } else
            {
                wis = GetWorkItemStore(profile);
            }

            return wis.GetWorkItem(workItemId);
        }

        /// <summary>
        /// Creates TFS work item for JIRA issue.
        /// </summary>
        /// <param name="issue"></param>
        /// <param name="syncAttachments"></param>
        /// <param name="createdSubPairs">Tuples of (child, parent) if subtask sync is configured</param>
        public WorkItem CreateWorkItem(JToken issue, bool syncAttachments, ref List<Tuple<string, int>> createdSubPairs)
        {
            SyncProfile syncProfile = this.SynchronizationService.SyncProfile;

            // Each of these steps opens its own connection: the store, the project lookup and the
            // collection passed to FieldMapper.
            WorkItemStore workItemStore = GetWorkItemStore();

            KeyValuePair<string, string>? tfsProject = GetTfsProject(syncProfile, syncProfile.TfsCollection, syncProfile.TfsProject);
            // Returns null without creating anything when the configured project id is not found.
            if (!tfsProject.HasValue)
            {
                return null;
            }
            Dictionary<string, JiraFieldMeta> jiraFieldsMeta = JiraService.GetCachedFieldsMetadata(syncProfile);

            // Indexes Projects by display name, taken from the Value of the project lookup.
            Project localProject = workItemStore.Projects[tfsProject.Value.Value];

            TfsTeamProjectCollection tpc = GetConfigurationServer(this.SynchronizationService.SyncProfile)
                                .GetTeamProjectCollection(new Guid(syncProfile.TfsCollection));
            
            string issueKey = issue["key"].ToString();

            // "-skip-" means the mapping asks for no work item, and the method returns null.
            string tfsType = GetIssueMappedType(syncProfile, issue);

            if (tfsType.Equals("-skip-"))
            {
                Log.Debug("Cannot create TFS work item from JIRA issue " + issueKey + " because this issue is marked for -skip-");
                return null;
            }

            // With the default type field, the mapped name selects the work item type. Otherwise
            // the project's first type is used, and the mapped value is written into the custom
            // type field further down.
            WorkItemType tfsIssueType = syncProfile.HasDefaultTfsWorkItemTypeField ? localProject.WorkItemTypes[tfsType] : localProject.WorkItemTypes[0];

            var newWorkItem = new WorkItem(tfsIssueType);

            foreach (string field in FieldMapper.GetTfsFieldsMapped(syncProfile.FieldMappings, true))
            {
                // Resolved reason, type and state are not copied from mappings here. The new item
                // keeps the initial values its type gives it.
                if ("Microsoft.VSTS.Common.ResolvedReason".Equals(field) 
                    || "System.WorkItemType".Equals(field) 
                    || "System.State".Equals(field))
                {
                    continue;
                }

                // Fields not defined on the chosen type are skipped. When the mapped value is
                // null, the field gets its server default.
                if (newWorkItem.Fields.Contains(field))
                {
                    object newValue = FieldMapper.GetTfsFieldValueFromIssue(this.SynchronizationService.SyncProfile, tpc, this.SynchronizationService.SyncProfile.FieldMappings, jiraFieldsMeta, field, issue, null, false);
                    newWorkItem.Fields[field].Value = newValue ?? newWorkItem.Fields[field].ValueWithServerDefault;
                }
            }

            if (!syncProfile.HasDefaultTfsWorkItemTypeField)
            {
                newWorkItem.Fields[syncProfile.TfsWorkItemTypeField].Value = tfsType;
            }
            
            // Writing the key before saving puts the link into the first revision of the new work
            // item.
            SaveJiraIssueKeyInWorkItem(issueKey, newWorkItem, syncProfile);

            // Validate lists the fields whose values TFS rejects. Each is formatted by
            // ValidationError, giving lines like "    * Title (System.Title): value" under a
            // heading.
            ArrayList invalidFields = newWorkItem.Validate();
            if (invalidFields != null && invalidFields.Count > 0)
            {
                var invalids = invalidFields.Cast<object>().Aggregate("The following TFS work item field values were not valid and could not be set:", (current, error) => current + ("\n    * " + ValidationError(error)));

                throw new Exception("Error creating TFS work item from JIRA issue " + issueKey, new Exception(invalids));
            }

            // Report reporter if TFS reporter's field is set up

            if (syncProfile.TfsJiraReporter != null)
            {
                // A missing or empty reporter object gives an empty string. Otherwise the
                // reporter's "name" is used.
                JToken jiraReporter = issue["fields"]["reporter"];

                newWorkItem.Fields[syncProfile.TfsJiraReporter].Value = jiraReporter != null && jiraReporter.HasValues ? (jiraReporter["name"].Value<string>()) : "";
            }

            // Returns null without saving when the item is still invalid at this point.
            if (!newWorkItem.IsValid())
            {
                return null;
            }

            // TFS assigns the work item's Id on save, so the log message and all later linking use
            // the new id.
            newWorkItem.Save();

            Log.Info("Created TFS work item #" + newWorkItem.Id + " from JIRA issue " + issueKey);

            // ProcessSubtaskLinking catches its own errors, so a linking failure does not undo the
            // saved work item.
            IEnumerable<Tuple<string, int>> subpairs = ProcessSubtaskLinking(newWorkItem, issue);

            if (subpairs != null)
            {
                createdSubPairs.AddRange(subpairs);
            }

            // The work item is already saved here, so an attachment failure throws while leaving
            // the new work item in TFS.
            if (syncAttachments)
            {
                try
                {
                    int attachmentsSynced = SyncAttachments(JiraService, newWorkItem, issue);
                    if (attachmentsSynced > 0)
                    {
                        Log.Info(String.Format("Synchronized TFS work item #{0} attachments with data from JIRA issue {1}", newWorkItem.Id, issueKey));
                    }
                }
                catch (Exception e)
                {
                    throw new Exception(String.Format("Error synchronizing TFS work item #{0} attachments with data from JIRA issue {1}", newWorkItem.Id, issueKey), e);
                }
            }
            
            // The creation event is only counted when every step above succeeded.
            RealtimeSynchronizationAnalyticsService.WorkItemCreatedEvent();

            return newWorkItem;
        }

        public string GetIssueMappedType(SyncProfile syncProfile, JToken issue)
        {
            // Uses cached JIRA field metadata and a new collection connection, and lets
            // FieldMapper resolve the TFS type name, which may be "-skip-".
            Dictionary<string, JiraFieldMeta> jiraFieldsMeta = JiraService.GetCachedFieldsMetadata(syncProfile);

            TfsTeamProjectCollection tpc = GetConfigurationServer(syncProfile)
                .GetTeamProjectCollection(new Guid(syncProfile.TfsCollection));

            return FieldMapper.GetTfsIssueType(tpc, syncProfile, jiraFieldsMeta, issue);

        }

        public void UpdateWorkItem(JToken issue, ref List<Tuple<string, int>> createdSubPairs)
        {
            TfsTeamProjectCollection collection = GetConfigurationServer(this.SynchronizationService.SyncProfile)
                                .GetTeamProjectCollection(new Guid(this.SynchronizationService.SyncProfile.TfsCollection));

            WorkItemStore wis = GetWorkItemStore(collection);
            
            string issueKey = issue["key"].ToString();
            // The work item id comes from the issue's JIRA custom field. A missing field throws on
            // ToString, and a blank or non-numeric value throws in int.Parse below.
            string workItemId = issue["fields"][this.SynchronizationService.SyncProfile.JiraTfsCustomFieldId].ToString();

            Log.Debug(String.Format("Work Item ID from issue {0} is: #{1}", issueKey, workItemId));
            
            int id = int.Parse(workItemId);

            WorkItem workItemToUpdate = wis.GetWorkItem(id);

            if (workItemToUpdate == null)
            {
                throw new Exception(String.Format("Unable to retrieve TFS work item #{0} to update from JIRA issue {1}", id, issueKey));
            }

            var jiraFieldsMeta = JiraService.GetCachedFieldsMetadata(this.SynchronizationService.SyncProfile);

            IEnumerable<string> mappedFields = FieldMapper.GetTfsFieldsMapped(this.SynchronizationService.SyncProfile.FieldMappings, false);

            // Applies only the values that changed and returns how many fields were set. The
            // reporter and issue key are adjusted only when this count is above zero.
            int workItemChanges = GetWorkItemUpdateData(collection, jiraFieldsMeta, mappedFields, workItemToUpdate, issue);
            
            if (workItemChanges > 0)
            {
                try
                {
                    // With no field changes the save is skipped. If the save returns false, the
                    // method ends early, skipping the transition, subtask linking, attachments,
                    // initial sync log and analytics event.
                    if (!ValidateAndSaveWorkItem(workItemToUpdate)) { return; } 
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("Could not update TFS work {0} with data from JIRA issue {1}", workItemToUpdate.Id, issue["key"]), ex);
                }
                Log.Info("Updated TFS work item #" + workItemToUpdate.Id + " with data from JIRA issue " + issueKey);
            }

            // The state transition runs even when no fields changed, so a JIRA status change alone
            // still moves the work item.
            TfsWorkItemTransitionerService.TransitionWorkItemIfNeeded(collection, jiraFieldsMeta, mappedFields, workItemToUpdate, issue);

            IEnumerable<Tuple<string, int>> subpairs = ProcessSubtaskLinking(workItemToUpdate, issue);

            if (subpairs != null)
            {
                createdSubPairs.AddRange(subpairs);
            }

            try
            {
                // Runs on every update. SyncAttachments itself checks whether JIRA-to-TFS
                // attachment sync is enabled and returns 0 when it is not.
                int attachmentsSynced = SyncAttachments(JiraService, workItemToUpdate, issue);
                if (attachmentsSynced > 0)
                {
                    Log.Info(String.Format("Synchronized TFS work item #{0} attachments with data from JIRA issue {1}", workItemToUpdate.Id, issueKey));
                }
            }
            catch (Exception e)
            {
                throw new Exception(String.Format("Error synchronizing TFS work item #{0} attachments with data from JIRA issue {1}", workItemToUpdate.Id, issueKey), e);
            }
            
            this.InitialSyncLogService.AddLog(this.SynchronizationService.SyncProfile, synchronizer.Services.InitialSyncLogService.InitialSyncLogType.Synchronized, string.Format("Issue {0} was synchronized with work item #{1}.", issueKey, workItemToUpdate.Id));

            RealtimeSynchronizationAnalyticsService.WorkItemUpdatedEvent();
            
        }

        public void UnlinkWorkItem(int workItemId)
        {
            WorkItemStore wis = GetWorkItemStore();

            WorkItem workItem = wis.GetWorkItem(workItemId);

            // Reads the current key first, so the log can name the issue that was unlinked.
            string issueKey = GetJiraIssueKeyFromWorkItem(workItem, this.SynchronizationService.SyncProfile);

            // In history mode this adds a "NONE" marker comment. In custom field mode it sets the
            // field to an empty string.
            ClearJiraIssueKeyInWorkItem(workItem, this.SynchronizationService.SyncProfile);

            if (!ValidateAndSaveWorkItem(workItem))
            {
                throw new Exception("TFS work item #" + workItemId + " could not be saved");
            }
            
            Log.Info(String.Format("Unlinked TFS work item #{0} that was previously linked with JIRA issue {1}", workItemId, issueKey));
        }

        public void DeleteWorkItem(int workItemId)
        {
            WorkItemStore wis = GetWorkItemStore();

            Log.Debug("Deleting TFS work item " + workItemId);

            // DestroyWorkItems returns one entry per item it failed to destroy, so any entry means
            // this id was not deleted.
            if (wis.DestroyWorkItems(new[] { workItemId }).Any())
            {
                throw new DeniedOrNotExistException("Could not delete TFS work item #" + workItemId);
            }
            // Refreshes and syncs the local client cache after deletion.
            wis.RefreshCache();
            wis.SyncToCache();

            Log.Info("Deleted TFS work item #" + workItemId);
        }

        public string GetJiraIssueKeyFromWorkItem(WorkItem workItem, SyncProfile syncProfile)
        {
            // In history mode the key comes from the latest prefixed comment, and an empty string
            // means no link.
            if (syncProfile.UseTfsHistory)
            {
                Log.Debug("    Getting JIRA issue from work item's #" + workItem.Id + " history");
                return GetJiraIssueKeyFromHistory(workItem);
            }

            // In custom field mode, a work item type without the configured field throws instead
            // of returning null.
            if (!workItem.Fields.Contains(syncProfile.TfsJiraCustomFieldName))
            {
                throw new Exception("Error getting issue key from work item. Work item #" + workItem.Id + " doesn't contains field \"" + syncProfile.TfsJiraCustomFieldName + "\"");
            }

            object issueKeyValue = workItem.Fields[syncProfile.TfsJiraCustomFieldName].Value;
            // An unset field gives null, while a cleared field gives an empty string.
            string issueKey = issueKeyValue != null ? issueKeyValue.ToString() : null;

            Log.Debug("    Getting JIRA issue from work item's #" + workItem.Id + " JIRA custom field: " + (issueKey != null ? "found \"" + issueKey + "\"" : "not found"));

            return issueKey;
        }

        /// <summary>
        /// Clears the stored JIRA issue key in work item.
        /// </summary>
        private void ClearJiraIssueKeyInWorkItem(WorkItem workItem, SyncProfile syncProfile)
        {
            // An empty key makes the history writer store the "NONE" marker. In custom field mode
            // the field is set to an empty string.
            SaveJiraIssueKeyInWorkItem("", workItem, syncProfile);
        }

        /// <summary>
        /// Tries to get JIRA issue key from work item history field.
        /// </summary>
        /// <returns>Issue key from history field. Or empty string marked by TfsHistoryNoIssueKeySpecialValue.</returns>
        private string GetJiraIssueKeyFromHistory(WorkItem workItem)
        {
            Log.Debug("Scanning history of all revisions.");  

            string issueKey = "";
            // Revisions are visited in order and each prefixed comment overwrites the previous
            // result, so the last one wins. For example, "PRJ-1" followed later by a "NONE" marker
            // yields "". With no prefixed comment at all the result is also "".
            foreach (Revision revision in workItem.Revisions)
            {
                var historyFields = revision.Fields.Cast<Field>().Where((Field field) => field.ReferenceName.Equals(CoreFieldReferenceNames.History));

                // go through history values and find latest issue key
                foreach (Field field in historyFields)
                {
                    string newIssueKey = GetIssueKeyFromHistoryFieldValue(field);
                    if (newIssueKey != null)
                    {
                        issueKey = newIssueKey;
                    }
                }
            }

            return issueKey;
        }

        /// <summary>
        /// Extracts issue number from history value.
        /// </summary>
        /// <param name="field">value retrieved from TFS</param>
        private static string GetIssueKeyFromHistoryFieldValue(Field field)
        {
            // HTML tags are stripped first, because the prefix must be at the very start of the
            // plain text.
            string fieldValue = StringExtensions.StripHtmlTags(field.Value.ToString());

            // our prefix found?
            if (!fieldValue.StartsWith(TfsHistoryPrefix))
            {
                return null;
            }

            // tfs placeholder found?
            if (fieldValue.StartsWith(TfsHistoryPrefix + TfsHistoryNoIssueKeySpecialValue))
            {
                Log.Debug("            found TfsHistoryPrefix and empty JIRA issue key placeholder");  
                return "";
            }

            // The key is the text between the prefix and the first space. For example,
            // "##TFS4JIRA_PRJ-12 - ..." has its space at index 17, giving Substring(11, 6) =
            // "PRJ-12". With no space, or a space inside the prefix, the result is null.
            int spaceIndex = fieldValue.IndexOf(" ");
            if (spaceIndex <= TfsHistoryPrefix.Length)
            {
                return null;
            }

            string issueKey = fieldValue.Substring(TfsHistoryPrefix.Length, spaceIndex - TfsHistoryPrefix.Length);

            Log.Debug("            found TfsHistoryPrefix and JIRA issue " + issueKey);

            return issueKey;
        }

        /// <summary>
        /// Tries to link the tfs work item to parent issue on jira side if issue has a parent else unlinks.
        /// Doesnt do anything if subtask sync is disabled
        /// </summary>
        private IEnumerable<Tuple<string, int>> ProcessSubtaskLinking(WorkItem workItem, JToken issue)
        {
            try
            {
                Log.Debug("-- ProcessSubtaskLinking: direction = " + this.SynchronizationService.SyncProfile.SubtaskSyncDirection);

                // The method does nothing unless the profile's direction flags include the
                // TfsToJira bit.
                if ((this.SynchronizationService.SyncProfile.SubtaskSyncDirection & SubtaskSyncDirection.TfsToJira) == 0)
                {
                    return null;
                }

                // Throws if the issue lacks issuetype.subtask. The catch below turns that into a
                // warning and a null result.
                bool subtask = (bool)issue["fields"]["issuetype"]["subtask"];

                // Looks up the work item's current parent through the subtask synchronizer, and
                // the JIRA issue's parent through the same service.
                WorkItem parentWorkItem = this.SubtasksSynchronizer.GetParentIfMappedAsSubtask(workItem);
                JToken parentIssue = this.SubtasksSynchronizer.GetParentIfMappedAsSubtask(issue);

                Log.Debug(String.Format("-- subtask = {0}", subtask));


                // A JIRA subtask whose work item has no parent gets one. The parent work item
                // comes either from the id stored in the parent issue, or from synchronizing the
                // parent issue first.
                if (subtask && null == parentWorkItem)
                {
                    if (null == parentIssue)
                    {
                        Log.Debug("-- parentIsue == null");
                        return null;
                    }

                    var parentKey = parentIssue["key"].Value<string>();

                    var jiraTfsCustomFieldId = this.SynchronizationService.SyncProfile.JiraTfsCustomFieldId;

                    var parentIssueFields = parentIssue["fields"];

                    var parentIssueTfsField = parentIssueFields[jiraTfsCustomFieldId];

                    var parentWorkItemId = parentIssueTfsField != null ? parentIssueTfsField.Value<string>() : null;

                    Log.Debug(String.Format("-- parentKey={0}, parentIssueTfsField={1}, parentWorkItemId={2}", parentKey, parentIssueTfsField, parentWorkItemId));

                    // The line below is needed because in the following line, 'parentWorkItemId != null' would incorrectly return true if value of parentWorkItemId is ""
                    if (String.IsNullOrWhiteSpace(parentWorkItemId)) { parentWorkItemId = null; }

                    List<Tuple<string, int>> subsPairs = null;
                    // A blank id makes the parent issue go through a full synchronization, which
                    // may create its work item and returns its subtask pairs. Otherwise the
                    // existing work item is fetched by id, and subsPairs stays null.
                    parentWorkItem = parentWorkItemId == null
                        ? SynchronizationService.SynchronizeIssue(parentKey, out subsPairs)
                        : GetWorkItem(int.Parse(parentWorkItemId));

                    if (null == parentWorkItem)
                    {
                        Log.Debug("-- parentWorkItem == null");
                        return null;
                    }

                    Log.Debug("Linking workItem #" + workItem.Id + " to parent work item #" + parentWorkItem.Id);

                    // Linking happens only once both the child and the parent work item exist.
                    SubtasksSynchronizer.LinkToParent(workItem, parentWorkItem);

                    return subsPairs;

                }
                
                // An issue that is not a subtask but whose work item still has a parent is
                // detached, keeping the TFS hierarchy in step with JIRA.
                if (!subtask && null != parentWorkItem)
                {
                    Log.Debug("Unlinking workItem #" + workItem.Id + " from parent work item #" + parentWorkItem.Id);
                    SubtasksSynchronizer.UnlinkFromParent(workItem);
                }
            }
            catch (Exception e)
            {
                // Every error in subtask handling is logged as a warning and swallowed, so it
                // never fails the surrounding create or update.
                Log.Warn("Failed to process subtask linking", e);
            }

            return null;
        }

        /// <summary>
        /// Gets work item update data. Applies changed mapped field values from JIRA issue to the work item.
        /// </summary>
        /// <returns>Count of changed fields.</returns>
        public int GetWorkItemUpdateData(TfsTeamProjectCollection collection, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IEnumerable<string> mappedFields, WorkItem workItem, JToken issue)
        {
            Log.Debug(string.Format("Getting work item update data for JIRA issue / TFS work item pair: {0} / #{1}.", issue["key"], workItem.Id));

            int workItemChanges = 0;

            var workItemChangesLog = new List<KeyValuePair<string, object>>();

            foreach (string field in mappedFields)
            {
                // Skips fields the work item lacks, plus the type field, state and resolved
                // reason. State changes are left to the transitioner that UpdateWorkItem calls.
                if (workItem.Fields.Contains(field) 
                    && !this.SynchronizationService.SyncProfile.TfsWorkItemTypeField.Equals(field) 
                    && !"System.State".Equals(field) 
                    && !"Microsoft.VSTS.Common.ResolvedReason".Equals(field))
                {
                    object currentValue = workItem.Fields[field].Value;
                    // The current value is passed to FieldMapper, so the mapper sees the value
                    // currently in TFS when computing the new one.
                    object newValue = FieldMapper.GetTfsFieldValueFromIssue(this.SynchronizationService.SyncProfile, collection, this.SynchronizationService.SyncProfile.FieldMappings, jiraFieldsMeta, field, issue, currentValue, false);
                    
                    // Object.Equals treats two nulls as equal and otherwise compares by the
                    // runtime type's Equals. A boxed 5 and the string "5" count as different and
                    // would be written.
                    if (!Object.Equals(currentValue, newValue)) 
                    {
                        workItem.Fields[field].Value = newValue; 

                        workItemChangesLog.Add(new KeyValuePair<string, object>(field, newValue));
                        ++workItemChanges;
                    }
                }
            }

            // no changes => no action
            if (workItemChanges <= 0)
                return 0;

            //force reporter:
            if (this.SynchronizationService.SyncProfile.TfsJiraReporter != null)
            {
                JToken jiraReporter = issue["fields"]["reporter"];

                // The new name is compared with the field's current value object, and the field is
                // only written when they differ.
                string reporterName = jiraReporter != null && jiraReporter.HasValues ? jiraReporter["name"].Value<string>() : "";

                // update only when there are changes for reporter:

                if (!reporterName.Equals(workItem.Fields[this.SynchronizationService.SyncProfile.TfsJiraReporter].Value)) {
                    workItem.Fields[this.SynchronizationService.SyncProfile.TfsJiraReporter].Value = reporterName;
                }
            }


            string issueKey = issue["key"].ToString();
            // Reasserts the link. In history mode a comment is added only when the latest stored
            // key differs.
            SaveJiraIssueKeyInWorkItemIfItNotExist(issueKey, workItem, this.SynchronizationService.SyncProfile);

            Log.Debug("TFS work item #" + workItem.Id + " fields to update from JIRA issue " + issueKey + ":");
            foreach (var item in workItemChangesLog)
            {
                Log.Debug("\t" + item.Key + ": " + item.Value); 

            }

            // The count covers mapped field changes only. Reporter and key writes are not
            // included.
            return workItemChanges;
        }

        /// <summary>
        /// Saves TFS work item attachment to temporary directory.
        /// </summary>
        /// <param name="attachment">TFS attachment.</param>
        /// <returns>Path to saved temporary file.</returns>
        public string SaveTfsAttachmentContents(Attachment attachment)
        {
            using (var wc = new WebClient())
            {
                // Hosted servers get a preemptive Basic Authorization header built from user and
                // password. Local servers use a NetworkCredential that includes the domain.
                if (this.SynchronizationService.SyncProfile.HostedTfs)
                {

                    var usernamePassword = System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(this.SynchronizationService.SyncProfile.TfsUser + ":" + this.SynchronizationService.SyncProfile.TfsPassword));
                    wc.Headers[HttpRequestHeader.Authorization] = "Basic " + usernamePassword;
                }
                else
                {
                    wc.Credentials = new NetworkCredential(
                        this.SynchronizationService.SyncProfile.TfsUser,
                        this.SynchronizationService.SyncProfile.TfsPassword, 
                        this.SynchronizationService.SyncProfile.TfsDomain
                        );

                }

                // GetTempPath ends with a separator, so plain concatenation gives a folder under
                // the temp directory. CreateDirectory does nothing if the folder already exists.
                string cacheDir = Path.GetFullPath(Path.GetTempPath() + "tfs4jira-tfsattachmentscache");
                Directory.CreateDirectory(cacheDir);
                // GetFileName drops any directory part of the attachment name. The prefix check
                // then rejects a resolved path outside the cache folder. For example, a name of
                // ".." resolves to the temp folder itself and throws.
                string file = Path.GetFullPath(Path.Combine(cacheDir, Path.GetFileName(attachment.Name)));
                if (!file.StartsWith(cacheDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception("Invalid TFS attachment name: " + attachment.Name);
                }

                // Clears any earlier download with the same name before writing. File.Delete does
                // not throw when the file is missing.
                File.Delete(file);

                // The caller receives the path and is responsible for deleting the file.
                wc.DownloadFile(attachment.Uri, file);

                return file;
            }
        }

        /// <summary>
        /// Synchronizes TFS work item attachments with JIRA issue attachments.
        /// </summary>
        /// <param name="jiraService">The service.</param>
        /// <param name="workItem">The work item.</param>
        /// <param name="issue">The issue.</param>
        /// <returns>Count, how many attachments were synchronized</returns>
        private int SyncAttachments(IJiraService jiraService, WorkItem workItem, JToken issue)
        {
            // The method returns 0 without touching TFS unless the JiraToTfs bit is set in the
            // attachment mapping mode.
            if ((this.SynchronizationService.SyncProfile.AttachmentMappingMode & AttachmentMappingMode.JiraToTfs) == 0)
            {
                Log.Debug("Not syncing attachments for pair #" + workItem.Id + " - " + issue["key"] + " - not configured");
                return 0;
            }

            Log.Debug("Syncing attachments for pair #" + workItem.Id + " - " + issue["key"]);
            int synced = 0;

            IEnumerable<JiraService.JiraAttachment> jiraAttachments = synchronizer.Services.JiraService.GetJiraAttachments(issue);

            Log.Debug("    attachments found in JIRA issue:");
            foreach (JiraService.JiraAttachment jiraAttachment in jiraAttachments)
            {
                Log.Debug("        " + jiraAttachment.Name + " (" + jiraAttachment.Size + ")");   
            }

            // A JIRA attachment counts as present when any TFS attachment has the same name
            // (case-sensitive) and byte length. A renamed or resized copy is treated as missing
            // and posted again.
            var notFoundAttachments = jiraAttachments
                .Select(attachment => new {
                    attachment,
                    found = workItem.Attachments.Cast<Attachment>().Any(ta =>
                        ta.Name.Equals(attachment.Name) && ta.Length == attachment.Size)
                })
                .Where(c => !c.found)
                .Select(c => c.attachment)
                .ToList();

            if (notFoundAttachments.Count > 0)
            {
                Log.Debug("    " + notFoundAttachments.Count + " attachments are missing in workitem");
            }

            foreach (JiraService.JiraAttachment attachment in notFoundAttachments)
            {
                Log.Debug("        syncing attachment " + attachment.Name);
                // Each missing attachment is uploaded and saved separately, so a failure partway
                // through leaves the earlier ones attached.
                PostAttachment(jiraService, workItem, attachment);
                ++synced;
            }

            Log.Debug("    synced " + synced + " attachments");

            return synced;
        }

        /// <summary>
        /// Posts attachment from JIRA issue to TFS work item.
        /// </summary>
        /// <param name="jiraService">The service.</param>
        /// <param name="workItem">The work item.</param>
        /// <param name="attachment">The attachment.</param>
        private void PostAttachment(IJiraService jiraService, WorkItem workItem, JiraService.JiraAttachment attachment)
        {
            Log.Debug("Posting attachment: " + attachment.Name + " (" + attachment.Size + ") to TFS work item #" + workItem.Id);
            // JiraService downloads the attachment to a local file, which becomes the upload
            // source.
            string file = jiraService.SaveJiraAttachmentContents(attachment);

            try
            {
                workItem.Attachments.Add(new Attachment(file));
                // Each attachment causes its own work item save.
                workItem.Save();
            }
            finally
            {
                // The temporary download is deleted even when the save throws.
                File.Delete(file);
            }
        }

        /// <summary>
        /// Validates and saves TFS work item.
        /// </summary>
        /// <param name="workItem">TFS work item.</param>
        /// <returns>True - if work item was valid and saved successfuly. False - if work item could not be saved because it wasn't valid.</returns>
        public bool ValidateAndSaveWorkItem(WorkItem workItem)
        {
            // Bug workaround: Setting value to null in the fields collection updates the field's
            // disabled state but does not nullify the previously set value in work item. So
            // update state to null in order to evaluate available fields and then reapply original value.
            object originalTfsState = workItem.Fields[(CoreField.State)].Value;
            // Reason is captured together with State and written back after it, so both end with
            // their original values after the state round trip.
            object originalTfsReason = workItem.Fields[(CoreField.Reason)].Value;

            workItem.Fields[(CoreField.State)].Value = null;

            workItem.Fields[(CoreField.State)].Value = originalTfsState;
            workItem.Fields[(CoreField.Reason)].Value = originalTfsReason;
            
            // Invalid fields throw with a list built by ValidationError. A work item that passes
            // Validate but still reports IsValid as false returns false instead.
            ArrayList invalidFields = workItem.Validate();
            if (invalidFields != null && invalidFields.Count > 0)
            {
                var invalids = invalidFields.Cast<object>().Aggregate("", (current, error) => current + ("\n    * " + ValidationError(error)));
                throw new Exception(string.Format("The following TFS work item field values were not valid and could not be set: {0}", invalids));
            }

            if (!workItem.IsValid())
            {
                return false;
            }
            
            try
            {
                // If TFS reports that the item changed on the server since it was loaded, the
                // conflict is recorded through MarkWorkItemAsAlreadyChanged and false is returned.
                // CreateJiraIssueFromTfs and UnlinkWorkItem turn false into an exception, while
                // UpdateWorkItem returns quietly.
                workItem.Save(SaveFlags.MergeAll);
            } catch (ItemAlreadyUpdatedOnServerException e)
            {
                Log.Debug(String.Format("Work Item #{0} is already modified on TFS server: {1}", workItem.Id, e.Message));
                this.SynchronizationService.MarkWorkItemAsAlreadyChanged(this.SynchronizationService.SyncProfile.Guid, workItem.Id.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns a message for a value that wasn't accepted during attempted save of a TFS work item. 
        /// </summary>
        /// <returns>
        /// If the error represents a Field with a value, a detailed message about why that field was not accepted.
        /// If the error is a simple string, that string.
        /// </returns>
        private static string ValidationError(object error)
        {
            // A Field error is shown as "Name (ReferenceName): value". Any other object uses its
            // ToString text.
            var field = error as Field;

            return field != null ? string.Format("{0} ({1}): {2}", field.Name, field.ReferenceName, field.Value) : error.ToString();
        }

        /// <summary>
        /// Gets WorkItemStore. Raises exception if SyncProfile is not set.
        /// </summary>
        private WorkItemStore GetWorkItemStore()
        {
            return GetWorkItemStore(this.SynchronizationService.SyncProfile);
        }

        /// <summary>
        /// Creates TFS Configuration server and TFS project connection according to syncProfile object settings
        /// </summary>
        private WorkItemStore GetWorkItemStore(SyncProfile syncProfile)
        {
            // A missing profile is logged as a warning and then thrown, so callers cannot proceed
            // without a profile.
            if (syncProfile == null)
            {
                Log.Warn("Called GetWorkItemStore() when SynchronizationService.SyncProfile is not set");
                throw new Exception("Called GetWorkItemStore() when SynchronizationService.SyncProfile is not set");
            }
            // Each call authenticates a new configuration server and resolves the profile's
            // collection by Guid.
            return GetWorkItemStore(GetConfigurationServer(syncProfile).GetTeamProjectCollection(new Guid(syncProfile.TfsCollection)));
        }

        private static WorkItemStore GetWorkItemStore(TfsTeamProjectCollection collection)
        {
            // Asks the collection for its WorkItemStore service and casts the result.
            return (WorkItemStore)(collection.GetService(typeof(WorkItemStore)));
        }
    }
}
