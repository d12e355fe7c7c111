/*
 * Keeps a TFS work item's subtask links pointing at a single parent. The public overloads wrap raw
 * work items and the link type in TfsWorkItem and TfsWorkItemLinkType. The link is then reconciled
 * in order: reverse-end links of the given type that target other items are removed, a link to the
 * parent is added if one is missing, and the item is saved only when something changed. Link
 * filtering and creation go through a TfsFacade, which is either injected or created by the
 * parameterless constructor.
 */
using System.Linq;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using synchronizer.Models.Tfs;
using WorkItem = Microsoft.TeamFoundation.WorkItemTracking.Client.WorkItem;
using WorkItemLink = Microsoft.TeamFoundation.WorkItemTracking.Client.WorkItemLink;
using WorkItemLinkType = Microsoft.TeamFoundation.WorkItemTracking.Client.WorkItemLinkType;

namespace synchronizer.Services
{
    public class SubTaskLinks
    {
        private readonly TfsFacade tfs;
        public SubTaskLinks()
        {
            this.tfs = new TfsFacade();
        }
        public void LinkToParent(WorkItem workItem, WorkItem parentWorkItem, WorkItemLinkType subtaskTfsWorkItemLinkType)
        {
            // A null link type is passed on as null rather than wrapped, so the other overload's
            // null check can end the call early.
            LinkToParent(new TfsWorkItem(workItem), new TfsWorkItem(parentWorkItem), subtaskTfsWorkItemLinkType == null ? null : new TfsWorkItemLinkType(subtaskTfsWorkItemLinkType));
        }

        public void LinkToParent(TfsWorkItem workItem, TfsWorkItem parentWorkItem, TfsWorkItemLinkType subtaskTfsWorkItemLinkType)
        {
            // Without a link type nothing is removed, added or saved.
            if (SubtaskLinkTypeNotDefined(subtaskTfsWorkItemLinkType)) return;

            // Removal runs first but keeps any link to the parent itself, so the check below still
            // sees an existing parent link.
            var linksRemoved = RemoveAllLinksExceptToParent(workItem , subtaskTfsWorkItemLinkType.ReferenceName, parentWorkItem);
            // For example, with reverse links to #5 and #7 and parent #7, the link to #5 is
            // removed, isAdded is false, and the item is still saved because a link was removed.
            var isAdded = !workItem.Links.Cast<RelatedLink>().Where(tfs.OnlyWithReferenceName(subtaskTfsWorkItemLinkType.ReferenceName)).Any(link => link.RelatedWorkItemId.Equals(parentWorkItem.Id));
            if (isAdded) // only add link to parent if it's not added already
                tfs.AddLinkToParent(workItem, parentWorkItem, subtaskTfsWorkItemLinkType);
            // Skipping the save when nothing changed avoids writing an unmodified work item.
            if (linksRemoved || isAdded)
                workItem.Save();
        }

        private static bool SubtaskLinkTypeNotDefined(TfsWorkItemLinkType subtaskTfsWorkItemLinkType)
        {
            return subtaskTfsWorkItemLinkType == null;
        }
        public SubTaskLinks(TfsFacade tfs)
        {
            this.tfs = tfs;

        }
        private void AddLinkToParent(TfsWorkItem workItem, TfsWorkItem parentWorkItem, TfsWorkItemLinkType subtaskTfsWorkItemLinkType)
        {
            var link = new WorkItemLink(subtaskTfsWorkItemLinkType.ReverseEnd, workItem.Id, parentWorkItem.Id);
            workItem.Links.Add(link);
        }

        /// <summary>
        /// Returns true when at least one link was removed. Only reverse-end links of the given
        /// type are considered, so forward links of that type stay untouched.
        /// </summary>
        bool RemoveAllLinksExceptToParent(TfsWorkItem workItem, string referenceName, TfsWorkItem parentWorkItem)
        {
            // for some reason Remove(link) marks workItem as dirty
            // and after saving it the action is undone (link restores)
            // so I Removed it employing list freezing with ToList()
            var links = workItem.Links.Cast<RelatedLink>()
                .Where(tfs.OnlyWithReferenceName(referenceName))
                .Where(link => !link.RelatedWorkItemId.Equals(parentWorkItem.Id))
                .ToList();
            foreach (var link in links)
                workItem.Links.Remove(link);
            return links.Count > 0;
        }
    }
}
