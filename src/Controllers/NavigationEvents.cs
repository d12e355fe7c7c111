/*
 * Lists navigation events: next, save, back and test clicks, and view activation.
 */
namespace synchronizer.Controllers
{
    public enum NavigationEvents
    {
        NextButtonClicked,
        SaveButtonClicked,
        BackButtonClicked,
        TestButtonClicked,
        ActivateView
    }
}
