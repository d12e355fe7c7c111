/*
 * Returns the exported configuration as a Stream handed back to the caller.
 */
using System.IO;

namespace synchronizer.Services
{
    public interface IConfigurationExportService
    {
        Stream ExportConfiguration();
    }
}
