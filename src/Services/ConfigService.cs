/*
 * Reads appSettings values: a missing key yields the given default, and the integer overload also
 * falls back when the value does not parse.
 */
using System.Configuration;

namespace synchronizer.Services
{
    public class ConfigService : IConfigService
    {
        public string get(string key, string defaultValue)
        {
            return ConfigurationManager.AppSettings[key] ?? defaultValue;
        }

        public int get(string key, int defaultValue)
        {
            int value;
            return int.TryParse(ConfigurationManager.AppSettings[key], out value) ? value : defaultValue;
        }
    }
}
