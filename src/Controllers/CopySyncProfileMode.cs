/*
 * Lists ways to copy a sync profile: none, as a TFS repository, or as a Git repository.
 */
namespace synchronizer.Controllers
{
    public enum CopySyncProfileMode
    {
        None,
        CopyAsTfsRepository,
        CopyAsGitRepository
    }
}
