/*
 * Transitions a TFS work item when needed to follow a Jira issue, given the project collection,
 * Jira field metadata and the mapped TFS fields. It returns nothing, unlike the Jira-side
 * transitioner, which returns a bool.
 */
using System.Collections.Generic;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;

namespace synchronizer.Services
{
    public interface ITfsWorkItemTransitionerService : IConfigured
    {
        void TransitionWorkItemIfNeeded(TfsTeamProjectCollection collection, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IEnumerable<string> tfsMappedFields, WorkItem workItem, JToken issue);
    }
}
