/*
 * One-method notification contract; the scanning, scheduler, TFS and both transitioner services in
 * this document extend it.
 */
namespace synchronizer.Services
{
    public interface IConfigured
    {
        void configured();
    }
}
