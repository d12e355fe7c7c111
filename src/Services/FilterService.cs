/*
 * Narrows incoming Jira issues and TFS work items to those that pass the profile's synchronization
 * filters of the matching type. Each public method picks the filters of its type, returns the
 * input untouched when there are none, and otherwise tests every item under the profile's matching
 * mode for that side. The per-filter checks turn the item's field into a list of strings and pass
 * it, with the filter's value and operator, to the shared static comparison. Every rejected item
 * is logged and recorded as skipped through InitialSyncLogService, so that property has to be
 * assigned before filtering with active filters.
 */
using log4net;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;
using synchronizer.Helpers;
using synchronizer.Mapping;
using synchronizer.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace synchronizer.Services
{
    public interface IFilterService
    {
        /// <summary>
        /// Receives one Skipped entry for every issue or work item that fails filtering.
        /// </summary>
        IInitialSyncLogService InitialSyncLogService { get; set; }

        IEnumerable<JToken> FilterIssues(SyncProfile profile,
            Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IEnumerable<JToken> issues);
        IEnumerable<WorkItem> FilterWorkItems(SyncProfile profile, IEnumerable<WorkItem> workItems);
    }

    public class FilterService : IFilterService
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public IInitialSyncLogService InitialSyncLogService { get; set; }

        public IEnumerable<JToken> FilterIssues(SyncProfile profile, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IEnumerable<JToken> issues)
        {
            // Only Jira-type filters apply here. With none, the same sequence object is returned,
            // not a filtered copy.
            var filters = profile.SynchronizationFilters.Where(filter => filter.Type.Equals(FilterType.Jira)).ToList();
            if (!filters.Any())
            {
                return issues;
            }

            // ToList evaluates the filter now, so skipped-item logging happens once in this call
            // and not again each time the result is enumerated.
            return issues.Where(
                    issue =>
                    CheckIfIssueMatchesFilters(profile, new IssueModel(issue, jiraFieldsMeta), filters)).ToList();
        }

        public IEnumerable<WorkItem> FilterWorkItems(SyncProfile profile, IEnumerable<WorkItem> workItems)
        {
            var filters = profile.SynchronizationFilters.Where(filter => filter.Type.Equals(FilterType.Tfs)).ToList();
            if (!filters.Any())
            {
                return workItems;
            }

            return workItems.Where(
                    workItem =>
                    CheckIfWorkItemMatchesFilters(profile, workItem, filters)).ToList();
        }

        private bool CheckIfIssueMatchesFilters(SyncProfile profile, IssueModel issue, IEnumerable<SynchronizationFilter> filters)
        {
            // Cleared by any failing filter. In AtLeastOneFilter mode the first match returns
            // early, so reaching the check below with this still true means every filter matched.
            // Example: filter A matches and B fails; AtLeastOneFilter returns true at A, any other
            // mode ends false and the issue is logged as skipped.
            bool matchesAllFilters = true;

            foreach (SynchronizationFilter filter in filters)
            {
                if (CheckIfIssueMatchesFilter(issue, filter))
                {
                    if (profile.JiraFilterMatching.Equals(FilterMatching.AtLeastOneFilter))
                    {
                        Log.Debug("Issue " + issue.Key + " matches at least one filter");
                        return true;
                    }
                }
                else
                {
                    matchesAllFilters = false;
                }
            }

            if (matchesAllFilters)
            {
                Log.Debug("Issue " + issue.Key + " matches all filters");
                return true;
            }

            //Log skipped issue.
            var logMessage = string.Format("Issue {0} was skipped because it doesn't match filter settings.",
                                           issue.Key);
            Log.Info(logMessage);
            InitialSyncLogService.AddLog(profile, synchronizer.Services.InitialSyncLogService.InitialSyncLogType.Skipped, logMessage);

            return false;
        }

        private bool CheckIfIssueMatchesFilter(IssueModel issue, SynchronizationFilter filter)
        {
            // Looks the field up under the Jira real name of the filter's field id. If no field
            // has that key, FirstOrDefault yields a default pair whose Value is null, which the
            // next check handles.
            var issueField = issue.Fields.FirstOrDefault(field => field.Key == FieldMapper.ToJiraRealFieldName(filter.FieldId));

            IEnumerable<string> sourceValues = issueField.Value;
            // A missing or empty field becomes a single empty string, so the negative operators
            // can pass for it and Equals with an empty filter value matches it.
            if(sourceValues == null || !sourceValues.Any())
            {
                sourceValues = new List<string> { "" };
            }

            return CheckIfAtLeastOneFieldValueMatchesFilter(sourceValues, filter.FieldValue, filter.Operator);
        }

        /// <summary>
        /// Same any/all evaluation as for issues, but driven by the profile's TfsFilterMatching
        /// setting and keyed by work item Id in the logs.
        /// </summary>
        private bool CheckIfWorkItemMatchesFilters(SyncProfile profile, WorkItem workItem, IEnumerable<SynchronizationFilter> filters)
        {
            bool matchesAllFilters = true;

            foreach (SynchronizationFilter filter in filters)
            {
                if (CheckIfWorkItemMatchesFilter(workItem, filter))
                {
                    if (profile.TfsFilterMatching.Equals(FilterMatching.AtLeastOneFilter))
                    {
                        Log.Debug("Work item #" + workItem.Id + " matches at least one filter");
                        return true;
                    }
                }
                else
                {
                    matchesAllFilters = false;
                }
            }

            if (matchesAllFilters)
            {
                Log.Debug("Work item #" + workItem.Id + " matches all filters");
                return true;
            }

            //Log skipped work item.
            var logMessage = string.Format("Work item #{0} was skipped because it doesn't match filter settings.",
                                           workItem.Id);
            Log.Info(logMessage);
            InitialSyncLogService.AddLog(profile, synchronizer.Services.InitialSyncLogService.InitialSyncLogType.Skipped, logMessage);

            return false;
        }

        private bool CheckIfWorkItemMatchesFilter(WorkItem workItem, SynchronizationFilter filter)
        {
            IEnumerable<string> targetValues;
            // A field the work item does not carry is treated as one empty string, as on the Jira
            // side.
            if(!workItem.Fields.Contains(filter.FieldId))
            {
                targetValues = new List<string> {""};
            } 
            else
            {
                targetValues = getWorkItemFieldValue(workItem.Fields[filter.FieldId]);
            }

            return CheckIfAtLeastOneFieldValueMatchesFilter(targetValues, filter.FieldValue, filter.Operator);
        }

        /// <summary>
        /// Yields one string for ordinary fields. System.Tags is split on a semicolon plus any
        /// following spaces, e.g. "ui; backend;db" gives ["ui", "backend", "db"].
        /// </summary>
        private IEnumerable<string> getWorkItemFieldValue(Field field)
        {
            string fieldValue = field.Value.NullableToString();
            
            // Handle a system.tags for their custom delimitation
            if (!field.ReferenceName.Equals("System.Tags"))
            {
                return new List<string> {fieldValue};
            }
            return Regex.Split(fieldValue, ";[ ]*").ToList();
        }

        /// <summary>
        /// Comparisons ignore case under the invariant culture. Positive operators need at least
        /// one value to match; the negative ones pass only when no value matches. Example: values
        /// ["Bug", "UI"] with Contains "ui" gives true, with DoesntContain "ui" false. An operator
        /// not listed falls through to false.
        /// </summary>
        public static bool CheckIfAtLeastOneFieldValueMatchesFilter(IEnumerable<string> fieldValue,
            string filterFieldValue, FilterOperator filterOperator)
        {
            switch (filterOperator)
            {
                case FilterOperator.Equals:
                    return fieldValue.Any(value => value.Equals(filterFieldValue, StringComparison.InvariantCultureIgnoreCase));
                case FilterOperator.NotEquals:
                    return !fieldValue.Any(value => value.Equals(filterFieldValue, StringComparison.InvariantCultureIgnoreCase));
                case FilterOperator.StartsWith:
                    return fieldValue.Any(value => value.StartsWith(filterFieldValue, StringComparison.InvariantCultureIgnoreCase));
                case FilterOperator.DoesntStartWith:
                    return !fieldValue.Any(value => value.StartsWith(filterFieldValue, StringComparison.InvariantCultureIgnoreCase));
                case FilterOperator.Contains:
                    return fieldValue.Any(value => value.IndexOf(filterFieldValue, StringComparison.InvariantCultureIgnoreCase) >= 0);
                case FilterOperator.DoesntContain:
                    return !fieldValue.Any(value => value.IndexOf(filterFieldValue, StringComparison.InvariantCultureIgnoreCase) >= 0);
            }
            return false;
        }
    }
}
