/*
 * Reports an initial synchronization to the analytics client: one event when it starts, an event
 * plus a timing when it ends for one of five reasons, and one event per error. Each stop reason
 * becomes "Initial synchronization stopped : <reason>". Every call carries a direction label such
 * as "initial synchronization direction : JIRA to TFS". Unity injects the client through a
 * property, so it must be set before any Send method runs.
 */
using Unity;
using synchronizer.Domain.Entity;
using System;

namespace synchronizer.Services.Analytics
{
    public class InitialSynchronizationAnalyticsService : IInitialSynchronizationAnalyticsService
    {
        /// <summary>
        /// Default prefix of FormatMessage, used for every stop reason.
        /// </summary>
        private const string MessagePrefixStopped = "Initial synchronization stopped";
        private const string MessageStarted = "Initial synchronization started";
        private const string MessageDirection = "initial synchronization direction";

        private const string MessageReasonByUser = "by user";
        private const string MessageReasonInvalidLicense = "invalid license";
        private const string MessageReasonErrorsLimitReached = "errors limit reached";
        private const string MessageReasonSuccess = "successful";
        private const string MessageReasonEvaluationLicenseLimit = "evaluation license limit";

        [Dependency]
        public IGoogleAnalyticsClient AnalyticsClient { get; set; }

        /// <summary>
        /// The start event carries no issue count and no timing, unlike the stop events.
        /// </summary>
        public void SendSynchronizationStartedEvent(SynchronizationDirection direction)
        {
            AnalyticsClient.SendEvent(AnalyticsEventCategory.Synchronisation, MessageStarted, FormatMessage(FormatSyncDirection(direction), MessageDirection));
        }

        public void SendSynchronizationStoppedEvent(TimeSpan duration, SynchronizationDirection direction, int numOfIssues)
        {
            // For JiraToTfs this sends action "Initial synchronization stopped : by user" with
            // label "initial synchronization direction : JIRA to TFS".
            SendEvents(FormatMessage(MessageReasonByUser), FormatMessage(FormatSyncDirection(direction), MessageDirection), duration, numOfIssues);
        }

        public void SendSynchronizationInvalidLicenseEvent(TimeSpan duration, SynchronizationDirection direction, int numOfIssues)
        {
            SendEvents(FormatMessage(MessageReasonInvalidLicense), FormatMessage(FormatSyncDirection(direction), MessageDirection), duration, numOfIssues);
        }

        public void SendSynchronizationLimitReachedEvent(TimeSpan duration, SynchronizationDirection direction, int numOfIssues)
        {
            SendEvents(FormatMessage(MessageReasonErrorsLimitReached), FormatMessage(FormatSyncDirection(direction), MessageDirection), duration, numOfIssues);
        }

        public void SendSynchronizationSuccessEvent(TimeSpan duration, SynchronizationDirection direction, int numOfIssues)
        {
            SendEvents(FormatMessage(MessageReasonSuccess), FormatMessage(FormatSyncDirection(direction), MessageDirection), duration, numOfIssues);
        }

        public void SendSynchronizationEvaluationLicenseLimitEvent(TimeSpan duration, SynchronizationDirection direction, int numOfIssues)
        {
            SendEvents(FormatMessage(MessageReasonEvaluationLicenseLimit), FormatMessage(FormatSyncDirection(direction), MessageDirection), duration, numOfIssues);
        }

        /// <summary>
        /// Sends the issue count as the event value, then a timing with the same category, action
        /// and label.
        /// </summary>
        private void SendEvents(string message, string direction, TimeSpan duration, int numOfIssues)
        {
            AnalyticsClient.SendEvent(AnalyticsEventCategory.Synchronisation, message, direction, numOfIssues);
            AnalyticsClient.SendTimingEvent(AnalyticsEventCategory.Synchronisation, message, duration, direction);
        }

        /// <summary>
        /// The exception's message is reduced to a fixed label by
        /// AnalyticsSynchronizationErrorType, so the raw message is not sent; no duration or count
        /// is attached.
        /// </summary>
        public void SendSynchronizationErrorEvent(Exception exception, SynchronizationDirection direction)
        {
            var message = AnalyticsSynchronizationErrorType.GetErrorTypeName(exception);
            SendErrorEvent(message, FormatMessage(FormatSyncDirection(direction), MessageDirection));
        }
        
        private void SendErrorEvent(string message, string direction)
        {
            AnalyticsClient.SendEvent(AnalyticsEventCategory.Synchronisation, message, direction);
        }
            
        /// <summary>
        /// The second argument becomes the text before the colon: FormatMessage("JIRA to TFS",
        /// MessageDirection) gives "initial synchronization direction : JIRA to TFS".
        /// </summary>
        private static string FormatMessage(string message, string prefix = MessagePrefixStopped)
        {
            return $"{prefix} : {message}";
        }

        private static string FormatSyncDirection(SynchronizationDirection direction)
        {
            // Any direction other than the two known values, including undefined enum values,
            // reports "Unknown".
            switch (direction)
            {
                case SynchronizationDirection.JiraToTfs:
                    return "JIRA to TFS";

                case SynchronizationDirection.TfsToJira:
                    return "TFS to JIRA";

                default:
                    return "Unknown";
            }
        }
    }
}
