/*
 * Manages check-ins scan configurations, each with a Guid and a Jira URL, and the TFS repositories
 * held inside them. Lookups and updates take the guid as a string, while Add returns a Guid and
 * Remove takes one, so callers convert between the two forms. Repository operations address their
 * parent either by the configuration's string guid or by the configuration object itself. Several
 * request-driven methods take an HttpRequestBase, and the ones serving Jira also take an
 * ICryptoService. Query methods return object, so the shape of each result is set by the
 * implementation.
 */
using System;
using System.Collections.Generic;
using System.Web;
using synchronizer.Domain.scan;

namespace synchronizer.Services
{
    public interface ICheckinsScanningService : IConfigured
    {
        ICollection<JiraCheckinsScanConfig> GetAll();
        JiraCheckinsScanConfig FindForJiraUrl(string jiraUrl);
        JiraCheckinsScanConfig FindFor(string guid);
        Guid Add(JiraCheckinsScanConfig config);
        void Remove(Guid guid);
        void Update(string guid, JiraCheckinsScanConfig config, bool updateCrypto);
        TfsRepository GetTfsRepo(string scanConfigGuid, string repositoryGuid);
        void AddTfsRepo(string scanConfigGuid, TfsRepository repositoryData);
        void UpdateTfsRepo(string scanConfigGuid, string repositoryGuid, TfsRepository updateData);
        void DeleteTfsRepo(JiraCheckinsScanConfig config, HttpRequestBase request);
        object TestTfsRepo(JiraCheckinsScanConfig config, HttpRequestBase request);
        /// <summary>
        /// Overload that tests a single repository object directly, without a configuration or
        /// request.
        /// </summary>
        object TestTfsRepo(TfsRepository repo);
        void SetTfsRepoEnabled(JiraCheckinsScanConfig config, string guid, bool enabled);
        void ClearTfsRepo(JiraCheckinsScanConfig config, string guid);
        void MaybeRunAll();
        object GetChangesetsForIssues(string jiraUrl, string issueKeys, bool onlyAssociatedThroughSyncedWorkItem);
        object GetRepositories(string jiraUrl);
        object GetIssuesForChangesets(string jiraUrl, Guid repoGuid, string changeset);
        /// <summary>
        /// Same name as the Jira-URL overload above, but its inputs come from the request and a
        /// crypto service instead.
        /// </summary>
        object GetChangesetsForIssues(HttpRequestBase request, ICryptoService cryptoService);
        object GetChangesetsAssociatedForIssues(HttpRequestBase request, ICryptoService cryptoService);
        object GetChangesetsForProject(HttpRequestBase request, ICryptoService cryptoService);
        object TestConnectionFromJira(HttpRequestBase request, ICryptoService cryptoService);
        object RescanRevision(HttpRequestBase request, ICryptoService cryptoService);
        void AddTfsRepoCopiedFrom(JiraCheckinsScanConfig config, Domain.Entity.SyncProfile syncProfile, bool isGit);
        void FetchCommitDetailsForAllRepositories();
    }
}
