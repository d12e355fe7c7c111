/*
 * Transitions a Jira issue and updates it when needed, given a TFS work item, its project
 * collection, Jira field metadata keyed by string and the mapped Jira fields. The update payload
 * type is nested in the JiraIssueTransitionerService class, and the bool result reports the
 * outcome to the caller.
 */
using System.Collections.Generic;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;

namespace synchronizer.Services
{
    public interface IJiraIssueTransitionerService : IConfigured
    {
        bool TransitionAndUpdateIssueIfNeeded(TfsTeamProjectCollection collection, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IEnumerable<string> jiraMappedFields, JToken issue, WorkItem workItem, JiraIssueTransitionerService.IssueUpdateData issueUpdateData);
    }
}
