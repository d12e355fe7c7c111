/*
 * Read-only view of one scanned repository: connection details for TFS or Git, a revision window
 * with scan limits, and flags for hosting, Git and enablement.
 */
using System;

namespace synchronizer.Models.Export
{
    public interface ITfsRepositoryExport
    {
        Guid Guid { get; }
        string Url { get; }
        string UserName { get; }
        string Domain { get; }
        string Collection { get; }
        string Folder { get; }
        string Version { get; }
        long StartRevision { get; }
        long MaxRevision { get; }
        int ScanSize { get; }
        int MaxScannedFiles { get; }
        bool HostedTfs { get; }
        bool Enabled { get; }
        bool GitRepo { get; }
        string GitRepoId { get; }
        string GitRepoName { get; }
        string GitProject { get; }
        /// <summary>
        /// Nullable, so a repository can exist with no Git start date set.
        /// </summary>
        DateTime? GitStartDate { get; }
    }
}
