/*
 * Builds a user's time zone from the timeZone id in Jira user JSON by looking the id up in the tz
 * database.
 */
using System;
using Newtonsoft.Json.Linq;
using NodaTime;

namespace synchronizer.Models {
    public class JiraUserInfo {
        public DateTimeZone TimeZone { get; private set; }

        public static JiraUserInfo FromJson (string json) {
            var data = JObject.Parse(json);

            var timeZoneString = (string) data["timeZone"];

            var timeZone = DateTimeZoneProviders.Tzdb.GetZoneOrNull (timeZoneString);
            // An id that the tz database does not know makes GetZoneOrNull return null. That null
            // is turned into an exception that quotes the bad value.
            if (timeZone == null)
                throw new NodaTime.TimeZones.DateTimeZoneNotFoundException (string.Format ("Unknown time zone: '{0}'", timeZoneString));

            return new JiraUserInfo {
                TimeZone = timeZone,
            };
        }
    }
}
