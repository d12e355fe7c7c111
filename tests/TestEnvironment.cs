/*
 * Sets up one shared environment for every test in the process: a temporary application folder, a
 * copy of the TFS seed store, a writable appSettings layer, a StandInServer on a loopback port and
 * the Unity container. All of it happens once, in the static constructor, in an order that
 * matters. Environment variables and settings are written before the container is built. The
 * original configuration system is captured before HttpRuntime is touched.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Internal;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using JiraServer;
using synchronizer.Domain.Entity;
using synchronizer.Unity;
using Unity;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace synchronizer.Tests
{
    // The program as the host starts it: an App_Data folder, the TFS store copied from its seed, the stand-in
    // server (Jira, TFS Git) on a free loopback port, and the container UnityConfigurator builds.
    public static class TestEnvironment
    {
        public const string CollectionId = "73c3da7c-2e78-4761-8dfa-2d4fdb3c9cd1";
        public const string ProjectId = "7737dcc5-6de8-4422-a7ff-c52b4347cc1a";

        /// <summary>
        /// Static initializers run in textual order before the static constructor, so StorePath can
        /// use AppPath, and Root is ready before the seed files are copied.
        /// </summary>
        public static readonly string Root = FindRoot();
        /// <summary>
        /// The GUID suffix gives each run its own folder, so the File.Copy calls below never meet
        /// an existing destination and throw.
        /// </summary>
        public static readonly string AppPath = Path.Combine(Path.GetTempPath(), "synchronizer-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string StorePath = Path.Combine(AppPath, "App_Data", "tfs-store.json");
        public static readonly string ServerUrl;
        public static readonly IUnityContainer Container;

        static TestEnvironment()
        {
            Directory.CreateDirectory(Path.Combine(AppPath, "App_Data", "log"));
            AppDomain.CurrentDomain.SetData(".appPath", AppPath + Path.DirectorySeparatorChar);
            AppDomain.CurrentDomain.SetData("DataDirectory", Path.Combine(AppPath, "App_Data") + Path.DirectorySeparatorChar);
            File.Copy(Path.Combine(Root, "stubs", "Tfs", "seed.json"), StorePath);
            File.Copy(Path.Combine(Root, "src", "App_Data", "config.Release.log4net"), Path.Combine(AppPath, "App_Data", "config.Release.log4net"));
            // The StandInServer and the services are both pointed at this one copied store, so the
            // test run never changes the seed.
            Environment.SetEnvironmentVariable("TFS_STORE", StorePath);
            // TfsService.configured() writes an appSetting, as the web host allows: keep this host's configuration
            // (which HttpRuntime would replace) with settings that can be written.
            var configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            // Captured before HttpRuntime is touched, so the wrapper installed below wraps this
            // host's own configuration.
            var clientConfig = (IInternalConfigSystem)configSystem.GetValue(null);
            // Reading this property starts HttpRuntime, which uses the .appPath value set above.
            // The result is discarded; the call only makes sure its initialization has run before
            // configSystem is overwritten.
            System.Web.HttpRuntime.AppDomainAppPath.Trim();
            configSystem.SetValue(null, new WritableAppSettings(clientConfig));
            Environment.SetEnvironmentVariable("AD_USERS", Path.Combine(Root, "stubs", "ActiveDirectory", "ad-users.json"));

            ServerUrl = "http://127.0.0.1:" + FreePort();
            new StandInServer(ServerUrl + "/", Path.Combine(Root, "stubs", "JiraServer", "jira-seed.json"), StorePath).Start();
            // This write only works because appSettings is now the writable copy held by
            // WritableAppSettings.
            ConfigurationManager.AppSettings["GoogleAnalyticsUrl"] = ServerUrl + "/collect";

            // The container is built last, once the store, environment variables, settings and
            // server are in place.
            Container = UnityConfigurator.GetContainer();
        }

        /// <summary>
        /// Every test resolves from this single static container, so all tests share the same
        /// registrations.
        /// </summary>
        public static T Resolve<T>()
        {
            return Container.Resolve<T>();
        }

        // A profile as the profile screen fills it in, against the stand-ins.
        public static SyncProfile NewProfile(string name)
        {
            // A new GUID on each call keeps profiles distinct. Both the Jira and TFS URLs point at
            // the one server, separated only by the /jira and /tfs path.
            return new SyncProfile(Guid.NewGuid())
            {
                Name = name,
                JiraUrl = ServerUrl + "/jira",
                JiraUser = "alice",
                JiraPassword = "alice-pw",
                JiraProject = "TJ",
                JiraTfsCustomFieldId = "customfield_10100",
                TfsUrl = ServerUrl + "/tfs",
                TfsUser = "alice",
                TfsDomain = "TFS",
                TfsPassword = "alice-pw",
                TfsCollection = CollectionId,
                TfsProject = ProjectId,
                TfsJiraCustomFieldName = "Custom.JiraKey",
                SyncInterval = 60,
                SyncDirection = SyncProfile.SYNC_DIRECTION_BOTH,
                TfsLinkTypeForSubtasks = "System.LinkTypes.Hierarchy"
            };
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system choose a free port, which is read back before the
            // listener is stopped to release it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Passes every section through to the wrapped system except appSettings.
        /// </summary>
        private class WritableAppSettings : IInternalConfigSystem
        {
            private readonly IInternalConfigSystem inner;
            private readonly NameValueCollection appSettings;

            public WritableAppSettings(IInternalConfigSystem inner)
            {
                this.inner = inner;
                // The collection is copied so it can be written. The same instance is returned on
                // every call, so writes persist for the life of the process.
                appSettings = new NameValueCollection((NameValueCollection)inner.GetSection("appSettings"));
            }

            public bool SupportsUserConfig
            {
                get { return inner.SupportsUserConfig; }
            }

            public object GetSection(string name)
            {
                return name == "appSettings" ? appSettings : inner.GetSection(name);
            }

            public void RefreshConfig(string name)
            {
                // Refreshing only reaches the wrapped system; the copied appSettings collection
                // keeps its values.
                inner.RefreshConfig(name);
            }
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the output folder until a directory containing stubs is found. If none
            // exists, dir becomes null at the filesystem root and the loop throws.
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }
    }
}
