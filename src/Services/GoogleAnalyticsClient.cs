/*
 * SendEvent and SendTimingEvent build Measurement Protocol parameter maps. Send adds the protocol
 * version, tracking id, client id, application name and version, then posts the map as a
 * URL-encoded form. Parameters with null values, such as an omitted label or value, are left out.
 * When analytics is off nothing is sent. The post is not awaited, and failures are only logged at
 * debug level, so callers never see an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using log4net;
using synchronizer.Client;

namespace synchronizer.Services
{
    /// <summary>
    /// Sends Google Analytics Measurement Protocol hits while analytics is on.
    /// </summary>
    public class GoogleAnalyticsClient : IGoogleAnalyticsClient
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(GoogleAnalyticsClient));

        private readonly IHttpClientWrapper _httpClient;
        private readonly IApplicationSettingsService _applicationSettingsService;
        private readonly string _url;

        public GoogleAnalyticsClient(IHttpClientWrapper httpClient, IApplicationSettingsService applicationSettingsService, IConfigService configService)
        {
            _httpClient = httpClient;
            _applicationSettingsService = applicationSettingsService;
            // The GOOGLE_ANALYTICS_URL environment variable takes precedence over the configured
            // URL, and the URL is read once when the client is created.
            _url = Environment.GetEnvironmentVariable("GOOGLE_ANALYTICS_URL") ?? configService.get("GoogleAnalyticsUrl", ApplicationProperties.GoogleAnalyticsUrl);
        }

        public void SendEvent(string category, string action, string label = null, int? value = null)
        {
            Send(new Dictionary<string, string>
            {
                { "t", "event" }, { "ec", category }, { "ea", action }, { "el", label },
                { "ev", value?.ToString(CultureInfo.InvariantCulture) }
            });
        }

        public void SendTimingEvent(string category, string variable, TimeSpan value, string label = null)
        {
            Send(new Dictionary<string, string>
            {
                { "t", "timing" }, { "utc", category }, { "utv", variable },
                { "utt", ((long)value.TotalMilliseconds).ToString(CultureInfo.InvariantCulture) }, { "utl", label }
            });
        }

        private void Send(Dictionary<string, string> hit)
        {
            try
            {
                if (!_applicationSettingsService.IsAnalyticsOn)
                {
                    return;
                }
                hit["v"] = "1";
                hit["tid"] = ApplicationProperties.GoogleAnalyticsId;
                hit["cid"] = _applicationSettingsService.AnalyticsClientGuid;
                hit["an"] = "TFS4JIRA Synchronizer";
                hit["av"] = BuildInfo.Version;
                // The continuation runs only when the post faults, and it logs the post's
                // exception; successful posts need no follow-up.
                _httpClient.PostAsync(_url, string.Join("&", hit.Where(p => p.Value != null)
                    .Select(p => p.Key + "=" + HttpUtility.UrlEncode(p.Value))))
                    .ContinueWith(post => Log.Debug("Unable to send analytics hit", post.Exception), TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception e)
            {
                Log.Debug("Unable to send analytics hit", e);
            }
        }
    }
}
