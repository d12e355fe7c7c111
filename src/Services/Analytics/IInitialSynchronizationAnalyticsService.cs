/*
 * Declares analytics events for an initial synchronization run: a start event, five outcome events
 * that each report duration, direction and issue count, and an error event carrying the exception.
 */
using System;
using synchronizer.Domain.Entity;

namespace synchronizer.Services.Analytics {
	public interface IInitialSynchronizationAnalyticsService {
		void SendSynchronizationStartedEvent(SynchronizationDirection direction);
		void SendSynchronizationStoppedEvent(TimeSpan duration, SynchronizationDirection direction, int numOfIssues);
		void SendSynchronizationInvalidLicenseEvent(TimeSpan duration, SynchronizationDirection direction, int numOfIssues);
		void SendSynchronizationLimitReachedEvent(TimeSpan duration, SynchronizationDirection direction, int numOfIssues);
		void SendSynchronizationSuccessEvent(TimeSpan duration, SynchronizationDirection direction, int numOfIssues);
		void SendSynchronizationEvaluationLicenseLimitEvent(TimeSpan duration, SynchronizationDirection direction, int numOfIssues);
		/// <summary>
		/// Unlike the outcome events, this reports no duration or issue count, only the exception
		/// and direction.
		/// </summary>
		void SendSynchronizationErrorEvent(Exception exception, SynchronizationDirection direction);
	}
}
