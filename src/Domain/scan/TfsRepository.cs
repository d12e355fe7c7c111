/*
 * Holds the connection details, scan settings and scan progress for one TFS version control folder
 * or TFS Git repository whose checkins are scanned. The profile-based constructor fills in
 * defaults from a sync profile and asks TfsService for the collection and, for Git, the project.
 * Scan time bounds are stored as tick counts and exposed as UTC DateTimes. UpdateWith copies
 * settings from another instance but leaves Guid, Enabled, Version, the last scanned revision and
 * the Git hash state alone. Validate throws on the first missing or out-of-range setting.
 * GetViewerUrl builds the web address that changeset links extend. The Git hash helpers pack a
 * guid-to-hash dictionary into one comma-separated string.
 */
using Microsoft.TeamFoundation.Build.Client;
using synchronizer.Helpers;
using synchronizer.Models.Export;
using synchronizer.Services;
using System;
using System.Collections.Generic;
using System.Linq;

using synchronizer.Domain.Entity;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace synchronizer.Domain.scan
{
    [ExportAs(typeof(ITfsRepositoryExport))]
    public class TfsRepository : ITfsRepositoryExport
    {
        public const string TFS_2010 = "2010";
        public const string TFS_2012 = "2012";

        public TfsRepository()
        {
            // Both scan bounds start at the current UTC instant, and the collection falls back to
            // DefaultCollection.
            OldestScannedItemUtc = DateTime.UtcNow;
            LatestScannedItemUtc = OldestScannedItemUtc;
            Collection = "DefaultCollection";
        }

        /// <summary>
        /// The chained this() runs first, so its defaults are in place before the profile values
        /// are applied.
        /// </summary>
        public TfsRepository(TfsService tfsService, SyncProfile syncProfile, bool isGit) :
            this()
        {
            Guid = Guid.NewGuid();
            Url = syncProfile.TfsUrl;
            UserName = syncProfile.TfsUser;
            Password = syncProfile.TfsPassword;
            Domain = syncProfile.TfsDomain;
            // Starting values: 30 for MaxScannedFiles and 100 for ScanSize, and scanning begins at
            // revision 1 because LastScannedRevision is set equal to StartRevision.
            MaxScannedFiles = 30;
            StartRevision = 1L;
            ScanSize = 100;
            HostedTfs = syncProfile.HostedTfs;
            LastScannedRevision = StartRevision;
            Folder = "$/";

            KeyValuePair<string, string>? collection =
                tfsService.GetProjectCollection(syncProfile, syncProfile.TfsCollection);
            // When the service finds no collection, the DefaultCollection set by this() stays.
            Collection = collection.HasValue ? collection.Value.Value : Collection;

            LastScanUtc = System.DateTime.UtcNow.AddMinutes(-1.0);
            GitRepo = isGit;
            IsCloneInProgress = false;

            if (isGit)
            {
                KeyValuePair<string, string>? project =
                    tfsService.GetTfsProject(syncProfile, syncProfile.TfsCollection,
                        syncProfile.TfsProject);
                if (project.HasValue)
                {
                    // The project's value is used as both project and repository name; if no
                    // project is found, both stay null and Validate rejects the repository.
                    GitProject = project.Value.Value;
                    GitRepoName = project.Value.Value;
                }

                // Start as empty strings rather than null.
                GitLatestKnownHash = "";
                GitLatestKnownHashes = "";
                GitStartHash = "";
            }

            Enabled = true;
        }

        [Key]
        public Guid Guid { get; set; }
        public string Url { get; set; }
        public string UserName { get; set; }
        public string Domain { get; set; }
        public string Password { get; set; }
        public string Collection { get; set; }
        public string Folder { get; set; }
        public string Version { get; set; }
        public long StartRevision { get; set; }
        public long LastScannedRevision { get; set; }
        public long OldestScannedItemTimestamp { get; set; }
        public long LatestScannedItemTimestamp { get; set; }
        public long MaxRevision { get; set; }
        public DateTime LastScanUtc { get; set; }
        public int ScanSize { get; set; }
        public int MaxScannedFiles { get; set; }
        public bool HostedTfs { get; set; }
        public bool Enabled { get; set; }

        public bool GitRepo { get; set; }
        public string GitRepoId { get; set; }
        public string GitRepoName { get; set; }
        public string GitProject { get; set; }
        public string GitLatestKnownHash { get; set; }
        public string GitLatestKnownHashes { get; set; }
        public string GitStartHash { get; set; }
        public DateTime? GitStartDate { get; set; }
        public bool IsCloneInProgress { get; set; }

        public virtual List<TfsChangeSet> ChangeSets { get; set; }
        public virtual List<GitCommitIndexItem> GitCommitIndexItems { get; set; }
        public virtual JiraCheckinsScanConfig JiraCheckinsScanConfig { get; set; }

        [NotMapped]
        public DateTime OldestScannedItemUtc
        {
            // The getter tags the stored ticks as UTC and applies CeilToSqlMinimum; the setter
            // stores Ticks as given, without converting to UTC.
            get { return new DateTime(OldestScannedItemTimestamp, System.DateTimeKind.Utc).CeilToSqlMinimum(); }
            set { OldestScannedItemTimestamp = value.Ticks; }
        }

        [NotMapped]
        public DateTime LatestScannedItemUtc
        {
            get { return new DateTime(LatestScannedItemTimestamp, System.DateTimeKind.Utc).CeilToSqlMinimum(); }
            set { LatestScannedItemTimestamp = value.Ticks; }
        }

        [NotMapped]
        public string DisplayName
        {
            get
            {
                // Without a collection only the URL is used; a TFS repository shows the folder,
                // e.g. "$/ on Url/DefaultCollection", and a Git one shows project/repository, or
                // only the project when the repository name is empty.
                var collectionUrlPart = string.IsNullOrEmpty(Collection) ? Url : (Url + "/" + Collection);

                if (!GitRepo)
                {
                    return !string.IsNullOrEmpty(Folder) ? String.Format("{0} on {1}", Folder, collectionUrlPart) : collectionUrlPart;
                }
                
                return string.IsNullOrEmpty(GitRepoName) ? String.Format("{0} on {1}", GitProject, collectionUrlPart) : GitProject + "/" + GitRepoName + " on " + collectionUrlPart;
            }
        }

        public void UpdateWith(TfsRepository repository)
        {
            Url = repository.Url;
            UserName = repository.UserName;
            Password = repository.Password;
            Domain = repository.Domain;
            Folder = repository.Folder;
            Collection = repository.Collection;
            OldestScannedItemUtc = repository.OldestScannedItemUtc;
            LatestScannedItemUtc = repository.LatestScannedItemUtc;

            GitRepo = repository.GitRepo;
            GitRepoId = repository.GitRepoId;
            GitProject = repository.GitProject;
            GitRepoName = repository.GitRepoName;
            GitStartDate = repository.GitStartDate;

            StartRevision = repository.StartRevision;
            ScanSize = repository.ScanSize;
            MaxScannedFiles = repository.MaxScannedFiles;
            HostedTfs = repository.HostedTfs;

            // Raising StartRevision past the current scan position moves the position forward,
            // e.g. start 50 with last 20 gives last 50; lowering it leaves LastScannedRevision as
            // it was.
            if (LastScannedRevision < StartRevision)
            {
                LastScannedRevision = StartRevision;
            }
        }

        /// <summary>
        /// Checks run in order and throw a plain Exception with a user-facing message at the first
        /// failure; Domain, Folder and Collection are not checked.
        /// </summary>
        public void Validate()
        {
            if (string.IsNullOrEmpty(Url))
            {
                throw new Exception("TFS URL must not be empty.");
            }
            if (string.IsNullOrEmpty(UserName))
            {
                throw new Exception("User Name must not be empty.");
            }
            if (string.IsNullOrEmpty(Password))
            {
                throw new Exception("Password must not be empty.");
            }
            if (StartRevision < 1)
            {
                throw new Exception("Start revision must be greater than 0.");
            }
            if (ScanSize < 1)
            {
                throw new Exception("Scan size must be greater than 0.");
            }
            if (MaxScannedFiles < 1)
            {
                throw new Exception("Max scanned files must be greater than 0.");
            }

            // Git repositories additionally need both a project and a repository name.
            if (GitRepo)
            {
                if (string.IsNullOrEmpty(GitProject) || string.IsNullOrEmpty(GitRepoName))
                {
                    throw new Exception("Project and repository must be selected.");
                }
            }
        }

        public string GetViewerUrl()
        {
            // Joins Url and Collection with slashes; Git gets project/_git/repository, falling
            // back to the project name when the repository name is empty, TFS 2010 gets web, and
            // any other TFS version gets _VersionControl.
            var collectionUrl = Url + "/" + Collection + "/";
            if (GitRepo)
            {
                return collectionUrl + GitProject + "/_git/" + (string.IsNullOrEmpty(GitRepoName) ? GitProject : GitRepoName);
            }

            return Version == TFS_2010 ? collectionUrl + "web" : collectionUrl + "_VersionControl";
        }

        /// <summary>
        /// V3 maps to "2010" and V4 to "2012"; any other build server version gives null.
        /// </summary>
        public static string FromTfsBuildServerVersion(BuildServerVersion buildServerVersion)
        {
            switch (buildServerVersion)
            {
                case BuildServerVersion.V3:
                    return TFS_2010;
                case BuildServerVersion.V4:
                    return TFS_2012;
                default:
                    return null;
            }
        }

        /**
         * dictionary of git repos (guid) and latest known hash
         */
        public Dictionary<string, string> GetGitLatestKnownHashesList()
        {
            // When IsNull reports the stored string as null, an empty dictionary is returned.
            if (GitLatestKnownHashes.IsNull())
            {
                return new Dictionary<string, string>();
            }

            // Parses text like "guidA:hash1,guidB:hash2"; entries without a colon are dropped,
            // parts after the second colon-separated one are ignored, and a repeated guid keeps
            // its last hash.
            var list =
                GitLatestKnownHashes
                    .Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries)
                    .ToList()
                    .Select(pair => pair.Split(new[] {':'}))
                    .Where(strings => strings.Length >= 2);
            var result = new Dictionary<string, string>();
            foreach (string[] strings in list)
            {
                result[strings[0]] = strings[1];
            }
            return result;
        }

        /**
         * save dictionary of git repos (guid) and latest known hash
         */
        public void SetGitLatestKnownHashesFromList(Dictionary<string, string> hashes)
        {
            // Writes the same comma-joined key:hash format that GetGitLatestKnownHashesList reads;
            // an empty dictionary yields an empty string.
            var ls = hashes.Select(hash => hash.Key + ":" + hash.Value).ToList();
            ls.RemoveAll(string.IsNullOrEmpty);
            GitLatestKnownHashes = string.Join(",", ls);
        }
    }
}
