/*
 * Exercises the log and application-settings side of the home and Tfs controllers: the log level
 * written to and read back from the log4net configuration, the zipped support package, the
 * batching log appender, and the analytics switch that decides whether usage events reach the
 * collector. Actions are driven through ControllerHarness, which creates a controller with an
 * anonymous object of form values and turns the action's result into a JObject. TestEnvironment
 * supplies the application path, the server URL and resolved services. The log-level test sets
 * INFO back at its end, and the analytics test counts collector hits before and after its runs, so
 * both depend on the shared environment's state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Web.Mvc;
using log4net.Core;
using Newtonsoft.Json.Linq;
using synchronizer.Client;
using synchronizer.Controllers;
using synchronizer.Services;
using Xunit;

namespace synchronizer.Tests
{
    public class LogAndSettingsTests
    {
        /// <summary>
        /// Sends the level as the form field "level" and returns the JSON answer, whose "success"
        /// flag the tests check.
        /// </summary>
        private static JObject SetLogLevel(string level)
        {
            return ControllerHarness.Json(ControllerHarness.Create<HomeController>(new { level }).SetLogLevel());
        }

        private static string GetLogLevel()
        {
            // The answer holds the current level as an object; only its Name, for example "INFO",
            // is compared.
            return (string)ControllerHarness.Json(ControllerHarness.Create<HomeController>().GetLogLevel())["level"]["Name"];
        }

        [Fact]
        public void LogLevelIsOnlyDebugOrInfoAndIsReadBackFromTheLogConfiguration()
        {
            // Exactly two levels are offered, in this order; WARN or any other name is refused
            // below.
            var levels = ControllerHarness.Json(ControllerHarness.Create<HomeController>().GetLogLevel())["levels"];
            Assert.Equal(new[] { "DEBUG", "INFO" }, levels.Select(l => (string)l["Name"]));

            // A refused level leaves the configured level unchanged, so it still reads INFO
            // afterwards.
            Assert.False((bool)SetLogLevel("WARN")["success"]);
            Assert.False((bool)SetLogLevel("VERBOSE-ISH")["success"]);
            Assert.Equal("INFO", GetLogLevel());

            Assert.True((bool)SetLogLevel("DEBUG")["success"]);
            Assert.Equal("DEBUG", GetLogLevel());
            // The chosen level is persisted as the levelMin of the release log4net configuration
            // in App_Data, not only held in memory.
            Assert.Contains("<levelMin value=\"DEBUG\"", File.ReadAllText(Path.Combine(TestEnvironment.AppPath, "App_Data", "config.Release.log4net")));

            // Setting INFO again returns the configuration to the level the first read found.
            Assert.True((bool)SetLogLevel("INFO")["success"]);
            Assert.Equal("INFO", GetLogLevel());
        }

        [Fact]
        public void SupportPackageHoldsTheConfigurationWithoutPasswordsAndTheLogFiles()
        {
            // A unique name keeps this profile apart from those other tests add to the same
            // profile store.
            var profile = TestEnvironment.NewProfile("support package " + Guid.NewGuid());
            TestEnvironment.Resolve<ISyncProfileService>().Add(profile);
            // A rolled-over log file is written so the package can be shown to hold more than the
            // current log.
            File.WriteAllText(Path.Combine(TestEnvironment.AppPath, "App_Data", "log", "synchronizer.log.1"), "a rolled log line");

            var result = (FileStreamResult)ControllerHarness.Create<HomeController>().ExportSupportPackage();
            // Without a logged-on user the same action answers with a bare 401 status.
            Assert.Equal("401 ", ControllerHarness.WithoutLogOn<HomeController>("ExportSupportPackage"));

            Assert.Equal("application/zip", result.ContentType);
            using (var zip = new ZipArchive(result.FileStream))
            {
                // Entries are looked up by the file name after a slash, because every entry sits
                // under a folder named after the download name without its extension.
                Func<string, string> read = name => new StreamReader(zip.Entries.Single(e => e.FullName.EndsWith("/" + name)).Open()).ReadToEnd();
                Assert.All(zip.Entries, e => Assert.StartsWith(Path.GetFileNameWithoutExtension(result.FileDownloadName) + "/", e.FullName));
                Assert.Equal("a rolled log line", read("synchronizer.log.1"));
                var configuration = read("configuration.json");
                // The profile is found in the exported Profiles array by its Guid string; its user
                // name is exported, but neither its password value nor any key named Password
                // appears anywhere in the file.
                var exported = JObject.Parse(configuration)["Profiles"].Single(p => (string)p["Guid"] == profile.Guid.ToString());
                Assert.Equal(profile.Name, (string)exported["Name"]);
                Assert.Equal("alice", (string)exported["TfsUser"]);
                Assert.DoesNotContain("alice-pw", configuration);
                Assert.DoesNotContain("Password", configuration);
            }
        }

        [Fact]
        public void ABatchOfEventsIsWrittenToTheLogOnce()
        {
            var file = Path.GetTempFileName();
            // The layout writes only the message and a newline, so each event becomes exactly one
            // line of the file.
            var appender = new LogServiceAppender { File = file, Layout = new log4net.Layout.PatternLayout("%message%newline") };
            appender.ActivateOptions();
            // Both events go in one DoAppend call, and the file must hold each of them exactly
            // once, in order.
            appender.DoAppend(new[] { new LoggingEvent(null, null, "test", Level.Info, "first", null), new LoggingEvent(null, null, "test", Level.Info, "second", null) });
            appender.Close();

            Assert.Equal(new[] { "first", "second" }, File.ReadAllLines(file));
        }

        private static List<JObject> Hits()
        {
            using (var client = new WebClient())
            {
                // The test server lists every recorded analytics hit; tests count the hits before
                // a run and skip that many afterwards to see only the new ones.
                return JArray.Parse(client.DownloadString(TestEnvironment.ServerUrl + "/collect/hits")).Cast<JObject>().ToList();
            }
        }

        private static void SetAnalytics(bool on)
        {
            // The flag is sent as the string "true" or "false"; both the immediate answer and a
            // fresh read of the settings must report it.
            var answer = ControllerHarness.Json(ControllerHarness.Create<TfsController>(new { isAnalyticsOn = on ? "true" : "false" }).SetApplicationSettings());
            Assert.Equal(on, (bool)answer["data"]["analyticsOn"]);
            Assert.Equal(on, (bool)ControllerHarness.Json(ControllerHarness.Create<TfsController>().GetApplicationSettings())["analyticsOn"]);
        }

        // The wizard's start, an initial synchronization (which the scheduler stops on the licence) and a realtime run.
        private static void RunFlows()
        {
            // Creating a draft profile by name is what raises the wizard-started event.
            var name = "analytics " + Guid.NewGuid();
            Assert.True((bool)ControllerHarness.Json(ControllerHarness.Create<TfsController>(new { name }).AddNewDraftSyncProfile())["success"]);

            var profiles = TestEnvironment.Resolve<ISyncProfileService>();
            var profile = TestEnvironment.NewProfile(name);
            profile.SyncDirection = 0;
            profiles.Add(profile);
            // The call returns while initial synchronization goes on elsewhere, so the loop below
            // polls up to 100 times at 100 ms, about ten seconds, for the licence stop.
            ControllerHarness.Create<TfsController>(new
            {
                guid = profile.Guid, startDate = "2020-01-01T00:00Z", endDate = "2021-01-01T00:00Z", statuses = "",
                jiraToTfs = "true", tfsToJira = "false", mode = "default"
            }).StartInitialSynchronization();
            for (var i = 0; i < 100 && profiles.Get(profile.Guid).InitialSyncStatus != InitialSynchronizationStatus.StoppedLicenseInvalid; i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(InitialSynchronizationStatus.StoppedLicenseInvalid, profiles.Get(profile.Guid).InitialSyncStatus);

            // A realtime run of the same profile; the fixed pause gives its analytics events time
            // to reach the collector.
            TestEnvironment.Resolve<ISynchronizationService>().Synchronize(profile);
            Thread.Sleep(500);
        }

        [Fact]
        public void AnalyticsEventsReachTheCollectorOnlyWhileAnalyticsIsOn()
        {
            // A post to a path with no collector surfaces from HttpClientWrapper as an
            // HttpRequestException.
            Assert.IsType<HttpRequestException>(Record.Exception(() => new HttpClientWrapper().PostAsync(TestEnvironment.ServerUrl + "/no-collector", "v=1").GetAwaiter().GetResult()));
            // The pause lets any hit already in flight arrive before the baseline count is taken.
            SetAnalytics(false);
            Thread.Sleep(300);
            var before = Hits().Count;
            RunFlows();
            // With analytics off, neither flow adds a single hit.
            Assert.Equal(before, Hits().Count);

            SetAnalytics(true);
            RunFlows();
            // The listed keys are left out and the remaining values joined with "|", so a hit
            // reads as type, category, action, then any label and value.
            var fixedKeys = new[] { "v", "tid", "cid", "an", "av", "utt" };
            var hits = Hits().Skip(before).Select(h => string.Join("|", h.Properties().Where(p => !fixedKeys.Contains(p.Name)).Select(p => (string)p.Value))).ToList();
            const string direction = "|initial synchronization direction : JIRA to TFS";
            Assert.Contains("event|profile configuration|profile wizard started", hits);
            Assert.Contains("event|synchronization|Initial synchronization started" + direction, hits);
            // Only the stop event carries a trailing value, 0; the timing hits for that stop and
            // for the realtime run carry none.
            Assert.Contains("event|synchronization|Initial synchronization stopped : invalid license" + direction + "|0", hits);
            Assert.Contains("timing|synchronization|Initial synchronization stopped : invalid license" + direction, hits);
            Assert.Contains("timing|synchronization|realtime synchronization stopped : sync profile synchronization time", hits);
        }
    }
}
