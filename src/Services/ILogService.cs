/*
 * Reads and clears the application log and manages the minimum log4net level. SetMinLogLevel takes
 * the level as a string, while the getters return log4net Level objects.
 */
using System.Collections.Generic;
using log4net.Core;
using log4net.Filter;

namespace synchronizer.Services
{
    public interface ILogService
    {
        IEnumerable<string> GetLog();

        void Clear();

        Level GetMinLogLevel();

        void SetMinLogLevel(string level);

        IEnumerable<Level> GetAllLogLevels();
    }
}
