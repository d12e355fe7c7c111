/*
 * Extends the synchronizer context with a set of stored application settings.
 */
using synchronizer.Domain.Entity;
using System.Data.Entity;

namespace synchronizer.Domain
{
    public interface IApplicationSettingsContext: ISynchronizerContext
    {
        IDbSet<ApplicationSetting> ApplicationSettings { get; set; }
    }
}
