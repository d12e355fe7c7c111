/*
 * Drives background work from two one-second timers started by configured(). One timer runs due
 * synchronization profiles, profiles with an initial sync in progress, and the checkins scanner.
 * The other fetches commit details for all repositories at most once per 29 seconds. Each tick
 * goes through timerHandler, which drops the tick if the previous run of the same kind still holds
 * its lock. A profile's due time is its last attempted scan plus its sync interval, and scan dates
 * are written back after every attempt, successful or not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using log4net;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Models;

namespace synchronizer.Services
{
    public class SchedulerService : ISchedulerService, IConfigured
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SchedulerService));

        private readonly ISyncProfileService _syncProfileService;
        private readonly IJiraService _jiraService;
        private readonly ISynchronizationService _synchronizationService;
        private readonly IInitialSynchronizationService _initialSynchronizationService;
        private readonly ICheckinsScanningService _checkinsScanningService;

        private Timer _synchronizerTimer;
        private Timer _backgroundVcsScanningTimer;

        /// <summary>
        /// Static, so the no-overlap guard holds across every SchedulerService instance, not just
        /// this one.
        /// </summary>
        private static object _synchronizerLock = new object();
        private static object _vcsScanningLock = new object();
        /// <summary>
        /// Start time of the last VCS scan; MinValue lets the first tick scan immediately.
        /// </summary>
        private static DateTime _lastVcsScanningRunTime = DateTime.MinValue;

        private readonly ILicenseService _licenseService;

        public SchedulerService(ISyncProfileService syncProfileService, IJiraService jiraService,
            ISynchronizationService synchronizationService,
            IInitialSynchronizationService initialSynchronizationService,
            ICheckinsScanningService checkinsScanningService, ILicenseService licenseService)
        {
            _syncProfileService = syncProfileService;
            _jiraService = jiraService;
            _synchronizationService = synchronizationService;
            _initialSynchronizationService = initialSynchronizationService;
            _checkinsScanningService = checkinsScanningService;
            _licenseService = licenseService;
        }

        /// <summary>
        /// Starts both timers. A second call throws, because Reschedule and RescheduleVcsScanning
        /// refuse to replace a running timer.
        /// </summary>
        public void configured()
        {
            Reschedule();
            RescheduleVcsScanning();
        }

        public void ScheduleSynchronizerHandler(object sender, ElapsedEventArgs e)
        {
            // Profiles run before the source scanner. The scanner still runs when profile sync
            // fails, because runSyncProfiles catches its own errors.
            timerHandler(_synchronizerLock, () =>
            {
                runSyncProfiles();
                runSourceScanner();
            });
        }

        public void ScheduleVcsScanningHandler(object sender, ElapsedEventArgs e)
        {
            timerHandler(_vcsScanningLock, () =>
            {
                // The timer fires every second, so this gate lets a scan through only when 29 s
                // have passed since the last start. Example: a scan started at 12:00:00 blocks
                // every tick until 12:00:29.
                if (DateTime.Now.Subtract(_lastVcsScanningRunTime).TotalMilliseconds < 29e3)
                {
                    return;
                }
                // Stamped before the scan, so a failing or long scan still counts as a run and the
                // next one is measured from its start.
                _lastVcsScanningRunTime = DateTime.Now;
                try
                {
                    Log.Debug("VCS Scanning started");
                    _checkinsScanningService.FetchCommitDetailsForAllRepositories();
                    Log.Debug("VCS Scanning finished");
                }
                catch (Exception ex)
                {
                    Log.Warn("Error in VCS Scanning", ex);
                }
            });
        }

        private void timerHandler(object locker, Action handler)
        {
            // Non-blocking: if another timer thread is inside the same lock, this tick is dropped
            // instead of queued, so ticks cannot pile up behind a slow run.
            if (!System.Threading.Monitor.TryEnter(locker))
            {
                return;
            }
            try
            {
                handler.Invoke();
            }
            finally
            {
                System.Threading.Monitor.Exit(locker);
            }
        }

        private void runSourceScanner()
        {
            try
            {
                _checkinsScanningService.MaybeRunAll();
            }
            catch (Exception e)
            {
                Log.Warn("Error running source repository scanner", e);
            }
        }

        private void runSyncProfiles()
        {
            try
            {
                // get all profiles
                var profiles = _syncProfileService.GetAll();

                // get copy of the list
                var profileInstances = new List<SyncProfile>();
                profileInstances.AddRange(profiles);

                // iterate thru them all and run sync
                var regularProfiles = profileInstances.Where(
                    syncProfile => syncProfile.State.Equals(SyncProfileState.Enabled) &&
                                   !syncProfile.IsInitialSyncInProgress);
                // Enabled profiles with no initial sync in progress; each runs only once its
                // interval has elapsed.
                foreach (var regularProfile in regularProfiles)
                {
                    MaybeRunSyncProfile(regularProfile);
                }

                // iterate thru them all and run initial
                profileInstances = new List<SyncProfile>();
                profileInstances.AddRange(profiles);
                // Picks every profile with an initial sync in progress, whatever its State, and
                // runs it on each tick without an interval check. An exception from one of these
                // reaches the catch below and skips the remaining initial profiles for this tick.
                // Regular profiles handle their own errors in RunSyncProfile.
                var initialProfiles = profileInstances.Where(syncProfile => syncProfile.IsInitialSyncInProgress);
                foreach (var initialSyncProfile in initialProfiles)
                {
                    RunInitialSyncProfile(initialSyncProfile);
                }
            }
            catch (Exception e)
            {
                Log.Warn("Error running synchronization", e);
            }
        }


        public void Reschedule()
        {
            if (_synchronizerTimer != null)
            {
                throw new Exception("Synchronizer timer already started");
            }

            _synchronizerTimer = rescheduleTimer(ScheduleSynchronizerHandler);
        }

        public void RescheduleVcsScanning()
        {
            if (_backgroundVcsScanningTimer != null)
            {
                throw new Exception("VCS-scanning timer already started");
            }

            _backgroundVcsScanningTimer = rescheduleTimer(ScheduleVcsScanningHandler);
        }

        private Timer rescheduleTimer(ElapsedEventHandler handler)
        {
            // One-second interval with AutoReset, so Elapsed keeps firing on thread-pool threads
            // until the timer is stopped.
            var timer = new Timer { Interval = 1 * 1000 };
            timer.Elapsed += handler;
            timer.AutoReset = true;

            timer.Start();

            return timer;
        }

        private static string WrappedLogEntry(string txt)
        {
            return "\n=======================================\n\n" + txt + "\n\n=======================================\n";
        }

        private void RunInitialSyncProfile(SyncProfile syncProfile)
        {
            _initialSynchronizationService.InitialSynchronize(syncProfile);
        }

        private void MaybeRunSyncProfile(SyncProfile syncProfile)
        {
            // Due when the last attempt plus SyncInterval seconds is not after now. Example: a
            // last attempt at 10:00:00 with interval 300 runs on the first tick at or after
            // 10:05:00.
            var comparisonDate = syncProfile.LastAttemptedScan.AddSeconds(syncProfile.SyncInterval);
            if (comparisonDate.CompareTo(DateTime.Now) <= 0)
            {
                RunSyncProfile(syncProfile);
            }
        }

        private void RunSyncProfile(SyncProfile syncProfile)
        {
            Log.Debug("Profile \"" + syncProfile.Name + "\" synchronization START");
            Log.Debug("LastAttemptedScan date = " + syncProfile.LastAttemptedScan);
            Log.Debug("LastSuccessfulScan date = " + syncProfile.LastSuccessfulScan);

            // Captured before syncing, so the recorded time is the start of this attempt, not its
            // end.
            var scanStarted = DateTime.Now;
            var isSuccessfulScan = false;
            try
            {
                if (IsLicenseValid(syncProfile))
                {
                    _synchronizationService.Synchronize(syncProfile);
                    isSuccessfulScan = true;
                    // Set only when Synchronize returns without throwing.
                    syncProfile.LastSuccessfulScan = scanStarted;
                }
                else
                {
                    Log.Warn(WrappedLogEntry(
                        syncProfile.OnDemandJira
                        ? "Invalid license for TFS4JIRA plugin on JIRA Cloud server " + syncProfile.JiraUrl
                        : "Synchronizing with JIRA server " + syncProfile.JiraUrl +
                        " not allowed - invalid license or expired plugin version"
                        ));
                }
            }
            catch (Exception e)
            {
                Log.Warn("Error running profile \"" + syncProfile.Name + "\" synchronization", e);
            }
            finally {
                // Runs whether the sync succeeded, threw, or was refused for licensing, passing
                // the attempt's start time and whether it succeeded.
                _syncProfileService.UpdateLastScanDates(syncProfile, scanStarted, isSuccessfulScan);
                Log.Debug("Profile \"" + syncProfile.Name + "\" synchronization END");
            }
        }

        private bool IsLicenseValid(SyncProfile syncProfile)
        {
            var license = _licenseService.GetLicense(syncProfile);
            // A missing license counts as invalid.
            return license != null && license.IsLicenseValid;
        }
    }
}
