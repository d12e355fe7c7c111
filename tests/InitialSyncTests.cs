/*
 * Drives the initial synchronization two ways: through TfsController actions as the page posts
 * them, and through the services and the non-public phase methods that run behind the licence
 * check. SavedProfile, NewIssue and NewWorkItem give each test a stored profile, set as the
 * synchronization service's current one, plus fresh items on either side. The screen test
 * validates, starts, stops and polls runs, which here end on the invalid licence. The other tests
 * cover how the initial modes treat a linked counterpart, sub-tasks linked to a parent, and each
 * direction creating, updating and re-creating pairs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Web.Mvc;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Newtonsoft.Json.Linq;
using synchronizer.Controllers;
using synchronizer.Domain.Entity;
using synchronizer.Models;
using synchronizer.Services;
using Xunit;

namespace synchronizer.Tests
{
    public class InitialSyncTests
    {
        // A saved profile with the default mappings, as AddNewSyncProfile leaves it, made the engine's current one.
        internal static SyncProfile SavedProfile(string name)
        {
            var profiles = TestEnvironment.Resolve<ISyncProfileService>();
            var profile = TestEnvironment.NewProfile(name);
            profiles.Add(profile);
            // Default mappings are added once Add has stored the profile; re-reading it by Guid
            // then gives the mappings as saved.
            profiles.AddDefaultMappings(profile);
            profile = profiles.Get(profile.Guid);
            // Tests may later change this same object, as the sub-task test does, without saving
            // it again.
            TestEnvironment.Resolve<ISynchronizationService>().SyncProfile = profile;
            return profile;
        }

        internal static string NewIssue(SyncProfile profile, string summary)
        {
            // Creates a Bug in project TJ through the REST create endpoint, expecting 201 Created,
            // and returns the key from the answer.
            return JsonService.PostJson(profile.JiraUrl + "/rest/api/latest/issue", "alice", "alice-pw",
                new { fields = new { project = new { key = "TJ" }, issuetype = new { name = "Bug" }, summary } }, HttpStatusCode.Created)["key"].Value<string>();
        }

        internal static int NewWorkItem(SyncProfile profile, string title, string type = "Bug")
        {
            var tfs = TestEnvironment.Resolve<ITfsService>();
            // Work items go into project TfsProject of the profile's collection; the type defaults
            // to Bug, and the sub-task test passes Task.
            var project = tfs.GetProjectCollectionObject(profile, profile.TfsCollection).GetService<WorkItemStore>().Projects["TfsProject"];
            var workItem = new WorkItem(project.WorkItemTypes[type]);
            workItem.Fields["System.Title"].Value = title;
            Assert.True(tfs.ValidateAndSaveWorkItem(workItem));
            return workItem.Id;
        }

        /// <summary>
        /// Posts the fields of the start form: directions go as the strings "true" or "false",
        /// statuses as a comma list, and mode as its form value such as "resync_create".
        /// </summary>
        private static JObject Start(string guid, string start, string end, string jiraToTfs, string tfsToJira, string mode = "default")
        {
            return ControllerHarness.Json(ControllerHarness.Create<TfsController>(
                new { guid, startDate = start, endDate = end, statuses = "Closed,Resolved", jiraToTfs, tfsToJira, mode }).StartInitialSynchronization());
        }

        // The background scheduler takes the started synchronization up within a second or so.
        private static JObject WaitForEnd(string guid)
        {
            var watch = Stopwatch.StartNew();
            JObject check;
            // Polls every 200 ms with a new controller until the check reports no run in progress
            // or 30 seconds have passed. On timeout the last check is returned, so the caller's
            // status assertion is what fails.
            do
            {
                System.Threading.Thread.Sleep(200);
                check = ControllerHarness.Json(ControllerHarness.Create<TfsController>().CheckInitialSynchronization(guid));
            }
            while (check["inprogress"].Value<bool>() && watch.Elapsed.TotalSeconds < 30);
            return check;
        }

        [Fact]
        public void StartStopAndCheckFromTheScreenEndOnTheLicence()
        {
            var profile = SavedProfile("initial screen");
            var guid = profile.Guid.ToString();
            // The view model carries the profile and its licence, and no valid licence exists in
            // the test environment.
            var model = (InitialSyncModel)((ViewResult)ControllerHarness.Create<TfsController>().InitialSync(guid)).Model;
            Assert.Equal(profile.Guid, model.Profile.Guid);
            Assert.False(model.License.IsLicenseValid);
            var statuses = (List<KeyValuePair<int, string>>)ControllerHarness.Create<TfsController>().GetJiraStatuses(guid).Data;
            Assert.Contains("Closed", statuses.Select(s => s.Value));

            const string start = "2020-01-01T00:00Z";
            // The end is five minutes back, cut to the minute, with a Z suffix like the start, so
            // it passes the future-date check.
            var end = DateTime.UtcNow.AddMinutes(-5).ToString("yyyy-MM-ddTHH:mm") + "Z";
            // Each rejected start answers with a message: end in the future, start after end, and
            // both directions or neither.
            Assert.Equal("End date must not be set to future value", Start(guid, start, "2099-01-01T00:00Z", "true", "false")["message"]);
            Assert.Equal("Start date must preceed end date", Start(guid, end, start, "true", "false")["message"]);
            Assert.StartsWith("Direction has to be defined", Start(guid, start, end, "true", "true")["message"].Value<string>());
            Assert.StartsWith("Direction has to be defined", Start(guid, start, end, "false", "false")["message"].Value<string>());
            Assert.Equal(InitialSynchronizationStatus.NeverStarted, TestEnvironment.Resolve<ISyncProfileService>().Get(profile.Guid).InitialSyncStatus);

            // A valid start answers with no message and stores the direction and the mode parsed
            // from "resync_create".
            Assert.Null(Start(guid, start, end, "true", "false", "resync_create")["message"]);
            var stored = TestEnvironment.Resolve<ISyncProfileService>().Get(profile.Guid);
            Assert.Equal(SynchronizationDirection.JiraToTfs, stored.InitialSyncDirection);
            Assert.Equal(InitialSynchronizationMode.ResyncCreate, stored.InitialSyncMode);
            // With the licence invalid, the run stops on StoppedLicenseInvalid.
            var check = WaitForEnd(guid);
            Assert.Equal((int)InitialSynchronizationStatus.StoppedLicenseInvalid, check["status"].Value<int>());
            // DateTime.Parse turns the trailing Z into local time, so "%K" yields the machine's
            // offset; the check must echo the start's date and time followed by that offset.
            Assert.Equal("2020-01-01T00:00" + DateTime.Parse(start).ToString("%K"), check["jiraToTfsStartTime"]);

            // A stop asked for is taken up by the next step of the next start.
            ControllerHarness.Create<TfsController>(new { guid }).StopInitialSynchronization();
            // This run goes the other way and uses resync_update mode; the pending stop ends it as
            // StoppedManual, while the new mode is still saved.
            Assert.Null(Start(guid, start, end, "false", "true", "resync_update")["message"]);
            Assert.Equal((int)InitialSynchronizationStatus.StoppedManual, WaitForEnd(guid)["status"].Value<int>());
            Assert.Equal(InitialSynchronizationMode.ResyncUpdate, TestEnvironment.Resolve<ISyncProfileService>().Get(profile.Guid).InitialSyncMode);
        }

        // The phases InitialSynchronize dispatches to once the licence check has passed, run to the end.
        private static void RunBehindLicence(SyncProfile profile, DateTime start, InitialSynchronizationMode mode)
        {
            var service = TestEnvironment.Resolve<IInitialSynchronizationService>();
            // Sets up a run with the given mode and a window from start to one second from now, so
            // items saved just before fall inside it.
            profile.InitializeInitialSyncProfile(false, true, start, DateTime.Now.AddSeconds(1), mode);
            while (profile.IsInitialSyncInProgress)
            {
                // While the status is RunningRemovePhase the remove phase runs, otherwise the
                // TFS-to-Jira phase; the loop ends only when a phase leaves the profile no longer
                // in progress.
                var phase = profile.InitialSyncStatus == InitialSynchronizationStatus.RunningRemovePhase ? "RemoveCounterpartsOfTfsWorkItems" : "InitialSynchronizeTfsToJira";
                // The phases are non-public instance methods found by name; a renamed method makes
                // GetMethod return null and the call throw.
                service.GetType().GetMethod(phase, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { profile });
            }
        }

        [Fact]
        public void ModesKeepUpdateOrReplaceALinkedCounterpart()
        {
            var profile = SavedProfile("initial modes");
            var jira = TestEnvironment.Resolve<IJiraService>();
            var tfs = TestEnvironment.Resolve<ITfsService>();
            var start = DateTime.Now.AddSeconds(-1);
            var id = NewWorkItem(profile, "Linked before the initial synchronization");
            List<Tuple<string, int>> pairs;
            // Pairing the work item before the initial run gives it a counterpart that each mode
            // must handle.
            var key = TestEnvironment.Resolve<ISynchronizationService>().SynchronizeWorkItem(id.ToString(), out pairs)["key"].Value<string>();

            // Default mode keeps the existing pair and leaves its issue unchanged.
            RunBehindLicence(profile, start, InitialSynchronizationMode.Default);
            Assert.Equal(key, tfs.GetJiraIssueKeyFromWorkItem(tfs.GetWorkItem(id), profile));
            Assert.Equal("Linked before the initial synchronization", jira.GetIssue(key)["fields"]["summary"].Value<string>());

            var workItem = tfs.GetWorkItem(id);
            workItem.Fields["System.Title"].Value = "Linked, renamed";
            Assert.True(tfs.ValidateAndSaveWorkItem(workItem));
            // ResyncUpdate keeps the same issue key but copies the new title into it.
            RunBehindLicence(profile, start, InitialSynchronizationMode.ResyncUpdate);
            Assert.Equal(key, tfs.GetJiraIssueKeyFromWorkItem(tfs.GetWorkItem(id), profile));
            Assert.Equal("Linked, renamed", jira.GetIssue(key)["fields"]["summary"].Value<string>());

            // ResyncCreate links a new issue back to the work item, and the old issue can no
            // longer be fetched.
            RunBehindLicence(profile, start, InitialSynchronizationMode.ResyncCreate);
            var newKey = tfs.GetJiraIssueKeyFromWorkItem(tfs.GetWorkItem(id), profile);
            Assert.NotEqual(key, newKey);
            Assert.Equal(id.ToString(), jira.GetTfsWorkItemIdFromIssue(jira.GetIssue(newKey), profile));
            Assert.ThrowsAny<Exception>(() => jira.GetIssue(key));
        }

        [Fact]
        public void ASubTaskCreatedWithItsParentIsCountedAndNotTakenAgain()
        {
            var profile = SavedProfile("initial sub-tasks");
            // Changed on the profile object only, which RunBehindLicence then uses directly.
            profile.SubtaskSyncDirection = SyncProfile.SYNC_DIRECTION_BOTH;
            var tfs = TestEnvironment.Resolve<ITfsService>();
            var logs = TestEnvironment.Resolve<IInitialSyncLogService>();
            var start = DateTime.Now.AddSeconds(-1);
            var parent = NewWorkItem(profile, "Initial parent");
            var child = NewWorkItem(profile, "Initial child", "Task");
            TestEnvironment.Resolve<ISubtaskSynchronizationService>().LinkToParent(tfs.GetWorkItem(child), tfs.GetWorkItem(parent));
            // Clears the logs so the check below sees only messages from this run.
            logs.GetLogsAndClearLogList(profile);

            RunBehindLicence(profile, start, InitialSynchronizationMode.Default);

            Assert.False(string.IsNullOrEmpty(tfs.GetJiraIssueKeyFromWorkItem(tfs.GetWorkItem(child), profile)));
            // The child has an issue of its own, and the run logged no skip for it.
            Assert.DoesNotContain(logs.GetLogsAndClearLogList(profile), log => log.Message.StartsWith("Work item #" + child + " was skipped"));
        }

        [Fact]
        public void JiraToTfsEngineCreatesUpdatesAndRemovesCounterparts()
        {
            var profile = SavedProfile("initial jira to tfs");
            var jira = TestEnvironment.Resolve<IJiraService>();
            var tfs = TestEnvironment.Resolve<ITfsService>();
            var sync = TestEnvironment.Resolve<ISynchronizationService>();
            var before = DateTime.Now.AddMinutes(-1);
            var key = NewIssue(profile, "Initial one");

            // The search finds the new issue in a window around now and misses it in a day-long
            // window that ends a minute before the issue was made.
            Assert.Contains(key, jira.GetAllIssuesToSyncKeys(before, DateTime.Now.AddMinutes(1)));
            Assert.DoesNotContain(key, jira.GetAllIssuesToSyncKeys(before.AddDays(-1), before));
            var issue = jira.GetIssue(key);
            Assert.True(string.IsNullOrEmpty(jira.GetTfsWorkItemIdFromIssue(issue, profile)));
            // read-only statuses are compared with the status name, which is what the screen offers
            var statuses = (List<KeyValuePair<int, string>>)ControllerHarness.Create<TfsController>().GetJiraStatuses(profile.Guid.ToString()).Data;
            Assert.Contains(issue["fields"]["status"]["name"].Value<string>(), statuses.Select(s => s.Value));

            List<Tuple<string, int>> pairs;
            // Pairing writes each side's id into the other: the work item id into the issue and
            // the key into the work item.
            var workItem = sync.SynchronizeIssue(key, out pairs);
            Assert.Equal(workItem.Id.ToString(), jira.GetTfsWorkItemIdFromIssue(jira.GetIssue(key), profile));
            Assert.Equal(key, tfs.GetJiraIssueKeyFromWorkItem(tfs.GetWorkItem(workItem.Id), profile));

            // Renames the issue over REST, which answers 204 No Content, then copies the change
            // from Jira to TFS.
            JsonService.PutJson(profile.JiraUrl + "/rest/api/latest/issue/" + key, "alice", "alice-pw", new { fields = new { summary = "Initial one, renamed" } }, HttpStatusCode.NoContent);
            sync.SynchronizePair(key, workItem.Id.ToString(), true, SynchronizationDirection.JiraToTfs);
            Assert.Equal("Initial one, renamed", tfs.GetWorkItem(workItem.Id).Fields["System.Title"].Value);

            // Clears the counterpart: the work item is unlinked and deleted, then the issue's
            // comment pairs and link are cleared.
            tfs.UnlinkWorkItem(workItem.Id);
            tfs.DeleteWorkItem(workItem.Id);
            try
            {
                jira.DeleteCommentMappingFor(key); // the engine goes on when the issue has no comment pairs
            }
            catch (Exception)
            {
            }
            jira.UnlinkIssue(key);
            Assert.True(string.IsNullOrEmpty(jira.GetTfsWorkItemIdFromIssue(jira.GetIssue(key), profile)));
            // Synchronizing the unlinked issue again creates a new work item with another Id.
            Assert.NotEqual(workItem.Id, sync.SynchronizeIssue(key, out pairs).Id);
        }

        [Fact]
        public void TfsToJiraEngineCreatesUpdatesAndRemovesCounterparts()
        {
            var profile = SavedProfile("initial tfs to jira");
            var jira = TestEnvironment.Resolve<IJiraService>();
            var tfs = TestEnvironment.Resolve<ITfsService>();
            var sync = TestEnvironment.Resolve<ISynchronizationService>();
            var before = DateTime.Now.AddMinutes(-1);
            var id = NewWorkItem(profile, "Initial work item");

            // The id search sees the new work item now and misses it in a day-long window ending a
            // minute before it was made.
            Assert.Contains(id, tfs.GetAllWorkItemIds(before, DateTime.Now.AddMinutes(1)).Select(wi => wi.Id));
            Assert.DoesNotContain(id, tfs.GetAllWorkItemIds(before.AddDays(-1), before).Select(wi => wi.Id));
            Assert.True(string.IsNullOrEmpty(tfs.GetJiraIssueKeyFromWorkItem(tfs.GetWorkItemsForIds(new[] { id }).Single(), profile)));

            List<Tuple<string, int>> pairs;
            var key = sync.SynchronizeWorkItem(id.ToString(), out pairs)["key"].Value<string>();
            Assert.Equal(key, tfs.GetJiraIssueKeyFromWorkItem(tfs.GetWorkItem(id), profile));
            Assert.Equal(id.ToString(), jira.GetTfsWorkItemIdFromIssue(jira.GetIssue(key), profile));

            var workItem = tfs.GetWorkItem(id);
            workItem.Fields["System.Title"].Value = "Initial work item, renamed";
            Assert.True(tfs.ValidateAndSaveWorkItem(workItem));
            sync.SynchronizePair(key, id.ToString(), true, SynchronizationDirection.TfsToJira);
            Assert.Equal("Initial work item, renamed", jira.GetIssue(key)["fields"]["summary"].Value<string>());

            // With the issue deleted and both links cleared, synchronizing the work item again
            // creates an issue with a new key.
            jira.UnlinkIssue(key);
            jira.DeleteIssue(key);
            tfs.UnlinkWorkItem(id);
            Assert.True(string.IsNullOrEmpty(tfs.GetJiraIssueKeyFromWorkItem(tfs.GetWorkItem(id), profile)));
            Assert.NotEqual(key, sync.SynchronizeWorkItem(id.ToString(), out pairs)["key"].Value<string>());
        }
    }
}
