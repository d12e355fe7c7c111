using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Mvc;
using Microsoft.TeamFoundation.VersionControl.Client;
using Newtonsoft.Json.Linq;
using synchronizer.Controllers;
using synchronizer.Domain.scan;
using synchronizer.Services;
using Xunit;

namespace synchronizer.Tests
{
    // Check-ins scanning: configurations and repositories, the scan and the queries of the Jira add-on.
    // The seed's TFVC changesets 2 and 3 and Git commits Sha1 and Sha2 name TJ-1; changeset 3 and Sha2 name TJ-2.
    public class CheckinsTests
    {
        /// <summary>
        /// The seed's two Git commits, compared only as changeset references.
        /// </summary>
        private const string Sha1 = "d93da36cb7ab7fdc039070fedab82f1226b4bd2b", Sha2 = "0ee9cc38d00d124f4bd84ffb34e630f207ba2222";
        /// <summary>
        /// Cast to the concrete type so the tests can reach its private `_lastScan` and members
        /// such as FindFor, Remove and GetTfsRepo. It is one shared instance for every test.
        /// </summary>
        private static readonly CheckinsScanningService Service = (CheckinsScanningService)TestEnvironment.Resolve<ICheckinsScanningService>();

        // What the scheduler does (MaybeRunAll at most once a minute, commit details every 30 s), without the wait.
        private static void Scan()
        {
            // Setting `_lastScan` to MinValue makes MaybeRunAll treat the last scan as long past,
            // so it runs now. If the field is renamed, GetField returns null and SetValue throws.
            typeof(CheckinsScanningService).GetField("_lastScan", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Service, DateTime.MinValue);
            // Changesets and commits come first, so the commit details fetched next include the
            // commits this scan just found.
            Service.MaybeRunAll();
            Service.FetchCommitDetailsForAllRepositories();
        }

        private static string NewJiraUrl()
        {
            Scan(); // the background scheduler then leaves the scan to the test for a minute
            // Each test gets a Jira URL no other test or earlier run has used, so the "already
            // exists" check never trips across tests.
            return "http://jira-" + Guid.NewGuid().ToString("N") + ".example";
        }

        private static CheckinsController Controller(object form = null)
        {
            return ControllerHarness.Create<CheckinsController>(form);
        }

        private static JObject Json(ActionResult result)
        {
            return ControllerHarness.Json(result);
        }

        private static string NewConfig(string jiraUrl, string password = "shared")
        {
            // Mode "None" creates the configuration with no repositories copied from a sync
            // profile.
            var answer = Json(Controller(new { jiraurl = jiraUrl, password, copySyncProfileMode = "None" }).AddNewConfig());
            Assert.True((bool)answer["success"], (string)answer["exception"]);
            return (string)answer["newGuid"];
        }

        private static TfsRepository AddRepo(string guid, bool git, string folderOrRepo, int startRev = 1, int scanSize = 100, int maxFiles = 30, string gitStartDate = "")
        {
            var answer = Json(Controller(new
            {
                guid, tfsurl = TestEnvironment.ServerUrl + "/tfs", tfsuser = "alice", tfspassword = "alice-pw", tfsdomain = "TFS", tfshosted = "false",
                tfscoll = "DefaultCollection", git = git ? "true" : "false", tfsfolder = folderOrRepo, gitproject = "TfsProject", gitreponame = folderOrRepo,
                tfsstartrev = startRev, tfsscansize = scanSize, tfsmaxfiles = maxFiles, gitstartdate = gitStartDate
            }).AddNewTfsProfile());
            Assert.True((bool)answer["success"], (string)answer["exception"]);
            // Single throws if the same folder or Git repository was added twice to this
            // configuration.
            return Service.FindFor(guid).RepoConfigs.Single(r => r.GitRepo == git && (git ? r.GitRepoName : r.Folder) == folderOrRepo);
        }

        private static string[] Changesets(string jiraUrl, string issues)
        {
            var answer = Json(Controller(new { jiraurl = jiraUrl, issues, associated = "false" }).GetIssueChangesetsAuthorized());
            // Sorted ordinally because the answer's order is not asserted. Both sides of each
            // comparison go through Sorted.
            return Sorted(answer["data"]["data"].Select(c => (string)c["reference"]).ToArray());
        }

        private static string[] Sorted(params string[] values)
        {
            return values.OrderBy(v => v, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void ConfiguredRepositoriesAreScannedAndAnswerTheSessionQueries()
        {
            var jiraUrl = NewJiraUrl();
            // Registered with a trailing slash but queried without one: the lookup matches either
            // form.
            var guid = NewConfig(jiraUrl + "/");
            // A second configuration for the same Jira URL is refused, even with another password.
            Assert.Contains("already exists", (string)Json(Controller(new { jiraurl = jiraUrl, password = "x" }).AddNewConfig())["exception"]);
            var tfvc = AddRepo(guid, false, "$/TfsProject");
            var git = AddRepo(guid, true, "tfs-repo");
            var view = (ViewResult)Controller().Index(guid);
            var model = (CheckinsController.CheckinsScanningProfileViewModel)view.Model;
            Assert.Equal("Config", view.ViewName);
            Assert.Equal(tfvc.Guid, model.TfsRepositories.Single().Guid);
            Assert.Equal(git.Guid, model.GitRepositories.Single().Guid);

            Scan();

            // Changesets 2 and 3 and both commits name TJ-1.
            Assert.Equal(Sorted("2", "3", Sha1, Sha2), Changesets(jiraUrl, "TJ-1"));
            Assert.Equal(Sorted("3", Sha2), Changesets(jiraUrl, "TJ-2"));
            var repositories = Json(Controller(new { jiraurl = jiraUrl }).GetRepositoriesAuthorized())["data"];
            Assert.Equal(new[] { tfvc.Guid, git.Guid }.OrderBy(g => g), repositories.Select(r => (Guid)r["guid"]).OrderBy(g => g));
            var issues = Json(Controller(new { jiraurl = jiraUrl, repoguid = tfvc.Guid, changeset = "3" }).GetChangesetIssuesAuthorized())["data"];
            Assert.Equal(new[] { "TJ-1", "TJ-2" }, issues.Select(i => (string)i).OrderBy(i => i));

            // Disabling keeps the repository configured, and clearing drops what it stored. The
            // rescan then brings back only the TFVC changesets.
            Assert.True((bool)Json(Controller(new { guid, repoGuid = git.Guid, enabled = "false" }).EnableDisableTfsProfile())["success"]);
            Assert.True((bool)Json(Controller(new { guid, repoGuid = git.Guid }).ClearTfsProfile())["success"]);
            Scan();
            Assert.Equal(new[] { "2", "3" }, Changesets(jiraUrl, "TJ-1"));

            // The changesets vanish with the repository, without a new scan.
            Assert.True((bool)Json(Controller(new { guid, repoGuid = tfvc.Guid }).DeleteTfsProfile())["success"]);
            Assert.Empty(Changesets(jiraUrl, "TJ-1"));
            Assert.True((bool)Json(Controller(new { guid }).DeleteConfig())["success"]);
            var list = (CheckinsController.CheckinsScanningProfileListViewModel)((ViewResult)Controller().Index(null)).Model;
            Assert.DoesNotContain(list.ScanningProfiles, c => c.Guid == new Guid(guid));
        }

        // The add-on's request: form keys jira and data={"ciphertext", "iv"}, AES-CBC under the SHA-256 of the shared password.
        private static JObject AddOn(Func<CheckinsController, JsonResult> action, string jiraUrl, string password, string text)
        {
            // Aes.Create defaults to CBC with PKCS7 padding and a random IV. The same instance
            // decrypts the answer: the key stays and only the IV is replaced.
            using (var aes = Aes.Create())
            {
                // SHA-256 gives 32 bytes, so this is AES-256. The key must match the one the
                // server derives from the shared password.
                aes.Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(password));
                var bytes = Encoding.UTF8.GetBytes(text);
                var data = new JObject { ["ciphertext"] = Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(bytes, 0, bytes.Length)), ["iv"] = Convert.ToBase64String(aes.IV) };
                var controller = Controller(new { jira = jiraUrl, data = data.ToString() });
                var answer = action(controller);
                // Data is Encoded only when the request was accepted. Otherwise the status and the
                // plain JSON come back, so refusals can be asserted.
                var encoded = answer.Data as Encoded;
                if (encoded == null)
                {
                    return new JObject { ["status"] = controller.Response.StatusCode, ["answer"] = Json(answer) };
                }
                var cipher = Convert.FromBase64String(encoded.Ciphertext);
                aes.IV = Convert.FromBase64String(encoded.Iv);
                return JObject.Parse(Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length)));
            }
        }

        [Fact]
        public void AddOnQueriesAreAnsweredOnlyUnderTheSharedPassword()
        {
            var jiraUrl = NewJiraUrl();
            var guid = NewConfig(jiraUrl, "add-on secret");
            var tfvc = AddRepo(guid, false, "$/TfsProject");
            Scan();

            // The body of an issue query is the bare issue key, not JSON.
            var answer = AddOn(c => c.GetIssueChangesets(), jiraUrl, "add-on secret", "TJ-2");
            Assert.Equal("3", (string)answer["data"].Single()["reference"]);
            Assert.Equal(tfvc.Guid, (Guid)answer["repositories"].Single()["guid"]);
            // Changeset 3 carries two changes.
            Assert.Equal(2, answer["data"].Single()["changes"]["data"].Count());
            // The project key TJ matches changesets 2 and 3.
            Assert.Equal(2, (int)AddOn(c => c.GetProjectChangesets(), jiraUrl, "add-on secret", "TJ")["changeSetCount"]);
            var refused = AddOn(c => c.GetIssueChangesets(), jiraUrl, "another", "TJ-2");
            Assert.Equal(400, (int)refused["status"]);
            Assert.Contains("encryption password", (string)refused["answer"]["exception"]);

            // The query runs on each call, so it sees the row as it is after the rescan.
            Func<TfsChangeSet> stored = () => Service.SyncProfileService.GetContext().ChangeSets.Single(c => c.TfsRepository.Guid == tfvc.Guid && c.TfsId == 3);
            var before = stored().Id;
            var rescan = "{\"repoGuid\":\"" + tfvc.Guid + "\",\"changeset\":\"3\"}";
            Assert.True((bool)AddOn(c => c.Rescan(), jiraUrl, "add-on secret", rescan)["success"]);
            // A rescan replaces the stored row rather than updating it, so its Id changes.
            Assert.NotEqual(before, stored().Id);
            Assert.Equal("3", (string)AddOn(c => c.GetIssueChangesets(), jiraUrl, "add-on secret", "TJ-2")["data"].Single()["reference"]);

            // a blank password keeps the shared one; a new one replaces it
            Assert.True((bool)Json(Controller(new { guid, jiraurl = jiraUrl, password = "" }).UpdateConfig())["success"]);
            Assert.Equal(1, (int)AddOn(c => c.TestConnection(), jiraUrl, "add-on secret", "hi")["repositories"]);
            Assert.True((bool)Json(Controller(new { guid, jiraurl = jiraUrl, password = "new secret" }).UpdateConfig())["success"]);
            Assert.Equal(400, (int)AddOn(c => c.TestConnection(), jiraUrl, "add-on secret", "hi")["status"]);
            Assert.Equal("hi", (string)AddOn(c => c.TestConnection(), jiraUrl, "new secret", "hi")["test"]);
            // Removes the configuration from the shared service.
            Service.Remove(new Guid(guid));
        }

        [Fact]
        public void ScansGoFromTheStartInStepsOfTheScanSizeAndKeepTheFirstFiles()
        {
            var guid = NewConfig(NewJiraUrl());
            // Worked example: starting at 2 with scan size 1, the first scan stores 2 and 3, the
            // second adds 4 and the third adds nothing. Max files 1 keeps one file per changeset.
            var tfvc = AddRepo(guid, false, "$/TfsProject", startRev: 2, scanSize: 1, maxFiles: 1);
            // The bound is given in local time, as the page sends it. The commit Sha1 comes before
            // it, so only Sha2 is scanned.
            var git = AddRepo(guid, true, "tfs-repo", gitStartDate: DateTime.Parse("2017-06-02T00:00:00Z").ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
            // ToList makes the `??` and ToString projection run in memory.
            Func<Guid, string[]> scanned = repo => Service.SyncProfileService.GetContext().ChangeSets.Where(c => c.TfsRepository.Guid == repo)
                .ToList().Select(c => c.GitSha ?? c.TfsId.ToString()).OrderBy(s => s).ToArray();
            // a local date bound carries its offset's '+' through the query string
            Assert.NotEmpty(TestEnvironment.Resolve<TfsGitClient>().FetchPushesList(git, DateTime.Now.AddYears(-20), null));

            Scan();
            Assert.Equal(new[] { "2", "3" }, scanned(tfvc.Guid));
            Assert.Equal(new[] { Sha2 }, scanned(git.Guid));
            Scan();
            Assert.Equal(new[] { "2", "3", "4" }, scanned(tfvc.Guid));
            // The last revision scanned is 4 after the second scan.
            Assert.Equal(4, Service.GetTfsRepo(guid, tfvc.Guid.ToString()).LastScannedRevision);
            Scan();
            Assert.Equal(new[] { "2", "3", "4" }, scanned(tfvc.Guid));

            var three = Service.SyncProfileService.GetContext().ChangeSets.Single(c => c.TfsRepository.Guid == tfvc.Guid && c.TfsId == 3);
            // Only the first file is kept, yet TotalChanges still counts both.
            Assert.Equal("$/TfsProject/src/Logout.cs", three.Changes.Single().Path);
            Assert.Equal(2, three.TotalChanges);
            Service.Remove(new Guid(guid));
        }

        [Fact]
        public void RepositoriesAndConfigurationsThatCannotBeFoundAreReported()
        {
            var profiles = TestEnvironment.Resolve<ISyncProfileService>();
            var profile = TestEnvironment.NewProfile("checkins copy " + Guid.NewGuid());
            profiles.Add(profile);
            var jiraUrl = NewJiraUrl();
            // CopyAsGitRepository turns the sync profile's server and project into a Git
            // repository named after the project.
            var answer = Json(Controller(new { jiraurl = jiraUrl, password = "p", copySyncProfileMode = "CopyAsGitRepository", syncProfileGuid = profile.Guid }).AddNewConfig());
            var guid = (string)answer["newGuid"];
            var copied = Service.FindFor(guid).RepoConfigs.Single();
            Assert.Equal(profile.TfsUrl, copied.Url);
            Assert.Equal("TfsProject", copied.GitProject);

            // the copy names the project's own repository, which the seed lacks
            var test = Json(Controller(new { guid, repoGuid = copied.Guid }).TestExistingTfsProfile());
            // The test reports the missing repository, and the scan below stores nothing for it
            // without failing.
            Assert.Contains("Can't find Git repository Id with name \"TfsProject\"", (string)test["exception"]);
            Scan();
            Assert.Empty(Service.SyncProfileService.GetContext().ChangeSets.Where(c => c.TfsRepository.Guid == copied.Guid));
            var form = new
            {
                tfsurl = profile.TfsUrl, tfsuser = "alice", tfspassword = "alice-pw", tfsdomain = "TFS", tfscoll = "NoSuchCollection", git = "false", tfsfolder = "$/",
                tfsstartrev = "1", tfsscansize = "10", tfsmaxfiles = "10", gitstartdate = ""
            };
            Assert.Equal("Project collection NoSuchCollection not found", (string)Json(Controller(form).TestNewTfsProfile())["exception"]);
            // A visitor who has not logged on gets status 401 and an empty body.
            Assert.Equal("401 ", ControllerHarness.WithoutLogOn<CheckinsController>("TestNewTfsProfile"));

            var unknown = Guid.NewGuid();
            Assert.Equal("Repository with GUID " + unknown + " not found", (string)Json(Controller(new { guid, repoGuid = unknown }).ClearTfsProfile())["exception"]);
            Assert.Equal("Scan config for GUID=" + unknown + " not found", (string)Json(Controller(new { guid = unknown, repoGuid = copied.Guid }).DeleteTfsProfile())["exception"]);
            var controller = Controller(new { jiraurl = jiraUrl, repoguid = unknown, changeset = "1" });
            Assert.Contains("not found", (string)Json(controller.GetChangesetIssuesAuthorized())["exception"]);
            // Failed add-on queries answer with status 400 as well as the message.
            Assert.Equal(400, controller.Response.StatusCode);
            // The URL with "/other" appended matches no configuration.
            Assert.Contains("configuration not found", (string)Json(Controller(new { jiraurl = jiraUrl + "/other" }).GetRepositoriesAuthorized())["exception"]);
            Service.Remove(new Guid(guid));
            profiles.Delete(profiles.Get(profile.Guid));
        }

        [Fact]
        public void IssueKeysAreTakenFromTheCommentOncePerKeyWithTheirProjects()
        {
            var repo = new TfsRepository { Guid = Guid.NewGuid(), MaxScannedFiles = 10 };
            // Worked example: TJ-12 counts once though it appears twice. OTHER_2-3 yields project
            // OTHER_2. "TJ-", "-4" and "X-5" yield nothing.
            var comment = "TJ-12 and OTHER_2-3 fixed; not TJ- nor -4 nor X-5, but TJ-12 again and TJ-7";
            var set = new TfsChangeSet(repo, new ChangesetWrapper(comment, 9, "bob", DateTime.UtcNow, new CheckinNote(new CheckinNoteFieldValue[0]), null, null, new Change[0]));

            Assert.Equal(new[] { "OTHER_2-3", "TJ-12", "TJ-7" }, set.IssueHits.Select(h => h.IssueKey).OrderBy(k => k));
            Assert.Equal(new[] { "OTHER_2", "TJ" }, set.ProjectHits.Select(h => h.ProjectKey).OrderBy(k => k));
            // A comment without keys gives no hits at all.
            Assert.Null(new TfsChangeSet(repo, new ChangesetWrapper("no keys", 10, "bob", DateTime.UtcNow, new CheckinNote(new CheckinNoteFieldValue[0]), null, null, new Change[0])).IssueHits.FirstOrDefault());
        }
    }
}
