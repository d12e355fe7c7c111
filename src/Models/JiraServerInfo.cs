/*
 * Reads serverTime from a Jira server-info JSON document and parses it into a DateTimeOffset using
 * one fixed format.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NodaTime.Text;
using synchronizer.Helpers;

namespace synchronizer.Models {
    public class JiraServerInfo {
        public DateTimeOffset ServerTime { get; private set; }

        public static JiraServerInfo FromJson(string json) {
            using (var reader = new JsonTextReader(new StringReader(json))) {
                // With date parsing turned off, serverTime stays the raw string. Otherwise
                // Json.NET could turn it into a DateTime, and the text ParseExact needs would be
                // lost.
                reader.DateParseHandling = DateParseHandling.None;
                var data = JObject.Load(reader);
                var serverTimeString = (string) data["serverTime"];
                
                // The value must include milliseconds and an offset, for example ending in
                // .123+01:00. A null or non-matching value makes ParseExact throw.
                return new JiraServerInfo {
                    ServerTime = DateTimeOffset.ParseExact(serverTimeString, "yyyy-MM-ddTHH:mm:ss.fffzzz", CultureInfo.InvariantCulture)
                };
            }
        }
    }
}
