/*
 * Defines the fixed set of wizard screens used to edit a synchronization profile, and the
 * controller action that opens the wizard. Each WizardStep pairs a partial view path with an
 * element id and a button-set name. Steps holds the main screens in sequence, and SideSteps holds
 * a screen kept out of that sequence. Index stamps the current UTC time into the session, then
 * renders either a new empty SyncProfile or a stored one looked up by Guid. It falls back to the
 * Error view with a SyncProfileErrorModel when the lookup fails.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Web.Mvc;
using log4net;
using synchronizer.Domain.Entity;
using synchronizer.Models;
using synchronizer.Security;
using synchronizer.Services;
using Unity;

namespace synchronizer.Controllers
{
    /// <summary>
    /// The private setters mean a step's values come only from its constructor.
    /// </summary>
    public class WizardStep
    {
        public string PartialName { get; private set; }

        public string Id { get; private set; }

        public string Buttons { get; private set; }

        public WizardStep(string partialName, string id, ProfileScreenButtons buttons)
        {
            PartialName = partialName;
            Id = id;
            // The enum is stored as its name, so ProfileScreenButtons.NextBackTest becomes the
            // string "NextBackTest".
            Buttons = buttons.ToString();
        }

        /// <summary>
        /// This is the session key under which Index stores the UTC time of the wizard's last step
        /// change.
        /// </summary>
        public const string LastStepChangeKey = "laststepchange";

        public static readonly WizardStep FirstScreen = new WizardStep("MainSteps/_FirstScreen", "first-screen", ProfileScreenButtons.None);
        public static readonly WizardStep GeneralSettings = new WizardStep("MainSteps/_GeneralSettings", "general-settings", ProfileScreenButtons.OnlyNext);
        public static readonly WizardStep JiraConnection = new WizardStep("MainSteps/_JiraConnection", "jira-connection-step", ProfileScreenButtons.NextBackTest);
        public static readonly WizardStep TfsConnection = new WizardStep("MainSteps/_TfsConnection", "tfs-connection-step", ProfileScreenButtons.NextBackTest);
        public static readonly WizardStep SynchronizationSettings = new WizardStep("MainSteps/_SynchronizationSettings", "synchronization-settings", ProfileScreenButtons.NextBack);
        public static readonly WizardStep CustomFields = new WizardStep("MainSteps/_CustomFields", "custom-fields", ProfileScreenButtons.NextBack);
        public static readonly WizardStep TypeMapping = new WizardStep("MainSteps/_TypeMapping", "type-mapping", ProfileScreenButtons.NextBack);
        public static readonly WizardStep StateMapping = new WizardStep("MainSteps/_StateMapping", "state-mapping", ProfileScreenButtons.NextBack);
        public static readonly WizardStep SubtaskMapping = new WizardStep("MainSteps/_SubtaskMapping", "subtask-mapping", ProfileScreenButtons.NextBack);
        public static readonly WizardStep FieldMapping = new WizardStep("MainSteps/_FieldMapping", "field-mapping", ProfileScreenButtons.NextBack);
        public static readonly WizardStep EndScreen = new WizardStep("MainSteps/_EndScreen", "end-screen", ProfileScreenButtons.None);

        /// <summary>
        /// Static field initializers run in textual order, so this array must stay below the step
        /// fields it lists. Moved above them, it would hold nulls. Its order runs from FirstScreen
        /// to EndScreen, and both ends use ProfileScreenButtons.None.
        /// </summary>
        public static WizardStep[] Steps =
        {
            FirstScreen,
            GeneralSettings,
            JiraConnection,
            TfsConnection,
            SynchronizationSettings,
            CustomFields,
            TypeMapping,
            StateMapping,
            SubtaskMapping,
            FieldMapping,
            EndScreen
        };
        
        /// <summary>
        /// ValuesMapping is the only side step, has a single save button, and is not part of Steps.
        /// </summary>
        public static readonly WizardStep ValuesMapping = new WizardStep("SideSteps/_ValuesMapping", "values-mapping", ProfileScreenButtons.OnlySave);

        public static WizardStep[] SideSteps =
        {
            ValuesMapping
        };

        /// <summary>
        /// Interpolating a step into a string gives its element id, for example "type-mapping" for
        /// TypeMapping.
        /// </summary>
        public override string ToString()
        {
            return Id;
        }
    }

    public class ProfileWizardController : Controller
    {
        [Dependency]
        public ISyncProfileService SyncProfileService { get; set; }

        [CustomAuthorize]
        public ActionResult Index(string id)
        {
            CustomAuthorize.SetViewBag(ViewBag, HttpContext);
            // The stamp is written before the id checks, so it is set for new profiles, existing
            // profiles and error outcomes alike.
            HttpContext.Session[WizardStep.LastStepChangeKey] = DateTime.UtcNow;

            if (id == null)
            {
                // A missing id means a new, unsaved profile.
                return View(new SyncProfile());
            }

            try
            {
                // new Guid throws FormatException on a malformed id, which is caught below. A
                // well-formed id with no stored profile gets a null back and leads to the "Profile
                // not found" error view.
                var profile = SyncProfileService.Get(new Guid(id));

                return profile != null ? View(profile) : View("Error", new SyncProfileErrorModel("Profile not found"));
            }
            catch (FormatException e)
            {
                return View("Error", new SyncProfileErrorModel(e.Message));
            }
        }
    }
}
