/*
 * Has one member, for value mapping data having loaded.
 */
namespace synchronizer.Controllers
{
    public enum ValueMappingEvents
    {
        MappingDataLoaded,
    }
}
