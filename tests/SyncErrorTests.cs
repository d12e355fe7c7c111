/*
 * Exercises the synchronization error screen end to end. Errors are recorded through
 * SaveSynchronizationOrError as the engine records them, then SyncErrorController pages, deletes
 * and marks them for forced synchronization. A run of Synchronize is then checked to take up the
 * marked items and clear their marks, and deleting all empties the list. The profile, issues and
 * work items come from the InitialSyncTests helpers.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using Newtonsoft.Json.Linq;
using synchronizer.Controllers;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;
using synchronizer.Models;
using synchronizer.Services;
using Xunit;

namespace synchronizer.Tests
{
    public class SyncErrorTests
    {
        [Fact]
        public void ErrorsScreenPagesDeletesAndMarksErrorsForTheNextRun()
        {
            var profile = InitialSyncTests.SavedProfile("sync errors");
            var guid = profile.Guid.ToString();
            var profiles = TestEnvironment.Resolve<ISyncProfileService>();
            var sync = TestEnvironment.Resolve<ISynchronizationService>();
            var issue1 = InitialSyncTests.NewIssue(profile, "Error one");
            var issue2 = InitialSyncTests.NewIssue(profile, "Error two");
            var workItem1 = InitialSyncTests.NewWorkItem(profile, "Error one");
            var workItem3 = InitialSyncTests.NewWorkItem(profile, "Error three");
            // as the engine records them
            profiles.SaveSynchronizationOrError(profile, issue1, workItem1, new SynchronizationException(SynchronizationDirection.JiraToTfs, new Exception("one")), SaveSynchronizationFlags.SaveError);
            profiles.SaveSynchronizationOrError(profile, issue2, null, new SynchronizationException(SynchronizationDirection.JiraToTfs, new Exception("two")), SaveSynchronizationFlags.SaveError);
            profiles.SaveSynchronizationOrError(profile, null, workItem3, new SynchronizationException(SynchronizationDirection.TfsToJira, new Exception("three")), SaveSynchronizationFlags.SaveError);

            // The screen's Index carries the profile whose errors it shows.
            Assert.Equal(profile.Guid, ((SyncErrorModel)((ViewResult)ControllerHarness.Create<SyncErrorController>().Index(guid)).Model).Profile.Guid);
            var page = ControllerHarness.Json(ControllerHarness.Create<SyncErrorController>(new { limit = 2, offset = 0 }).GetSyncErrors(guid));
            // total counts every error while rows holds only the page, here 2 of 3.
            Assert.Equal(3, page["total"].Value<int>());
            // Rows come newest first: errors recorded as one, two, three are listed as three, two,
            // one.
            Assert.Equal(new[] { "three", "two" }, page["rows"].Select(r => r["ErrorSummary"].Value<string>()));
            // A work item's link is built from the TFS server, collection and project, ending in
            // the edit fragment with its id.
            Assert.EndsWith("/tfs/DefaultCollection/TfsProject/_workitems#_a=edit&id=" + workItem3, page["rows"][0]["WorkItemUrl"].Value<string>());
            // An issue's link is the profile's Jira URL with /browse/ and the key.
            Assert.Equal(profile.JiraUrl + "/browse/" + issue2, page["rows"][1]["IssueUrl"]);
            // Offset 2 with limit 2 leaves the single oldest row, error one.
            page = ControllerHarness.Json(ControllerHarness.Create<SyncErrorController>(new { limit = 2, offset = 2 }).GetSyncErrors(guid));
            Assert.Equal(workItem1.ToString(), page["rows"].Single()["TfsWorkItemId"]);

            // a missing key comes blank from the screen and matches no other error
            ControllerHarness.Create<SyncErrorController>(new { issueKey = issue2, workItemId = "" }).DeleteSyncError(guid);
            // Only error two is gone; error one shares its issue key's shape but has a work item,
            // so it stays.
            Assert.Equal(new[] { "three", "one" }, profiles.Get(profile.Guid).GetSynchronizationErrors().Select(e => e.ErrorSummary));

            // Marks only the issue of error one; the work item of error three stays unmarked until
            // MarkAllForForcedSynchronization.
            ControllerHarness.Create<SyncErrorController>(new { issueKey = issue1 }).MarkForForcedSynchronization(guid);
            Assert.True(sync.IsIssueMarkedForForcedSynchronization(profile.Guid, issue1));
            Assert.False(sync.IsWorkItemMarkedForForcedSynchronization(profile.Guid, workItem3.ToString()));
            page = ControllerHarness.Json(ControllerHarness.Create<SyncErrorController>().GetSyncErrors(guid));
            // Rows are three then one, so only the second row shows the mark.
            Assert.Equal(new[] { false, true }, page["rows"].Select(r => r["ForceSynchronization"].Value<bool>()));
            ControllerHarness.Create<SyncErrorController>().MarkAllForForcedSynchronization(guid);
            Assert.True(sync.IsWorkItemMarkedForForcedSynchronization(profile.Guid, workItem3.ToString()));

            // the next run takes the marked items up (nothing else changed since its last scan) and clears the marks
            profile.LastSuccessfulScan = DateTime.Now.AddHours(1);
            sync.Synchronize(profile);
            Assert.False(sync.IsIssueMarkedForForcedSynchronization(profile.Guid, issue1));
            var jira = TestEnvironment.Resolve<IJiraService>();
            // Each marked side now has a counterpart: issue one carries a work item id and work
            // item three a Jira key.
            Assert.False(string.IsNullOrEmpty(jira.GetTfsWorkItemIdFromIssue(jira.GetIssue(issue1), profile)));
            Assert.False(string.IsNullOrEmpty(TestEnvironment.Resolve<ITfsService>().GetJiraIssueKeyFromWorkItem(TestEnvironment.Resolve<ITfsService>().GetWorkItem(workItem3), profile)));

            ControllerHarness.Create<SyncErrorController>().DeleteAllSyncErrors(guid);
            // After DeleteAllSyncErrors the reloaded profile holds no errors.
            Assert.Empty(profiles.Get(profile.Guid).SynchronizationErrors);
        }
    }
}
