/*
 * Keeps one license per profile Guid and refreshes it through IJiraService on a time schedule. A
 * license fetched under 3 minutes ago is returned as is. Between 3 and 10 minutes a refetch is
 * tried, but only a valid result replaces the cached one and any error falls back to it. With no
 * entry, or one 10 minutes old or more, the fetched license is stored unconditionally and
 * exceptions reach the caller. JiraService must be assigned before the first call.
 */
using synchronizer.Domain.Entity;
using synchronizer.Models;
using synchronizer.Services;
using System;
using System.Collections.Generic;

namespace synchronizer.Services {
    using log4net;
    using Newtonsoft.Json.Linq;
    using System.Reflection;

    public interface ILicenseService
    {
        IJiraService JiraService { get;
            set; }
        License GetLicense(SyncProfile profile);
    }
    public class LicenseService : ILicenseService {

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public IJiraService JiraService {
            get;
            set;
        }

        /// <summary>
        /// Ages are measured from each stored License's LastFetchTime.
        /// </summary>
        private IDictionary<Guid, License> licenses = new Dictionary<Guid, License>() { };

        public License GetLicense(SyncProfile profile) {
            var existingLicense = licenses.ContainsKey(profile.Guid) ? licenses[profile.Guid] : null;
            if(existingLicense != null) {
                // Example: a license fetched 5 minutes ago takes the refresh branch below; one
                // fetched 12 minutes ago falls through to the unconditional fetch.
                double timeInMinutesFromLastFetch = (DateTime.Now - existingLicense.LastFetchTime).TotalMinutes;
                if(timeInMinutesFromLastFetch < 3) {
                    return existingLicense;
                }
                else if(timeInMinutesFromLastFetch < 10) {
                    try {
                        var fetchedLicense = FetchLicense(profile);
                        // An invalid fetched license is discarded and the cached one is returned.
                        if(fetchedLicense.IsLicenseValid) {
                            existingLicense = fetchedLicense;
                            licenses[profile.Guid] = existingLicense;
                        }
                    }
                    catch(Exception e) {
                        Log.WarnFormat("Could not fetch license, using cached license, The error was: {0}", e.Message);
                    }
                    return existingLicense;
                }
            }
            // Stored even when invalid. If the fetch throws, the exception propagates and any
            // older entry stays in the dictionary.
            existingLicense = FetchLicense(profile);

            licenses[profile.Guid] = existingLicense;

            return existingLicense;
        }

        /// <summary>
        /// OnDemandJira selects a check that takes only the Jira URL; otherwise the user and
        /// password are sent too. A too-old flag only logs a warning, and the license is returned
        /// either way.
        /// </summary>
        License FetchLicense(SyncProfile syncProfile) {
            var licenseIsTooOld = false;
            string licenseIsTooOldMessage;

            var license = syncProfile.OnDemandJira ?
                this.JiraService.CheckLicenseForOnDemandJira(syncProfile.JiraUrl, out licenseIsTooOld, out licenseIsTooOldMessage) :
                this.JiraService.CheckLicenseForBtfJira(syncProfile.JiraUrl, syncProfile.JiraUser, syncProfile.JiraPassword, out licenseIsTooOld, out licenseIsTooOldMessage);

            if(licenseIsTooOld) {
                Log.Warn(licenseIsTooOldMessage);
            }

            return license;
        }
    }
}
