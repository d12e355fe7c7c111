/*
 * Read-only view of one pair of Jira and TFS values, with a flag marking the default pair.
 */
namespace synchronizer.Models.Export
{
    public interface IValueMappingExport
    {
        string JiraValue { get; }
        string TfsValue { get; }
        bool IsDefault { get; }
    }
}
