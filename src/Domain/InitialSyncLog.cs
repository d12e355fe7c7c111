/*
 * Holds one typed message; [NotMapped] keeps Entity Framework from mapping it to a table, so
 * instances exist only in memory.
 */
using System.ComponentModel.DataAnnotations.Schema;
using synchronizer.Services;

namespace synchronizer.Domain
{
    [NotMapped]
    public class InitialSyncLog
    {
        public InitialSyncLogService.InitialSyncLogType Type { get; set; }
        public string Message { get; set; }

        public InitialSyncLog(InitialSyncLogService.InitialSyncLogType type, string message)
        {
            Message = message;
            Type = type;
        }
    }
}
