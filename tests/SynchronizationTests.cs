/*
 * Integration tests that run SynchronizationService.Synchronize against the Jira and TFS test
 * servers and check the outcome on both sides through IJiraService and ITfsService. Each test
 * makes its own profile with Profile(), whose filters limit it to items whose title starts with a
 * random token, so tests do not pick up each other's items. Mappings are changed through
 * ISyncProfileService, and each such change is followed by a reload of the profile and a reset of
 * LastSuccessfulScan. Issues are created and changed with direct REST calls through Jira(), and
 * Errors() turns recorded failures into assertion messages.
 */
using System;
using System.Linq;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;
using synchronizer.Services;
using Xunit;

namespace synchronizer.Tests
{
    // The realtime synchronization behind the licence check: SynchronizationService.Synchronize(profile), which
    // SchedulerService calls once LicenseService allows it, with a profile as the profile screen saves it.
    public class SynchronizationTests
    {
        private readonly ISyncProfileService profiles = TestEnvironment.Resolve<ISyncProfileService>();
        private readonly ISynchronizationService synchronization = TestEnvironment.Resolve<ISynchronizationService>();
        private readonly ITfsService tfs = TestEnvironment.Resolve<ITfsService>();
        private readonly IJiraService jira = TestEnvironment.Resolve<IJiraService>();
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own token: "T" plus
        /// eight hex digits, e.g. "T3f9a1c2b".
        /// </summary>
        private readonly string token = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);

        // A profile with the default mappings, whose filters keep it to this test's items (titles starting with the token).
        private SyncProfile Profile()
        {
            var profile = TestEnvironment.NewProfile("sync " + token);
            profile.State = SyncProfileState.Disabled;
            // All three of attachments, comments and sub-tasks are set to go both ways, so any of
            // them can be checked in either direction.
            profile.AttachmentMappingMode = SyncProfile.SYNC_DIRECTION_BOTH;
            profile.CommentSyncDirection = SyncProfile.SYNC_DIRECTION_BOTH;
            profile.SubtaskSyncDirection = SyncProfile.SYNC_DIRECTION_BOTH;
            // Each filter keeps its side to titles starting with the token; an item whose title
            // only contains it, as "not " + token, is left out.
            profile.SynchronizationFilters.Add(new SynchronizationFilter { Type = FilterType.Jira, FieldId = "summary", FieldName = "Summary", Operator = FilterOperator.StartsWith, FieldValue = token });
            profile.SynchronizationFilters.Add(new SynchronizationFilter { Type = FilterType.Tfs, FieldId = "System.Title", FieldName = "Title", Operator = FilterOperator.StartsWith, FieldValue = token });
            // The profile is saved first, then given the default mappings, then reloaded so the
            // returned object carries those mappings.
            profiles.Add(profile);
            profiles.AddDefaultMappings(profile);
            profile = profiles.Get(profile.Guid);
            // Two minutes back, so items a test creates afterwards fall after the last scan and
            // count as changed.
            profile.LastSuccessfulScan = DateTime.Now.AddMinutes(-2);
            return profile;
        }

        private WorkItem NewWorkItem(SyncProfile profile, string type, string title)
        {
            synchronization.SyncProfile = profile;
            // Work items are created in the project named TfsProject of the profile's collection.
            var project = tfs.GetProjectCollectionObject(profile, profile.TfsCollection).GetService<WorkItemStore>().Projects["TfsProject"];
            var workItem = new WorkItem(project.WorkItemTypes[type]);
            workItem.Fields["System.Title"].Value = title;
            // ValidateAndSaveWorkItem returns false when the work item does not validate, which
            // fails the test here.
            Assert.True(tfs.ValidateAndSaveWorkItem(workItem));
            return workItem;
        }

        /// <summary>
        /// Values come in Jira/TFS pairs, e.g. ("Fixed", "Fixed") adds one value mapping; the count
        /// is expected to be even.
        /// </summary>
        private void MapValues(SyncProfile profile, string jiraField, string tfsField, params string[] jiraAndTfsValues)
        {
            var mapping = profiles.AddMapping(profile, jiraField, tfsField);
            for (var i = 0; i < jiraAndTfsValues.Length; i += 2)
            {
                profiles.AddValueMappingToMapping(profile, mapping, jiraAndTfsValues[i], jiraAndTfsValues[i + 1], false);
            }
        }

        [Fact]
        public void TfsToJiraCreatesAnIssueThenCarriesFieldStateCommentAndAttachment()
        {
            var profile = Profile();
            MapValues(profile, "###TFS4JIRA###.JIRA.Resolution", "Microsoft.VSTS.Common.ResolvedReason", "Fixed", "Fixed");
            // Reloaded so the run sees the new resolution mapping; the reload brings back the
            // stored scan time, hence the reset.
            profile = profiles.Get(profile.Guid);
            profile.LastSuccessfulScan = DateTime.Now.AddMinutes(-2);
            var bug = NewWorkItem(profile, "Bug", token + " crash on save");
            // Severity "2 - High" is expected to arrive in Jira as priority "Critical" through the
            // default mappings.
            bug.Fields["Microsoft.VSTS.Common.Severity"].Value = "2 - High";
            Assert.True(tfs.ValidateAndSaveWorkItem(bug));

            synchronization.Synchronize(profile);

            // After the run the work item carries the key of the issue created for it, and the
            // issue carries the work item id in customfield_10100.
            var key = (string)tfs.GetWorkItem(bug.Id).Fields["Custom.JiraKey"].Value;
            Assert.False(string.IsNullOrEmpty(key), Errors(profile));
            var issue = jira.GetIssue(key);
            Assert.Equal(token + " crash on save", (string)issue["fields"]["summary"]);
            Assert.Equal(bug.Id.ToString(), (string)issue["fields"]["customfield_10100"]);
            Assert.Equal("Bug", (string)issue["fields"]["issuetype"]["name"]);
            Assert.Equal("Critical", (string)issue["fields"]["priority"]["name"]);

            // Fetched again so the edit starts from the revision that the run saved.
            bug = tfs.GetWorkItem(bug.Id);
            bug.Fields["System.Title"].Value = token + " crash on save as";
            // Two saves make the bug pass through Active before Resolved, so it is not moved from
            // its first state straight to Resolved.
            bug.Fields["System.State"].Value = "Active";
            Assert.True(tfs.ValidateAndSaveWorkItem(bug));
            bug.Fields["System.State"].Value = "Resolved";
            bug.Fields["System.Reason"].Value = "Fixed";
            // The history is HTML; the issue is expected to receive it in Jira markup, with bold
            // as *retry*.
            bug.History = "<p>Needs a <b>retry</b></p>";
            var file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), token + ".txt");
            System.IO.File.WriteAllText(file, "stack trace");
            bug.Attachments.Add(new Attachment(file));
            Assert.True(tfs.ValidateAndSaveWorkItem(bug));

            synchronization.Synchronize(profile);

            issue = jira.GetIssue(key);
            // Errors is passed as the message, so a failed run shows each recorded error's
            // details.
            Assert.True(Errors(profile) == "", Errors(profile));
            Assert.Equal(token + " crash on save as", (string)issue["fields"]["summary"]);
            Assert.Equal("Resolved", (string)issue["fields"]["status"]["name"]);
            Assert.Equal("Fixed", (string)issue["fields"]["resolution"]["name"]);
            Assert.Contains(issue["fields"]["comment"]["comments"], c => ((string)c["body"]).Contains("Needs a *retry*"));
            Assert.Contains(issue["fields"]["attachment"], a => (string)a["filename"] == token + ".txt");
        }

        [Fact]
        public void JiraToTfsCreatesAWorkItemThenWalksItsStatesWithTimeTrackingAndSprint()
        {
            var profile = Profile();
            // The default mappings hold one status mapping, which gets "In Progress" to "Active"
            // so the issue's second state has a target.
            var status = profile.FieldMappings.Single(m => m.IsStatusMapping);
            profiles.AddValueMappingToMapping(profile, status, "In Progress", "Active", false);
            // A remaining estimate of "90m" is expected as 1.5 hours of RemainingWork.
            profiles.AddMapping(profile, "timetrackingremaining", "Microsoft.VSTS.Scheduling.RemainingWork");
            // The sprint field is copied as the last part of a path; an issue ranked into sprint 2
            // is expected to get the iteration path TfsProject\Sprint 2.
            profiles.SetMappingMode(profile, profiles.AddMapping(profile, "customfield_10200", "System.IterationPath"), FieldMapping.MAPPING_MODE_COPY_LAST_PATH_PART);
            // With type conversion the Jira user "bob" is expected to become the TFS name "Bob
            // Jones".
            profiles.SetMappingMode(profile, profiles.AddMapping(profile, "assignee", "System.AssignedTo"), FieldMapping.MAPPING_MODE_CONVERT_TYPES);
            profile = profiles.Get(profile.Guid);
            profile.LastSuccessfulScan = DateTime.Now.AddMinutes(-2);
            var key = (string)Jira("POST", "issue", new { fields = new { project = new { key = "TJ" }, issuetype = new { name = "Bug" }, summary = token + " login fails",
                priority = new { name = "Major" }, assignee = new { name = "bob" }, timetracking = new { originalEstimate = "2h", remainingEstimate = "90m" } } })["key"];
            // A path starting with "/" is sent as it stands under /jira, so this reaches the agile
            // endpoint rather than /rest/api/latest.
            Jira("PUT", "/rest/greenhopper/1.0/sprint/rank", new { issueKeys = new[] { key }, sprintId = 2, addToBacklog = false });

            synchronization.Synchronize(profile);

            var issue = jira.GetIssue(key);
            Assert.False(string.IsNullOrEmpty((string)issue["fields"]["customfield_10100"]), Errors(profile));
            var workItem = tfs.GetWorkItem(int.Parse((string)issue["fields"]["customfield_10100"]));
            // The run also stores the pair as a synchronization on the profile.
            Assert.Contains(profiles.Get(profile.Guid).Synchronizations, s => s.IssueKey == key && s.WorkItemId == workItem.Id.ToString());
            Assert.Equal(key, workItem.Fields["Custom.JiraKey"].Value);
            Assert.Equal(token + " login fails", workItem.Fields["System.Title"].Value);
            Assert.Equal("Bug", workItem.Type.Name);
            // Jira priority "Major" is expected as severity "3 - Medium".
            Assert.Equal("3 - Medium", workItem.Fields["Microsoft.VSTS.Common.Severity"].Value);
            Assert.Equal(1.5, workItem.Fields["Microsoft.VSTS.Scheduling.RemainingWork"].Value);
            Assert.Equal("TfsProject\\Sprint 2", workItem.Fields["System.IterationPath"].Value);
            Assert.Equal("Bob Jones", workItem.Fields["System.AssignedTo"].Value);

            // Transition 4 and then transition 5 with a resolution. The expected revisions New,
            // Active, Resolved show that both steps reach the work item.
            Jira("POST", "issue/" + key + "/transitions", new { transition = new { id = "4" } });
            Jira("POST", "issue/" + key + "/transitions", new { transition = new { id = "5" }, fields = new { resolution = new { name = "Fixed" } } });
            Jira("POST", "issue/" + key + "/comment", new { body = "Reproduced on *staging*" });
            var file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), token + ".log");
            System.IO.File.WriteAllText(file, "log lines");
            // Attachments go as multipart form data with the X-Atlassian-Token header; the
            // response is closed because only the upload matters.
            FormUpload.multipartFormDataPost(TestEnvironment.ServerUrl + "/jira/rest/api/latest/issue/" + key + "/attachments",
                r => { BasicAuth.Create("alice", "alice-pw").SetAuthentication(r); r.Headers["X-Atlassian-Token"] = "nocheck"; },
                new System.Collections.Generic.Dictionary<string, string> { { "file", "file://" + file } }).Close();
            var subtaskKey = (string)Jira("POST", "issue", new { fields = new { project = new { key = "TJ" }, issuetype = new { name = "Sub-task" }, parent = new { key }, summary = token + " sub-task" } })["key"];

            synchronization.Synchronize(profile);

            workItem = tfs.GetWorkItem(workItem.Id);
            Assert.True(Errors(profile) == "", Errors(profile));
            Assert.Equal("Resolved", workItem.State);
            // Distinct keeps the first appearance of each state, so this checks both which states
            // were passed and their order.
            Assert.Equal(new[] { "New", "Active", "Resolved" }, workItem.Revisions.Cast<Revision>().Select(r => (string)r.Fields["System.State"].Value).Distinct());
            Assert.Contains(workItem.Revisions.Cast<Revision>(), r => ((string)r.Fields["System.History"].Value).Contains("Reproduced on *staging*"));
            Assert.Contains(workItem.Attachments.Cast<Attachment>(), a => a.Name == token + ".log");
            var child = tfs.GetWorkItem(int.Parse((string)jira.GetIssue(subtaskKey)["fields"]["customfield_10100"]));
            // The Jira sub-task becomes a Task linked to the parent work item by a related link.
            Assert.Equal("Task", child.Type.Name);
            Assert.Contains(workItem.Links.OfType<RelatedLink>(), link => link.RelatedWorkItemId == child.Id);
        }

        [Fact]
        public void TfsChildBecomesASubtaskOfItsParentsIssueAndAFilteredItemIsLeftAlone()
        {
            var profile = Profile();
            var parent = NewWorkItem(profile, "Bug", token + " parent");
            var child = NewWorkItem(profile, "Task", token + " child");
            var excluded = NewWorkItem(profile, "Bug", "not " + token);
            // The child is linked to its parent in TFS before the run, so the run has a
            // parent-child relation to carry to Jira.
            TestEnvironment.Resolve<ISubtaskSynchronizationService>().LinkToParent(tfs.GetWorkItem(child.Id), tfs.GetWorkItem(parent.Id));

            synchronization.Synchronize(profile);

            var parentKey = (string)tfs.GetWorkItem(parent.Id).Fields["Custom.JiraKey"].Value;
            var subtask = jira.GetIssue((string)tfs.GetWorkItem(child.Id).Fields["Custom.JiraKey"].Value);
            Assert.True(Errors(profile) == "", Errors(profile));
            Assert.Equal("Sub-task", (string)subtask["fields"]["issuetype"]["name"]);
            Assert.Equal(parentKey, (string)subtask["fields"]["parent"]["key"]);
            // The excluded bug fails the title filter, so it gets no issue and its key field stays
            // empty.
            Assert.Equal("", tfs.GetWorkItem(excluded.Id).Fields["Custom.JiraKey"].Value);
        }

        [Fact]
        public void AFailingItemIsRecordedTheOthersGoOnAndANextRunWritesNothing()
        {
            var profile = Profile();
            var good = (string)Jira("POST", "issue", NewIssue(token + " good", "Major"))["key"];
            // "Trivial" is given so that this issue fails: the test expects an error that no
            // Severity value can be found for it, while the "Major" issue goes through.
            var bad = (string)Jira("POST", "issue", NewIssue(token + " bad", "Trivial"))["key"];

            synchronization.Synchronize(profile);

            // Single also checks that the failure of one item recorded exactly one error and did
            // not stop the run.
            var error = profiles.Get(profile.Guid).SynchronizationErrors.Single();
            Assert.Equal(bad, error.JiraIssueKey);
            Assert.Contains("Cannot determine TFS Microsoft.VSTS.Common.Severity field value", error.ErrorSummary);
            var issue = jira.GetIssue(good);
            var workItem = tfs.GetWorkItem(int.Parse((string)issue["fields"]["customfield_10100"]));

            synchronization.Synchronize(profile);

            // A second run with nothing changed writes nothing: the issue's updated time and the
            // work item's revision stay as they were.
            Assert.Equal((string)issue["fields"]["updated"], (string)jira.GetIssue(good)["fields"]["updated"]);
            Assert.Equal(workItem.Revision, tfs.GetWorkItem(workItem.Id).Revision);

            // with the fields mapped for creation only, a work item change leaves nothing to write to the issue
            foreach (var mapping in profile.FieldMappings.Where(m => !m.IsStatusMapping && !m.IsIssueTypeMapping).ToList())
            {
                profiles.SetMappingDirection(profile, mapping, FieldMapping.MAPPING_DIRECTION_ONCE_BOTH);
            }
            profile = profiles.Get(profile.Guid);
            profile.LastSuccessfulScan = DateTime.Now.AddMinutes(-2);
            workItem = tfs.GetWorkItem(workItem.Id);
            workItem.Fields["Microsoft.VSTS.Common.Priority"].Value = 1;
            Assert.True(tfs.ValidateAndSaveWorkItem(workItem));
            synchronization.Synchronize(profile);
            // After the work item changes, the only error is still the one for the bad issue, so
            // the run found nothing to write and nothing that failed.
            Assert.Equal(new[] { bad }, profiles.Get(profile.Guid).SynchronizationErrors.Select(e => e.JiraIssueKey));
        }

        [Fact]
        public void AStatusThatNeverChangedIsSetOnTheWorkItemDirectly()
        {
            var profile = Profile();
            var key = (string)Jira("POST", "issue", NewIssue(token + " never moved", "Major"))["key"];
            synchronization.Synchronize(profile);
            var workItem = tfs.GetWorkItem(int.Parse((string)jira.GetIssue(key)["fields"]["customfield_10100"]));
            workItem.Fields["System.State"].Value = "Active";
            Assert.True(tfs.ValidateAndSaveWorkItem(workItem));
            // The wait puts the Jira change at a later time than the work item save.
            System.Threading.Thread.Sleep(1100);
            Jira("PUT", "issue/" + key, new { fields = new { summary = token + " never moved, renamed" } });

            synchronization.Synchronize(profile);

            Assert.True(Errors(profile) == "", Errors(profile));
            // The issue's status never changed, so its status is written straight onto the work
            // item, taking it from Active back to New.
            Assert.Equal("New", tfs.GetWorkItem(workItem.Id).State);
        }

        [Fact]
        public void AWorkItemCompletesTheIssuesPairBesideAWorkItemOnlyPair()
        {
            // Two half pairs: one with only issue TJ-1, one with only work item 7.
            var issueOnly = new PairToSynchronize("TJ-1", null, false);
            var workItemOnly = new PairToSynchronize(null, "7", false);
            var pairs = new System.Collections.Generic.List<PairToSynchronize> { issueOnly, workItemOnly };
            var byIssueKey = new System.Collections.Generic.Dictionary<string, PairToSynchronize> { { "TJ-1", issueOnly } };
            var byWorkItemId = new System.Collections.Generic.Dictionary<string, PairToSynchronize> { { "7", workItemOnly } };

            // Work item 8 found for TJ-1 fills in the issue-only pair instead of touching the pair
            // for work item 7; the call returns true.
            Assert.True(SynchronizationService.maybeAddNewPairForWorkItemId("8", pairs, issueOnly, "TJ-1", byIssueKey, byWorkItemId, null, false));

            // The result reads " 7" for the work-item-only pair and "TJ-1 8" for the completed
            // one.
            Assert.Equal(new[] { " 7", "TJ-1 8" }, pairs.Select(p => p.IssueKey + " " + p.WorkItemId));
        }

        [Fact]
        public void AOneWayProfileDoesNotWriteTheOtherWayWhenTheIssueLeavesTheFilter()
        {
            var profile = Profile();
            var key = (string)Jira("POST", "issue", NewIssue(token + " one way", "Major"))["key"];
            synchronization.Synchronize(profile);
            var workItemId = (string)jira.GetIssue(key)["fields"]["customfield_10100"];
            // Changed only on this object, which the service holds from the first run, so the pair
            // below is synchronized one way.
            profile.SyncDirection = (int)SynchronizationDirection.JiraToTfs;
            System.Threading.Thread.Sleep(1100);
            Jira("PUT", "issue/" + key, new { fields = new { summary = "no longer " + token } });

            // Unknown leaves the direction for the service to decide for this pair.
            synchronization.SynchronizePair(key, workItemId, false, SynchronizationDirection.Unknown);

            Assert.Equal("no longer " + token, (string)jira.GetIssue(key)["fields"]["summary"]);
            // The summary left the filter and the profile only writes Jira to TFS, so neither side
            // is rewritten: Jira keeps its new summary and TFS its old title.
            Assert.Equal(token + " one way", tfs.GetWorkItem(int.Parse(workItemId)).Fields["System.Title"].Value);
        }

        [Fact]
        public void WhenBothSidesChangedTheLaterChangeWins()
        {
            var profile = Profile();
            var bug = NewWorkItem(profile, "Bug", token + " first");
            synchronization.Synchronize(profile);
            var key = (string)tfs.GetWorkItem(bug.Id).Fields["Custom.JiraKey"].Value;

            bug = tfs.GetWorkItem(bug.Id);
            bug.Fields["System.Title"].Value = token + " changed in TFS";
            Assert.True(tfs.ValidateAndSaveWorkItem(bug));
            // The wait makes the Jira edit clearly later than the TFS edit.
            System.Threading.Thread.Sleep(1100);
            Jira("PUT", "issue/" + key, new { fields = new { summary = token + " changed in Jira" } });

            synchronization.Synchronize(profile);

            // The later Jira summary wins on both sides, replacing the TFS title.
            Assert.Equal(token + " changed in Jira", tfs.GetWorkItem(bug.Id).Fields["System.Title"].Value);
            Assert.Equal(token + " changed in Jira", (string)jira.GetIssue(key)["fields"]["summary"]);
        }

        [Fact]
        public void SkipAndEmptyDefaultsLeaveATypeAloneAndClearAValue()
        {
            var profile = Profile();
            // "-skip-" as the TFS default of the issue type mapping leaves a work item of an
            // unmapped type alone instead of failing.
            profiles.SetMappingTfsDefault(profile, profile.FieldMappings.Single(m => m.IsIssueTypeMapping), "-skip-");
            // "-empty-" as the Jira default of the priority mapping makes an unmapped priority
            // such as Trivial clear the field instead of raising an error.
            profiles.SetMappingJiraDefault(profile, profile.FieldMappings.Single(m => m.JiraField == "priority"), "-empty-");
            profile = profiles.Get(profile.Guid);
            profile.LastSuccessfulScan = DateTime.Now.AddMinutes(-2);
            var unmappedType = NewWorkItem(profile, "Sub Task", token + " unmapped type");
            var key = (string)Jira("POST", "issue", NewIssue(token + " trivial", "Trivial"))["key"];

            synchronization.Synchronize(profile);

            Assert.True(Errors(profile) == "", Errors(profile));
            // The "Sub Task" work item got no issue, and no error was recorded for it.
            Assert.Equal("", tfs.GetWorkItem(unmappedType.Id).Fields["Custom.JiraKey"].Value);
            var workItem = tfs.GetWorkItem(int.Parse((string)jira.GetIssue(key)["fields"]["customfield_10100"]));
            Assert.Equal("", workItem.Fields["Microsoft.VSTS.Common.Severity"].Value);
        }

        private static object NewIssue(string summary, string priority)
        {
            // A Bug in project TJ with the given summary and priority, as the body of an issue
            // creation.
            return new { fields = new { project = new { key = "TJ" }, issuetype = new { name = "Bug" }, summary, priority = new { name = priority } } };
        }

        private JToken Jira(string method, string path, object body)
        {
            // "issue" becomes ServerUrl/jira/rest/api/latest/issue, while "/rest/greenhopper/..."
            // is used under /jira as it stands.
            var url = TestEnvironment.ServerUrl + "/jira" + (path.StartsWith("/") ? path : "/rest/api/latest/" + path);
            // 200, 201 and 204 are all accepted, since creations, transitions and edits answer
            // with different statuses.
            var codes = new System.Collections.Generic.List<System.Net.HttpStatusCode> { System.Net.HttpStatusCode.OK, System.Net.HttpStatusCode.Created, System.Net.HttpStatusCode.NoContent };
            // Any method other than POST is sent as PUT.
            return method == "POST" ? JsonService.PostJson(url, "alice", "alice-pw", body, codes) : JsonService.PutJson(url, "alice", "alice-pw", body, codes);
        }

        private string Errors(SyncProfile profile)
        {
            // Joins every recorded error's details with newlines; with no errors this is "", which
            // the tests compare against.
            return string.Join("\n", profiles.Get(profile.Guid).SynchronizationErrors.Select(e => e.ErrorDetails));
        }
    }
}
