/*
 * Synchronizes comments between a Jira issue given as JSON and a TFS work item, returning a bool.
 */
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Newtonsoft.Json.Linq;

namespace synchronizer.Services
{
    public interface ICommentSynchronizationService
    {
        bool SynchronizeComments(JToken issue, WorkItem workItem);
    }
}
