/*
 * Exposes an analytics switch that can be read and written, and a read-only analytics client
 * identifier.
 */
namespace synchronizer.Services
{
    public interface IApplicationSettingsService
    {
        bool IsAnalyticsOn { get; set; }
        string AnalyticsClientGuid { get; }
    }
}
