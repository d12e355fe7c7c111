using System.Collections.Generic;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;

namespace synchronizer.Services
{
    public interface IFilterService
    {
        IEnumerable<JToken> FilterIssues(SyncProfile profile, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IEnumerable<JToken> issues);
        IEnumerable<WorkItem> FilterWorkItems(SyncProfile profile, IEnumerable<WorkItem> workItems);
    }
}
