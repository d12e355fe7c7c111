/*
 * Counts how many issues and work items a realtime synchronization pass created or updated. On
 * stop it reports the pass duration and, if anything changed, the average time per item. Start and
 * stop both reset the shared counter, so calls pair up around each pass; the four item methods
 * only increment it.
 */
using System;
using log4net;
using Unity;

namespace synchronizer.Services.Analytics
{
    public class RealtimeSynchronizationAnalyticsService : IRealtimeSynchronizationAnalyticsService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(RealtimeSynchronizationAnalyticsService));

        private const string MessageRealtimeSynchronizationStopped = "realtime synchronization stopped";
        private const string MessageProfileSynchronizationTime = "sync profile synchronization time";
        private const string MessageAverageSynchronizationTimePerPair = "average synchronization time per items pair";

        private int itemsUpdatedCount;

        [Dependency]
        public IGoogleAnalyticsClient AnalyticsClient { get; set; }

        public void SendSynchronizationStartedEvent()
        {
            itemsUpdatedCount = 0;
        }

        public void SendSynchronizationStoppedEvent(TimeSpan duration)
        {
            Log.DebugFormat("Synchronization of profile took: {0}s; Items updated count: {1}", duration.TotalSeconds, itemsUpdatedCount);
            AnalyticsClient.SendTimingEvent(AnalyticsEventCategory.Synchronisation, $"{MessageRealtimeSynchronizationStopped} : {MessageProfileSynchronizationTime}", duration);
            
            // The guard avoids dividing by zero; e.g. 10 s over 4 items reports an average of 2.5
            // s.
            if(itemsUpdatedCount > 0)
            {
                AnalyticsClient.SendTimingEvent(AnalyticsEventCategory.Synchronisation, $"{MessageRealtimeSynchronizationStopped} : {MessageAverageSynchronizationTimePerPair}", TimeSpan.FromMilliseconds(duration.TotalMilliseconds / itemsUpdatedCount));
            }
            // Reset so a stop without a fresh start does not reuse the old count.
            itemsUpdatedCount = 0;
        }

        public void IssueCreatedEvent()
        {
            itemsUpdatedCount++;
        }

        public void IssueUpdatedEvent()
        {
            itemsUpdatedCount++;
        }

        public void WorkItemCreatedEvent()
        {
            itemsUpdatedCount++;
        }

        public void WorkItemUpdatedEvent()
        {
            itemsUpdatedCount++;
        }
    }
}
