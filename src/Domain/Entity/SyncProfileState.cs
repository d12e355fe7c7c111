/*
 * Lifecycle state of a sync profile; Draft is the zero default.
 */
namespace synchronizer.Domain.Entity
{
    public enum SyncProfileState
    {
        Draft,
        Disabled,
        Enabled
    }
}
