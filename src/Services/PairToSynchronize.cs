/*
 * Holds one issue key and work item id pair, plus a flag marking the pair for forced
 * synchronization; all three are set only by the constructor.
 */
namespace synchronizer.Services
{
    public class PairToSynchronize
    {
        public string IssueKey { get; private set; }
        public string WorkItemId { get; private set; }
        public bool IsMarkedForForcedSynchronization { get; private set; }

        public PairToSynchronize(string issueKey, string workItemId, bool isMarkedForForcedSynchronization)
        {
            IssueKey = issueKey;
            WorkItemId = workItemId;
            IsMarkedForForcedSynchronization = isMarkedForForcedSynchronization;
        }
    }
}
