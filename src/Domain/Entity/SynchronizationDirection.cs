/*
 * Direction of synchronization; Unknown is the zero default value.
 */
namespace synchronizer.Domain.Entity
{
    public enum SynchronizationDirection
    {
        Unknown,
        JiraToTfs,
        TfsToJira
    }
}
