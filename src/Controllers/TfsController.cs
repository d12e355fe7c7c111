/*
 * Serves the HTML pages and JSON endpoints used to configure Jira–TFS synchronization profiles:
 * connection settings, field and value mappings, filters, Active Directory settings, and starting,
 * stopping and polling an initial synchronization. Most JSON actions funnel through MaybeRun,
 * which checks that the required form fields are non-empty, runs a delegate, turns any exception
 * into a message and always answers with a {success, data, message} object. OperateOnProfile
 * layers on top of it by loading the profile named by the "guid" form field, and OperateOnMapping
 * goes one step further by resolving "mappingid" within that profile. Services arrive through the
 * constructor, except the profile analytics service, which Unity sets as a property. Per-user
 * state lives in the session (wizard step timing) and TempData (the guid of a profile leaving
 * draft).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Web.Management;
using System.Web.Mvc;
using log4net;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;
using synchronizer.Helpers;
using synchronizer.Mapping;
using synchronizer.Models;
using Unity;
using synchronizer.Security;
using synchronizer.Services;
using synchronizer.Services.Analytics;

namespace synchronizer.Controllers
{
    /// <summary>
    /// Actions fall into groups: page views, initial synchronization control, connection tests and
    /// remote lookups, profile create/update/delete, field and value mappings, filters, and
    /// application settings; almost all JSON actions go through the private helpers at the end of
    /// the class.
    /// </summary>
    public class TfsController : Controller
    {
        private readonly ISyncProfileService _syncProfileService;
        private readonly ITfsService _tfsService;
        private readonly IJiraService _jiraService;
        private readonly ISynchronizationService _synchronizationService;
        private readonly IInitialSynchronizationService _initialSynchronizationService;
        private readonly IInitialSyncLogService _initialSyncLogService;
        private readonly ILicenseService _licenseService;
        /// <summary>
        /// Held as a concrete class rather than an interface; its only use here is clearing a
        /// profile's sprint cache in ClearJiraSprintsCache.
        /// </summary>
        private readonly JiraSprintsService _jiraSprintsService;
        private readonly IApplicationSettingsService _applicationSettingsService;
        /// <summary>
        /// Its only use is in StartInitialSynchronization, where it reports that a sync run has
        /// started and in which direction.
        /// </summary>
        private readonly InitialSynchronizationAnalyticsService _analyticsService;


        /// <summary>
        /// Unity sets this by property injection after construction, so it stays null if the
        /// controller is created outside the container; Index, AddNewDraftSyncProfile,
        /// SetSyncProfileEnabled and WizardStepChanged all call it without a null check.
        /// </summary>
        [Dependency]
        public IProfileConfigurationAnalyticsService ProfileConfigurationAnalyticsService { get; set; }

        /// <summary>
        /// TempData key under which SetSyncProfileEnabled stores the guid of a draft profile when
        /// it is enabled; TempData keeps it for the next request. The key is public so code outside
        /// this controller can read the value.
        /// </summary>
        public const string CreatedProfileGuidKey = "NEW_PROFILE_GUID";

        public TfsController(
            ITfsService tfsService, 
            IJiraService jiraService, 
            ISyncProfileService syncProfileService, 
            ISynchronizationService synchronizationService, 
            IInitialSynchronizationService initialSynchronizationService, 
            IInitialSyncLogService initialSyncLogService,
            ILicenseService licenseService,
            JiraSprintsService jiraSprintsService,
            IApplicationSettingsService applicationSettingsService,
            InitialSynchronizationAnalyticsService analyticsService
            )
        {
            _tfsService = tfsService;
            _jiraService = jiraService;
            _syncProfileService = syncProfileService;
            _synchronizationService = synchronizationService;
            _initialSynchronizationService = initialSynchronizationService;
            _initialSyncLogService = initialSyncLogService;
            _licenseService = licenseService;
            _jiraSprintsService = jiraSprintsService;
            _applicationSettingsService = applicationSettingsService;
            _analyticsService = analyticsService;
        }

        /// <summary>
        /// A single logger shared by all controller instances; MaybeRun logs every caught failure
        /// through it, and StartInitialSynchronization logs each start.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsController));

        /// <summary>
        /// Chooses one of three views from id: no id lists every profile, "new" opens an empty
        /// profile editor, and anything else is treated as a profile guid to edit.
        /// </summary>
        [CustomAuthorize]
        public ActionResult Index(string id)
        {
            // Fills the ViewBag with authorization data for the layout before any branch returns,
            // so all three views get it.
            CustomAuthorize.SetViewBag(ViewBag, HttpContext);
            ViewBag.JiraService = _jiraService;
            ViewBag.TfsService = _tfsService;

            // A null id means the profile list; each row carries the profile's error count, and
            // SynchronizationErrors is counted once per profile.
            if (id == null)
            {
                var profileList = _syncProfileService.GetAll()
                    .Select(profile => (new SyncProfileErrorModel(profile, profile.SynchronizationErrors.Count())))
                    .ToList();
                return View(profileList);
            }

            // The comparison is case-sensitive, so "New" falls through to Guid parsing and ends in
            // the FormatException branch below.
            if (id.Equals("new"))
            {
                ProfileConfigurationAnalyticsService.ManualProfileCreate();
                return View("SyncProfile");
            }

            try
            {
                // new Guid throws FormatException for a malformed id; the catch below shows that
                // message in the editor instead of failing the request.
                var profile = _syncProfileService.Get(new Guid(id));
                
                // A manual edit is recorded only when the URL carries no query parameters; opening
                // the same profile with any query string does not count.
                if (Request.QueryString.Count == 0)
                {
                    ProfileConfigurationAnalyticsService.ManualProfileEdit();
                }
                // An unknown guid still renders the editor, with a "Profile not found" error model
                // rather than an HTTP error.
                return View("SyncProfile",
                    profile == null
                        ? new SyncProfileErrorModel("Profile not found")
                        : new SyncProfileErrorModel(profile, profile.SynchronizationErrors.Count()));
            }
            catch (FormatException ex)
            {
                return View("SyncProfile", new SyncProfileErrorModel(ex.Message));
            }
        }

        /// <summary>
        /// Renders the initial synchronization page; a malformed or unknown guid gives an empty
        /// InitialSyncModel rather than an error page.
        /// </summary>
        [CustomAuthorize]
        public ActionResult InitialSync(string id)
        {
            CustomAuthorize.SetViewBag(ViewBag, HttpContext);

            InitialSyncModel initialSyncModel;
            try
            {
                var profile = _syncProfileService.Get(new Guid(id));
                initialSyncModel = profile == null
                    ? new InitialSyncModel()
                    : new InitialSyncModel(profile, _licenseService.GetLicense(profile));
            }
            catch (FormatException)
            {
                initialSyncModel = new InitialSyncModel();
            }

            return View(initialSyncModel);
        }

        /// <summary>
        /// Copies an existing profile under a new name. Unlike most JSON actions here, it does its
        /// own error handling: failures return HTTP 400 with only a message, and success returns
        /// the new guid plus the URL of its edit page.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult CloneSyncProfile()
        {
            try
            {
                // Both checks run before Guid.Parse, so the client gets these specific messages
                // instead of a parse error; a malformed guid still throws, and the catch below
                // reports it.
                if (Request.Form["guid"] == null)
                {
                    throw new Exception("Synchronization profile GUID cannot be null");
                }

                if (string.IsNullOrWhiteSpace(Request.Form["name"]))
                {
                    throw new Exception("Synchronization profile name cannot be null nor empty");
                }

                Guid guid = Guid.Parse(Request.Form["guid"]);
                string name = Request.Form["name"];

                SyncProfile profile = _syncProfileService.Get(guid);

                if (profile == null)
                {
                    throw new Exception("Cannot find synchronization profile with GUID: " + guid);
                }

                // Which profile parts are copied, and what the false argument controls, is up to
                // the service; the controller only supplies the source profile and the new name.
                var clonedProfile = _syncProfileService.CreateNewSyncProfileBasedOnExisting(profile, name, false);

                return Json(new
                {
                    success = true,
                    guid = clonedProfile.Guid,
                    url = Url.Action("Index", "Tfs", new { id = clonedProfile.Guid })
                });
            }
            catch (Exception ex)
            {
                // Without TrySkipIisCustomErrors, IIS may replace the 400 response body with its
                // own error page and the client would lose the JSON message.
                Response.TrySkipIisCustomErrors = true;
                Response.StatusCode = 400;

                return Json(new
                {
                    message = ex.Message
                });
            }
        }

        /// <summary>
        /// Returns the profile's Jira statuses as id/name pairs, queried through the static
        /// JiraService.GetStatuses with the profile's stored Jira credentials rather than through
        /// the injected service.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult GetJiraStatuses(string guid)
        {
            var profile = guid == null ? null : _syncProfileService.Get(new Guid(guid));

            if (profile != null)
            {
                // AllowGet is required because MVC refuses to return JSON to GET requests by
                // default.
                List<KeyValuePair<int, string>> statuses = JiraService.GetStatuses(profile.JiraUrl, profile.JiraUser, profile.JiraPassword);
                return Json(statuses, JsonRequestBehavior.AllowGet);
            }
            return Json(new
            {
                message = "Profile with GUID " + guid + " doesn't exist."
            }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Starts an initial synchronization from form fields. Steps run in order: parse and check
        /// the dates, parse the mode, load the profile, let the profile set up its initial-sync
        /// state, store the read-only Jira statuses, save, then log and report analytics. Any
        /// failure returns {message} with HTTP 200 and an empty object means success, so the client
        /// has to check for a message field.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult StartInitialSynchronization()
        {
            var guid = Request.Form["guid"];
            var startDate = Request.Form["startDate"];
            var endDate = Request.Form["endDate"];
            // The comma-separated status list, e.g. "Open,In Progress" becomes ["Open", "In
            // Progress"]; no trimming is done, so spaces after commas stay part of the names.
            var jiraProjectStatuses = Request.Form["statuses"].Split(',').ToList();

            // Only the exact lowercase string "true" enables a direction; "True", "1" or a missing
            // field all count as false.
            bool jiraToTfs = Request.Form["jiraToTfs"] == "true";
            bool tfsToJira = Request.Form["tfsToJira"] == "true";

            DateTime startDateTime;
            DateTime endDateTime;

            try
            {
                ParseStartAndEndTimes(startDate, endDate, out startDateTime, out endDateTime);
            }
            catch (Exception ex)
            {
                return Json(new
                {
                    message = ex.Message
                });
            }

            var modeString = Request.Form["mode"];
            // Unrecognised or differently cased mode strings quietly fall back to Default.
            InitialSynchronizationMode mode = ParseInitialSynchronizationMode(modeString);

            var profile = guid == null ? null : _syncProfileService.Get(new Guid(guid));

            if (profile != null)
            {
                try
                {
                    // The profile validates and sets up its initial-sync fields in memory; if that
                    // throws ArgumentException, the statuses are not stored and nothing is saved.
                    profile.InitializeInitialSyncProfile(jiraToTfs, tfsToJira, startDateTime, endDateTime, mode);
                }
                catch (ArgumentException ex)
                {
                    return Json(new
                    {
                        message = ex.Message
                    });
                }
                // The statuses are keyed by profile guid and stored before the profile is saved,
                // so they are in place by the time the saved profile shows the sync as started.
                _initialSynchronizationService.SetJiraReadOnlyStatuses(profile.Guid, jiraProjectStatuses);
                _syncProfileService.Save(profile);
                Log.Info("Initial Synchronization for profile '" + profile.Name + "' has started.");
                // The event carries the direction that InitializeInitialSyncProfile derived from
                // the jiraToTfs and tfsToJira flags.
                _analyticsService.SendSynchronizationStartedEvent(profile.InitialSyncDirection);
            }
            else
            {
                return Json(new
                {
                    message = "Profile with GUID " + guid + " doesn't exist."
                });
            }

            // An empty object tells the client that the sync started.
            return Json(new
            {
            });
        }

        /// <summary>
        /// Maps the mode form value by exact, case-sensitive match: "resync_update" and
        /// "resync_create" have their own modes, and every other string gives Default.
        /// </summary>
        private static InitialSynchronizationMode ParseInitialSynchronizationMode(string modeStr)
        {
            if (modeStr.Equals("resync_update"))
            {
                return InitialSynchronizationMode.ResyncUpdate;
            }

            if (modeStr.Equals("resync_create"))
            {
                return InitialSynchronizationMode.ResyncCreate;
            }

            return InitialSynchronizationMode.Default;
        }

        /// <summary>
        /// Parses both bounds and checks them against each other and the clock. ParseTime's message
        /// gets a prefix, so a bad start value reads "Start date has incorrect format, it should
        /// be: yyyy-MM-ddTHH:mmK". Start is parsed first, so when both are bad only the start error
        /// is reported.
        /// </summary>
        private static void ParseStartAndEndTimes(string startDate, string endDate, out DateTime startDateTime, out DateTime endDateTime)
        {
            try
            {
                startDateTime = ParseTime(startDate);
            }
            catch (Exception ex)
            {
                throw new Exception("Start date " + ex.Message);
            }

            try
            {
                endDateTime = ParseTime(endDate);
            }
            catch (Exception ex)
            {
                throw new Exception("End date " + ex.Message);
            }

            // CompareTo returning 0 means equal instants, so a range with the same start and end
            // is rejected as well as a reversed one.
            if (endDateTime.CompareTo(startDateTime) <= 0)
            {
                throw new Exception("Start date must preceed end date");
            }

            // Compared against local DateTime.Now because ParseTime has already converted both
            // values to local time; an end even one minute in the future is rejected.
            if (endDateTime.CompareTo(DateTime.Now) > 0)
            {
                throw new Exception("End date must not be set to future value");
            }
        }

        /// <summary>
        /// Parses one date with the shared initial-sync format and the invariant culture, then
        /// converts it to local time. Any parse failure is replaced by a fixed format message, so
        /// the original exception detail never reaches the client.
        /// </summary>
        private static DateTime ParseTime(string date)
        {
            DateTime dateTime;

            try
            {
                dateTime = DateTime.ParseExact(date, DateTimeUtils.InitialSyncDateFormat, CultureInfo.InvariantCulture).ToLocalTime();
            }
            catch (Exception)
            {
                throw new Exception("has incorrect format, it should be: yyyy-MM-ddTHH:mmK");
            }

            // Years below 1753 are rejected after the local-time conversion, e.g. a parsed year of
            // 1700 yields "is out of range.", which the caller prefixes with "Start date " or "End
            // date ".
            if (dateTime.Year < 1753 || dateTime.Year > 9999)
            {
                throw new Exception("is out of range.");
            }

            return dateTime;
        }

        /// <summary>
        /// Asks the initial synchronization service to stop the run for this profile, identified by
        /// its guid as a string; as with starting, an empty object means success and {message}
        /// means the profile was not found.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult StopInitialSynchronization()
        {
            var guid = Request.Form["guid"];
            var profile = guid == null ? null : _syncProfileService.Get(new Guid(guid));

            if (profile != null)
            {
                _initialSynchronizationService.StopInitialSync(profile.Guid.ToString());
            }
            else
            {
                return Json(new
                {
                    message = "Profile with GUID " + guid + " doesn't exist."
                });
            }

            return Json(new
            {
            });
        }

        
        /// <summary>
        /// Polling endpoint for the initial-sync page. The two direction flags are derived from the
        /// single InitialSyncDirection, so at most one of them is true at a time, while counters
        /// and times for both directions are always returned. Timestamps use the same format the
        /// start request was parsed with, and the log entries come from GetLogsAndClearLogList.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult CheckInitialSynchronization(string guid)
        {
            var profile = (guid == null ? null : _syncProfileService.Get(new Guid(guid)));
            if (profile == null)
            {
                return Json(new { message = "Profile with GUID " + guid + " doesn't exist." }, JsonRequestBehavior.AllowGet);
            }
            return Json(new
            {
                inprogress = profile.IsInitialSyncInProgress,
                jiraToTfsInProgress = profile.IsInitialSyncInProgress && profile.InitialSyncDirection == SynchronizationDirection.JiraToTfs,
                
                tfsToJiraInProgress = profile.IsInitialSyncInProgress && profile.InitialSyncDirection == SynchronizationDirection.TfsToJira,

                errorslimitreached = profile.InitialSyncErrorsLimitReached,

                status = profile.InitialSyncStatus,

                jiratotfsissuestotal = profile.InitialSyncIssuesTotal,
                jiratotfsissuesprocessed = profile.InitialSyncIssuesProcessed,
                jiratotfsissuessynchronized = profile.InitialSyncIssuesSynchronized,
                jiratotfsissueserrors = profile.InitialSyncIssuesErrors,
                jiraToTfsStartTime = profile.InitialSyncJiraToTfsStartTime.GetDateAsString(DateTimeUtils.InitialSyncDateFormat),
                jiraToTfsFinishTime = profile.InitialSyncJiraToTfsFinishTime.GetDateAsString(DateTimeUtils.InitialSyncDateFormat),

                tfstojiraissuestotal = profile.InitialSyncWorkItemsTotal,
                tfstojiraissuesprocessed = profile.InitialSyncWorkItemsProcessed,
                tfstojiraissuessynchronized = profile.InitialSyncWorkItemsSynchronized,
                tfstojiraissueserrors = profile.InitialSyncWorkItemsErrors,
                tfstojiraStartTime = profile.InitialSyncTfsToJiraStartTime.GetDateAsString(DateTimeUtils.InitialSyncDateFormat),
                tfstojiraFinishTime = profile.InitialSyncTfsToJiraFinishTime.GetDateAsString(DateTimeUtils.InitialSyncDateFormat),

                log = _initialSyncLogService.GetLogsAndClearLogList(profile)

            }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Tests a Jira connection using the credentials from the form. Only url is required; a
        /// missing password is sent as an empty string, and a trailing slash is stripped from the
        /// URL first. On success data is null, so the client relies on the success flag.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult TestJira()
        {
            var user = Request.Form["user"];
            var pwd = Request.Form["password"];
            var url = Request.Form["url"].TrimEndingSlash();

            return MaybeRun(new[] { "url" }, () =>
            {
                _jiraService.TestConnection(url, user, pwd ?? "");
                return null;
            });
        }

        /// <summary>
        /// Tests a TFS connection. Both url and user must be non-empty, while domain and password
        /// may be absent and are passed as empty strings; hostedtfs counts as true only for the
        /// exact string "true".
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult TestTfs()
        {
            var hostedTfs = Request.Form["hostedtfs"] == "true";
            var user = Request.Form["user"];
            var domain = Request.Form["domain"];
            var pwd = Request.Form["password"];
            var url = Request.Form["url"];
            return MaybeRun(new[] { "url", "user" }, () =>
            {
                _tfsService.TestConnection(hostedTfs, url, user, domain ?? "", pwd ?? "");
                return null;
            });
        }

        /// <summary>
        /// Lists Jira projects as key/name pairs taken from the "key" and "name" properties of each
        /// JSON project object returned by the service.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult GetJiraProjects()
        {
            var user = Request.Form["user"];
            var pwd = Request.Form["password"];
            var url = Request.Form["url"].TrimEndingSlash();
            return MaybeRun(new[] { "url" }, () =>
            {
                var projects = new List<KeyValuePair<string, string>>();
                var data = _jiraService.GetProjects(url, user, pwd);
                projects.AddRange(data.Select(p =>
                    new KeyValuePair<string, string>(p["key"].Value<string>(), p["name"].Value<string>())));

                return new
                {
                    projects = projects
                };
            });
        }

        /// <summary>
        /// Not wrapped in MaybeRun, so a missing or malformed guid, or a service failure, is not
        /// turned into a JSON message. The server info is sent as a serialized JSON string in data,
        /// which the client has to parse a second time.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult GetJiraServerInfo()
        {
            SyncProfile profile = _syncProfileService.Get(Guid.Parse(Request.Form["guid"]));
            JToken result = _jiraService.GetServerInfo(profile);
            return Json(new
            {
                success = true,
                data = result.ToString()
            }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Lists only Jira fields whose key matches the "customfield_" prefix for the chosen
        /// project; url and project are required.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult GetJiraCustomFields()
        {
            var user = Request.Form["user"];
            var pwd = Request.Form["password"];
            var proj = Request.Form["project"];
            var url = Request.Form["url"].TrimEndingSlash();
            return MaybeRun(new[] { "url", "project" }, () => new
            {
                customfields = _jiraService.GetFieldsWithKeyLike("customfield_", url, proj, user, pwd)
            });
        }

        /// <summary>
        /// Creates and stores a draft profile with a fresh guid, a 60 sync interval and the wizard
        /// step from the form (0 when absent). A non-numeric step makes Int32.Parse throw; the
        /// catch returns success=false before anything is stored or reported to analytics.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult AddNewDraftSyncProfile()
        {
            var guid = Guid.NewGuid();
            try
            {
                var profile = new SyncProfile(guid)
                {
                    State = SyncProfileState.Draft,
                    ProfileWizardStep = Request.Form["profilewizardstep"] != null
                                    ? Int32.Parse(Request.Form["profilewizardstep"])
                                    : 0,
                    SyncInterval = 60,
                    Name = Request.Form["name"]
                };

                _syncProfileService.Add(profile);
                ProfileConfigurationAnalyticsService.WizardStarted();
                return Json(new
                {
                    success = true,
                    guid
                }, JsonRequestBehavior.AllowGet);

            }
            catch (Exception e)
            {
                return Json(new
                {
                    success = false,
                    message = e.Message
                }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Returns just the guid and name of every stored profile, e.g. for pickers; an empty store
        /// yields an empty JSON array.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult GetAllProfiles()
        {
            var allProfiles = _syncProfileService.GetAll();
            return Json(
                allProfiles.Select(profile => new
                {
                    guid = profile.Guid,
                    name = profile.Name
                }),
                JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Creates a complete profile from the form in one request. Checks come first (Verify, then
        /// a live TFS connection test), so a profile that fails either is never added; once added,
        /// default field mappings are attached. Every failure, including a parse error in
        /// SetProfileFields, comes back as success=false with the exception message.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult AddNewSyncProfile()
        {
            var guid = Guid.NewGuid();
            try
            {
                var profile = new SyncProfile(guid);

                SetProfileFields(profile, Request);

                var enabled = Request.Form["enabled"];
                // Only the exact string "true" enables the profile; any other value or a missing
                // field stores it as Disabled.
                if (enabled != null && enabled.Equals("true"))
                {
                    profile.State = SyncProfileState.Enabled;
                }
                else
                {
                    profile.State = SyncProfileState.Disabled;
                }
                

                // we don't configure sync direction in the form currently
                // we always set bidirectional synchronization
                profile.Verify();
                // Both values are the bitwise OR of the two direction flags, i.e. both directions
                // at once; they override any syncdirection or attachmentmappingmode sent in the
                // form and read by SetProfileFields.
                profile.SyncDirection = (int) SynchronizationDirection.TfsToJira | (int) SynchronizationDirection.JiraToTfs;
                profile.AttachmentMappingMode = (int) SynchronizationDirection.TfsToJira | (int) SynchronizationDirection.JiraToTfs;
                _tfsService.TestConnection(profile.HostedTfs, profile.TfsUrl, profile.TfsUser, profile.TfsDomain ?? "",
                    profile.TfsPassword ?? "");

                // AddDefaultMappings runs only after the profile has been added; if it fails, the
                // profile stays stored but the client is told the request failed.
                _syncProfileService.Add(profile);
                _syncProfileService.AddDefaultMappings(profile);

                return Json(new
                {
                    success = true,
                    guid
                }, JsonRequestBehavior.AllowGet);

            }
            catch (Exception e)
            {
                return Json(new
                {
                    success = false,
                    message = e.Message
                }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Copies the editor form into the profile. String fields are assigned unconditionally, so
        /// a field missing from the form becomes null. The interval changes only when it parses as
        /// an integer, and the numeric direction and step fields keep their current value when
        /// absent but throw FormatException when present and non-numeric. Boolean flags are true
        /// only for the exact string "true".
        /// </summary>
        private void SetProfileFields(SyncProfile profile, HttpRequestBase request)
        {
            profile.Name = request.Form["name"];

            int interval;
            // The interval is read through the request indexer, which also searches the query
            // string, cookies and server variables, unlike the other fields here, which come from
            // Form only.
            if (Int32.TryParse(request["interval"], out interval))
            {
                profile.SyncInterval = interval;
            }

            profile.JiraPassword = request.Form["jirapassword"];
            profile.JiraProject = request.Form["jiraproject"];
            profile.JiraTfsCustomFieldId = request.Form["jiratfscfid"];
            profile.JiraUrl = request.Form["jiraurl"].TrimEndingSlash();
            profile.OnDemandJira = request.Form["jiraondemand"] != null && request.Form["jiraondemand"].Equals("true");
            profile.JiraUser = request.Form["jirauser"];
            profile.TfsUrl = request.Form["tfsurl"];
            profile.TfsUser = request.Form["tfsuser"];
            profile.TfsDomain = request.Form["tfsdomain"];
            profile.TfsPassword = request.Form["tfspassword"];
            profile.TfsCollection = request.Form["tfscollectionid"];
            profile.TfsJiraCustomFieldName = request.Form["tfsjiracfname"];
            profile.HostedTfs = request.Form["hostedtfs"] != null && request.Form["hostedtfs"].Equals("true");
            profile.UseTfsHistory = request.Form["usehistory"] != null && request.Form["usehistory"].Equals("true");
            profile.TfsJiraReporter = request.Form["tfsjirareporter"];

            profile.TfsProject = request.Form["tfsproject"];
            // The direction fields are integers; AddNewSyncProfile treats them as flag sets by
            // combining two SynchronizationDirection values.
            profile.SyncDirection = request.Form["syncdirection"] != null
                                    ? Int32.Parse(request.Form["syncdirection"])
                                    : profile.SyncDirection;

            profile.CommentSyncDirection = request.Form["commentsyncdirection"] != null
                                           ? Int32.Parse(request.Form["commentsyncdirection"])
                                           : profile.CommentSyncDirection;

            profile.SubtaskSyncDirection = request.Form["subtasksyncdirection"] != null
                                           ? Int32.Parse(request.Form["subtasksyncdirection"])
                                           : profile.SubtaskSyncDirection;

            profile.AttachmentMappingMode = request.Form["attachmentmappingmode"] != null
                                            ? Int32.Parse(request.Form["attachmentmappingmode"])
                                            : profile.AttachmentMappingMode;
            profile.ProfileWizardStep = request.Form["profilewizardstep"] != null
                                        ? Int32.Parse(request.Form["profilewizardstep"])
                                        : profile.ProfileWizardStep;
        }

        /// <summary>
        /// Reports how long the user spent on a wizard step. It does anything only when the session
        /// already holds a DateTime under LastStepChangeKey; otherwise it neither reports nor
        /// starts timing. Each call measures from the stored time and then stores the current time
        /// for the next step.
        /// </summary>
        private void WizardStepChanged(int stepIndex)
        {
            
            if (HttpContext.Session[WizardStep.LastStepChangeKey] is DateTime)
            {
                var startTime = (DateTime)HttpContext.Session[WizardStep.LastStepChangeKey];
                var currentTime = DateTime.UtcNow;
                var stepDuration = currentTime - startTime;
                HttpContext.Session[WizardStep.LastStepChangeKey] = DateTime.UtcNow;
                // The step name is taken from the step list, one-based: stepIndex 3 picks the
                // third entry. Index 0 or anything beyond the list gives null, which is reported
                // as "unknown".
                var stepName = WizardStep.Steps.Select(step => step.Id).ElementAtOrDefault(stepIndex - 1);
                ProfileConfigurationAnalyticsService.StepFinished(stepName ?? "unknown", stepDuration);
            }
        }

        /// <summary>
        /// Saves wizard progress: the profile is forced back to Draft and saved without Verify or a
        /// connection test, so incomplete settings can be stored. Step timing is reported only
        /// after the save succeeds.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult UpdateDraftSyncProfile()
        {
            return OperateOnProfile(null, profile =>
                                              {
                                                  profile.State = SyncProfileState.Draft;
                                                  SetProfileFields(profile, Request);
                                                  _syncProfileService.Save(profile);
                                                  if (Request.Form["profilewizardstep"] != null)
                                                  {
                                                      WizardStepChanged(Int32.Parse(Request.Form["profilewizardstep"]));
                                                  }
                                                  return null;
                                              });
        }

        /// <summary>
        /// Replaces the profile's mappings: every existing field mapping is removed before the
        /// defaults are added, so custom mappings are lost.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult SetDefaultMappings()
        {
            return OperateOnProfile(null, profile =>
                                              {
                                                  _syncProfileService.RemoveAllMappings(profile);
                                                  _syncProfileService.AddDefaultMappings(profile);
                                                  return null;
                                              });
        }


        /// <summary>
        /// Saves edits to an existing profile, keeping its current State. Verify and the live TFS
        /// connection test both run before Save, so settings that fail either are not persisted,
        /// and the client gets the error message.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult UpdateSyncProfile()
        {
            return OperateOnProfile(null, profile =>
            {
                SetProfileFields(profile, Request);

                profile.Verify();
                _tfsService.TestConnection(profile.HostedTfs, profile.TfsUrl, profile.TfsUser, profile.TfsDomain ?? "",
                    profile.TfsPassword ?? "");
                _syncProfileService.Save(profile);
                return null;
            });
        }

        /// <summary>
        /// Returns the profile's custom Active Directory settings, including the stored login and
        /// password, inside MaybeRun's data.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult GetActiveDirectoryConfiguration()
        {
            return OperateOnProfile(null, profile =>
            {
                return new
                {
                    enabled = profile.UseCustomAdUserProperty,
                    type = profile.CustomAdIdentityType,
                    host = profile.CustomAdHost,
                    user = profile.CustomAdLogin,
                    password = profile.CustomAdPassword
                };
            });
        }

        /// <summary>
        /// Stores the custom Active Directory settings. The enabled flag is true only for exact
        /// "true". The identity type is checked only when the feature is enabled: an unsupported
        /// type throws before Save, whereas a disabled profile stores the type unchecked.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult SetActiveDirectoryConfiguration()
        {
            return OperateOnProfile(null, profile =>
            {
                profile.UseCustomAdUserProperty = "true".Equals(Request.Form["enabled"]);
                if (profile.UseCustomAdUserProperty)
                {
                    // just parse type to check whether it is supported
                    TfsIdentityCaster.getIdentityType(Request.Form["type"]);
                }
                profile.CustomAdIdentityType = Request.Form["type"];
                profile.CustomAdHost = Request.Form["host"];
                profile.CustomAdLogin = Request.Form["user"];
                profile.CustomAdPassword = Request.Form["password"];

                _syncProfileService.Save(profile);

                return null;
            });
        }

        /// <summary>
        /// Tries the Active Directory settings from the form without saving them. A throwaway
        /// profile built from the stored one with a new guid gets the host and credentials from the
        /// form, and success means openDomain did not throw. The form's type is only checked
        /// through getIdentityType; it is not set on customProfile.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult TestActiveDirectoryConfiguration()
        {
            return OperateOnProfile(null, profile => {
                var customProfile = new SyncProfile(Guid.NewGuid(), profile)
                {
                    CustomAdHost = Request.Form["host"],
                    CustomAdLogin = Request.Form["user"],
                    CustomAdPassword = Request.Form["password"]
                };

                TfsIdentityCaster.getIdentityType(Request.Form["type"]);

                // The domain handle is opened only to prove the connection works and is disposed
                // at once when the using block ends.
                using (TfsIdentityCaster.openDomain(customProfile))
                {
                    Log.Debug("Connected to domain " + customProfile);
                    return null;
                }
            });
        }

        /// <summary>
        /// Enables or disables a profile (exact "true" enables). The Draft check runs before
        /// SetEnabled, so leaving the wizard is caught while the profile is still a draft: its guid
        /// goes into TempData for the next request and the wizard is reported as finished.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult SetSyncProfileEnabled()
        {
            return OperateOnProfile(null, profile =>
            {
                if (profile.State == SyncProfileState.Draft)
                {
                    TempData[CreatedProfileGuidKey] = profile.Guid;
                    ProfileConfigurationAnalyticsService.WizardFinished();
                }

                var enabled = Request.Form["enabled"];
                _syncProfileService.SetEnabled(profile, enabled != null && enabled.Equals("true"));

                return null;
            });
        }

        /// <summary>
        /// Deletes the profile named by the guid form field; an unknown guid gives "No such
        /// profile" through OperateOnProfile.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult DeleteSyncProfile()
        {
            return OperateOnProfile(null, profile =>
            {
                _syncProfileService.Delete(profile);

                return null;
            });
        }

        /// <summary>
        /// Lists the TFS project collections reachable with the form credentials; url and user are
        /// required, and a missing domain or password is sent as an empty string.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult GetTfsProjectCollections()
        {
            var hostedTfs = Request.Form["hostedtfs"] == "true";
            var user = Request.Form["user"];
            var pwd = Request.Form["password"];

            var domain = Request.Form["domain"];
            var url = Request.Form["url"];
            return MaybeRun(new[] {"url", "user"}, () => new
            {
                collections = _tfsService.GetTfsCollections(hostedTfs, url, user, domain ?? "", pwd ?? "")
            });
        }

        /// <summary>
        /// Same connection inputs as the collection lookup, plus the collection, which must be
        /// non-empty, to list its projects.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult GetTfsProjects()
        {
            var hostedTfs = Request.Form["hostedtfs"] == "true";
            var user = Request.Form["user"];
            var pwd = Request.Form["password"];

            var domain = Request.Form["domain"];
            var collection = Request.Form["collection"];
            var url = Request.Form["url"];
            return MaybeRun(new[] {"url", "collection", "user"}, () => new
            {
                projects =
                    _tfsService.GetTfsProjects(hostedTfs, url, user, domain ?? "", pwd ?? "", collection)
            });
        }

        /// <summary>
        /// Lists TFS field names for a project using credentials from the form, passing false as
        /// the last argument, whereas GetAllFields passes true when it works from a stored profile.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult GetTfsCustomFields()
        {
            var hostedTfs = Request.Form["hostedtfs"] == "true";
            var user = Request.Form["user"];
            var pwd = Request.Form["password"];

            var proj = Request.Form["project"];
            var collection = Request.Form["collection"];

            var domain = Request.Form["domain"];
            var url = Request.Form["url"];
            return MaybeRun(new[] { "url", "collection", "project", "user" }, () => new
            {
                customfields = _tfsService.GetFieldNames(hostedTfs, url, user, domain ?? "", pwd ?? "", collection, proj, false)
            });
        }

        /// <summary>
        /// Returns the TFS and Jira field lists used by the mapping editor, each sorted by display
        /// name, together with the profile's direction settings and subtask link type.
        /// "without-system-fields" is read from either query string or form, and only the exact
        /// value "true" hides the type and state fields on both sides.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult GetAllFields()
        {
            const string key = "without-system-fields";
            var withoutSystemFields = Request.Params[key];
            var withSystemFields = !"true".Equals(withoutSystemFields);
            return OperateOnProfile(null, profile =>
            {
                // required here due to the backward compatibility reasons
                _syncProfileService.AddDefaultSubtasksMappingIfAbsent(profile);

                // With system fields hidden, the profile's own work item type field and
                // System.State are dropped from the TFS list; e.g. [System.State, System.Title]
                // becomes [System.Title].
                var tfsFields = _tfsService.GetFieldNames(profile, true)
                    .Where(
                        tfsfield =>
                        withSystemFields ||
                        !(tfsfield.Key.Equals(profile.TfsWorkItemTypeField) || tfsfield.Key.Equals("System.State"))).OrderBy(tfsfield => tfsfield.Value)
                        .ToList();
                // The Jira "attachment" field is always excluded; issuetype, the subtask issue
                // type key and the status key are removed only when system fields are hidden.
                var jiraFields = _jiraService.GetFieldsWithKeyLike(profile)
                    .Where(
                        jirafield =>
                        !jirafield.Key.Equals("attachment") &&
                        (withSystemFields || !(jirafield.Key.Equals("issuetype") || 
                        jirafield.Key.Equals("###TFS4JIRA###.JIRA.subtask.issuetype") || 
                        jirafield.Key.Equals("###TFS4JIRA###.JIRA.Status"))))
                    .OrderBy(jirafield => jirafield.Value)
                    .ToList();
                return new
                {
                    tfsFields,
                    jiraFields,
                    syncDirection = profile.SyncDirection,
                    attachmentMappingMode = profile.AttachmentMappingMode,
                    commentSyncDirection = profile.CommentSyncDirection,
                    subtaskSyncDirection = profile.SubtaskSyncDirection,
                    subtaskLinkType = profile.TfsLinkTypeForSubtasks
                };
            });
        }

        [CustomAuthorizeForJson]
        public JsonResult GetLinkTypes()
        {
            // Lists the TFS link types usable for subtasks, each with its reference name plus the
            // names of its forward and reverse ends for display.
            return OperateOnProfile(null, profile =>
            {
                var linkTypes = _tfsService.GetLinkTypesForSubtasks(profile);

                var list = new List<object>();
                foreach (var linkType in linkTypes)
                {
                    list.Add(new
                    {
                        value = linkType.ReferenceName,
                        directName = linkType.ForwardEnd.Name,
                        reverseName = linkType.ReverseEnd.Name
                    });
                }

                return new
                {
                    linkTypes = list
                };
            });
        }

        /// <summary>
        /// Sets the profile's sync direction from an integer form value. A non-numeric value makes
        /// Int32.Parse throw, which MaybeRun reports before anything is saved; the stored value is
        /// sent back so the client can confirm it.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult SetSyncDirection()
        {
            return OperateOnProfile(new[] { "syncdirection" }, profile =>
            {
                var syncDirection = Request.Form["syncdirection"];
                
                profile.SyncDirection = Int32.Parse(syncDirection);
                _syncProfileService.Save(profile);
               
                return new
                {
                    syncDirection = profile.SyncDirection
                };
            });
        }

        /// <summary>
        /// Same pattern as SetSyncDirection, applied to the comment sync direction.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult SetCommentSyncDirection()
        {
            return OperateOnProfile(new[] {"commentsyncdirection"}, profile =>
            {
                var commentSyncDirection = Request.Form["commentsyncdirection"];

                profile.CommentSyncDirection = Int32.Parse(commentSyncDirection);
                _syncProfileService.Save(profile);
                return new
                {
                    commentSyncDirection = profile.CommentSyncDirection
                };
            });
        }

        /// <summary>
        /// Same pattern as SetSyncDirection, applied to the subtask sync direction.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult SetSubtaskSyncDirection()
        {
            return OperateOnProfile(new[] { "subtasksyncdirection" }, profile =>
            {
                var subtaskSyncDirection = Request.Form["subtasksyncdirection"];

                profile.SubtaskSyncDirection = Int32.Parse(subtaskSyncDirection);
                _syncProfileService.Save(profile);
                return new
                {
                    subtaskSyncDirection = profile.SubtaskSyncDirection
                };
            });
        }

        /// <summary>
        /// Stores the subtask link type reference name as given; it is not checked against the list
        /// GetLinkTypes returns.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult SetSubtaskLinkType()
        {
            return OperateOnProfile(new[] { "subtasklinktype" }, profile =>
            {
                var linkType = Request.Form["subtasklinktype"];

                profile.TfsLinkTypeForSubtasks = linkType;
                _syncProfileService.Save(profile);
                return new
                {
                    subtaskLinkType = profile.TfsLinkTypeForSubtasks
                };
            });
        }

        /// <summary>
        /// Same pattern as SetSyncDirection, applied to the attachment mapping mode.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult SetAttachmentMappingMode()
        {
            return OperateOnProfile(new [] {"attachmentmappingmode"}, profile =>
            {
                var attachmentMappingMode = Request.Form["attachmentmappingmode"];

                profile.AttachmentMappingMode = Int32.Parse(attachmentMappingMode);
                _syncProfileService.Save(profile);
                return new
                {
                    attachmentMappingMode = profile.AttachmentMappingMode
                };
            });
        }

        /// <summary>
        /// Adds a mapping from a Jira field to a TFS field and answers with the whole mapping list,
        /// reloaded from storage, plus the new mapping's id so the client can select it.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult MapFields()
        {
            return OperateOnProfile(new[] {"jira", "tfs"}, profile =>
            {
                var jira = Request.Form["jira"];
                var tfs = Request.Form["tfs"];
                var mapping = _syncProfileService.AddMapping(profile, jira, tfs);

                return new
                {
                    fieldMappings = ListFieldMappings(profile),
                    fieldMappingId = mapping.FieldMappingId
                };
            });
        }

        [CustomAuthorizeForJson]
        public JsonResult GetMappedFields()
        {
            // An empty array requires only the guid, which is the same as passing null.
            return OperateOnProfile(new string[] {}, profile => new
                                                                    {
                                                                        fieldMappings = ListFieldMappings(profile)
                                                                    });
        }

        /// <summary>
        /// Sets a mapping's default value. ValidateInput(false) lets the value contain markup
        /// characters. Only "jira" targets the Jira default; any other "what" value, including a
        /// typo, sets the TFS default.
        /// </summary>
        [CustomAuthorizeForJson]
        [ValidateInput(false)]
        public JsonResult SetFieldDefault()
        {
            return OperateOnMapping(new[] { "what" }, (profile, mapping) =>
                                                          {
                                                              var what = Request.Form["what"];
                                                              var val = Request.Form["value"];
                                                              if ("jira".Equals(what))
                                                              {
                                                                  _syncProfileService.SetMappingJiraDefault(profile, mapping, val);
                                                              }
                                                              else
                                                              {
                                                                  _syncProfileService.SetMappingTfsDefault(profile, mapping, val);
                                                              }
                                                              return null;
                                                          });
        }

        [CustomAuthorizeForJson]
        public JsonResult UnmapFields()
        {
            return OperateOnProfile(new[] {"id"}, profile =>
                                                      {
                                                          var id = Request.Form["id"];
                                                          // RemoveMapping returns the updated profile, which
                                                          // replaces the local variable so the list built next
                                                          // comes from it.
                                                          profile = _syncProfileService.RemoveMapping(profile, int.Parse(id));
                                                          return new
                                                                     {
                                                                         fieldMappings = ListFieldMappings(profile)
                                                                     };
                                                      });
        }

        [CustomAuthorizeForJson]
        public JsonResult SetMappingMode()
        {
            return OperateOnMapping(new[] { "mode" }, (profile, mapping) =>
                                                          {
                                                              var mode = Request.Form["mode"];
                                                              // The mode is parsed as an integer; a non-numeric
                                                              // value throws and MaybeRun returns the parse
                                                              // message.
                                                              _syncProfileService.SetMappingMode(profile, mapping, int.Parse(mode));
                                                              return null;
                                                          });
        }

        [CustomAuthorizeForJson]
        public JsonResult SetMappingDirection()
        {
            return OperateOnMapping(new[] { "direction" }, (profile, mapping) =>
                                                               {
                                                                   var direction = Request.Form["direction"];
                                                                   // Parsed the same way as the mode above; a
                                                                   // non-numeric direction is reported as an error.
                                                                   _syncProfileService.SetMappingDirection(profile, mapping, int.Parse(direction));
                                                                   return null;
                                                               });
        }

        [CustomAuthorizeForJson]
        public JsonResult SetTfsListSeparator()
        {
            return OperateOnMapping(new[] { "useCustomSeparator" }, (profile, mapping) =>
            {
                var isChecked = Request.Form["useCustomSeparator"];
                bool useCustomSeparator;
                // Boolean.TryParse accepts "true" or "false" in any letter case; anything else
                // throws WebException, which MaybeRun reports as the message.
                if (!Boolean.TryParse(isChecked, out useCustomSeparator))
                {
                    throw new WebException("Invalid data passed as value of useCustomSeparator checkbox");
                }
                _syncProfileService.SetTfsListSeparator(profile, mapping, useCustomSeparator);
                return null;
            });
        }

        [CustomAuthorizeForJson]
        public JsonResult UpdateMappingFields()
        {
            // Repoints an existing mapping to a different Jira field and TFS field; both must be
            // non-empty.
            return OperateOnMapping(new[] { "jiraField", "tfsField" }, (profile, mapping) =>
                                                                          {
                                                                              var jira = Request.Form["jiraField"];
                                                                              var tfs = Request.Form["tfsField"];
                                                                              _syncProfileService.UpdateMappingFields(profile, mapping, jira, tfs);
                                                                              return null;
                                                                          });
        }

        [CustomAuthorizeForJson]
        [ValidateInput(false)]
        public JsonResult GetMappedValues()
        {
            // Lists a mapping's value mappings; ValidateInput(false) keeps MVC's request
            // validation from rejecting markup characters elsewhere in the request.
            return OperateOnMapping(null, (profile, mapping) => new
                                                                    {
                                                                        valueMappings = ListMappedValues(mapping)
                                                                    });
        }

        [CustomAuthorizeForJson]
        public JsonResult GetTypeMapping()
        {
            return OperateOnProfile(null, profile =>
            {
                // The issue type mapping is found through the mapping's own IsIssueTypeMapping
                // flag; if none exists, reading it creates and stores the default issuetype →
                // System.WorkItemType mapping.
                var mapping = profile.FieldMappings.FirstOrDefault(x => x.IsIssueTypeMapping);
                if (mapping == null)
                {
                    // issuetype to "Work item type" by default
                    mapping = _syncProfileService.AddMapping(profile, "issuetype", "System.WorkItemType");
                }
                
                return GetMappingDetails(profile, mapping);
            });
        }

        [CustomAuthorizeForJson]
        public JsonResult GetStateMapping()
        {
            return OperateOnProfile(null, profile =>
            {
                // The Jira status is identified by the "###TFS4JIRA###.JIRA.Status" pseudo-field
                // key; as with the type mapping, a missing one is created and stored as a side
                // effect of reading.
                var mapping = profile.FieldMappings.FirstOrDefault(x => string.Equals(x.JiraField, "###TFS4JIRA###.JIRA.Status"));
                if (mapping == null)
                {
                    // JIRA state to "State" by default
                    mapping = _syncProfileService.AddMapping(profile, "###TFS4JIRA###.JIRA.Status", "System.State");
                }

                return GetMappingDetails(profile, mapping);
            });
        }

        [CustomAuthorizeForJson]
        public JsonResult GetSubtaskMapping()
        {
            return OperateOnProfile(null, profile =>
            {
                // required here due to the backward compatibility reasons
                _syncProfileService.AddDefaultSubtasksMappingIfAbsent(profile);

                // The mapping is looked up on a freshly loaded profile rather than on the one
                // passed in, while GetMappingDetails still receives the original profile. If no
                // subtask mapping is found, mapping is null and GetMappingDetails throws, which
                // MaybeRun reports as an error.
                var refreshedProfile = _syncProfileService.Get(profile.Guid);

                var mapping =
                    refreshedProfile.FieldMappings.FirstOrDefault(
                        x => string.Equals(x.JiraField, "###TFS4JIRA###.JIRA.subtask.issuetype"));

                return GetMappingDetails(profile, mapping);
            });
        }

        [CustomAuthorizeForJson]
        public JsonResult GetMapping()
        {
            // Passes GetMappingDetails as the delegate, so the profile and mapping resolved by
            // OperateOnMapping go straight into it.
            return OperateOnMapping(null, GetMappingDetails);
        }

        /// <summary>
        /// Gathers everything the mapping editor shows for one mapping: its value mappings, TFS and
        /// Jira field metadata, defaults, direction, mode and type flags.
        /// </summary>
        private object GetMappingDetails(SyncProfile profile, FieldMapping mapping)
        {
            var jiraMeta = _jiraService.GetFieldMetadata(profile, mapping);

            // hasClosedValueSet is true whenever Jira reports a list of allowed values;
            // useCustomSeparator is true only when the separator is exactly ";"; isTextMapping
            // covers both plain text and HTML mappings.
            return new
                       {
                            mappedValues = ListMappedValues(mapping),
                            tfsMeta = _tfsService.GetFieldMetadata(profile, mapping),
                            jiraMeta = _jiraService.GetFieldMetadata(profile, mapping),
                            mappingId = mapping.FieldMappingId,
                            defaultJiraValue = mapping.JiraDefaultValue,
                            defaultTfsValue = mapping.TfsDefaultValue,
                            direction = mapping.MappingDirection,
                            mode = mapping.MappingMode,
                            hasClosedValueSet = jiraMeta.AllowedValues != null,
                            supportsTfsMappingMode = mapping.IsMappableToTfs(),
                            supportsJiraMappingMode = mapping.IsMappableToJira(jiraMeta),
                            isTreePath = mapping.IsTreePathMapping,
                            jiraType = mapping.JiraType,
                            tfsType = mapping.TfsType,
                            tfsListSeparator = mapping.TfsListSeparator,
                            useCustomSeparator = mapping.TfsListSeparator == ";",
                            isJiraArrayType = jiraMeta.IsArrayType,
                            isTextMapping = mapping.IsTextMapping || mapping.IsHtmlMapping,
                       };
        }

        [CustomAuthorizeForJson]
        [ValidateInput(false)] // required to allow < > in the mapped values
        public JsonResult MapValues()
        {
            // Adds a Jira-to-TFS value pair to the mapping; allowDuplicates is true only for the
            // exact string "true", and the service decides what a duplicate is.
            return OperateOnMapping(new[] { "jira", "tfs" }, (profile, mapping) =>
            {
                var jira = Request.Form["jira"];
                var tfs = Request.Form["tfs"];
                var allowDuplicates = Request.Form["allowDuplicates"] == "true";
                var valueMapping = _syncProfileService.AddValueMappingToMapping(profile, mapping, jira, tfs, allowDuplicates);

                return new
                             {
                                 valueMappings = ListMappedValues(mapping),
                                 valueMappingId = valueMapping.ValueMappingId
                             };
            });
        }

        [CustomAuthorizeForJson]
        public JsonResult UnmapValues()
        {
            return OperateOnMapping(new[] {"id"}, (profile, mapping) =>
                                                      {
                                                          var id = Request.Form["id"];
                                                          // Removes several value mappings at once from a
                                                          // comma-separated id list, e.g. "4,7" becomes [4,
                                                          // 7]; a single non-integer part makes int.Parse
                                                          // throw and nothing is removed.
                                                          int[] ids = id.Split(',').Select(int.Parse).ToArray();
                                                          return new
                                                                     {
                                                                         valueMappings =
                                                                             ListMappedValues(_syncProfileService.
                                                                                RemoveValueMappingFromMapping(profile, mapping, ids))
                                                                     };
                                                      });
        }

        [CustomAuthorizeForJson]
        public JsonResult SetDefaultValueMapping()
        {
            return OperateOnMapping(new[] {"id"}, (profile, mapping) =>
                                                      {
                                                          // Marks the value mapping with this id as the
                                                          // default, then lists the mapping returned by the
                                                          // service.
                                                          var id = Int32.Parse(Request.Form["id"]);
                                                          return new
                                                                     {
                                                                         valueMappings =
                                                                             ListMappedValues(_syncProfileService.
                                                                                                  SetDefaultValueMapping(profile,
                                                                                                                         mapping,
                                                                                                                         id))
                                                                     };
                                                      });
        }
                    
        [CustomAuthorizeForJson]
        public JsonResult GetAvailableFieldValues()
        {
            // Returns the raw Jira and TFS field metadata for the mapping, which the client uses
            // to offer available values.
            return OperateOnMapping(null, (profile, mapping) =>
            {
                TfsFieldMeta tfsFieldMeta = _tfsService.GetFieldMetadata(profile, mapping);
                return new
                {
                    jira = _jiraService.GetFieldMetadata(profile, mapping),
                    tfs = tfsFieldMeta
                };
            });
        }

        [CustomAuthorizeForJson]
        public JsonResult GetProfileDetails()
        {
            // Checks that every remote object the profile refers to still exists and returns their
            // details. All lookups run first and the null checks follow, so the first failed
            // check, in the order below, is the one reported.
            return OperateOnProfile(null, syncProfile =>
            {
                var projectCollection
                    = _tfsService.GetProjectCollection(syncProfile, syncProfile.TfsCollection);

                var tfsProject
                    = _tfsService.GetTfsProject(syncProfile, syncProfile.TfsCollection, syncProfile.TfsProject);

                var tfsCustomField
                    = _tfsService.GetCustomField(syncProfile, syncProfile.TfsCollection, syncProfile.TfsProject,
                                                 syncProfile.TfsJiraCustomFieldName);

                // The flags are sent as the strings "true"/"false" rather than JSON booleans.
                var hostedTfs = syncProfile.HostedTfs ? "true" : "false";
                var useTfsLogs = syncProfile.UseTfsHistory ? "true" : "false";
                KeyValuePair<string, string>? tfsCustomFieldReporter = null;

                var jiraProject = _jiraService.GetProject(syncProfile, syncProfile.JiraProject);
                var jiraCustomField = _jiraService.GetCustomField(syncProfile, syncProfile.JiraTfsCustomFieldId);

                MaybeThrowNull(projectCollection, "No such TFS project collection: " + syncProfile.TfsCollection);
                MaybeThrowNull(tfsProject, "No such TFS project: " + syncProfile.TfsProject);
                // The TFS custom field must exist only when TFS history is not used; with history
                // on, a missing field is allowed and is sent as null.
                if (!syncProfile.UseTfsHistory)
                {
                    MaybeThrowNull(tfsCustomField, "No such TFS custom field: " + syncProfile.TfsJiraCustomFieldName);
                }

                MaybeThrowNull(jiraProject, "No such JIRA project: " + syncProfile.JiraProject);
                MaybeThrowNull(jiraCustomField, "No such JIRA custom field: " + syncProfile.JiraTfsCustomFieldId);
                // The reporter field is optional: it is looked up and required only when the
                // profile names one, and otherwise tfsCustomFieldReporter is sent as null.
                if (syncProfile.TfsJiraReporter != null)
                {
                    tfsCustomFieldReporter = _tfsService.GetCustomField(syncProfile, syncProfile.TfsCollection, 
                        syncProfile.TfsProject, syncProfile.TfsJiraReporter);

                    MaybeThrowNull(tfsCustomFieldReporter, @"No such TFS custom field: " + syncProfile.TfsJiraReporter);
                }

                return new
                           {
                               details = new
                                             {
                                                 tfsCollection = projectCollection,
                                                 tfsProject,
                                                 tfsHosted = hostedTfs,
                                                 tfsUseLogs = useTfsLogs,
                                                 tfsCustomField,
                                                 tfsCustomFieldReporter,
                                                 jiraProject,
                                                 jiraCustomField
                                             }
                           };
            });
        }

        /// <summary>
        /// Adds a synchronization filter built from the form. Enum.Parse is case-sensitive, so a
        /// wrong type or operator name throws and MaybeRun reports it. The lambda returns a
        /// JsonResult, which MaybeRun then places in the data member of its own response.
        /// </summary>
        [CustomAuthorizeForJson]
        [ValidateInput(false)]
        public JsonResult AddSynchronizationFilter()
        {
            return OperateOnProfile(null, profile =>
            {
                var filterType = (FilterType) Enum.Parse(typeof(FilterType), Request.Form["filterType"]);
                var filterOperator = (FilterOperator) Enum.Parse(typeof(FilterOperator), Request.Form["filterOperator"]);

                SynchronizationFilter synchronizationFilter = new SynchronizationFilter()
                                                     {
                                                         Type = filterType,
                                                         FieldId = Request.Form["fieldId"],
                                                         FieldName = Request.Form["fieldName"],
                                                         FieldValue = Request.Form["fieldValue"],
                                                         Operator = filterOperator
                                                     };

                _syncProfileService.AddSynchronizationFilter(profile, synchronizationFilter);

                return Json(new
                {
                    success = true,
                    guid = profile.Guid
                }, JsonRequestBehavior.AllowGet);
            });
        }

        [CustomAuthorizeForJson]
        [ValidateInput(false)]
        public JsonResult UpdateSynchronizationFilter()
        {
            return OperateOnProfile(null, profile =>
            {
                // Same parsing as AddSynchronizationFilter; filterId must also be present and
                // numeric, or Int32.Parse throws before the update.
                var filterType = (FilterType)Enum.Parse(typeof(FilterType), Request.Form["filterType"]);
                var filterOperator = (FilterOperator)Enum.Parse(typeof(FilterOperator), Request.Form["filterOperator"]);

                SynchronizationFilter synchronizationFilter = new SynchronizationFilter()
                {
                    FilterId = Int32.Parse(Request.Form["filterId"]),
                    Type = filterType,
                    FieldId = Request.Form["fieldId"],
                    FieldName = Request.Form["fieldName"],
                    FieldValue = Request.Form["fieldValue"],
                    Operator = filterOperator
                };

                _syncProfileService.UpdateSynchronizationFilter(profile, synchronizationFilter);

                return Json(new
                {
                    success = true,
                    guid = profile.Guid
                }, JsonRequestBehavior.AllowGet);
            });
        }

        [CustomAuthorizeForJson]
        [ValidateInput(false)]
        public JsonResult UpdateFilterMatching()
        {
            return OperateOnProfile(null, profile =>
            {
                // Sets how filters of one type are combined for the profile; both the type and the
                // matching value must be exact enum names.
                var filterType = (FilterType)Enum.Parse(typeof(FilterType), Request.Form["filterType"]);
                var filterMatching = (FilterMatching) Enum.Parse(typeof (FilterMatching), Request.Form["filterMatching"]);

                _syncProfileService.UpdateSynchronizationFilterMatching(profile, filterMatching, filterType);

                return Json(new
                {
                    success = true,
                    guid = profile.Guid
                }, JsonRequestBehavior.AllowGet);
            });
        }

        [CustomAuthorizeForJson]
        public JsonResult GetSynchronizationFilters()
        {
            // Lists each filter with its operator's enum name and display form, plus the Jira and
            // TFS matching settings as enum names.
            return OperateOnProfile(null, profile =>
            {
                List<object> filters = new List<object>();
                foreach (var filter in profile.SynchronizationFilters)
                {
                    filters.Add(new
                                    {
                                        id = filter.FilterId,
                                        fieldId = filter.FieldId,
                                        fieldName = filter.FieldName,
                                        fieldValue = filter.FieldValue,
                                        operatorname = filter.Operator.ToString(),
                                        operatorView = filter.Operator.GetView(),
                                        type = filter.Type.ToString()
                                    });
                }

                return Json(new
                           {
                               filters = filters, 
                               jiraFilterMatching = profile.JiraFilterMatching.ToString(), 
                               tfsFilterMatching = profile.TfsFilterMatching.ToString()
                           }, JsonRequestBehavior.AllowGet);
            });
        }
         
        [CustomAuthorizeForJson]
        public JsonResult RemoveSynchronizationFilter()
        {
            // filterId is required; a non-numeric value throws in Int32.Parse and is reported as
            // the message.
            return OperateOnProfile(new [] {"filterId"}, profile =>
            {
                _syncProfileService.RemoveSynchronizationFilter(profile, Int32.Parse(Request.Form["filterId"]));
                return Json(new
                           {
                               success = true,
                               guid = profile.Guid
                           }, JsonRequestBehavior.AllowGet);
            });
        }

        [CustomAuthorizeForJson]
        public JsonResult ClearJiraSprintsCache()
        {
            return OperateOnProfile(null, profile =>
                {
                    // Clears only this profile's cached Jira sprint data; returns a JsonResult
                    // nested in MaybeRun's data, like the filter actions.
                    _jiraSprintsService.InvalidateCache(profile);
                    return Json(new
                    {
                        success = true,
                        guid = profile.Guid
                    },JsonRequestBehavior.AllowGet);
                });
        }


        [CustomAuthorizeForJson]
        public JsonResult GetApplicationSettings()
        {
            // Reads the analytics setting directly, outside MaybeRun, so this response has no
            // success or message fields.
            return Json(new
                        {
                            analyticsOn = _applicationSettingsService.IsAnalyticsOn
                        }, JsonRequestBehavior.AllowGet);
        }

        [CustomAuthorizeForJson]
        public JsonResult SetApplicationSettings()
        {
            return MaybeRun(new [] { "isAnalyticsOn" }, () =>
                                                        {
                                                            // Boolean.Parse accepts "true"/"false" in any letter
                                                            // case; other text throws and MaybeRun reports it.
                                                            // The value is read back from the service after
                                                            // being set.
                                                            bool isOn = Boolean.Parse(Request.Form["isAnalyticsOn"]);
                                                            _applicationSettingsService.IsAnalyticsOn = isOn;
                                                            return new
                                                                       {
                                                                           analyticsOn = _applicationSettingsService.IsAnalyticsOn
                                                                       };
                                                        });
        }

        /// <summary>
        /// Builds the client's mapping list from a freshly loaded profile, so changes made through
        /// the service in the same request appear, sorted by Jira field. Null defaults are sent as
        /// "". enumerated is true for a value-map mapping that has no value pairs yet, e.g. mode
        /// MAPPING_MODE_VALUEMAP with 0 ValueMappings.
        /// </summary>
        private List<object> ListFieldMappings(SyncProfile profile)
        {
            var profileRefreshed = _syncProfileService.Get(profile.Guid);
            var mapping = new List<object>();
            foreach (var dbField in profileRefreshed.FieldMappings.OrderBy(fm => fm.JiraField))
            {
                mapping.Add(new
                {
                    defaultJiraValue = dbField.JiraDefaultValue ?? "",
                    defaultTfsValue = dbField.TfsDefaultValue ?? "",
                    jiraField = dbField.JiraField,
                    jira = dbField.JiraType,
                    customJiraField = dbField.JiraCustomFieldName,
                    tfsField = dbField.TfsField,
                    guid = dbField.FieldMappingId,
                    direction = dbField.MappingDirection,
                    enumerated = dbField.MappingMode == FieldMapping.MAPPING_MODE_VALUEMAP && dbField.ValueMappings.Count == 0,
                });
            }
            return mapping;
        }

        /// <summary>
        /// Lists the mapping's value pairs sorted by Jira value, reading the FieldMapping object as
        /// passed, without reloading it.
        /// </summary>
        private static List<object> ListMappedValues(FieldMapping fieldMapping)
        {
            var mappedValues = new List<object>();
            foreach (var dbValueMapping in fieldMapping.ValueMappings.OrderBy(vm => vm.JiraValue))
            {
                mappedValues.Add(new
                                     {
                                         jira = dbValueMapping.JiraValue,
                                         tfs = dbValueMapping.TfsValue,
                                         guid = dbValueMapping.ValueMappingId,
                                         isDefault = dbValueMapping.IsDefault
                                     });
            }
            return mappedValues;
        }

        /// <summary>
        /// Throws a plain Exception with the given text when the lookup found nothing; the
        /// exception then becomes the response message through MaybeRun.
        /// </summary>
        private static void MaybeThrowNull(KeyValuePair<string, string>? keyValuePair, string text)
        {
            if (keyValuePair == null || !keyValuePair.HasValue)
            {
                throw new Exception(text);
            }
        }

        private delegate object SyncProfileAction(SyncProfile profile);

        /// <summary>
        /// Runs an action against the profile named by the "guid" form field. "guid" is always
        /// checked first, then the extra required fields. Parsing and lookup happen inside
        /// MaybeRun, so a malformed guid, an unknown profile ("No such profile") or a failing
        /// action all become success=false with a message.
        /// </summary>
        private JsonResult OperateOnProfile(IEnumerable<string> requiredParams, SyncProfileAction action)
        {
            var guid = Request.Form["guid"];
            return MaybeRun((new[] { "guid" }).Concat(requiredParams ?? new string[] { }),
                            () =>
                                {
                                    var profile = _syncProfileService.Get(new Guid(guid));
                                    if (profile == null)
                                    {
                                        throw new ArgumentException("No such profile");
                                    }
                                    return action(profile);
                                });

        }

        private delegate object FieldMappingAction(SyncProfile profile, FieldMapping fieldMapping);

        /// <summary>
        /// Runs an action against one field mapping of the profile. Required fields are checked in
        /// the order guid, mappingid, then the caller's fields. The mapping is searched only within
        /// this profile, so an id belonging to another profile gives "No such mapping".
        /// </summary>
        private JsonResult OperateOnMapping(IEnumerable<string> requiredParams, FieldMappingAction action)
        {
            return OperateOnProfile((new[] {"mappingid"}).Concat(requiredParams ?? new string[] {}), profile =>
                                                                                                         {
                                                                                                             var mappingId = Request.Form["mappingid"];
                                                                                                             int fieldMappingId = Int32.Parse(mappingId);
                                                                                                             var mapping = profile.FieldMappings
                                                                                                             .Where(m => m.FieldMappingId == fieldMappingId)
                                                                                                             .FirstOrDefault();
                                                                                                             if (mapping == null)
                                                                                                             {
                                                                                                                 throw new ArgumentException("No such mapping");
                                                                                                             }
                                                                                                             return action(profile,
                                                                                                                           mapping);
                                                                                                         });
        }

        /// <summary>
        /// Common wrapper for JSON actions: validates the required fields, runs the action, and
        /// converts exceptions into messages. The response is always HTTP 200 as {success, data,
        /// message}; e.g. a missing url gives success=false, data=null and the message "\"url\"
        /// parameter is required", without running the action.
        /// </summary>
        private JsonResult MaybeRun(IEnumerable<string> requiredParams, GenericAction action)
        {
            var message = ValidateForm(requiredParams);
            var success = message == null;
            object result = null;
            if (success)
            {
                try
                {
                    result = action();
                }
                catch (HttpUnauthorizedException ex)
                {
                    message = Resources.Errors.JiraUnauthorised;
                    Log.Error(message, ex);
                    success = false;
                }
                catch (HttpForbiddenException ex)
                {
                    message = Resources.Errors.JiraForbidden;
                    Log.Error(message, ex);
                    success = false;
                }
                catch (Exception e)
                {
                    message = e.Message;
                    Log.Error(message, e);
                    success = false;
                }
            }

            return Json(new
                            {
                                success,
                                data = result,
                                message
                            }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Returns a message for the first required field that is missing or empty, or null when
        /// all are present; whitespace-only values pass this check.
        /// </summary>
        private string ValidateForm(IEnumerable<string> requiredParams)
        {
            return requiredParams
                .Where(param => String.IsNullOrEmpty(Request.Form[param]))
                .Select(param => "\"" + param + "\" parameter is required")
                .FirstOrDefault();
        }

        /// <summary>
        /// Parameterless delegate that MaybeRun invokes; its result becomes the data member of the
        /// response.
        /// </summary>
        private delegate object GenericAction();
    }
}
