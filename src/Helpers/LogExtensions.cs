/*
 * Writes debug log lines that describe the last synchronization record and the last
 * synchronization error record, or a note that none was found.
 */
using log4net;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;

namespace synchronizer.Helpers
{
    public static class LogExtensions
    {
        public static void DebugJiraIssueData(this ILog log, JToken issue)
        {
        }

        public static void DebugLastSynchronization(this ILog log, Synchronization synchronization)
        {
            if (synchronization != null)
            {
                // Full precision shows the sub-second differences that plain formatting would
                // hide.
                log.Debug("lastSynchronization.SynchronizationDate = " + synchronization.SynchronizationDate.ToFullPrecisionString());
                log.Debug("lastSynchronization.JiraIssueUpdateDate = " + synchronization.JiraIssueUpdateDate.ToFullPrecisionString());
                log.Debug("lastSynchronization.TfsWorkItemRevision = " + synchronization.TfsWorkItemRevision);
            }
            else
            {
                log.Debug("Last synchronization record not found");
            }
        }

        public static void DebugLastSynchronizationError(this ILog log, SynchronizationError synchronizationError)
        {
            if (synchronizationError != null)
            {
                // DateTime.MinValue is treated as unset and logged as "null" instead of a
                // formatted date.
                log.Debug("lastsynchronizationError.JiraIssueUpdateDate = " + (synchronizationError.JiraIssueUpdateDate.Equals(System.DateTime.MinValue) ? "null" : synchronizationError.JiraIssueUpdateDate.ToFullPrecisionString()));
                // Revision and direction are logged as their ToString values.
                log.Debug("lastsynchronizationError.TfsWorkItemRevision = " + synchronizationError.TfsWorkItemRevision);
                log.Debug("lastsynchronizationError.Direction = " + synchronizationError.Direction);
            }
            else
            {
                // A null error record gets its own message instead of throwing on member access.
                log.Debug("Last synchronization error record not found");
            }
        }
    }
}
