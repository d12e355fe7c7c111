/*
 * Sends Google Analytics events and timing measurements, with optional label and value.
 */
using System;

namespace synchronizer.Services
{
    public interface IGoogleAnalyticsClient
    {
        void SendEvent(string category, string action, string label = null, int? value=null);
        /// <summary>
        /// Durations are passed as a TimeSpan rather than raw milliseconds.
        /// </summary>
        void SendTimingEvent(string category, string variable, TimeSpan value, string label = null);
    }
}
