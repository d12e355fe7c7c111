/*
 * Groups sync profile exports and checkins scan config exports into one object that a
 * configuration export can carry as a whole.
 */
using System.Collections.Generic;

namespace synchronizer.Models.Export
{
    public class ConfigurationExport
    {
        public IEnumerable<ISyncProfileExport> Profiles { get; set; }

        public IEnumerable<ICheckinsScanConfigExport> CheckinsScanConfigs { get; set; }
    }
}
