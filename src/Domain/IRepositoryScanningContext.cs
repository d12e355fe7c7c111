/*
 * Extends the synchronizer context with the sets for repository scanning: Git commit index items,
 * scan configs, TFS repositories, changesets, check-in notes, changes, and issue and project hits.
 */
using synchronizer.Domain.scan;
using System.Data.Entity;

// ReSharper disable once CheckNamespace
namespace synchronizer.Domain
{
    public interface IRepositoryScanningContext : ISynchronizerContext
    {
        DbSet<GitCommitIndexItem> GitCommitIndexItems { get; set; }
        DbSet<JiraCheckinsScanConfig> Configs { get; set; }
        DbSet<TfsRepository> Repositories { get; }
        DbSet<TfsChangeSet> ChangeSets { get; }
        DbSet<TfsCheckinNote> CheckinNotes { get; }
        DbSet<TfsChange> Changes { get; }
        DbSet<IssueHit> IssueHits { get; }
        DbSet<ProjectHit> ProjectHits { get; }
    }
}
