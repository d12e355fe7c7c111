/*
 * Category strings that group analytics events; the analytics services pass one as the first
 * argument of every SendEvent and SendTimingEvent call.
 */
namespace synchronizer.Services.Analytics
{
    public class AnalyticsEventCategory
    {
        public const string Synchronisation = "synchronization";
        public const string SynchronisationError = "synchronization error";
        public const string ProfileConfiguration = "profile configuration";
    }
}
