/*
 * Puts link creation and link filtering behind virtual methods, so SubTaskLinks can be handed a
 * subclass that replaces them.
 */
using System;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using synchronizer.Models.Tfs;

namespace synchronizer.Services
{
    public class TfsFacade
    {
        /// <summary>
        /// The link uses the reverse end, so the child points at its parent; it is only added to
        /// Links and not saved.
        /// </summary>
        public virtual void AddLinkToParent(TfsWorkItem workItem, TfsWorkItem parentWorkItem, TfsWorkItemLinkType subtaskTfsWorkItemLinkType)
        {
            var link = new WorkItemLink(subtaskTfsWorkItemLinkType.ReverseEnd, workItem.Id, parentWorkItem.Id);
            workItem.Links.Add(link);
        }
        public virtual Func<RelatedLink, bool> OnlyWithReferenceName(string referenceName)
        {
            // Matches only reverse-end links whose link type reference name equals the given name.
            return link => link.LinkTypeEnd.LinkType.ReferenceName.Equals(referenceName) && !link.LinkTypeEnd.IsForwardLink;
        }
    }
}
