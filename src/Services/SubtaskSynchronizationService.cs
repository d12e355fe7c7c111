/*
 * Resolves parent and subtask relations on both sides of the synchronization. For TFS work items
 * it finds, links or unlinks the parent through reverse-end links of the link type named in the
 * current sync profile. For Jira issues held as JToken, it reads the subtask flag and the parent
 * key and fetches the parent through IJiraService. The link type is looked up again on each call.
 * It is null when the profile disables subtask sync or names no available type, and then every TFS
 * operation here returns null or does nothing. Linking itself is handed to SubTaskLinks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Newtonsoft.Json.Linq;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Models.Tfs;
using WorkItemLinkType = Microsoft.TeamFoundation.WorkItemTracking.Client.WorkItemLinkType;

namespace synchronizer.Services
{
    public class SubtaskSynchronizationService : ISubtaskSynchronizationService
    {
        private readonly IJiraService _jiraService;
        private readonly ITfsService _tfsService;
        /// <summary>
        /// Its SyncProfile is read on every call, so whichever profile this field holds at call
        /// time decides the link type and the subtask mapping.
        /// </summary>
        public ISynchronizationService SynchronizationService;
        private readonly SubTaskLinks subTaskLinks;

        public SubtaskSynchronizationService(IJiraService jiraService, ITfsService tfsService, ISynchronizationService synchronizationService)
        {
            _jiraService = jiraService;
            _tfsService = tfsService;
            SynchronizationService = synchronizationService;
            subTaskLinks = new SubTaskLinks();
        }

        /// <summary>
        /// Returns null for NoSync, or when no type's ReferenceName exactly equals
        /// profile.TfsLinkTypeForSubtasks; if several match, the first one is used.
        /// </summary>
        WorkItemLinkType GetSubtaskTfsWorkItemLinkType()
        {
            var profile = SynchronizationService.SyncProfile;

            if (profile.SubtaskSyncDirection == SubtaskSyncDirection.NoSync) return null;

            var allSubtaskTypes = new List<WorkItemLinkType>(_tfsService.GetLinkTypesForSubtasks(profile));
            return allSubtaskTypes.Find(t => t.ReferenceName.Equals(profile.TfsLinkTypeForSubtasks));
        }

        public WorkItem GetParentIfMappedAsSubtask(WorkItem workItem)
        {
            var profile = new SynchronizationProfile(SynchronizationService.SyncProfile);
            // Items that the profile does not map as subtasks get null without any link lookup.
            if (!profile.IsWorkItemMappedAsSubtask(new TfsWorkItem(workItem))) return null;

            WorkItem parentWorkItem = null;
            try
            {
                parentWorkItem = GetParentWorkItemWithoutSingleLevelCheck(workItem);
            }
            catch (DeniedOrNotExistException ex)
            {
                // Only this exception is caught; the parent is then reported as null, while other
                // exceptions still propagate.
                Log.Warn("Cannot open parent work item of #" + workItem.Id + " : " + ex.Message);
            }
            return parentWorkItem;
        }

        /// <summary>
        /// Takes the first reverse-end link of the subtask type and ignores any others.
        /// FirstOrDefault stops the query there, so GetWorkItem is called for at most one link, and
        /// null is returned when no link matches.
        /// </summary>
        WorkItem GetParentWorkItemWithoutSingleLevelCheck(WorkItem workItem)
        {
            var subtaskTfsWorkItemLinkType = GetSubtaskTfsWorkItemLinkType();
            if (subtaskTfsWorkItemLinkType == null) return null;

            return workItem.Links
                .OfType<RelatedLink>()
                .Where(link => link.LinkTypeEnd.LinkType.ReferenceName.Equals(subtaskTfsWorkItemLinkType.ReferenceName))
                .Where(link => !link.LinkTypeEnd.IsForwardLink)
                .Select(link => _tfsService.GetWorkItem(link.RelatedWorkItemId))
                .FirstOrDefault();
        }

        public JToken GetParentIfMappedAsSubtask(JToken subtask)
        {
            // Issues whose type is not a subtask return null without calling Jira; the code
            // expects fields.issuetype.subtask to be present.
            if (!subtask["fields"]["issuetype"]["subtask"].Value<bool>()) return null;

            // Only the parent's key comes from the subtask; the full parent issue is then fetched
            // by that key.
            var parentKey = subtask["fields"]["parent"]["key"].Value<string>();
            return _jiraService.GetIssue(parentKey);
        }

        public void LinkToParent(WorkItem workItem, WorkItem parentWorkItem)
        {
            // A null link type is passed through, which makes SubTaskLinks leave the item
            // unchanged.
            subTaskLinks.LinkToParent(workItem, parentWorkItem, GetSubtaskTfsWorkItemLinkType());
        }

        public void UnlinkFromParent(WorkItem workItem)
        {
            // Unlike linking, this removes every reverse-end link of the type, whatever item it
            // points to.
            var subtaskTfsWorkItemLinkType = GetSubtaskTfsWorkItemLinkType();
            if (subtaskTfsWorkItemLinkType == null) return;

            // for some reason Remove(link) marks workItem as dirty
            // and after saving it the action is undone (link restores)
            // so I Removed it employing list freezing with ToList()
            var links = workItem.Links.OfType<RelatedLink>()
                .Where(link => link.LinkTypeEnd.LinkType.ReferenceName.Equals(subtaskTfsWorkItemLinkType.ReferenceName))
                .Where(link => !link.LinkTypeEnd.IsForwardLink)
                .ToList();
            foreach (var link in links)
                workItem.Links.Remove(link);

            // Saving only after an actual removal keeps unlinked or unconfigured items from being
            // written.
            if (links.Count > 0) workItem.Save();
        }
        /// <summary>
        /// A single logger is shared by all instances and is used for the parent access warning
        /// above.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(SubtaskSynchronizationService));
    }
}
