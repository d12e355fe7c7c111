/*
 * Declares analytics for a realtime synchronization session: start, stop with its duration, and
 * each issue or work item created or updated.
 */
using System;

namespace synchronizer.Services.Analytics {
	public interface IRealtimeSynchronizationAnalyticsService {
		void SendSynchronizationStartedEvent();
		void SendSynchronizationStoppedEvent(TimeSpan duration);
		void IssueCreatedEvent();
		void IssueUpdatedEvent();
		void WorkItemCreatedEvent();
		void WorkItemUpdatedEvent();
	}
}
