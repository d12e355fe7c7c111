/*
 * Keeps per-Jira scan configurations and their TFS repositories in the database, scans those
 * repositories for TFVC changesets and Git commits, and answers plain or encrypted requests for
 * the changesets linked to issues or projects. Configuration methods each open a short-lived
 * context from SyncProfileService, look the config up by GUID and throw when it or the repository
 * is missing. Scanning has two phases. MaybeRunAll walks every enabled repository, reading TFVC
 * changesets directly and only indexing Git commit IDs. FetchCommitDetailsForAllRepositories later
 * fetches the details for those indexed commits in parallel. Stored changesets and their issue and
 * project hits are then read back by the lookup methods, rendered into anonymous objects and, for
 * encrypted requests, serialized and encrypted with the configuration's key.
 */
using System.Data.Entity;
using log4net;
using Microsoft.TeamFoundation;
using Microsoft.TeamFoundation.Build.Client;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Domain.scan;
using synchronizer.Exceptions.CheckinsExceptions;
using synchronizer.Helpers;
using synchronizer.Models.Git;
using Unity;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Timers;
using System.Web;
using GitCommit = synchronizer.Models.Git.Commit;

namespace synchronizer.Services
{
    /// <summary>
    /// Two instance locks guard the scan-all and rescan paths; the other methods take no lock and
    /// rely on each call owning its own database context.
    /// </summary>
    public class CheckinsScanningService : ICheckinsScanningService, IConfigured
    {
        public IApplicationSettingsService ApplicationSettingsService;
        /// <summary>
        /// Serializes single-revision rescans made through RescanRevision, so within this instance
        /// two requests never rebuild changesets at the same time.
        /// </summary>
        private object _rescanRevisionLock = new object();
        /// <summary>
        /// Held for the whole of MaybeRunAll, so a second caller waits and then usually returns at
        /// once because _lastScan was just updated.
        /// </summary>
        private object _runAllScanningLock = new object();
        private static readonly ILog Log = LogManager.GetLogger(typeof(CheckinsScanningService));
        /// <summary>
        /// Start time of the last full scan; MinValue makes the first MaybeRunAll call always scan.
        /// </summary>
        private DateTime _lastScan = DateTime.MinValue;
        /// <summary>
        /// Cap on changesets returned for a project lookup, applied across all repositories of a
        /// config before they are merged.
        /// </summary>
        private const int MAX_RESULTS_FOR_PROJECT = 100;
        public TfsService TfsService { get; set; }

        public ISyncProfileService SyncProfileService { get; set; }

        public JiraService JiraService { get; set; }

        /// <summary>
        /// Unity fills the properties marked [Dependency] by property injection when it builds this
        /// service.
        /// </summary>
        [Dependency]
        public ITfsGitScanningService TfsGitScanningService { get; set; }

        [Dependency]
        public ITfsGitClient TfsGitClient { get; set; }

        /// <summary>
        /// Per-repository query used by LoadChangeSets; for one repository it returns the
        /// changesets to merge.
        /// </summary>
        private delegate IEnumerable<TfsChangeSet> LoadSets(TfsRepository repo);

        public ICollection<JiraCheckinsScanConfig> GetAll()
        {
            using (SynchronizerDbContext context = SyncProfileService.GetContext())
            {
                // ToList runs the query while the context is still open; returning the bare query
                // would fail once the using block disposes the context.
                return context.Configs.ToList();
            }
        }

        public virtual JiraCheckinsScanConfig FindForJiraUrl(string jiraUrl)
        {
            using (SynchronizerDbContext context = SyncProfileService.GetContext())
            {
                // Trailing slashes are stripped first, so a URL sent with one or more trailing
                // slashes matches a stored URL written without them. FirstOrDefault gives null on
                // no match, and callers check for that.
                var normalizedUrl = Normalized(jiraUrl);
                return context.Configs.Where(p => p.JiraUrl.Equals(normalizedUrl)).FirstOrDefault();
            }
        }

        public JiraCheckinsScanConfig FindFor(string guid)
        {
            using (SynchronizerDbContext context = SyncProfileService.GetContext())
            {
                return GetInternal(guid, context);
            }
        }

        /// <summary>
        /// Runs inside the caller's context, so the returned entity stays tracked and later edits
        /// are written by that context's SaveChanges. Returns null when no config has that GUID.
        /// </summary>
        static JiraCheckinsScanConfig GetInternal(string guid, SynchronizerDbContext context)
        {
            return context.Configs.Where(p => p.Guid.Equals(new Guid(guid))).FirstOrDefault();
        }
        public Guid Add(JiraCheckinsScanConfig config)
        {
            // Any GUID already set on the incoming config is replaced, and the new one is returned
            // so the caller can address the config later.
            Guid guid = Guid.NewGuid();
            config.Guid = guid;
            // A null repository list is replaced so later code can add repositories without a null
            // check.
            if(config.RepoConfigs == null)
            {
                config.RepoConfigs = new List<TfsRepository>();
            }

            using (SynchronizerDbContext context = SyncProfileService.GetContext())
            {
                context.Configs.Add(config);
                context.SaveChanges();
            }

            return guid;
        }

        public void Update(string guid, JiraCheckinsScanConfig config, bool updateCrypto)
        {
            using (SynchronizerDbContext context = SyncProfileService.GetContext())
            {
                // Only the URL, and the key when updateCrypto is set, are copied; every other
                // field of the stored entity is left as it was.
                JiraCheckinsScanConfig stored = GetInternal(guid, context);
                if(stored == null)
                {
                    throw new Exception("Not found");
                }
                stored.JiraUrl = config.JiraUrl;
                if(updateCrypto)
                {
                    stored.CryptoKey = config.CryptoKey;
                }
                context.SaveChanges();
            }
        }

        public void Remove(Guid guid)
        {
            using (SynchronizerDbContext context = SyncProfileService.GetContext())
            {
                // The GUID is turned back into its string form because GetInternal parses it
                // again.
                JiraCheckinsScanConfig stored = GetInternal(guid.ToString(), context);
                if (stored == null)
                {
                    throw new Exception("Not found");
                }
                context.Configs.Remove(stored);
                context.SaveChanges();
            }
        }

        public void AddTfsRepo(string scanConfigGuid, TfsRepository repository)
        {
            using (SynchronizerDbContext context = SyncProfileService.GetContext())
            {
                JiraCheckinsScanConfig scanConfig = GetInternal(scanConfigGuid, context);
                if (scanConfig == null)
                {
                    throw new Exception("Not found");
                }
                if(scanConfig.RepoConfigs == null)
                {
                    scanConfig.RepoConfigs = new List<TfsRepository>();
                }
                // A new GUID, a starting revision equal to StartRevision and a last-scan time one
                // minute in the past are set, so TFVC scanning begins at StartRevision.
                repository.Guid = Guid.NewGuid();
                repository.LastScannedRevision = repository.StartRevision;
                repository.LastScanUtc = System.DateTime.Now.AddMinutes(-1);
                repository.Enabled = true;
                // Validate runs before anything is added to the context, so invalid data throws
                // and nothing is saved.
                repository.Validate();
                scanConfig.RepoConfigs.Add(repository);
                // The repository is added both to the config's collection, which links it to the
                // config, and to the Repositories set.
                context.Repositories.Add(repository);
                context.SaveChanges();
            }
        }

        public void AddTfsRepoCopiedFrom(JiraCheckinsScanConfig config, SyncProfile syncProfile, bool isGit)
        {
            using (SynchronizerDbContext context = SyncProfileService.GetContext())
            {
                JiraCheckinsScanConfig scanConfig = GetInternal(config.Guid.ToString(), context);
                if (scanConfig == null)
                {
                    throw new Exception("Not found");
                }
                if (scanConfig.RepoConfigs == null)
                {
                    scanConfig.RepoConfigs = new List<TfsRepository>();
                }
                // The new repository is built from the sync profile's connection data by the
                // TfsRepository constructor; unlike AddTfsRepo, no GUID, start revision or
                // Validate step is applied here.
                TfsRepository repository = new TfsRepository(TfsService, syncProfile, isGit);
                context.Repositories.Add(repository);
                scanConfig.RepoConfigs.Add(repository);
                context.SaveChanges();
            }
        }

        public void UpdateTfsRepo(string scanConfigGuid, string repositoryGuid, TfsRepository updateData)
        {
            using (SynchronizerDbContext context = SyncProfileService.GetContext())
            {
                JiraCheckinsScanConfig scanConfig = GetInternal(scanConfigGuid, context);
                if (scanConfig == null)
                {
                    throw new Exception("Not found");
                }
                // GUIDs are compared as strings, so repositoryGuid must be in the lowercase
                // hyphenated form that Guid.ToString() produces; an uppercase GUID string ends in
                // the not-found exception.
                TfsRepository repository = scanConfig.RepoConfigs.Find(r => Object.Equals(r.Guid.ToString(), repositoryGuid));
                if (repository == null)
                {
                    throw NotFound(repositoryGuid);
                }
                // UpdateWith copies the editable fields, and Validate may then throw before
                // SaveChanges, in which case the stored row stays unchanged.
                repository.UpdateWith(updateData);
                repository.Validate();
                context.SaveChanges();
            }
        }

        public TfsRepository GetTfsRepo(string scanConfigGuid, string repositoryGuid)
        {
            using (SynchronizerDbContext context = SyncProfileService.GetContext())
            {
                JiraCheckinsScanConfig scanConfig = GetInternal(scanConfigGuid, context);
                if (scanConfig == null)
                {
                    throw new Exception("Not found");
                }
                // The entity is returned from a context that is disposed when the method exits, so
                // edits made to it by the caller are not persisted.
                TfsRepository repository = scanConfig.RepoConfigs.Find(r => Object.Equals(r.Guid.ToString(), repositoryGuid));
                if (repository == null)
                {
                    throw NotFound(repositoryGuid);
                }
                return repository;
            }
        }

        public void DeleteTfsRepo(JiraCheckinsScanConfig config, HttpRequestBase request)
        {
            using (SynchronizerDbContext context = SyncProfileService.GetContext())
            {
                JiraCheckinsScanConfig scanConfig = GetInternal(config.Guid.ToString(), context);
                if (scanConfig == null)
                {
                    throw new Exception("Not found");
                }
                // The repository GUID comes from the posted form field repoGuid; a missing field
                // yields null and the lookup ends in the not-found exception.
                string repoGuid = request.Form["repoGuid"];
                TfsRepository repository = scanConfig.RepoConfigs.Find(r => r.Guid.ToString().Equals(repoGuid));
                if(repository == null)
                {
                    throw NotFound(repoGuid);
                }
                // ClearTfsRepo opens its own context and commits first, deleting the repository's
                // changesets, hits and commit index rows, so only the repository row is left to
                // remove here.
                ClearTfsRepo(config, repoGuid);                
                scanConfig.RepoConfigs.Remove(repository);
                context.Repositories.Remove(repository);
                context.SaveChanges();
            }
        }

        public void SetTfsRepoEnabled(JiraCheckinsScanConfig config, string guid, bool enabled)
        {
            using (SynchronizerDbContext context = SyncProfileService.GetContext())
            {
                JiraCheckinsScanConfig scanConfig = GetInternal(config.Guid.ToString(), context);
                if (scanConfig == null)
                {
                    throw new Exception("Not found");
                }
                TfsRepository repository = scanConfig.RepoConfigs.Find(r => r.Guid.ToString().Equals(guid));
                if (repository == null)
                {
                    throw NotFound(guid);
                }
                repository.Enabled = enabled;
                // Disabling also clears the clone-in-progress flag, so no clone marker is left set
                // on a repository that the scans now skip.
                if(!repository.Enabled)
                {
                    repository.IsCloneInProgress = false;
                }
                context.SaveChanges();
            }
        }

        public void ClearTfsRepo(JiraCheckinsScanConfig config, string guid)
        {
            using (SynchronizerDbContext context = SyncProfileService.GetContext())
            {
                // Change detection is switched off so the bulk RemoveRange calls below do not
                // rescan every tracked entity. DetectChanges is called by hand before saving so
                // that the property resets on repo are still written.
                context.Configuration.AutoDetectChangesEnabled = false;
                JiraCheckinsScanConfig scanConfig = GetInternal(config.Guid.ToString(), context);
                if (scanConfig == null)
                {
                    throw new Exception("Not found");
                }
                TfsRepository repo = scanConfig.RepoConfigs.Find(r => r.Guid.ToString().Equals(guid));
                if (repo == null)
                {
                    throw NotFound(guid);
                }

                repo.GitLatestKnownHash = "";
                repo.GitLatestKnownHashes = "";

                // Dependent rows for this repository are removed from four tables; RemoveRange
                // loads the matching entities first, so a large repository means a large read
                // before the delete.
                context.ChangeSets.RemoveRange(context.ChangeSets.Where(cs => cs.TfsRepository.Guid == repo.Guid));
                context.IssueHits.RemoveRange(context.IssueHits.Where(hit => hit.RepositoryGuid == repo.Guid));
                context.ProjectHits.RemoveRange(context.ProjectHits.Where(hit => hit.RepositoryGuid == repo.Guid));
                context.GitCommitIndexItems.RemoveRange(context.GitCommitIndexItems.Where(
                    item => item.TfsRepository.Guid == repo.Guid));

                // Scan state returns to the start. TFVC resumes at StartRevision. Both Git bounds
                // are set to the current UTC time, so the next Git scan looks upward from now and
                // downward from now toward GitStartDate.
                repo.LastScannedRevision = repo.StartRevision;
                repo.LastScanUtc = DateTime.Now.AddMinutes(-1);
                repo.OldestScannedItemUtc = DateTime.UtcNow;
                repo.LatestScannedItemUtc = repo.OldestScannedItemUtc;
                repo.IsCloneInProgress = false;
                context.ChangeTracker.DetectChanges();
                context.SaveChanges();
            }
        }

        public object TestTfsRepo(JiraCheckinsScanConfig config, HttpRequestBase request)
        {
            TfsRepository repo;
            // The lookup runs in a short-lived context that is closed before the server is
            // contacted, so no database context is held open during the network test.
            using (SynchronizerDbContext context = SyncProfileService.GetContext())
            {
                JiraCheckinsScanConfig scanConfig = GetInternal(config.Guid.ToString(), context);
                if (scanConfig == null)
                {
                    throw new Exception("Not found");
                }
                string repoGuid = request.Form["repoGuid"];
                repo = scanConfig.RepoConfigs.Find(r => r.Guid.ToString().Equals(repoGuid));
                if (repo == null)
                {
                    throw NotFound(repoGuid);
                }
            }
            return TestTfsRepo(repo);
        }

        public object TestTfsRepo(TfsRepository repo)
        {
            // Collections come back as GUID-and-name pairs. The repository stores the name, so the
            // match is on Value and Key is parsed into the GUID that opens the collection. An
            // unmatched name leaves the default pair with a null Key.
            KeyValuePair<string, string> collection = TfsService.GetTfsCollections(repo.HostedTfs, repo.Url, repo.UserName, repo.Domain, repo.Password).FirstOrDefault(c => c.Value.Equals(repo.Collection));
            if (collection.Key == null)
            {
                throw new Exception("Project collection " + repo.Collection + " not found");
            }
            // The collection is opened for both repository kinds, so a wrong collection name fails
            // the test even for Git.
            TfsTeamProjectCollection tpc = TfsService.GetConfigurationServer(repo.HostedTfs, repo.Url, repo.UserName, repo.Domain, repo.Password).GetTeamProjectCollection(new Guid(collection.Key));

            if (repo.GitRepo)
            {
                // For Git, the test passes when the branches can be listed, and their count is
                // reported.
                var branches = TfsGitClient.FetchBranchList(repo);
                return new { success = true, branchCount = branches.Count(), isGit = true };
            }
            else
            {
                // For TFVC, the latest changeset number is read and returned as an
                // invariant-culture string.
                string latestRevision = ((VersionControlServer)tpc.GetService(typeof(VersionControlServer))).GetLatestChangesetId().ToString(CultureInfo.InvariantCulture);
                return new { success = true, revision = latestRevision, isGit = false };
            }
        }

        public object GetChangesetsForIssues(string jiraUrl, string issueKeys, bool onlyAssociatedThroughSyncedWorkItem)
        {
            // Unencrypted variant: issueKeys is a comma-separated list handled by
            // LoadChangesetsForIssues, and the rendered result is wrapped with success set to
            // true.
            JiraCheckinsScanConfig config = FindForJiraUrl(jiraUrl);
            if (config == null)
            {
                throw ConfigNotFound(jiraUrl);
            }
            IEnumerable<TfsChangeSet> changes = LoadChangesetsForIssues(issueKeys, config, onlyAssociatedThroughSyncedWorkItem);
            object response = RenderChangeSets(config.RepoConfigs, changes);
            return new { success = true, data = response };
        }

        public object GetRepositories(string jiraUrl)
        {
            JiraCheckinsScanConfig config = FindForJiraUrl(jiraUrl);
            if (config == null)
            {
                throw ConfigNotFound(jiraUrl);
            }
            List<object> repositories = new List<object>();
            // A config with a null repository list yields an empty data array rather than failing.
            if (config.RepoConfigs != null)
            {
                foreach (var repo in config.RepoConfigs)
                {
                    repositories.Add(new { guid = repo.Guid, url = repo.Url, isGit = repo.GitRepo, displayName = repo.DisplayName });
                }
            }

            return new { success = true, data = repositories };
        }

        public object GetIssuesForChangesets(string jiraUrl, Guid repoGuid, string changeset)
        {
            JiraCheckinsScanConfig config = FindForJiraUrl(jiraUrl);
            if (config == null)
            {
                throw ConfigNotFound(jiraUrl);
            }
            // The revision is rebuilt from the server with purge and save both off, so nothing in
            // the database changes. Because RescanRevision parses the changeset as an integer,
            // only TFVC revisions work here; a Git SHA ends in an ArgumentException.
            TfsChangeSet changeSet = RescanRevision(repoGuid, changeset, false, false);
            // Only the issue keys on the rebuilt changeset are returned, or null when the
            // changeset or its hit list is missing.
            List<string> issues = (changeSet != null && changeSet.IssueHits != null) ? changeSet.IssueHits.Select(hit => hit.IssueKey).ToList() : null;
            return new { success = true, data = issues };
        }

        public object GetChangesetsForIssues(HttpRequestBase request, ICryptoService cryptoService)
        {
            // The decrypted plaintext is the comma-separated issue key list, and the response is
            // encrypted with the same config key.
            var decoded = DecodeRequest(request, cryptoService);
            IEnumerable<TfsChangeSet> changes = LoadChangesetsForIssues(decoded.Key, decoded.Value, false);
            object response = RenderChangeSets(decoded.Value.RepoConfigs, changes);
            return EncodeResponse(decoded.Value, response, cryptoService);
        }

        public object GetChangesetsAssociatedForIssues(HttpRequestBase request, ICryptoService cryptoService)
        {
            // Same as the method above, but only changesets linked through the work item synced
            // with each issue are returned.
            var decoded = DecodeRequest(request, cryptoService);
            IEnumerable<TfsChangeSet> changes = LoadChangesetsForIssues(decoded.Key, decoded.Value, true);
            object response = RenderChangeSets(decoded.Value.RepoConfigs, changes);
            return EncodeResponse(decoded.Value, response, cryptoService);
        }

        public object GetChangesetsForProject(HttpRequestBase request, ICryptoService cryptoService)
        {
            // Here the decrypted plaintext is a single project key, and results are capped at
            // MAX_RESULTS_FOR_PROJECT.
            var decoded = DecodeRequest(request, cryptoService);
            IEnumerable<TfsChangeSet> changes = LoadChangesetsForProject(decoded.Key, decoded.Value);
            object response = RenderChangeSets(decoded.Value.RepoConfigs, changes);
            return EncodeResponse(decoded.Value, response, cryptoService);
        }

        public object TestConnectionFromJira(HttpRequestBase request, ICryptoService cryptoService)
        {
            // Echoes the decrypted plaintext back with the stored URL and the repository count; a
            // successful round trip shows that both sides use the same key.
            var decoded = DecodeRequest(request, cryptoService);
            object response = new { test = decoded.Key, jira = decoded.Value.JiraUrl, repositories = decoded.Value.RepoConfigs.Count };
            return EncodeResponse(decoded.Value, response, cryptoService);
        }

        public object RescanRevision(HttpRequestBase request, ICryptoService cryptoService)
        {
            var decoded = DecodeRequest(request, cryptoService);
            // The decrypted plaintext is itself JSON holding repoGuid and changeset.
            var jsonData = JsonConvert.DeserializeObject(decoded.Key) as JContainer;
            string repoGuidText = jsonData["repoGuid"].Value<string>();
            var repoGuid = new Guid(repoGuidText);
            var changeset = jsonData["changeset"].Value<string>();

            // Both flags are on, so the stored copy of the changeset is deleted and rebuilt from
            // the server.
            RescanRevision(repoGuid, changeset, true, true);

            return EncodeResponse(decoded.Value, new { success = true }, cryptoService);
        }

        private TfsChangeSet RescanRevision(Guid repoGuid, string changeset, bool purgeAndSave, bool gitFetch)
        {
            Log.Info(String.Format("Rescanning revision with repoGuid: {0}, changeset: {1}, purgeAndSave: {2}",
                repoGuid, changeset, purgeAndSave));
            // Parsing happens before the lock, so a non-numeric changeset such as a Git SHA is
            // rejected without waiting; only TFVC revisions can be rescanned this way.
            int changesetId;
            if (!int.TryParse(changeset, out changesetId))
            {
                Log.Error(String.Format("Failed to parse the changeset to a number, received changeset: {0}", changeset));
                throw new ArgumentException("Changeset ID should be a number");
            }
            lock(_rescanRevisionLock)
            {
                DateTime startDateTime = DateTime.Now;
                using (SynchronizerDbContext context = SyncProfileService.GetContext())
                {
                    // The repository is looked up directly by GUID across all configs, inside a
                    // fresh context owned by this call.
                    var repo = context.Repositories.Where(r => r.Guid.Equals(repoGuid)).FirstOrDefault();
                    if (repo == null)
                    {
                        throw NotFound(repoGuid.ToString());
                    }
                    // purgeAndSave drives both the purge flag and the save flag of
                    // RunScanForOneTfs.
                    TfsChangeSet res = RunScanForOneTfs(context, repo, changesetId, purgeAndSave, purgeAndSave);

                    var endDateTime = DateTime.Now;
                    Log.Info(String.Format("Rescan revision took {0}s", (endDateTime - startDateTime).TotalSeconds));

                    return res;
                }
            }
        }

        /// <summary>
        /// Collects the changesets for one issue key in one of two modes: from stored issue hits,
        /// or from the links on the work item synced with the issue.
        /// </summary>
        private IEnumerable<TfsChangeSet> LoadChangesetsForIssue(string key, JiraCheckinsScanConfig config, bool onlyAssociatedThroughSyncedWorkItem)
        {
            var configGuid = config.Guid;
            Log.Debug("Loading changesets for issue " + key + " " + (onlyAssociatedThroughSyncedWorkItem ? "associated to work item" : "that contains issue key"));
            using (var context = SyncProfileService.GetContext())
            {
                // The config is reloaded by GUID inside this context so its repositories are read
                // through the same context as the hits; all configs are listed and then filtered
                // in memory.
                var configs = new List<JiraCheckinsScanConfig>(context.Configs);
                config = configs.FirstOrDefault(jiraCheckinsScanConfig => jiraCheckinsScanConfig.Guid.Equals(configGuid));
                if (config == null)
                {
                    throw new ArgumentException("Invalid config: " + configGuid);
                }

                var changeSets = new Dictionary<long, TfsChangeSet>();
                var gitChangeSets = new Dictionary<string, TfsChangeSet>();

                if (onlyAssociatedThroughSyncedWorkItem)
                {
                    // In the work-item mode the changesets found are also recorded as issue and
                    // project hits, so later key-based lookups return them too.
                    LoadChangesetsAssociatedWithWorkItemSyncedWithIssue(key, config, context, gitChangeSets, changeSets);
                    SaveIssueAndProjectHits(key, context, gitChangeSets, changeSets);
                }
                else
                {
                    // Hits are read per repository of this config. A Git changeset is keyed by SHA
                    // and a TFVC one by TfsId, so a changeset hit twice is kept once. TFVC
                    // changesets from two repositories with the same id share one key, and the
                    // later one replaces the earlier.
                    foreach (var changeset in LoadChangeSets(config, (repo) => context.IssueHits.Where(hit => hit.IssueKey.Equals(key) && hit.RepositoryGuid.Equals(repo.Guid)).Select(hit => hit.TfsChangeSet)))
                    {
                        if (changeset.TfsRepository.GitRepo)
                        {
                            gitChangeSets[changeset.GitSha] = changeset;
                        }
                        else
                        {
                            changeSets[changeset.TfsId] = changeset;
                        }
                    }
                }

                // The ordering is deferred but runs over the two in-memory dictionaries, newest
                // date first.
                return changeSets.Values.Concat(gitChangeSets.Values).OrderByDescending(set => set.Date);
            }
        }

        private void SaveIssueAndProjectHits(string issueKey, SynchronizerDbContext context, Dictionary<string, TfsChangeSet> gitChangeSets, Dictionary<long, TfsChangeSet> tfsChangeSets)
        {
            string projectKey = null;

            // The project key is the first capture group of PROJECT_REGEX; when the key does not
            // match, projectKey stays null and only issue hits are written.
            var match = Regex.Match(issueKey, TfsChangeSet.PROJECT_REGEX);
            if (match.Success)
            {
                projectKey = match.Groups[1].Value;
            }

            // Because these are typed as IEnumerable, each Count call below runs the query for
            // this key again and checks each hit's changeset in memory.
            IEnumerable<IssueHit> issueHits = context.IssueHits.Where(hit => hit.IssueKey == issueKey);
            IEnumerable<ProjectHit> projectHits = context.ProjectHits.Where(hit => hit.ProjectKey == projectKey);

            foreach(var changeSet in gitChangeSets.Values.Concat(tfsChangeSets.Values))
            {
                // A hit is added only when no stored hit for this key already points at the
                // changeset, so repeated lookups do not duplicate rows.
                if(issueHits.Count(hit => hit.TfsChangeSet.Id == changeSet.Id) == 0)
                {
                    var hit = new IssueHit(issueKey, changeSet.TfsRepository.Guid);
                    hit.TfsChangeSet = changeSet;
                    context.IssueHits.Add(hit);
                }

                if(projectKey != null && projectHits.Count(hit => hit.TfsChangeSet.Id == changeSet.Id) == 0)
                {
                    var hit = new ProjectHit(projectKey, changeSet.TfsRepository.Guid);
                    hit.TfsChangeSet = changeSet;
                    context.ProjectHits.Add(hit);
                }
            }
            // One SaveChanges stores all the new hits together.
            context.SaveChanges();
        }

        private void LoadChangesetsAssociatedWithWorkItemSyncedWithIssue(string issueKey, JiraCheckinsScanConfig config,
            SynchronizerDbContext context, Dictionary<string, TfsChangeSet> gitChangeSets,
            Dictionary<long, TfsChangeSet> tfsChangeSets)
        {
            // Only the first matching sync profile is used. With no profile, a missing issue or no
            // usable work-item id, the method returns early and the dictionaries stay empty.
            IList<SyncProfile> profiles = this.SyncProfileService.GetMatchingProfilesFor(config);
            if (profiles.Count == 0)
            {
                Log.Debug("Could not found matching synchronization profiles for loading changesets for work item associated with issue " + issueKey);
                return;
            }

            var profile = profiles.First();
            var issue = this.JiraService.GetIssueForProfile(issueKey, profile);
            if (issue == null)
            {
                Log.Warn("Could not get issue " + issueKey + " from JIRA while searching for associated check-ins by associated work items");
                return;
            }

            string tfsWorkItemId = JiraService.GetTfsWorkItemIdFromIssue(issue, profile);
            int workItemId;
            // The issue's work-item field must hold an integer; a null or non-numeric value ends
            // the search.
            if(tfsWorkItemId == null || !int.TryParse(tfsWorkItemId, out workItemId))
            {
                Log.Debug("Could not find work item for issue " + issueKey);
                return;
            }
            WorkItem workItem = TfsService.GetWorkItem(workItemId, profile);
            Log.Debug("found workitem #" + workItem.Id + " associated with issue " + issue["key"]);

            // Commit links give SHAs, and each is matched against stored changesets of any Git
            // repository, not only the repositories of this config.
            GetGitExternalLinksFromWorkItem(workItem)
                .Select(GetGitShaFromLink)
                .ToList().ForEach(sha => {
                    TfsChangeSet tfsChangeSet = context.ChangeSets.FirstOrDefault(cs => cs.TfsRepository.GitRepo && cs.GitSha == sha);
                    if (tfsChangeSet != null)
                    {
                        gitChangeSets[tfsChangeSet.GitSha] = tfsChangeSet;
                    }
                });

            // TFVC ids from links are looked up only in this config's TFVC repositories whose URL
            // equals the profile's TFS URL, ignoring a trailing slash and case, and whose
            // collection name equals the name of the profile's collection.
            var matchingRepoGuids = config.RepoConfigs.Where(repo => !repo.GitRepo)
               .Where(repo => String.Equals(repo.Url.TrimEndingSlash(), profile.TfsUrl.TrimEndingSlash(), StringComparison.InvariantCultureIgnoreCase))
               .Where(repo => {
                    // The profile's collection is fetched again for each candidate repository; a
                    // null result excludes that repository.
                    var projectCollection = TfsService.GetProjectCollection(profile, profile.TfsCollection);
                    return projectCollection != null && String.Equals(repo.Collection, projectCollection.Value.Value, StringComparison.InvariantCultureIgnoreCase);
                })
               .Select(repo => repo.Guid).ToList();

            // Changeset links that fail to parse give null and are dropped before the lookup.
            GetTfsExternalLinksFromWorkItem(workItem)
                .Select(GetTfsIdFromLink)
                .Where(id => id.HasValue)
                .ToList().ForEach(tfsId => {
                    TfsChangeSet tfsChangeSet = context.ChangeSets.Where(cs => matchingRepoGuids.Contains(cs.TfsRepository.Guid)).FirstOrDefault(cs => cs.TfsId == tfsId.Value);
                    if (tfsChangeSet != null)
                    {
                        tfsChangeSets[tfsId.Value] = tfsChangeSet;
                    }
                });
            
        }

        /// <summary>
        /// Keys are split on commas without trimming, so "A-1, B-2" looks up "A-1" and " B-2". Each
        /// key opens its own context. TFVC changesets already collected for an earlier key are
        /// skipped by TfsId, while Git changesets are always added, so a commit hit by two keys
        /// appears twice.
        /// </summary>
        public IEnumerable<TfsChangeSet> LoadChangesetsForIssues(string keys, JiraCheckinsScanConfig config, bool onlyAssociatedThroughSyncedWorkItem)
        {
            Log.Debug("Load changesets for issue(s) " + keys + " started");
            List<TfsChangeSet> changeSets = new List<TfsChangeSet>();
            foreach (var key in keys.Split(','))
            {
                foreach (var changeSet in LoadChangesetsForIssue(key, config, onlyAssociatedThroughSyncedWorkItem))
                {
                    if (changeSet.IsGitChangeSet || !changeSets.Exists(item => item.TfsId == changeSet.TfsId))
                    {
                        changeSets.Add(changeSet);
                    }
                }
            }
            Log.Debug("Load changesets for issue(s) " + keys + " finished");
            // The final order is by TfsId descending, which replaces the date order that each
            // per-key result had.
            return changeSets.OrderByDescending(chset => chset.TfsId);
        }

        private IEnumerable<TfsChangeSet> LoadChangesetsForProject(string key, JiraCheckinsScanConfig config)
        {
            Log.Debug("Load changesets for project " + key + " started");
            using (var context = SyncProfileService.GetContext())
            {
                // ProjectHits supply the candidate changesets; LoadChangeSets keeps the newest
                // MAX_RESULTS_FOR_PROJECT by date, and these are then reordered by TfsId.
                IEnumerable<TfsChangeSet> changes = LoadChangeSets(config, (repo) => context.ProjectHits.Where(hit => hit.ProjectKey.Equals(key) && hit.RepositoryGuid.Equals(repo.Guid)).Select(hit => hit.TfsChangeSet),
                    MAX_RESULTS_FOR_PROJECT);
                Log.Debug("Load changesets for project " + key + " finished");
                return changes.OrderByDescending(chset => chset.TfsId);
            }
        }

        /// <summary>
        /// Runs loader once per repository of the config, merges all results in memory, sorts them
        /// newest first and, when maxResults is given, keeps only that many. With three
        /// repositories returning 60, 50 and 10 sets and maxResults 100, the 100 newest of the 120
        /// are kept.
        /// </summary>
        private IEnumerable<TfsChangeSet> LoadChangeSets(JiraCheckinsScanConfig config, LoadSets loader, int? maxResults = null)
        {

            Log.Debug("Load changesets started");
            // The set uses CompareByDate, so two changesets with the same Date and Id count as one
            // and only the first is kept. The set is filled completely before it is returned, so
            // callers can use it after their context closes.
            var changeSets = new SortedSet<TfsChangeSet>(comparer);

            var orderedResults = maxResults == null ? (from repo in config.RepoConfigs from set in loader(repo) orderby set.Date descending select set) :
                (from repo in config.RepoConfigs from set in loader(repo) orderby set.Date descending select set).Take(maxResults.Value);
            foreach (var changeSet in orderedResults)
            {
                if (changeSet.TfsRepository.GitRepo)
                {
                    // Git sets are logged by the first seven characters of their SHA.
                    Log.Debug("Added changeset " + changeSet.GitSha.Substring(0, 7) + " with comment: " + changeSet.Comment);
                }
                else
                {
                    Log.Debug("Added changeset " + changeSet.TfsId + " with comment: " + changeSet.Comment);
                }
                changeSets.Add(changeSet);
            }
            
            Log.Debug("Load changesets finished");
            return changeSets;
        }

        private object RenderChangeSets(IEnumerable<TfsRepository> repos, IEnumerable<TfsChangeSet> chsets)
        {
            // Produces the shape that is serialized for the client: the rendered sets, their count
            // and every repository of the config, including repositories with no sets.
            List<object> jsonChangeSets = chsets.Select(RenderChangeSet).ToList();
            List<object> repositories = new List<object>();
            if (repos != null)
            {
                foreach (var repo in repos)
                {
                    repositories.Add(new { guid = repo.Guid, url = repo.Url, isGit = repo.GitRepo, displayName = repo.DisplayName });
                }
            }
            return new { changeSetCount = jsonChangeSets.Count, data = jsonChangeSets, repositories = repositories };
        }

        private object RenderChangeSet(TfsChangeSet set)
        {
            // reference is the SHA for Git and the invariant-culture TfsId otherwise. date is
            // milliseconds since the Unix epoch, got by plain subtraction whatever the Kind of
            // Date, so one day after the epoch gives 86,400,000. changesDescription reads like
            // "Showing 3 of 10 changes". url and repositoryUrl both carry the repository URL.
            return new
            {
                reference = set.IsGitChangeSet ? set.GitSha : set.TfsId.ToString(CultureInfo.InvariantCulture),
                date = set.Date.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds,
                author = set.Author,
                comment = set.Comment,
                changesDescription = "Showing " + set.Changes.Count + " of " + set.TotalChanges + " changes",
                checkinNotes = RenderCheckinNotes(set.CheckinNotes),
                isGitChangeSet = set.IsGitChangeSet,
                changes = RenderChanges(set.Changes),
                url = set.TfsRepository.Url,
                repositoryUrl = set.TfsRepository.Url,
                viewerUrl = set.TfsRepository.GetViewerUrl(),
                viewUrl = set.GetViewUrl()
            };
        }
        /// <summary>
        /// Each change becomes a plain object with its view, diff and history links, and the list
        /// is wrapped in an object under data.
        /// </summary>
        private static object RenderChanges(IEnumerable<TfsChange> changes)
        {
            List<object> data = new List<object>();
            foreach (TfsChange change in changes)
            {
                data.Add(new
                {
                    id = change.Id,
                    path = change.Path,
                    file = change.IsFile,
                    type = change.Type,
                    url = change.GetViewUrl(),
                    diffUrl = change.GetDiffUrl(),
                    historyUrl = change.GetHistoryUrl()
                });
            }
            return new
            {
                data = data
            };
        }

        private object RenderCheckinNotes(IEnumerable<TfsCheckinNote> checkinNotes)
        {
            List<object> checkinNoteList = new List<object>();
            // A null note list renders as an empty list rather than null.
            if (checkinNotes != null)
            {
                foreach (TfsCheckinNote note in checkinNotes)
                {
                    checkinNoteList.Add(new
                    {
                        name = note.Name,
                        value = note.Value
                    });
                }
            }
            return checkinNoteList;
        }

        /// <summary>
        /// Reads two form fields: jira, which finds the config and its key, and data, a JSON object
        /// with ciphertext and iv. Returns the plaintext as Key and the config as Value.
        /// </summary>
        private KeyValuePair<string, JiraCheckinsScanConfig> DecodeRequest(HttpRequestBase request, ICryptoService cryptoService)
        {
            string jira = request.Form["jira"];
            JiraCheckinsScanConfig config = FindForJiraUrl(jira);
            // This unknown-URL error is thrown before the try block, so it keeps its own message
            // instead of becoming "Invalid request data".
            if (config == null)
            {
                throw new Exception("JIRA with URL " + jira + " not found in synchronizer configuration");
            }

            try
            {
                var jsonData = JsonConvert.DeserializeObject(request.Form["data"]) as JContainer;
                string ciphertext = jsonData["ciphertext"].Value<string>();
                string iv = jsonData["iv"].Value<string>();
                Encoded encoded = new Encoded() { Ciphertext = ciphertext, Iv = iv };

                string decoded = cryptoService.Decode(config.CryptoKey, encoded);
                return new KeyValuePair<string, JiraCheckinsScanConfig>(decoded, config);
            }
            catch(CryptographicException ex)
            {
                throw new Exception("Error while decoding request. Please ensure that the encryption password is the same in TFS4JIRA Synchronizer and JIRA plugin.", ex);
            }
            catch (Exception ex)
            {
                throw new Exception("Invalid request data", ex);
            }
        }

        private static object EncodeResponse(JiraCheckinsScanConfig config, object response, ICryptoService cryptoService)
        {
            // Serializes the anonymous response to JSON and encrypts it with the same config key
            // that DecodeRequest used.
            string responseString = JsonConvert.SerializeObject(response);
            return cryptoService.Encode(config.CryptoKey, responseString);
        }

        /// <summary>
        /// Do not call this often, since this scans each and every configured TFS repository.
        /// </summary>
        public void MaybeRunAll()
        {
            lock(_runAllScanningLock)
            {
                // Calls that come less than 60,000 ms after the last scan started return at once;
                // for example, a call 45 s after the previous scan began does nothing.
                if(DateTime.Now.Subtract(_lastScan).TotalMilliseconds < 1000 * 60)
                {
                    return;
                }
                DateTime startDateTime = DateTime.Now;
                // The timestamp is taken before scanning, so the 60 s window counts from the start
                // of a scan, not its end; after a scan longer than a minute, the next waiting
                // caller runs straight away.
                _lastScan = DateTime.Now;
                using (SynchronizerDbContext context = SyncProfileService.GetContext())
                {
                    // Every config is scanned with this one context, and the repository scans save
                    // through it as well.
                    foreach (var config in context.Configs)
                    {
                        RunScanFor(context, config);
                    }
                }
                var endDateTime = DateTime.Now;
                Log.Debug(String.Format("Checkins scan took {0}s", (endDateTime - startDateTime).TotalSeconds));
            }
        }

        private void RunScanFor(SynchronizerDbContext context, JiraCheckinsScanConfig config)
        {
            Log.Debug("Checkins scan started.");

            try
            {
                // Only enabled repositories are scanned. TFVC failures are caught per repository
                // inside RunScanForTfs, but an exception from a Git scan reaches this catch and
                // skips the remaining repositories of this config until the next run.
                config.RepoConfigs.FindAll(c => c.Enabled).ForEach(r => RunScanFor(context, r));
            }
            catch(Exception ex)
            {
                Log.Warn("Error running scan on configuration " + config.Guid, ex);
            }

            Log.Debug("Checkins scan finished.");
        }

        /// <summary>
        /// Orders newest first and breaks date ties by ascending Id, so sets with the same Date and
        /// Id compare equal. For two sets with the same date and Ids 7 and 3, the one with Id 3
        /// comes first.
        /// </summary>
        private class CompareByDate : IComparer<TfsChangeSet>
        {
            public int Compare(TfsChangeSet x, TfsChangeSet y)
            {
                return y.Date != x.Date ? y.Date.CompareTo(x.Date) : x.Id.CompareTo(y.Id);
            }
        }
        private static readonly IComparer<TfsChangeSet> comparer = new CompareByDate();

        private void RunScanFor(SynchronizerDbContext context, TfsRepository repo)
        {
            Log.Debug("At " + DateTime.Now + " checkins scan started for repository " + repo.Guid + " that has url " + repo.Url + " for collection " + repo.Collection + " and folder " + repo.Folder);
            
            // Dispatches by repository kind: Git repositories are only indexed here, while TFVC
            // changesets are read and stored.
            if(repo.GitRepo)
            {
                RunScanForGit(context, repo);
                return;
            }

            RunScanForTfs(context, repo);
        }

        /// <summary>
        /// Schedules commits for fetching within given repository
        /// </summary>
        /// <remarks>
        /// The "down" scanning starts at OldestScannedItemUtc and goes backward
        /// The "up" scanning goes from LatestScannedItemUtc
        /// </remarks>
        public void RunScanForGit(IRepositoryScanningContext context, TfsRepository tfsRepository)
        {
            // Dates loaded from the database have Unspecified kind; SpecifyKind marks them as UTC
            // without shifting the value before they are passed to the scanning service.
            DateTime oldestScannedItemUtc = DateTime.SpecifyKind(tfsRepository.OldestScannedItemUtc, DateTimeKind.Utc),
                latestScannedItemUtc = DateTime.SpecifyKind(tfsRepository.LatestScannedItemUtc, DateTimeKind.Utc);

            DateTime? gitStartDate = tfsRepository.GitStartDate.HasValue 
                ? (DateTime?)DateTime.SpecifyKind(tfsRepository.GitStartDate.Value, DateTimeKind.Utc) 
                : null;

            //check new commits
            synchronizer.Services.TfsGitScanningService.TfsGitScanResult scanResultUp = TfsGitScanningService.ScanCommitsUpFromDate(tfsRepository, latestScannedItemUtc);
            // Commits newer than LatestScannedItemUtc are queued as index items flagged as upward.
            // Only their IDs are recorded here; FetchCommitDetailsForAllRepositories fetches the
            // details later.
            context.GitCommitIndexItems.AddRange(scanResultUp.Commits.Select(commit =>
            {
                Log.Debug("adding commit into indexItems: " + commit.CommitId);
                return new GitCommitIndexItem(tfsRepository, commit.CommitId, true); 
            }));

            // The bound moves only when the scan reports a push date, so an empty result leaves it
            // where it was.
            if(scanResultUp.LatestRetrievedPushDateTime != null)
            {
                tfsRepository.LatestScannedItemUtc = scanResultUp.LatestRetrievedPushDateTime.Value;
                Log.Debug("Saving LatestScannedItemUtc date: " + tfsRepository.LatestScannedItemUtc.ToString("O"));
            }
            
            //check the missing ones (up until startdate)
            synchronizer.Services.TfsGitScanningService.TfsGitScanResult scanResultDown = TfsGitScanningService.ScanCommitsDownFromDate(tfsRepository, oldestScannedItemUtc, gitStartDate);
            // The downward scan fills older history from OldestScannedItemUtc back toward
            // GitStartDate. Its items are flagged as not upward, so they are fetched after the new
            // commits.
            context.GitCommitIndexItems.AddRange(scanResultDown.Commits.Select(commit =>
            {
                
                Log.Debug("adding commit into indexItems: " + commit.CommitId);
                return new GitCommitIndexItem(tfsRepository, commit.CommitId, false);
            }));

            if(scanResultDown.OldestRetrievedPushDateTime != null)
            {
                tfsRepository.OldestScannedItemUtc = scanResultDown.OldestRetrievedPushDateTime.Value;
                Log.Debug("Saving OldestScannedItemUtc date: " + tfsRepository.OldestScannedItemUtc.ToString("O"));
            }

            // The new index items, both bounds and the scan time are all written by the single
            // SaveChanges below.
            tfsRepository.LastScanUtc = DateTime.UtcNow;
            Log.Debug("Saving last scan UTC date: " + tfsRepository.LastScanUtc.ToString("O"));

            context.SaveChanges();
        }

        /// <summary>
        /// Reads up to ScanSize changesets past LastScannedRevision in one history query, stores
        /// them and advances the revision. Any failure is logged and swallowed, so the remaining
        /// repositories still run.
        /// </summary>
        private void RunScanForTfs(SynchronizerDbContext context, TfsRepository repo)
        {
            try
            {
                VersionControlServer vcs = GetVersionControlServer(context, repo);

                int latestInRepo = vcs.GetLatestChangesetId();
                // Nothing is done when the stored revision already reaches the server's latest
                // changeset.
                if (repo.LastScannedRevision >= latestInRepo)
                {
                    return;
                }

                // The upper bound is at most ScanSize past the last revision: with
                // LastScannedRevision 100, ScanSize 50 and latest 500 it gives 150, and with
                // latest 120 it gives 120.
                long max = latestInRepo > (repo.LastScannedRevision + repo.ScanSize) ? repo.LastScannedRevision + repo.ScanSize : latestInRepo;
                // The range starts at LastScannedRevision itself, raised to at least 1, so the
                // boundary changeset is read again; MaybeSaveChangeset finds it already stored and
                // does not add it twice. The result limit of ScanSize + 1 fits that inclusive
                // range, for example 100 to 150 is 51 changesets.
                IEnumerable<Changeset> changes = vcs.QueryHistory(repo.Folder, VersionSpec.Latest, 0, RecursionType.Full, null, new ChangesetVersionSpec(Math.Max((int)repo.LastScannedRevision, 1)), new ChangesetVersionSpec((int)max), repo.ScanSize + 1, true, false) as IEnumerable<Changeset>;
                repo.LastScanUtc = DateTime.Now;

                Log.Debug("Checkins scanner found " + changes.Count() + " changesets.");
                Log.Debug("Parameters used in checkins query: max - " + max + ", latestInRepo - " + latestInRepo + ", LastScannedRevision - " + repo.LastScannedRevision + ", ScanSize - " + repo.ScanSize + ", ");

                if (changes != null)
                {
                    foreach (Changeset changeset in changes)
                    {
                        HandleChangeset(context, repo, changeset, true);
                    }
                }

                // The revision advances to max even when the folder-filtered query returned no
                // changesets in the range.
                repo.LastScannedRevision = max;
                Log.Debug("Saving LastScannedRevision - " + repo.LastScannedRevision + ".");
                context.SaveChanges();

            }
            catch (Exception ex)
            {
                Log.Warn("At " + DateTime.Now + " checkins scan failed for repository " + repo.Guid + " that has url " + repo.Url + " for collection " + repo.Collection + " and folder " + repo.Folder, ex);
            }

            Log.Debug("At " + DateTime.Now + " checkins scan finished for repository " + repo.Guid + " that has url " + repo.Url + " for collection " + repo.Collection + " and folder " + repo.Folder);
        }

        /// <summary>
        /// Rebuilds one TFVC changeset that has already been scanned, and refuses revisions above
        /// LastScannedRevision. With purgeExisting, the stored copy is deleted first so that
        /// MaybeSaveChangeset stores the fresh one instead of returning the old row. Returns null
        /// when the folder has no such changeset.
        /// </summary>
        private TfsChangeSet RunScanForOneTfs(SynchronizerDbContext context, TfsRepository repo, int changesetId, bool purgeExisting, bool save)
        {
            Log.Debug(String.Format("Running scan for one changeset, changeset id: {0}, last scanned revision: {1}, " +
                "collection: {2}, folder: {3}, url: {4}", changesetId, repo.LastScannedRevision, repo.Collection, repo.Folder, repo.Url));
            if (changesetId > repo.LastScannedRevision)
            {
                Log.Warn(String.Format("Running scan for one changeset cannot be performed, changesetId is bigger than " +
                    "lastScannedRevision; changesetId: {0}, lastScannedRevision: {1}", changesetId, repo.LastScannedRevision));
                throw new Exception("Only already scanned changesets can be rescanned");
            }
            try
            {
                VersionControlServer vcs = GetVersionControlServer(context, repo);
                // The history query asks for exactly this one revision, restricted to the
                // repository folder.
                IEnumerable<Changeset> changes = vcs.QueryHistory(repo.Folder, VersionSpec.Latest, 0, RecursionType.Full, null, new ChangesetVersionSpec(changesetId), new ChangesetVersionSpec(changesetId), 1, true, false) as IEnumerable<Changeset>;

                if (changes != null)
                {
                    foreach (Changeset changeset in changes)
                    {
                        if(purgeExisting)
                        {
                            // The purge runs only after the server has returned the changeset, so
                            // a failed or empty query leaves the stored copy in place.
                            nukeExistingChangesets(context, repo.Guid, changesetId);
                        }
                        return HandleChangeset(context, repo, changeset, save);
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                Log.Warn("Error running scan for changeset #" + changesetId + " on repository " + repo.Guid, ex);
                // Unlike the periodic scan, errors are rethrown here so the requester sees the
                // failure.
                throw;
            }
        }

        /// <summary>
        /// Runs on a worker thread with its own context, because a DbContext is not meant for
        /// parallel use. The detached index item is attached here so that setting
        /// CommitDetailsFetched is tracked and saved.
        /// </summary>
        private void ScanOneGitCommit(Guid tfsRepositoryGuid, GitCommitIndexItem commitIndexItem)
        {
            using (SynchronizerDbContext context = SyncProfileService.GetContext())
            {
                Log.Debug($@"Fetching commit {commitIndexItem.CommitId} for repository {tfsRepositoryGuid}");
                context.GitCommitIndexItems.Attach(commitIndexItem);

                //caching the attached repository instead the tfsRepository workaround some weird behaviour - DB does not respect timezone
                TfsRepository repo = context.Repositories.Find(tfsRepositoryGuid);
                if (repo == null)
                {
                    throw new Exception("Repository not found");
                }
                // Items that are already marked as fetched are skipped.
                if (commitIndexItem.CommitDetailsFetched)
                {
                    Log.Debug("Commit already fetched - skipping");
                    return;
                }

                GitCommit commit = TfsGitClient.FetchCommitDetails(repo, commitIndexItem.CommitId);
                // The changeset is added without a save of its own. The single SaveChanges below
                // stores it together with the fetched flag, so a failure in between leaves the
                // item unfetched and it is retried on a later call.
                HandleChangeset(context, repo, commit);

                commitIndexItem.CommitDetailsFetched = true;

                context.SaveChanges();
                Log.Debug($@"Fetching commit {commitIndexItem.CommitId} finished");
            }
        }

        /// <summary>
        /// Fetches details for up to 200 unfetched commits of one enabled Git repository per call;
        /// a non-Git repository throws.
        /// </summary>
        private void ScanGitCommitsForRepository(SynchronizerDbContext context, TfsRepository tfsRepository)
        {
            if (!tfsRepository.GitRepo)
            {
                throw new Exception($"Repository {tfsRepository.Guid} is not a Git repo");
            }

            if (!tfsRepository.Enabled)
            {
                Log.Debug($@"Repository {tfsRepository.Guid} is disabled - skipping");
                return;
            }

            Log.Debug($@"Fetching commits details for repository {tfsRepository.Guid}");

            // Sorting UpwardScanning in descending order puts true first, so new commits are
            // fetched before backfill, and ties follow ascending Id.
            context.GitCommitIndexItems.Where(gitCommitIndexItem =>
                    gitCommitIndexItem.TfsRepository.Guid == tfsRepository.Guid)
                    .Where(gitCommitIndexItem => !gitCommitIndexItem.CommitDetailsFetched)
                    .OrderByDescending(gitCommitIndexItem => gitCommitIndexItem.UpwardScanning)
                    .ThenBy(gitCommitIndexItem => gitCommitIndexItem.Id)
                    .Take(200)
                    .AsEnumerable()
                    .Select(gitCommitIndexItem =>
                    {
                        // Each item is detached from this shared context before a worker gets it,
                        // because the worker attaches it to its own context and an entity can be
                        // tracked by only one context at a time.
                        context.Entry(gitCommitIndexItem).State = EntityState.Detached;
                        return gitCommitIndexItem;
                    })
                    .AsParallel()
                    .WithDegreeOfParallelism(Math.Min(Environment.ProcessorCount, 4))
                    .ForAll((gitCommitIndexItem) =>
                    {
                        // At most four commits, or fewer on machines with fewer cores, are fetched
                        // at once. A failure on one commit is logged and leaves its item unfetched
                        // for the next call.
                        try
                        {
                            ScanOneGitCommit(tfsRepository.Guid, gitCommitIndexItem);
                        }
                        catch(Exception ex)
                        {
                            Log.Warn($@"Something went wrong while scanning git commit {gitCommitIndexItem.CommitId} from {tfsRepository.Guid}", ex);
                        }
                    });
        }

        /// <summary>
        /// Fetches commit details for all Git repositories
        /// </summary>
        public void FetchCommitDetailsForAllRepositories()
        {
            // Walks every repository of every config through one context and processes the enabled
            // Git ones; an error in one repository is logged and the others continue.
            using (SynchronizerDbContext context = SyncProfileService.GetContext())
            {
                //all enabled Git repositories
                foreach(var repository in context.Configs.SelectMany(jiraConfig => jiraConfig.RepoConfigs))
                {
                    if (repository.GitRepo && repository.Enabled)
                    {
                        try
                        {
                            ScanGitCommitsForRepository(context, repository);
                        } 
                        catch(Exception ex)
                        {
                            Log.Warn($@"Error when scanning repository {repository.Guid} (isGit:{repository.GitRepo};isEnabled:{repository.Enabled};)", ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes every stored changeset of this repository with the given TfsId and saves at
        /// once, so the rescan that follows does not find the old row.
        /// </summary>
        private static void nukeExistingChangesets(SynchronizerDbContext context, Guid repoGuid, int chsetId) {
            Log.Info(String.Format("Nuking existing changesets, repo: {0}, chsetId: {1}", repoGuid, chsetId));
            foreach (var cset in
                context.ChangeSets.Where(@set => @set.TfsId == chsetId)
                                  .Where(@set => @set.TfsRepository != null && @set.TfsRepository.Guid == repoGuid))
            {
                Log.Debug(String.Format("Removing set from context and repo {0}", cset));
                context.ChangeSets.Remove(cset);
            }

            context.SaveChanges();
        }

        /// <summary>
        /// Resolves the collection by name as TestTfsRepo does, records the server version on the
        /// repository and saves it, then returns the version-control service. Each call writes
        /// Version to the database as a side effect.
        /// </summary>
        private VersionControlServer GetVersionControlServer(SynchronizerDbContext context, TfsRepository repo)
        {
            KeyValuePair<string, string> collection = TfsService.GetTfsCollections(repo.HostedTfs, repo.Url, repo.UserName, repo.Domain, repo.Password).FirstOrDefault(c => c.Value.Equals(repo.Collection));
            if (collection.Key == null)
            {
                throw new Exception("Project collection " + repo.Collection + " not found");
            }
            TfsTeamProjectCollection tpc = TfsService.GetConfigurationServer(repo.HostedTfs, repo.Url, repo.UserName, repo.Domain, repo.Password).GetTeamProjectCollection(new Guid(collection.Key));
            IBuildServer buildServer = (IBuildServer)tpc.GetService(typeof(IBuildServer));
            repo.Version = TfsRepository.FromTfsBuildServerVersion(buildServer.BuildServerVersion);
            context.SaveChanges();
            return (VersionControlServer)tpc.GetService(typeof(VersionControlServer));
        }

        /// <summary>
        /// TFVC entry point: wraps the server changeset and, when save is set, stores it with an
        /// immediate SaveChanges.
        /// </summary>
        private TfsChangeSet HandleChangeset(SynchronizerDbContext context, TfsRepository repo, Changeset changeset, bool save)
        {
            Log.Debug("Changeset " + changeset.ChangesetId + " scan started.");
            TfsChangeSet ret = HandleChangeset(context, repo, new ChangesetWrapper(changeset), save);
            Log.Debug("Changeset " + changeset.ChangesetId + " scan finished.");
            return ret;
        }

        /// <summary>
        /// Git entry point: always stores the commit but leaves SaveChanges to the caller, which
        /// saves it together with the index item's fetched flag.
        /// </summary>
        private TfsChangeSet HandleChangeset(IRepositoryScanningContext context, TfsRepository repo, GitCommit commit)
        {
            return HandleChangeset(context, repo, new ChangesetWrapper(commit), true, false);
        }

        /// <summary>
        /// Builds the domain changeset and, if asked, stores it unless an equal one exists. The
        /// freshly built object is returned even when a stored copy already exists.
        /// </summary>
        private TfsChangeSet HandleChangeset(IRepositoryScanningContext context, TfsRepository repo, ChangesetWrapper changeset, bool save, bool saveContext = true)
        {
            TfsChangeSet set = new TfsChangeSet(repo, changeset);
            if (save)
            {
                MaybeSaveChangeset(context, repo, set, saveContext);
            }
            return set;
        }

        private static TfsChangeSet MaybeSaveChangeset(IRepositoryScanningContext context, TfsRepository repo, TfsChangeSet cset, bool saveContext = true)
        {
            Log.Debug($@"Saving changeset, context: {context}, repo: {repo}, cset: {cset}");

            // A match needs the same repository plus the same SHA for Git or the same TfsId for
            // TFVC. When a match is found, that stored row is returned and nothing is added;
            // otherwise SaveToContext adds the set, which is saved at once when saveContext is
            // set.
            TfsChangeSet currentChangeSetInDatabase = cset.IsGitChangeSet
                ? context.ChangeSets.FirstOrDefault(changeSet => changeSet.GitSha == cset.GitSha && changeSet.TfsRepository.Guid == repo.Guid)
                : context.ChangeSets.FirstOrDefault(changeSet => changeSet.TfsId == cset.TfsId && changeSet.TfsRepository.Guid == repo.Guid);

            if (currentChangeSetInDatabase != null)
            {
                //This ensures we do not have to add authors, change sets etc
                return currentChangeSetInDatabase;
            }
            cset.SaveToContext(context);
            if (saveContext)
            {
                context.SaveChanges();
            }
            return cset;
        }


        /// <summary>
        /// Takes the text after the last "/Git/Commit/" in the URI path, URL-decodes it and returns
        /// what follows its last slash; a path ending in /Git/Commit/p%2Fr%2Fabc decodes to p/r/abc
        /// and yields abc. Returns null when there is no marker or no slash after it, or when that
        /// slash is the last character.
        /// </summary>
        private string GetGitShaFromLink(ExternalLink link)
        {
            string path = new Uri(link.LinkedArtifactUri).AbsolutePath;
            int markerIndex = path.LastIndexOf("/Git/Commit/", StringComparison.Ordinal);
            if (markerIndex < 0)
            {
                return null;
            }

            string workingPart = HttpUtility.UrlDecode(path.Substring(markerIndex + "/Git/Commit/".Length));
            int lastSlashIndex = workingPart.LastIndexOf("/", StringComparison.Ordinal);
            if (lastSlashIndex < 0 || lastSlashIndex > workingPart.Length - 2)
            {
                return null;
            }
            
            return workingPart.Substring(lastSlashIndex + 1);
        }

        /// <summary>
        /// Parses the rest of the path after the last "/VersionControl/Changeset/" as a number: a
        /// path ending in /VersionControl/Changeset/1234 yields 1234, while a missing marker or a
        /// non-numeric rest yields null.
        /// </summary>
        private long? GetTfsIdFromLink(ExternalLink link)
        {
            string path = new Uri(link.LinkedArtifactUri).AbsolutePath;
            int markerIndex = path.LastIndexOf("/VersionControl/Changeset/", StringComparison.Ordinal);
            if (markerIndex < 0)
            {
                return null;
            }

            long changesetId;
            if (!long.TryParse(path.Substring(markerIndex + "/VersionControl/Changeset/".Length), out changesetId))
            {
                return null;
            }
            return changesetId;
        }

        private static IEnumerable<ExternalLink> GetTfsExternalLinksFromWorkItem(WorkItem workItem)
        {
            return GetExternalLinksFromWorkItem(workItem, "Changeset");

        }

        private static IEnumerable<ExternalLink> GetGitExternalLinksFromWorkItem(WorkItem workItem)
        {
            return GetExternalLinksFromWorkItem(workItem, "Commit");
        }

        /// <summary>
        /// Yields the work item's external links whose decoded artifact type equals linkType
        /// exactly, case included; other kinds of link are skipped. As an iterator, it reads
        /// workItem.Links only when the result is enumerated.
        /// </summary>
        private static IEnumerable<ExternalLink> GetExternalLinksFromWorkItem(WorkItem workItem, string linkType)
        {            
            foreach (Link l in workItem.Links)
            {
                Log.DebugFormat("Work item's external link type: {0}", l.GetType());
                var link = l as ExternalLink;
                if (link == null)
                {
                    Log.Debug("external link is null");
                    continue;
                }

                if (string.Equals(LinkingUtilities.DecodeUri(link.LinkedArtifactUri).ArtifactType, linkType,
                    StringComparison.Ordinal))
                {
                    yield return link;
                }
            }

        }


        public void configured()
        {
        }

        private static Exception ConfigNotFound(string jiraUrl)
        {
            return new Exception("Checkins scanning configuration not found for JIRA URL " + jiraUrl);
        }

        /// <summary>
        /// Logs the missing GUID and returns the exception; callers throw it themselves.
        /// </summary>
        private static TfsRepositoryNotFoundException NotFound(string repoGuid)
        {
            Log.Warn(String.Format("Not found repository with GUID {0}", repoGuid));
            return new TfsRepositoryNotFoundException("Repository with GUID " + repoGuid + " not found");            
        }

        /// <summary>
        /// Strips every trailing slash, so a URL ending in "//" loses both; a null URL throws a
        /// NullReferenceException on EndsWith.
        /// </summary>
        private static string Normalized(string jiraUrl)
        {
            while(jiraUrl.EndsWith("/"))
            {
                jiraUrl = jiraUrl.Substring(0, jiraUrl.Length - 1);
            }
            return jiraUrl;
        }
    }
}
