/*
 * Integer subtask sync settings reusing SynchronizationDirection values; only TFS-to-JIRA syncing
 * is defined.
 */
namespace synchronizer.Domain.Entity
{
    public static class SubtaskSyncDirection
    {
        public const int NoSync = (int)SynchronizationDirection.Unknown;
        public const int TfsToJira = (int)SynchronizationDirection.TfsToJira;
    }
}
