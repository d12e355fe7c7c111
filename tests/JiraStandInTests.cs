/*
 * Runs the Jira service and the TFS Git client against the endpoints set up by TestEnvironment.
 * The first test reads projects, field metadata and the licence. The second creates an issue from
 * a TFS work item under a small set of mappings, then checks updates, status moves, assignee and
 * attachment copying, time-window search and comment conversion. The third lists Git pushes,
 * commits and branches, and each refused password must surface as HttpUnauthorizedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;
using synchronizer.Domain.scan;
using synchronizer.Exceptions;
using synchronizer.Services;
using Xunit;

namespace synchronizer.Tests
{
    public class JiraStandInTests
    {
        /// <summary>
        /// Pairs are read flat, Jira value then TFS value: ("Open", "New", "In Progress", "Active")
        /// gives Open to New and In Progress to Active. An odd count throws on the missing last TFS
        /// value.
        /// </summary>
        private static FieldMapping ValueMap(string jira, string tfs, params string[] pairs)
        {
            var mapping = new FieldMapping { JiraField = jira, TfsField = tfs, TfsType = "String", MappingMode = FieldMapping.MAPPING_MODE_VALUEMAP };
            for (var i = 0; i < pairs.Length; i += 2)
            {
                mapping.ValueMappings.Add(new ValueMapping { JiraValue = pairs[i], TfsValue = pairs[i + 1] });
            }
            return mapping;
        }

        [Fact]
        public void ListsProjectsReadsFieldMetadataAndTheLicenceIsRefused()
        {
            var jira = TestEnvironment.Resolve<IJiraService>();
            var profile = TestEnvironment.NewProfile("jira metadata");

            Assert.Contains(jira.GetProjects(profile.JiraUrl, "alice", "alice-pw"), p => p["key"].Value<string>() == "TJ");
            Assert.Equal("TJ", jira.GetProject(profile, "TJ").Value.Key);
            // A wrong password raises HttpUnauthorizedException rather than returning an empty
            // list.
            Assert.Throws<HttpUnauthorizedException>(() => jira.GetProjects(profile.JiraUrl, "alice", "wrong"));

            // Metadata is keyed by field id; the status is listed under the key that the status
            // mappings use.
            var meta = jira.GetCachedFieldsMetadata(profile);
            Assert.Equal(new[] { "Bug", "Task" }, meta["issuetype"].AllowedValues.Select(v => v.Value));
            Assert.Contains("In Progress", meta["###TFS4JIRA###.JIRA.Status"].AllowedValues.Select(v => v.Value));
            // Fields with compound values name the attribute that holds the value: priority uses
            // "name", while the custom select uses "value".
            Assert.Equal("name", meta["priority"].CompoundValueAttributeName);
            Assert.Equal(new[] { "Critical", "Major", "Minor" }, meta["customfield_10300"].AllowedValues.Select(v => v.Value));
            Assert.Equal("value", meta["customfield_10300"].CompoundValueAttributeName);
            Assert.True(meta["components"].IsArrayType && meta["components"].HasCompoundValue);
            // The assignee is flagged as a user name field, and its allowed values are user names.
            Assert.True(meta["assignee"].UserNameField);
            Assert.Contains("carol", meta["assignee"].AllowedValues.Select(v => v.Value));
            Assert.Equal(new[] { "Sprint 1", "Sprint 2", "Sprint 3" }, meta["customfield_10200"].AllowedValues.Select(v => v.Label));
            Assert.Contains(jira.GetFieldsWithKeyLike(profile), f => f.Key == "timetrackingestimated");
            Assert.Equal("TFS Id", jira.GetCustomField(profile, "customfield_10100").Value.Value);

            Assert.False(TestEnvironment.Resolve<ILicenseService>().GetLicense(profile).IsLicenseValid);
        }

        [Fact]
        public void CreatesAnIssueThenUpdatesTransitionsAttachesFindsAndCommentsIt()
        {
            var jira = TestEnvironment.Resolve<IJiraService>();
            var tfs = TestEnvironment.Resolve<ITfsService>();
            var profile = TestEnvironment.NewProfile("jira service");
            profile.AttachmentMappingMode = AttachmentMappingMode.TfsToJira;
            profile.FieldMappings.Add(new FieldMapping { JiraField = "summary", TfsField = "System.Title", TfsType = "String" });
            profile.FieldMappings.Add(new FieldMapping { JiraField = "assignee", TfsField = "System.AssignedTo", TfsType = "String" });
            profile.FieldMappings.Add(ValueMap("issuetype", "System.WorkItemType", "Bug", "Bug"));
            // Status is value-mapped both ways: Jira Open pairs with TFS New, and In Progress with
            // Active.
            profile.FieldMappings.Add(ValueMap("###TFS4JIRA###.JIRA.Status", "System.State", "Open", "New", "In Progress", "Active"));
            TestEnvironment.Resolve<ISynchronizationService>().SyncProfile = profile;

            var project = tfs.GetProjectCollectionObject(profile, profile.TfsCollection).GetService<WorkItemStore>().Projects["TfsProject"];
            var workItem = new WorkItem(project.WorkItemTypes["Bug"]);
            workItem.Fields["System.Title"].Value = "Created from TFS";
            // A uniquely named file under AppPath; its 11 characters are the size checked on the
            // copied attachment.
            var file = Path.Combine(TestEnvironment.AppPath, "trace-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(file, "stack trace");
            workItem.Attachments.Add(new Attachment(file));
            Assert.True(tfs.ValidateAndSaveWorkItem(workItem));
            var from = DateTime.Now.AddMinutes(-2);

            List<Tuple<string, int>> subs;
            // The new issue gets the work item's title and id, status Open and no assignee, but
            // not yet its attachment.
            var key = jira.CreateIssue(workItem, true, false, out subs)["key"].Value<string>();

            var issue = jira.GetIssue(key);
            Assert.Equal("Created from TFS", issue["fields"]["summary"].Value<string>());
            Assert.Equal("Open", issue["fields"]["status"]["name"].Value<string>());
            Assert.Equal(JTokenType.Null, issue["fields"]["assignee"].Type);
            Assert.Equal(workItem.Id.ToString(), jira.GetTfsWorkItemIdFromIssue(issue, profile));
            Assert.Empty(JiraService.GetJiraAttachments(issue));

            workItem = tfs.GetWorkItem(workItem.Id);
            // Writing the key into Custom.JiraKey ties the work item to the issue before
            // UpdateIssue copies the changes.
            workItem.Fields["Custom.JiraKey"].Value = key;
            workItem.Fields["System.Title"].Value = "Changed in TFS";
            workItem.Fields["System.State"].Value = "Active";
            workItem.Fields["System.AssignedTo"].Value = "Bob Jones";
            Assert.True(tfs.ValidateAndSaveWorkItem(workItem));
            jira.UpdateIssue(tfs.GetWorkItem(workItem.Id));

            issue = jira.GetIssue(key);
            Assert.Equal("Changed in TFS", issue["fields"]["summary"].Value<string>());
            // Active maps back to In Progress, and the assignee's display name becomes a user
            // name.
            Assert.Equal("In Progress", issue["fields"]["status"]["name"].Value<string>());
            Assert.Equal("bob", issue["fields"]["assignee"]["name"].Value<string>());
            var attachment = JiraService.GetJiraAttachments(issue).Single();
            Assert.Equal(Path.GetFileName(file), attachment.Name);
            Assert.Equal(11, attachment.Size);
            // A second update still leaves a single attachment, so a file already copied is not
            // added again.
            jira.UpdateIssue(tfs.GetWorkItem(workItem.Id));
            Assert.Single(JiraService.GetJiraAttachments(jira.GetIssue(key)));

            // The key search finds the issue in a window around now and not in one that ended a
            // day earlier.
            Assert.Contains(key, jira.GetAllIssuesToSyncKeys(from, DateTime.Now.AddMinutes(2)));
            Assert.DoesNotContain(key, jira.GetAllIssuesToSyncKeys(from.AddDays(-2), from.AddDays(-1)));

            // The HTML comment becomes Jira markup with bold as asterisks and the suffix appended:
            // "<p>Seen in <b>TFS</b></p>" plus " (copied)" reads "Seen in *TFS* (copied)"; the
            // returned id finds it.
            var commentId = jira.AddComment(key, "<p>Seen in <b>TFS</b></p>", " (copied)");
            var comment = jira.GetIssue(key)["fields"]["comment"]["comments"].Single(c => c["id"].Value<int>() == commentId);
            Assert.Equal("Seen in *TFS* (copied)", comment["body"].Value<string>());
        }

        [Fact]
        public void TfsGitClientListsTheSeedPushesAndCommitsAndRefusesAWrongPassword()
        {
            var git = TestEnvironment.Resolve<ITfsGitClient>();
            // Builds the same repository with any password; GitRepoId starts unset.
            Func<string, TfsRepository> repository = password => new TfsRepository
            {
                Url = TestEnvironment.ServerUrl + "/tfs", UserName = "alice", Domain = "TFS", Password = password,
                GitRepo = true, GitProject = "TfsProject", GitRepoName = "tfs-repo"
            };

            var repo = repository("alice-pw");
            // Listing pushes with no bounds returns both seeded pushes and fills in
            // repo.GitRepoId.
            var pushes = git.FetchPushesList(repo, null, null).ToList();
            Assert.Equal(2, pushes.Count);
            Assert.Equal("dec49a69-8067-4087-b127-ad95cdb9a6cb", repo.GitRepoId);
            var commits = git.FetchPushCommits(repo, "1").ToList();
            // Commit ids are sorted before comparing, so the order the push returns them in does
            // not matter.
            Assert.Equal(new[] { "6008e908ff1176fd14bbc81451eae2fb8432e504", "d93da36cb7ab7fdc039070fedab82f1226b4bd2b" }, commits.Select(c => c.CommitId).OrderBy(c => c));
            var details = git.FetchCommitDetails(repo, "d93da36cb7ab7fdc039070fedab82f1226b4bd2b");
            Assert.Equal("TJ-1 fix login", details.Comment);
            Assert.Contains(git.FetchBranchList(repo), b => b.Name == "refs/heads/feature/TJ-2");

            var wrong = repository("wrong");
            // The wrong-password repository gets the known id, so the failure comes from the
            // credentials; ToList makes the enumeration run inside Assert.Throws.
            wrong.GitRepoId = repo.GitRepoId;
            Assert.Throws<HttpUnauthorizedException>(() => git.FetchPushesList(wrong, null, null).ToList());
        }
    }
}
