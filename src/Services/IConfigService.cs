/*
 * Reads configuration values by key, with string and int overloads that each take a default of the
 * matching type.
 */
namespace synchronizer.Services
{
    public interface IConfigService
    {
        string get(string key, string defaultValue);
        int get(string key, int defaultValue);
    }
}
