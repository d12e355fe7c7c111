/*
 * Reads data from the TFS Git REST API. Each public method builds a URL under the collection's
 * _apis/git path, sends a GET through the injected RestClient with basic auth taken from the
 * repository's credentials, and deserializes the JSON stream with one shared camel-case
 * serializer. Every method except FetchRepositories first calls UpdateRepositoryIdIfNotSet. That
 * call changes the passed TfsRepository in place and can cost one extra request to resolve
 * GitRepoId; later calls reuse the stored id. The list methods return an empty sequence when the
 * body deserializes to null.
 */
using log4net;
using Unity;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using synchronizer.Domain.scan;
using synchronizer.Exceptions;
using synchronizer.Helpers;
using synchronizer.Models.Git;
using Branch = synchronizer.Models.Git.Branch;

namespace synchronizer.Services
{
    public class TfsGitClient : ITfsGitClient
    {
        /// <summary>
        /// Sent as the changeCount query value in FetchCommitDetails.
        /// </summary>
        private const int COMMIT_CHANGES = 30;
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsGitClient));

        /// <summary>
        /// The round-trip format keeps sub-second precision and the offset or UTC marker. Its ':'
        /// and '+' characters are why the values are passed through Uri.EscapeDataString.
        /// </summary>
        private const string REST_DATE_FORMAT = "o";
        /// <summary>
        /// One instance is shared by all calls. The resolver maps properties such as CommitId to
        /// the API's camelCase names, for example commitId.
        /// </summary>
        private static readonly JsonSerializer _serializer = new JsonSerializer
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        /// <summary>
        /// Filled by Unity property injection. On an instance made with plain new, it stays null
        /// and every fetch throws.
        /// </summary>
        [Dependency]
        public IRestClient RestClient { get; set; }

        public IEnumerable<Push> FetchPushesList(TfsRepository tfsRepository, DateTime? newerThan, DateTime? olderThan, int pushesLimit = Int32.MaxValue)
        {
            UpdateRepositoryIdIfNotSet(tfsRepository);

            // A null bound becomes an empty string, so the query still carries fromdate= or
            // todate= with no value.
            var fromDate = newerThan?.ToString(REST_DATE_FORMAT) ?? "";
            var toDate = olderThan?.ToString(REST_DATE_FORMAT) ?? "";

            // The trailing slash is trimmed so the join with '/' does not produce a double slash.
            // The default pushesLimit of Int32.MaxValue puts no practical cap on $top.
            string restApiUrl = $"{tfsRepository.Url.TrimEndingSlash()}/{tfsRepository.Collection}/_apis/git"
                                + $"/repositories/{tfsRepository.GitRepoId}/pushes" + $"?fromdate={Uri.EscapeDataString(fromDate)}&todate={Uri.EscapeDataString(toDate)}&$top={pushesLimit}";

            Log.DebugFormat("Fetching pushes fromDate: {0}, toDate: {1}, pushesLimit: {2}", fromDate, toDate, pushesLimit);

            using (var reader = RestClient.Get(restApiUrl, BasicAuth.Create(tfsRepository.UserName, tfsRepository.Password, tfsRepository.Domain)))
            {
                var valueList = _serializer.Deserialize<ValueList<Push>>(reader);

                // Deserialize reads the whole array before the reader is disposed, so the returned
                // list does not depend on the open stream.
                return valueList?.Value ?? Enumerable.Empty<Push>();
            }
        }

        public IEnumerable<Commit> FetchPushCommits(TfsRepository tfsRepository, string pushId)
        {
            UpdateRepositoryIdIfNotSet(tfsRepository);

            string restApiUrl = $"{tfsRepository.Url.TrimEndingSlash()}/{tfsRepository.Collection}/_apis/git"
                                + $"/repositories/{tfsRepository.GitRepoId}/pushes/{pushId}" + $"?includeCommits={Int32.MaxValue}";

            using (var reader = RestClient.Get(restApiUrl, BasicAuth.Create(tfsRepository.UserName, tfsRepository.Password, tfsRepository.Domain)))
            {
                var push = _serializer.Deserialize<Push>(reader);

                // Only the commits embedded in the push response are returned, not their full
                // details.
                return push?.Commits ?? Enumerable.Empty<Commit>();
            }
        }

        public Commit FetchCommitDetails(TfsRepository tfsRepository, string commitId)
        {
            // Wraps the id in a new Commit so the overload below has an object to populate.
            return FetchCommitDetails(tfsRepository, new Commit { CommitId = commitId });
        }

        public Commit FetchCommitDetails(TfsRepository tfsRepository, Commit commit)
        {
            UpdateRepositoryIdIfNotSet(tfsRepository);

            string restApiUrl = $"{tfsRepository.Url.TrimEndingSlash()}/{tfsRepository.Collection}/_apis/git"
                                + $"/repositories/{tfsRepository.GitRepoId}/commits/{commit.CommitId}" + $"?changeCount={COMMIT_CHANGES}";

            using (var reader = RestClient.Get(restApiUrl, BasicAuth.Create(tfsRepository.UserName, tfsRepository.Password, tfsRepository.Domain)))
            {
                // Populate writes the response fields onto the caller's object. Properties missing
                // from the JSON keep their earlier values, and the same instance is returned.
                _serializer.Populate(reader, commit);
                return commit;
            }
        }

        /// <summary>
        /// This method does not call UpdateRepositoryIdIfNotSet, because that method calls this one
        /// and would recurse while GitRepoId is empty.
        /// </summary>
        public IEnumerable<Repository> FetchRepositories(TfsRepository tfsRepository)
        {
            string restApiUrl = $"{tfsRepository.Url.TrimEndingSlash()}/{tfsRepository.Collection}/_apis/git/repositories";

            try
            {
                using (var reader = RestClient.Get(restApiUrl,
                    BasicAuth.Create(tfsRepository.UserName, tfsRepository.Password, tfsRepository.Domain)))
                {
                    var valueList = _serializer.Deserialize<ValueList<Repository>>(reader);

                    return valueList?.Value ?? Enumerable.Empty<Repository>();
                }
            }
            catch (HttpCommunicationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Debug("Repository list cannot be retrieved", ex);
                return new List<Repository>();
            }
            
        }

        public IEnumerable<Branch> FetchBranchList(TfsRepository tfsRepository)
        {
            UpdateRepositoryIdIfNotSet(tfsRepository);

            string restApiUrl = $"{tfsRepository.Url.TrimEndingSlash()}/{tfsRepository.Collection}/_apis/git"
                                + $"/repositories/{tfsRepository.GitRepoId}/refs/heads";

            using (var reader = RestClient.Get(restApiUrl, BasicAuth.Create(tfsRepository.UserName, tfsRepository.Password, tfsRepository.Domain)))
            {
                var valueList = _serializer.Deserialize<ValueList<Branch>>(reader);

                return valueList?.Value ?? Enumerable.Empty<Branch>();
            }
        }

        /// <summary>
        /// GitRepoName falls back to GitProject, so a repository named after its project needs only
        /// GitProject. The lookup takes the first entry whose ProjectName and Name match exactly
        /// with ordinal, case-sensitive ==. If none match, it throws a plain Exception.
        /// </summary>
        private void UpdateRepositoryIdIfNotSet(TfsRepository tfsRepository)
        {
            if (string.IsNullOrEmpty(tfsRepository.GitRepoName))
            {
                tfsRepository.GitRepoName = tfsRepository.GitProject;
            }

            if (string.IsNullOrEmpty(tfsRepository.GitRepoId))
            {
                Log.Debug("RepositoryId is not set, trying to get repositoryId by project name and Git repo name");
                var gitRepository = FetchRepositories(tfsRepository)
                        .FirstOrDefault(gitRepo => gitRepo.ProjectName == tfsRepository.GitProject && gitRepo.Name == tfsRepository.GitRepoName);

                if (gitRepository == null)
                {
                    throw new Exception($"Can't find Git repository Id with name \"{tfsRepository.GitRepoName}\" in project \"{tfsRepository.GitProject}\"");
                }

                tfsRepository.GitRepoId = gitRepository.Id;
            }
        }
    }
}
