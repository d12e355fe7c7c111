/*
 * Names the button combinations a profile screen can show.
 */
namespace synchronizer.Controllers
{
    public enum ProfileScreenButtons
    {
        NextBack,
        NextBackTest,
        OnlyNext,
        OnlyBack,
        OnlySave,
        None
    }
}
