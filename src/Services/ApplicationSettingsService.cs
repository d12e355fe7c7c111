/*
 * Reads and writes two analytics settings as key/value rows in the application settings table,
 * opening and disposing a new database context on every property access so no context is kept
 * between calls. The on/off flag is stored as the text "true" or "false", and the client
 * identifier is created and saved the first time it is read. SyncProfileService must be set before
 * any property is used, since every access goes through it.
 */
using System;
using synchronizer.Domain;
using synchronizer.Domain.Entity;

namespace synchronizer.Services
{
    /// <summary>
    /// Provides easy access to the analytics parameters. It reads and stores them in the database. 
    /// </summary>
    public class ApplicationSettingsService : IApplicationSettingsService
    {
        public const string AnalyticsOnSettingKey = "ANALYTICS.ON";
        public const string AnalyticsClientGuidSettingsKey = "ANALYTICS.CLIENT.GUID";
        
        public ISyncProfileService SyncProfileService { get; set; }

        public bool IsAnalyticsOn
        {
            get
            {
                using (var context = SyncProfileService.GetContext())
                {
                    var entity = context.ApplicationSettings.Find(AnalyticsOnSettingKey);
                    // A missing row counts as on, while any stored value other than exactly "true"
                    // (case-sensitive) counts as off.
                    return entity == null || "true".Equals(entity.Value);
                }
            }
            set
            {
                using (var context = SyncProfileService.GetContext())
                {
                    var settingValue = value ? "true" : "false";
                    // Updates the existing row or inserts a new one, so setting the flag twice
                    // updates the row rather than adding another.
                    var entity = context.ApplicationSettings.Find(AnalyticsOnSettingKey);
                    if(entity != null)
                    {
                        entity.Value = settingValue;
                    }
                    else
                    {
                        context.ApplicationSettings.Add(new ApplicationSetting(AnalyticsOnSettingKey, settingValue));
                    }
                    context.SaveChanges();
                }
            }
        }

        public string AnalyticsClientGuid
        {
            get
            {
                using (var context = SyncProfileService.GetApplicationSettingsContext())
                {
                    var entity = context.ApplicationSettings.Find(AnalyticsClientGuidSettingsKey);
                    var clientGuid = entity?.Value;

                    if(string.IsNullOrEmpty(clientGuid))
                    {
                        // The identifier is generated once and saved, so later reads return the
                        // same value.
                        clientGuid = System.Guid.NewGuid().ToString();
                        context.ApplicationSettings.Add(new ApplicationSetting(AnalyticsClientGuidSettingsKey, clientGuid));
                        context.SaveChanges();
                    }

                    return clientGuid;
                }
            }
        }
    }
}
