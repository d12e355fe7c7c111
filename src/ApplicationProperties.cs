/*
 * Holds the analytics collection endpoint and tracking id as compile-time constants.
 */
namespace synchronizer
{
    public static class ApplicationProperties
    {
        public const string GoogleAnalyticsUrl = "http://www.google-analytics.com/collect";
        public const string GoogleAnalyticsId = "UA-00000000-0";
    }
}
