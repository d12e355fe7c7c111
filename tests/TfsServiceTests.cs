/*
 * Checks ITfsService against the seeded store through the shared TestEnvironment. The first test
 * reads the collection, project and field from the seed, rejects a wrong password, and creates a
 * parent bug and a sub-task. It then changes a priority, finds the changed items and links the
 * child under the parent. The second test covers failures: a stale work item, an unknown id, an
 * unmapped field and an unknown link type. It builds on the InitialSyncTests helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using synchronizer.Domain.Entity;
using synchronizer.Services;
using Xunit;

namespace synchronizer.Tests
{
    public class TfsServiceTests
    {
        [Fact]
        public void DiscoversTheSeedThenCreatesUpdatesFindsAndLinksWorkItems()
        {
            var tfs = TestEnvironment.Resolve<ITfsService>();
            var profile = TestEnvironment.NewProfile("tfs service");
            profile.SubtaskSyncDirection = SyncProfile.SYNC_DIRECTION_BOTH;
            // GetWorkItem, GetWorkItemsToSync and LinkToParent below take no profile argument, so
            // the profile is set on the synchronization service first.
            TestEnvironment.Resolve<ISynchronizationService>().SyncProfile = profile;

            Assert.Contains(new KeyValuePair<string, string>(TestEnvironment.CollectionId, "DefaultCollection"),
                tfs.GetTfsCollections(false, profile.TfsUrl, "alice", "TFS", "alice-pw"));
            Assert.Contains(new KeyValuePair<string, string>(TestEnvironment.ProjectId, "TfsProject"),
                tfs.GetTfsProjects(false, profile.TfsUrl, "alice", "TFS", "alice-pw", TestEnvironment.CollectionId));
            Assert.Contains(new KeyValuePair<string, string>("Custom.JiraKey", "Jira Key"), tfs.GetFieldNames(profile, false));
            Assert.ThrowsAny<Exception>(() => tfs.TestConnection(false, profile.TfsUrl, "alice", "TFS", "wrong"));

            var project = tfs.GetProjectCollectionObject(profile, profile.TfsCollection).GetService<WorkItemStore>().Projects["TfsProject"];
            var parent = new WorkItem(project.WorkItemTypes["Bug"]);
            parent.Fields["System.Title"].Value = "Parent bug";
            // A successful save returns true and gives the item the Id used by the lookups below.
            Assert.True(tfs.ValidateAndSaveWorkItem(parent));
            var child = new WorkItem(project.WorkItemTypes["Sub Task"]);
            child.Fields["System.Title"].Value = "Child task";
            Assert.True(tfs.ValidateAndSaveWorkItem(child));

            var reloaded = tfs.GetWorkItem(parent.Id);
            reloaded.Fields["Microsoft.VSTS.Common.Priority"].Value = 1;
            Assert.True(tfs.ValidateAndSaveWorkItem(reloaded));

            // A one-minute window is enough to include the items saved just above.
            var changed = tfs.GetWorkItemsToSync(DateTime.Now.AddMinutes(-1)).ToList();
            // 1.Equals compares the boxed int, so a null field value fails the match instead of
            // throwing.
            Assert.Contains(changed, wi => wi.Id == parent.Id && 1.Equals(wi.Fields["Microsoft.VSTS.Common.Priority"].Value));
            Assert.Equal(new[] { child.Id }, tfs.GetWorkItemsForIds(new[] { child.Id }).Select(wi => wi.Id));

            var subtasks = TestEnvironment.Resolve<ISubtaskSynchronizationService>();
            // The link is checked from the parent's side, which must list the child among its
            // related links.
            subtasks.LinkToParent(tfs.GetWorkItem(child.Id), tfs.GetWorkItem(parent.Id));
            Assert.Contains(tfs.GetWorkItem(parent.Id).Links.OfType<RelatedLink>(), link => link.RelatedWorkItemId == child.Id);
        }

        [Fact]
        public void FailedSavesDeletesAndLookupsAreReported()
        {
            var tfs = TestEnvironment.Resolve<ITfsService>();
            var profile = InitialSyncTests.SavedProfile("tfs service failures");
            var id = InitialSyncTests.NewWorkItem(profile, "Changed while it is linked");
            var stale = tfs.GetWorkItem(id);
            // Two copies of the same work item are loaded; saving the second one leaves the first
            // one a revision behind.
            var meanwhile = tfs.GetWorkItem(id);
            meanwhile.Fields["System.Title"].Value = "Changed meanwhile";
            Assert.True(tfs.ValidateAndSaveWorkItem(meanwhile));

            List<Tuple<string, int>> subtasks;
            // Creating an issue from the out-of-date copy must fail. The out parameter is required
            // by the signature and is not inspected.
            var error = Assert.ThrowsAny<Exception>(() => tfs.CreateJiraIssueFromTfs(stale, false, out subtasks));
            // The failure must leave the TFS item without a Jira key.
            Assert.Equal("", tfs.GetWorkItem(id).Fields["Custom.JiraKey"].Value);
            // The issue key named in the error message is looked up in Jira, where it must no
            // longer be found.
            var key = System.Text.RegularExpressions.Regex.Match(error.Message, "TJ-[0-9]+").Value;
            Assert.ThrowsAny<Exception>(() => TestEnvironment.Resolve<IJiraService>().GetIssue(key));

            // int.MaxValue is an id no seeded or created item has.
            Assert.Throws<DeniedOrNotExistException>(() => tfs.DeleteWorkItem(int.MaxValue));
            Assert.Null(tfs.GetFieldMetadata(profile, new FieldMapping { JiraField = "summary", TfsField = "Custom.NotInAnyType" }));

            // With a link type that does not exist, LinkToParent must not throw, and the child is
            // left with no related links.
            profile.TfsLinkTypeForSubtasks = "Custom.NoSuchLinkType";
            var child = InitialSyncTests.NewWorkItem(profile, "Child without a link type");
            TestEnvironment.Resolve<ISubtaskSynchronizationService>().LinkToParent(tfs.GetWorkItem(child), tfs.GetWorkItem(id));
            Assert.Empty(tfs.GetWorkItem(child).Links.OfType<RelatedLink>());
        }
    }
}
