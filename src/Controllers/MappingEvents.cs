/*
 * Lists events for the mapping screen, with button clicks first and the mapping operations after
 * them.
 */
namespace synchronizer.Controllers
{
    public enum MappingEvents
    {
        Init,
        AddMappingButtonClicked,
        RemoveMappingButtonClicked,
        EditMappingButtonClicked,
        DefaultMappingButtonClicked,
        SetFallbackFromJiraToTfsClicked, 
        SetFallbackFromTfsToJiraClicked,

        /// <summary>
        /// From here on the members name the operations rather than the clicks, and numbering
        /// continues at 7.
        /// </summary>
        AddMapping,
        RemoveMapping,
        SetFallbackFromJiraToTfs,
        SetFallbackFromTfsToJira,
        UpdateMappingDirection
    }
}
