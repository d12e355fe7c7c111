/*
 * Scheduler contract offering Reschedule alongside the configured() notification inherited from
 * IConfigured.
 */
namespace synchronizer.Services
{
    public interface ISchedulerService : IConfigured
    {
        void Reschedule();
    }
}
