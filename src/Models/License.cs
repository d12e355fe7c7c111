/*
 * Holds two license flags and stamps LastFetchTime with the local time (DateTime.Now) at the
 * moment the instance is constructed.
 */
using System;

namespace synchronizer.Models
{
    public class License
    {
        public bool IsLicenseValid { get; set; }
        public bool IsEvaluation { get; set; }
        public DateTime LastFetchTime { get; set; }

        public License(bool isLicenseValid, bool isEvaluation)
        {
            IsLicenseValid = isLicenseValid;
            IsEvaluation = isEvaluation;
            LastFetchTime = DateTime.Now;
        }
    }
}
