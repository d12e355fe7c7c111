/*
 * Builds the single Unity container the site uses and wires every service object by hand. Most
 * services are created directly and registered as instances under their interfaces, so each
 * resolves to that one object. Clients, git scanning, analytics and export are registered as types
 * with container-controlled lifetimes. Order matters: objects are created, then registered, then
 * BuildUp and property assignment link them, and only after all links are set does each
 * configured() hook run. Cross-references are set through properties because several services
 * point at each other, such as JiraService and TfsService, so no constructor order could create
 * them.
 */
using Unity;
using Unity.Lifetime;
using NodaTime;
using synchronizer.Client;
using synchronizer.Services;
using synchronizer.Services.Analytics;

namespace synchronizer.Unity
{
    public class UnityConfigurator
    {
        public static LogService LogService { get; private set; }

        /// <summary>
        /// Called once from Application_Start; each call would build a fresh container and a fresh
        /// set of services.
        /// </summary>
        public static IUnityContainer GetContainer()
        {
            IUnityContainer container = new UnityContainer();
            
            // MVC asks the resolver for IControllerFactory, so registering it here makes
            // controller creation go through the container.
            container.RegisterType<System.Web.Mvc.IControllerFactory, UnityControllerFactory>();
            
            // RegisterInstance infers its key from the variable's static type, so these register
            // under IConfigService and ILogService; later lines name the interface explicitly
            // because the variables use concrete types.
            IConfigService configService = new ConfigService();
            container.RegisterInstance(configService);
            ILogService logService = new LogService(configService);
            container.RegisterInstance(logService);
            
            // Instances registered this way are shared: every resolve of ISyncProfileService
            // returns this same object.
            SyncProfileService syncProfileService = new SyncProfileService();
            container.RegisterInstance<ISyncProfileService>(syncProfileService);
            
            TfsService tfsService = new TfsService();
            container.RegisterInstance<ITfsService>(tfsService);
            TfsWorkItemTransitionerService tfsWorkItemTransitionerService = new TfsWorkItemTransitionerService();
            container.RegisterInstance<ITfsWorkItemTransitionerService>(tfsWorkItemTransitionerService);

            JiraService jiraService = new JiraService();
            container.RegisterInstance<IJiraService>(jiraService);
            LicenseService licenseService = new LicenseService();
            container.RegisterInstance<ILicenseService>(licenseService);
            JiraIssueTransitionerService jiraIssueTransitionerService = new JiraIssueTransitionerService();
            container.RegisterInstance<IJiraIssueTransitionerService>(jiraIssueTransitionerService);
            
            CheckinsScanningService checkinsScanningService = new CheckinsScanningService();
            container.RegisterInstance<ICheckinsScanningService>(checkinsScanningService);
            CryptoService cryptoService = new CryptoService();
            container.RegisterInstance<ICryptoService>(cryptoService);
            
            SynchronizationService synchronizationService = new SynchronizationService();
            container.RegisterInstance<ISynchronizationService>(synchronizationService);
            InitialSynchronizationService initialSynchronizationService = new InitialSynchronizationService();
            container.RegisterInstance<IInitialSynchronizationService>(initialSynchronizationService);
            InitialSyncLogService initialSyncLogService = new InitialSyncLogService();
            container.RegisterInstance<IInitialSyncLogService>(initialSyncLogService);

            // Set before SchedulerService is constructed and before BuildUp; the rest of this
            // service's links follow further down.
            checkinsScanningService.TfsService = tfsService;
            checkinsScanningService.SyncProfileService = syncProfileService;
            // The scheduler is the only hand-built service here that takes all six collaborators
            // through its constructor, so each must already exist at this point.
            SchedulerService schedulerService = new SchedulerService(syncProfileService, jiraService,
             synchronizationService, initialSynchronizationService, checkinsScanningService, licenseService);
            container.RegisterInstance<ISchedulerService>(schedulerService);

            //data deps
            CommentSynchronizationService commentSynchronizationService = new CommentSynchronizationService(jiraService, tfsService, synchronizationService);
            // Comment and subtask synchronizers take their collaborators through constructors, so
            // jiraService, tfsService and synchronizationService have to be created above.
            container.RegisterInstance<ICommentSynchronizationService>(commentSynchronizationService);
            SubtaskSynchronizationService subtaskSynchronizationService = new SubtaskSynchronizationService(jiraService, tfsService, synchronizationService);
            container.RegisterInstance<ISubtaskSynchronizationService>(subtaskSynchronizationService);
            FilterService filterService = new FilterService();
            container.RegisterInstance<IFilterService>(filterService);
            ApplicationSettingsService applicationSettingsService = new ApplicationSettingsService();
            container.RegisterInstance<IApplicationSettingsService>(applicationSettingsService);

            JiraSprintsService jiraSprintsService = new JiraSprintsService();
            // Registered under its concrete type rather than an interface, so callers must resolve
            // JiraSprintsService itself.
            container.RegisterInstance<JiraSprintsService>(jiraSprintsService);

            //clients
            container.RegisterType<IRestClient, RestClient>(new ContainerControlledLifetimeManager());
            // ContainerControlledLifetimeManager keeps one instance per container, created on the
            // first resolve and reused afterwards.
            container.RegisterType<IHttpClientWrapper, HttpClientWrapper>(new ContainerControlledLifetimeManager());

            //tfs git support
            container.RegisterType<ITfsGitClient, TfsGitClient>(new ContainerControlledLifetimeManager());
            // Git client and scanning service are built by the container on first resolve, not
            // here, so they pick up the registrations above.
            container.RegisterType<ITfsGitScanningService, TfsGitScanningService>(new ContainerControlledLifetimeManager());

            //google analytics
            container.RegisterType<IGoogleAnalyticsClient, GoogleAnalyticsClient>(new ContainerControlledLifetimeManager());
            // All three analytics services are container singletons and are resolved through the
            // container rather than wired by hand.
            container.RegisterType<IRealtimeSynchronizationAnalyticsService, RealtimeSynchronizationAnalyticsService>(new ContainerControlledLifetimeManager());
            container.RegisterType<IInitialSynchronizationAnalyticsService, InitialSynchronizationAnalyticsService>(new ContainerControlledLifetimeManager());
            container.RegisterType<IProfileConfigurationAnalyticsService, ProfileConfigurationAnalyticsService>(new ContainerControlledLifetimeManager());
            
            //configuration exporter/importer
            container.RegisterType<IConfigurationExportService, ConfigurationExportService>(new ContainerControlledLifetimeManager());

            //services configuration
            container.BuildUp(checkinsScanningService);
            // BuildUp runs after every RegisterType above so that any injection members Unity
            // finds on these hand-built objects can resolve the client and analytics types.
            container.BuildUp(synchronizationService);
            container.BuildUp(initialSynchronizationService);
            container.BuildUp(jiraService);
            container.BuildUp(tfsService);

            // JiraService and TfsService each hold a reference to the other (see the TfsService
            // block below), a cycle that only property assignment after both objects exist allows.
            jiraService.JiraIssueTransitionerService = jiraIssueTransitionerService;
            jiraService.TfsService = tfsService;
            jiraService.ProfileService = syncProfileService;
            jiraService.SynchronizationService = synchronizationService;
            jiraService.SubtasksSynchronizer = subtaskSynchronizationService;
            jiraService.InitialSyncLogService = initialSyncLogService;
            jiraService.JiraSprintsService = jiraSprintsService;

            // Transitioners reach back to the synchronization service, which in turn reaches the
            // Jira and Tfs services, so they too are linked only after construction.
            jiraIssueTransitionerService.SynchronizationService = synchronizationService;

            checkinsScanningService.JiraService = jiraService;
            checkinsScanningService.ApplicationSettingsService = applicationSettingsService;

            // Mirror of the Jira block: TfsService gets its transitioner, the Jira service,
            // synchronizers and the initial-sync log.
            tfsService.TfsWorkItemTransitionerService = tfsWorkItemTransitionerService;
            tfsService.JiraService = jiraService;
            tfsService.SynchronizationService = synchronizationService;
            tfsService.SubtasksSynchronizer = subtaskSynchronizationService;
            tfsService.InitialSyncLogService = initialSyncLogService;

            tfsWorkItemTransitionerService.SynchronizationService = synchronizationService;
            tfsWorkItemTransitionerService.TfsService = tfsService;

            // SynchronizationService is the hub most other services were given above; it receives
            // its own collaborators here, after they all exist.
            synchronizationService.JiraService = jiraService;
            synchronizationService.TfsService = tfsService;
            synchronizationService.FilterService = filterService;
            synchronizationService.ProfileService = syncProfileService;
            synchronizationService.CommentsSynchronizer = commentSynchronizationService;
            synchronizationService.SubtasksSynchronizer = subtaskSynchronizationService;
            synchronizationService.InitialSyncLogService = initialSyncLogService;
            
            // The initial synchronization service gets the widest set of links, including license
            // and sprint services.
            initialSynchronizationService.JiraService = jiraService;
            initialSynchronizationService.TfsService = tfsService;
            initialSynchronizationService.ProfileService = syncProfileService;
            initialSynchronizationService.SynchronizationService = synchronizationService;
            initialSynchronizationService.InitialSyncLogService = initialSyncLogService;
            initialSynchronizationService.FilterService = filterService;
            initialSynchronizationService.LicenseService = licenseService;
            initialSynchronizationService.JiraSprintsService = jiraSprintsService;

            // syncProfileService received the scheduler here, while the scheduler got
            // syncProfileService through its constructor, another two-way link.
            licenseService.JiraService = jiraService;
            syncProfileService.SchedulerService = schedulerService;
            syncProfileService.SynchronizationService = synchronizationService;
            syncProfileService.TfsService = tfsService;
            syncProfileService.JiraService = jiraService;

            filterService.InitialSyncLogService = initialSyncLogService;

            // ApplicationSettingsService is linked only to the profile service;
            // checkinsScanningService received it above.
            applicationSettingsService.SyncProfileService = syncProfileService;

            // The `as` cast keeps the concrete type for the static property; it holds the instance
            // because logService was created as a LogService.
            LogService = logService as LogService;

            //trigger services configuration
            tfsService.configured();
            // configured() runs only after every property above is set, so each service finds its
            // collaborators in place; tfsService's call comes first, then these in this order,
            // with schedulerService last.
            jiraService.configured();
            syncProfileService.configured();
            checkinsScanningService.configured();
            cryptoService.configured();
            schedulerService.configured();

            // The returned container also owns the container-controlled singletons registered
            // above.
            return container;
        }
    }
}
