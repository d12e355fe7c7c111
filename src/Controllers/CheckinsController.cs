/*
 * Serves an ASP.NET MVC web interface and JSON endpoints for managing check-in scanning
 * configurations keyed by a JIRA URL, each holding TFS or Git repository entries, and for querying
 * changesets and issues through them. Page actions render list and config views, and form-post
 * actions create, update and delete configs and repository entries by reading Request.Form and
 * delegating to the injected scanning service. Repository form fields are parsed by one shared
 * helper, so add, update and test report the same input errors. Most JSON actions catch exceptions
 * and answer with a success flag and the message, while query endpoints go through WithError,
 * which also sets HTTP 400.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using log4net;
using Unity;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Domain.scan;
using synchronizer.Exceptions;
using synchronizer.Helpers;
using synchronizer.Models.Git;
using synchronizer.Security;
using synchronizer.Services;
using System.Web.Mvc;

namespace synchronizer.Controllers
{
    /// <summary>
    /// Holds no per-request state besides the injected services; each action reads its inputs from
    /// Request and returns a view, a redirect or a JSON object carrying a success flag.
    /// </summary>
    public class CheckinsController : Controller
    {
        /// <summary>
        /// Actions that touch scan configs or their repository entries delegate lookup and storage
        /// to this service.
        /// </summary>
        private readonly ICheckinsScanningService _checkinsScanningService;
        /// <summary>
        /// Derives a config's CryptoKey from a submitted password, and is handed to the LetMeIn
        /// query endpoints along with the raw request.
        /// </summary>
        private readonly ICryptoService _cryptoService;
        private readonly ISyncProfileService _syncProfileService;
        private readonly IApplicationSettingsService _applicationSettingsService;
        /// <summary>
        /// Only FetchProjectCollections uses this, to list the collections of a TFS server.
        /// </summary>
        private readonly ITfsService _tfsService;

	    /// <summary>
	    /// Set by Unity property injection after construction rather than through the constructor;
	    /// FetchGitRepositories dereferences it, so the container must be able to supply it.
	    /// </summary>
	    [Dependency]
        public TfsGitClient TfsGitClient { get; set; }

        private static readonly ILog Log = LogManager.GetLogger(typeof(CheckinsController));

        public CheckinsController(ICheckinsScanningService checkinsScanningService, ICryptoService cryptoService, ISyncProfileService syncProfileService, IApplicationSettingsService applicationSettingsService, ITfsService tfsService)
        {
            _checkinsScanningService = checkinsScanningService;
            _cryptoService = cryptoService;
            _syncProfileService = syncProfileService;
            _applicationSettingsService = applicationSettingsService;
            _tfsService = tfsService;
        }

        /// <summary>
        /// With no id, shows the list of all scan configs. With id "new", shows an empty config
        /// form. Any other id is looked up as a config GUID string, and a failed lookup still
        /// renders the config form, with no profile or repositories set. An optional
        /// syncProfileGuid query value attaches that sync profile to the form.
        /// </summary>
        [CustomAuthorize]
        public ActionResult Index(string id)
        {
            // Fills ViewBag from the current HttpContext before either view is returned.
            CustomAuthorize.SetViewBag(ViewBag, HttpContext);

            if (id == null)
            {
                return View("Index", new CheckinsScanningProfileListViewModel() { ScanningProfiles = _checkinsScanningService.GetAll() });
            }

            string syncProfileGuid = Request.Params["syncProfileGuid"];

            // new Guid throws FormatException for a malformed value, and there is no try here, so
            // that error surfaces from the action itself.
            SyncProfile syncProfile = syncProfileGuid == null ? null : _syncProfileService.Get(new Guid(syncProfileGuid));

            CheckinsScanningProfileViewModel viewModel = new CheckinsScanningProfileViewModel{ SyncProfile = syncProfile};
            if (!id.Equals("new"))
            {
                viewModel.ScanningProfile = _checkinsScanningService.FindFor(id);
                if (viewModel.ScanningProfile != null)
                {
                    // Splits the one RepoConfigs list by the GitRepo flag, so each entry lands in
                    // exactly one of the two lists; both queries are deferred and run when the
                    // view enumerates them.
                    viewModel.GitRepositories = viewModel.ScanningProfile.RepoConfigs.Where(repository => repository.GitRepo);
                    viewModel.TfsRepositories = viewModel.ScanningProfile.RepoConfigs.Where(repository => !repository.GitRepo);
                }
            }
            return View("Config", viewModel);
        }
        /// <summary>
        /// Model for the list page: every stored scan config.
        /// </summary>
        public class CheckinsScanningProfileListViewModel
        {
            public ICollection<JiraCheckinsScanConfig> ScanningProfiles;
        }
        /// <summary>
        /// Model for the config form; ScanningProfile and both repository lists stay null for "new"
        /// or for an id that matches nothing.
        /// </summary>
        public class CheckinsScanningProfileViewModel
        {
            public SyncProfile SyncProfile;
            public JiraCheckinsScanConfig ScanningProfile;
            public IEnumerable<TfsRepository> GitRepositories;
            public IEnumerable<TfsRepository> TfsRepositories;
        }
  
        /// <summary>
        /// Resolves a JIRA URL to its stored config and redirects to Index with that config's GUID,
        /// or to the "new" form carrying the URL along. With no jiraUrl it always goes to the new
        /// form. syncProfileGuid is passed through on both paths, so a URL with a stored config G
        /// leads to Index/G with the same sync profile attached.
        /// </summary>
        [CustomAuthorize]
        public ActionResult Config()
        {
            string jiraUrl = Request.Params["jiraUrl"];
		    string syncProfileGuid = Request.Params["syncProfileGuid"];
            JiraCheckinsScanConfig existingConfig = jiraUrl == null ? null : _checkinsScanningService.FindForJiraUrl(jiraUrl);
            return existingConfig == null
                   ? RedirectToAction("Index", new { id = "new", jiraUrl = jiraUrl, syncProfileGuid = syncProfileGuid})
                   : RedirectToAction("Index", new { id = existingConfig.Guid, syncProfileGuid = syncProfileGuid});
        }

        /// <summary>
        /// Creates a config from the posted URL and password and answers with its new GUID. The URL
        /// passes through TrimEndingSlash before both the duplicate check and storage, so the check
        /// compares the same form that gets stored. Validation failures are thrown and turned into
        /// success=false with their message by the catch below.
        /// </summary>
        [CustomAuthorize]
        public JsonResult AddNewConfig()
        {
            try
            {
                string jiraUrl = Request.Form["jiraurl"].TrimEndingSlash();
                if (_checkinsScanningService.FindForJiraUrl(jiraUrl) != null)
                {
                    return Json(new { success = false, exception = "Configuration with this JIRA URL already exists" });
                }
                string password = Request.Form["password"];
                if (string.IsNullOrEmpty(jiraUrl))
                {
                    throw new Exception("JIRA URL must not be empty");
                }
                if (string.IsNullOrEmpty(password))
                {
                    throw new Exception("password must not be empty");
                }
                // Only a key derived from the password is set on the config; the password itself
                // is not assigned to it.
                JiraCheckinsScanConfig newConfig = new JiraCheckinsScanConfig { JiraUrl = jiraUrl, CryptoKey = _cryptoService.GenerateKey(password) };
                Guid guid = _checkinsScanningService.Add(newConfig);

                string copySyncProfileMode = Request.Form["copySyncProfileMode"];
                string syncProfileGuid = Request.Form["syncProfileGuid"];
                // Optionally seeds the new config with a repository copied from a sync profile:
                // any mode value other than None, including a missing one, triggers the copy when
                // a sync profile GUID is present.
                if (copySyncProfileMode != CopySyncProfileMode.None.ToString() && !string.IsNullOrEmpty(syncProfileGuid) )
                {
                    // Looks the config up again by the GUID that Add returned before attaching the
                    // copied repository to it.
                    JiraCheckinsScanConfig jiraCheckinsScanConfig = _checkinsScanningService.FindFor(guid.ToString());
                    // CopyAsGitRepository makes the copy a Git entry; every other mode that got
                    // this far makes it a TFS entry.
                    bool asGitRepo = copySyncProfileMode.Equals(CopySyncProfileMode.CopyAsGitRepository.ToString());
                    SyncProfile syncProfile = _syncProfileService.Get(new Guid(syncProfileGuid));
                    _checkinsScanningService.AddTfsRepoCopiedFrom(jiraCheckinsScanConfig, syncProfile, asGitRepo);
                }

                return Json(new { success = true, newGuid = guid }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                // The config is added before the copy step, so a failure while copying leaves the
                // new config stored yet reports success=false.
                return Json(new { success = false, exception = e.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Replaces the URL and key of the config named by the posted guid. The last argument tells
        /// the service whether a non-empty password was posted, so it can tell a blank password
        /// field from a new password.
        /// </summary>
        [CustomAuthorize]
        public JsonResult UpdateConfig()
        {
            try
            {
                string password = Request.Form["password"];
                JiraCheckinsScanConfig newConfig = new JiraCheckinsScanConfig
                {
                    JiraUrl = Request.Form["jiraurl"].TrimEndingSlash(),
                    CryptoKey = _cryptoService.GenerateKey(password)
                };
                // Only the URL is required here; unlike AddNewConfig, there is no duplicate URL
                // check.
                if (string.IsNullOrEmpty(newConfig.JiraUrl))
                {
                    throw new Exception("JIRA URL must not be empty");
                }

                _checkinsScanningService.Update(Request.Form["guid"], newConfig, !string.IsNullOrEmpty(password));
                return Json(new { success = true }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                return Json(new { success = false, exception = e.Message }, JsonRequestBehavior.AllowGet);
            }
        }
        
        /// <summary>
        /// Looks the config up first, so an unknown GUID gets the NotFound JSON instead of reaching
        /// Remove; removal then uses the GUID stored on the found config.
        /// </summary>
        [CustomAuthorize]
        public JsonResult DeleteConfig()
        {
            try
            {
                string guid = Request.Form["guid"];
                JiraCheckinsScanConfig config = _checkinsScanningService.FindFor(guid);
                if (config == null)
                {
                    return NotFound(guid);
                }

                _checkinsScanningService.Remove(config.Guid);

                return Json(new { success = true }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                return Json(new { success = false, exception = e.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Parses repository fields from the form and attaches them to the config named by guid;
        /// parse errors arrive as exceptions and become success=false with their message.
        /// </summary>
        [CustomAuthorize]
        public JsonResult AddNewTfsProfile()
        {
            try
            {
                string jiraConfigGuid = Request.Form["guid"];

                TfsRepository repository = ParseRepositoryFromRequest();
                _checkinsScanningService.AddTfsRepo(jiraConfigGuid, repository);
                return Json(new { success = true }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                return Json(new { success = false, exception = e.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Uses the same parsing as adding; repoGuid selects which entry of the config is replaced.
        /// </summary>
        [CustomAuthorize]
        public JsonResult UpdateTfsProfile()
        {
            try
            {
                string jiraConfigGuid = Request.Form["guid"];
                string repoGuid = Request.Form["repoGuid"];

                TfsRepository repository = ParseRepositoryFromRequest();
                _checkinsScanningService.UpdateTfsRepo(jiraConfigGuid, repoGuid, repository);
                return Json(new { success = true }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                return Json(new { success = false, exception = e.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Tests an unsaved repository built from the form. Validate runs before TestTfsRepo, so an
        /// entry that fails validation is rejected without TestTfsRepo being called, and the
        /// validation message is returned.
        /// </summary>
        [CustomAuthorize]
        public JsonResult TestNewTfsProfile()
        {
            try
            {
                TfsRepository repository = ParseRepositoryFromRequest();
                repository.Validate();
                object testResult = _checkinsScanningService.TestTfsRepo(repository);
                return Json(new { success = true, message = testResult }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                return Json(new { success = false, exception = e.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Builds a TfsRepository from posted form fields for add, update and test. The three
        /// numeric fields are checked in order, and the first that fails int.TryParse throws with
        /// its own message; a missing field fails the same way, because TryParse returns false for
        /// null. For example, tfsstartrev=10 with tfsscansize=abc throws "Scan size should be a
        /// number." without reading tfsmaxfiles.
        /// </summary>
        private TfsRepository ParseRepositoryFromRequest()
        {
            int startRevision;
            if (!int.TryParse(Request.Form["tfsstartrev"], out startRevision))
            {
                throw new Exception("Start revision should be a number.");
            }
            int scanSize;
            if (!int.TryParse(Request.Form["tfsscansize"], out scanSize))
            {
                throw new Exception("Scan size should be a number.");
            }
            int tfsMaxFiles;
            if (!int.TryParse(Request.Form["tfsmaxfiles"], out tfsMaxFiles))
            {
                throw new Exception("Max files in changeset should be a number.");
            }
            // This is object.Equals on two strings, an ordinal comparison, so only the exact
            // lowercase "true" sets the Git flag; "True" or a missing field gives false.
            bool gitRepo = Equals("true", Request.Form["git"]);

            // A non-empty gitstartdate must match "yyyy-MM-dd HH:mm:ss" exactly or ParseExact
            // throws FormatException. The parsed value has unspecified kind, so ToUniversalTime
            // treats it as server local time: 03:04:05 entered on a server at UTC+2 becomes
            // 01:04:05 UTC.
            String gitStartDate = Request.Form["gitstartdate"];

            // Text fields are trimmed, so a missing tfsurl, tfsuser, tfspassword or tfsdomain
            // throws NullReferenceException, which the calling action catches. A blank folder
            // defaults to "$/" and a blank collection to "DefaultCollection". The Git repo name
            // and project are read only when the Git flag is set and are null otherwise. tfshosted
            // follows the same exact-"true" rule as git.
            TfsRepository repository = new TfsRepository
            {
                Url = Request.Form["tfsurl"].Trim(),
                UserName = Request.Form["tfsuser"].Trim(),
                Password = Request.Form["tfspassword"].Trim(),
                Domain = Request.Form["tfsdomain"].Trim(),
                Folder = string.IsNullOrWhiteSpace(Request.Form["tfsfolder"]) ? "$/" : Request.Form["tfsfolder"].Trim(),
                Collection = string.IsNullOrWhiteSpace(Request.Form["tfscoll"]) ? "DefaultCollection" : Request.Form["tfscoll"].Trim(),
                GitRepo = gitRepo,
                GitRepoName = gitRepo ? Request.Form["gitreponame"].Trim() : null,
                GitProject = gitRepo ? Request.Form["gitproject"].Trim(): null,
                StartRevision = startRevision,
                ScanSize = scanSize,
                MaxScannedFiles = tfsMaxFiles,
                GitStartDate = !string.IsNullOrEmpty(gitStartDate) ? DateTime.ParseExact(Request.Form["gitstartdate"], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture).ToUniversalTime() : (DateTime?)null,
                HostedTfs = Equals(Request.Form["tfshosted"], "true"),
            };
            return repository;
        }


        /// <summary>
        /// Resolves the config before the try, so a missing one returns NotFound; the whole Request
        /// is passed to TestTfsRepo rather than fields parsed here.
        /// </summary>
        [CustomAuthorize]
        public JsonResult TestExistingTfsProfile()
        {
            string guid = Request.Form["guid"];
            JiraCheckinsScanConfig jiraCheckinsScanConfig = _checkinsScanningService.FindFor(guid);
            if (jiraCheckinsScanConfig == null)
            {
                return NotFound(guid);
            }

            try
            {
                object testResult = _checkinsScanningService.TestTfsRepo(jiraCheckinsScanConfig, Request);
                return Json(new { success = true, message = testResult }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                return Json(new { success = false, exception = e.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// As with testing, the config must exist first, and the whole Request goes to the service
        /// to identify the entry to delete.
        /// </summary>
        [CustomAuthorize]
        public JsonResult DeleteTfsProfile()
        {
            string guid = Request.Form["guid"];
            JiraCheckinsScanConfig jiraCheckinsScanConfig = _checkinsScanningService.FindFor(guid);
            if (jiraCheckinsScanConfig == null)
            {
                return NotFound(guid);
            }

            try
            {
                _checkinsScanningService.DeleteTfsRepo(jiraCheckinsScanConfig, Request);
                return Json(new { success = true }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                return Json(new { success = false, exception = e.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Turns one repository entry of a config on or off, addressed by the config guid and
        /// repoGuid.
        /// </summary>
        [CustomAuthorize]
        public JsonResult EnableDisableTfsProfile()
        {
            string guid = Request.Form["guid"];
            string repoGuid = Request.Form["repoGuid"];
            // bool.Parse runs outside the try and accepts only "true" or "false", ignoring case
            // and surrounding whitespace; a missing or different value throws from the action
            // instead of producing JSON.
            bool enabled = bool.Parse(Request.Form["enabled"]);
            JiraCheckinsScanConfig jiraCheckinsScanConfig = _checkinsScanningService.FindFor(guid);
            if (jiraCheckinsScanConfig == null)
            {
                return NotFound(guid);
            }

            try
            {
                _checkinsScanningService.SetTfsRepoEnabled(jiraCheckinsScanConfig, repoGuid, enabled);
                return Json(new { success = true }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                return Json(new { success = false, exception = e.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Clears the entry named by repoGuid within the found config; what clearing resets is up
        /// to the service.
        /// </summary>
        [CustomAuthorize]
        public JsonResult ClearTfsProfile()
        {
            string guid = Request.Form["guid"];
            string repoGuid = Request.Form["repoGuid"];

            JiraCheckinsScanConfig jiraCheckinsScanConfig = _checkinsScanningService.FindFor(guid);
            if (jiraCheckinsScanConfig == null)
            {
                return NotFound(guid);
            }

            try
            {
                _checkinsScanningService.ClearTfsRepo(jiraCheckinsScanConfig, repoGuid);
                return Json(new { success = true }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                return Json(new { success = false, exception = e.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Shared reply when a posted config GUID matches nothing; the HTTP status stays at its
        /// default, unlike WithError, which sets 400.
        /// </summary>
        private JsonResult NotFound(string guid)
        {
            return Json(new { success = false, exception = "Scan config for GUID=" + guid + " not found" }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Carries LetMeIn instead of CustomAuthorize and passes the raw Request plus the crypto
        /// service to the scanning service; any exception becomes a 400 JSON reply through
        /// WithError.
        /// </summary>
        [LetMeIn]
        public JsonResult GetIssueChangesets()
        {
            return WithError(() => Json(_checkinsScanningService.GetChangesetsForIssues(Request, _cryptoService), JsonRequestBehavior.AllowGet));
        }

        /// <summary>
        /// Same shape as GetIssueChangesets, but asks for the changesets associated with the
        /// issues.
        /// </summary>
        [LetMeIn]
        public JsonResult GetIssueAssociatedChangesets()
        {
            return WithError(() => Json(_checkinsScanningService.GetChangesetsAssociatedForIssues(Request, _cryptoService), JsonRequestBehavior.AllowGet));
        }

        /// <summary>
        /// Requires jiraurl and issues; a missing one returns success=false with the default
        /// status, while service failures go through WithError and return 400. The Request indexer
        /// searches query string, form, cookies and server variables, so these values may come from
        /// either query or form. associated is set only by the exact string "true".
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult GetIssueChangesetsAuthorized()
        {
            string jiraUrl = Request["jiraurl"];
            if (jiraUrl == null)
            {
                return Json(new { success = false, exception = "\"jiraurl\" parameter is required" }, JsonRequestBehavior.AllowGet);
            }
            string issueKeys = Request["issues"];
            if (issueKeys == null)
            {
                return Json(new { success = false, exception = "\"issues\" parameter is required" }, JsonRequestBehavior.AllowGet);
            }
            bool associated = Equals(Request["associated"], "true");

            return WithError(() => Json(_checkinsScanningService.GetChangesetsForIssues(jiraUrl, issueKeys, associated), JsonRequestBehavior.AllowGet));
        }

        /// <summary>
        /// Needs jiraurl, repoguid and changeset, checked in that order, so only the first missing
        /// one is reported.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult GetChangesetIssuesAuthorized()
        {
            string jiraUrl = Request["jiraurl"];
            if (jiraUrl == null)
            {
                return Json(new { success = false, exception = "\"jiraurl\" parameter is required" }, JsonRequestBehavior.AllowGet);
            }

            string repoGuidText = Request["repoguid"];
            if (repoGuidText == null)
            {
                return Json(new { success = false, exception = "\"repoguid\" parameter is required. Retrieve it using \"GetRepositoriesAuthorized\" REST call." }, JsonRequestBehavior.AllowGet);
            }
            // new Guid runs before WithError is reached, so a malformed repoguid throws from the
            // action instead of producing the JSON error shape.
            Guid repoGuid = new Guid(repoGuidText);

            string changeset = Request["changeset"];
            if (changeset == null)
            {
                return Json(new { success = false, exception = "\"changeset\" parameter is required" }, JsonRequestBehavior.AllowGet);
            }

            return WithError(() => Json(_checkinsScanningService.GetIssuesForChangesets(jiraUrl, repoGuid, changeset), JsonRequestBehavior.AllowGet));
        }

        /// <summary>
        /// Lists the repositories of the config for jiraurl; GetChangesetIssuesAuthorized expects a
        /// repository GUID taken from this list.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult GetRepositoriesAuthorized()
        {
            string jiraUrl = Request["jiraurl"];
            if (jiraUrl == null)
            {
                return Json(new { success = false, exception = "\"jiraurl\" parameter is required" }, JsonRequestBehavior.AllowGet);
            }
            return WithError(() => Json(_checkinsScanningService.GetRepositories(jiraUrl), JsonRequestBehavior.AllowGet));
        }

        /// <summary>
        /// Signature of the work WithError wraps; each endpoint passes a lambda so the service call
        /// runs inside WithError's try.
        /// </summary>
        private delegate JsonResult Op();

        /// <summary>
        /// tfsurl is read through the Request indexer, but the other fields only from Form. A null
        /// domain or password is passed on as an empty string. Results are sorted by Value ignoring
        /// case. Any exception is logged at Debug and replaced with a fixed message, so the reply
        /// does not carry the underlying error.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult FetchProjectCollections()
        {
            string tfsurl = Request["tfsurl"]; 
            bool tfsHosted = Equals(Request.Form["tfshosted"], "true");
            string tfsUsername = Request.Form["username"];
            string tfsPassword = Request.Form["password"];
            string tfsDomain = Request.Form["tfsdomain"];

            if (String.IsNullOrEmpty(tfsurl) || String.IsNullOrEmpty(tfsUsername) || String.IsNullOrEmpty(tfsPassword))
             {
                return Json(new { success = false, exception = "Please provide TFS Server URL, User Name and Password." }, JsonRequestBehavior.AllowGet);
             }

             List<KeyValuePair<string,string>> collections;  
           
             try 
             {
                collections = _tfsService.GetTfsCollections(tfsHosted, tfsurl, tfsUsername, tfsDomain ?? "" , tfsPassword ?? "" );
                collections.Sort(delegate(KeyValuePair<string,string> o1, KeyValuePair<string,string> o2)
                                 {
					                 return String.Compare(o1.Value, o2.Value, StringComparison.OrdinalIgnoreCase);
				                 });
             }
             catch (Exception exception)
             {
                 Log.Debug("A new exception was caught when retrieving the project collection list", exception);
                 return Json(new { success = false, exception = "Collection list cannot be retrieved - please check if TFS Server URL, User Name and Password are correct."}, JsonRequestBehavior.AllowGet);
             }

             return Json(new { success = true, collections = collections }, JsonRequestBehavior.AllowGet);
        }

         /// <summary>
         /// Builds a minimal TfsRepository holding only the URL, credentials and collection, which
         /// is what FetchRepositories receives.
         /// </summary>
         [CustomAuthorizeForJson]
        public JsonResult FetchGitRepositories()
        {
            string tfsurl = Request["tfsurl"]; 
            string tfsUsername = Request["username"];
            string tfsPassword = Request["password"];
            string tfsCollection = Request["collection"];

            if (String.IsNullOrEmpty(tfsurl) || String.IsNullOrEmpty(tfsUsername) || String.IsNullOrEmpty(tfsPassword) || String.IsNullOrEmpty(tfsCollection))
            {
                return Json(new { success = false, exception = "Please provide TFS Server URL, User Name, Password and Project Collection." }, JsonRequestBehavior.AllowGet);
            }

            TfsRepository repository = new TfsRepository
            {
                Url = tfsurl,
                UserName = tfsUsername,
                Password = tfsPassword,
                Collection = tfsCollection
            };

		    List<Repository> repositories;
		    try 
            {
                repositories = TfsGitClient.FetchRepositories(repository).ToList();
                // Sorts case-insensitively on project name and repository name joined together, so
                // repositories group by project and then order by name.
                repositories.Sort(delegate(Repository x, Repository y)
                {
                    return String.Compare(x.ProjectName + x.Name, y.ProjectName + y.Name, StringComparison.OrdinalIgnoreCase);
                });
             } 
            catch (HttpCommunicationException e)
            {
                Log.Debug("A new exception was caught when retrieving the repository list", e);
                return Json(new { success = false, exception = "Repository list cannot be retrieved - please check if TFS Server URL, User Name and Password are correct."}, JsonRequestBehavior.AllowGet);
            }
            return Json(new { success = true, repositories = repositories }, JsonRequestBehavior.AllowGet);
        }
   
        /// <summary>
        /// Fetches changesets for a project using the raw request and the crypto service, with
        /// WithError's 400 handling.
        /// </summary>
        [LetMeIn]
        public JsonResult GetProjectChangesets()
        {
            return WithError(() => Json(_checkinsScanningService.GetChangesetsForProject(Request, _cryptoService), JsonRequestBehavior.AllowGet));
        }

        /// <summary>
        /// Runs the scanning service's connection test, which is driven by the raw request;
        /// failures come back as 400 JSON through WithError.
        /// </summary>
        [LetMeIn]
        public JsonResult TestConnection()
        {
            return WithError(() => Json(_checkinsScanningService.TestConnectionFromJira(Request, _cryptoService), JsonRequestBehavior.AllowGet));
        }

        /// <summary>
        /// Asks the scanning service to rescan a revision described by the request; the Info log
        /// records each call before any work is done.
        /// </summary>
        [LetMeIn]
        public JsonResult Rescan()
        {
            Log.Info("Received call to rescan tfs checkins");
            return WithError(() => Json(_checkinsScanningService.RescanRevision(Request, _cryptoService), JsonRequestBehavior.AllowGet));
        }

        /// <summary>
        /// Runs op and returns its result. On any exception it logs at Debug, sets HTTP 400 and
        /// TrySkipIisCustomErrors so IIS sends this JSON body instead of its own error page, and
        /// returns success=false with the message. Errors thrown in the calling action before op
        /// runs are not covered.
        /// </summary>
        private JsonResult WithError(Op op)
        {
            try
            {
                return op();
            }
            catch (Exception e)
            {
                Log.Debug("A new exception was caught when transforming the error response", e);
                Response.StatusCode = 400;
                Response.TrySkipIisCustomErrors = true;
                return Json(new { success = false, exception = e.Message }, JsonRequestBehavior.AllowGet);
            }
        }
    }
}
