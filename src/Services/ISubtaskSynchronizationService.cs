/*
 * Finds and manages parent links for items mapped as subtasks. There is one lookup overload for
 * each side: TFS WorkItem and Jira JToken. Linking and unlinking take only WorkItems.
 */
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Newtonsoft.Json.Linq;

namespace synchronizer.Services
{
    public interface ISubtaskSynchronizationService
    {
        WorkItem GetParentIfMappedAsSubtask(WorkItem workItem);
        JToken GetParentIfMappedAsSubtask(JToken subtask);

        void LinkToParent(WorkItem workItem, WorkItem parentWorkItem);
        void UnlinkFromParent(WorkItem workItem);
    }
}
