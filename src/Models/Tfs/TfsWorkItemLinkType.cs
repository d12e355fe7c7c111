/*
 * Wraps a TFS work item link type and exposes its reference name and reverse end through virtual
 * members that a subclass can override.
 */
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace synchronizer.Models.Tfs
{
    public class TfsWorkItemLinkType
    {
        private readonly WorkItemLinkType workItemLinkType;

        internal TfsWorkItemLinkType
            (WorkItemLinkType workItemLinkType)
        {
            this.workItemLinkType = workItemLinkType;
        }

        /// <summary>
        /// The wrapped link type stays null here, so the base members throw unless a subclass
        /// overrides them.
        /// </summary>
        public TfsWorkItemLinkType()
        {
            // for mocking
        }

        public virtual string ReferenceName { get { return workItemLinkType.ReferenceName; } }

        public virtual WorkItemLinkTypeEnd ReverseEnd { get { return workItemLinkType.ReverseEnd; } }
    }
}
