/*
 * Central service for sync profiles. It loads, adds, saves and deletes profiles, and it edits
 * their field mappings, value mappings and synchronization filters. It records scan dates,
 * synchronization results and errors, marks items for forced synchronization, and hands out
 * database contexts. Most mutations take the profile first, followed by the entity to change.
 */
using System;
using System.Collections.Generic;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using FilterType = synchronizer.Domain.Entity.FilterType;

namespace synchronizer.Services
{
    public interface ISyncProfileService : IConfigured
    {
        // accessors
        SyncProfile Get(Guid guid);

        void Add(SyncProfile profile);

        ICollection<SyncProfile> GetAll();
        void Delete(SyncProfile profile);

        /// <summary>
        /// Enabling is a separate call from Save, and it takes a bool rather than a
        /// SyncProfileState.
        /// </summary>
        void SetEnabled(SyncProfile profile, bool enabled);

        /// <summary>
        /// Records the attempted scan date together with whether that scan succeeded.
        /// </summary>
        void UpdateLastScanDates(SyncProfile profile, DateTime lastAttemptedScanDate, bool wasSuccessful);

        void Save(SyncProfile profile);

        // mutations
        SyncProfile CreateNewSyncProfileBasedOnExisting(SyncProfile oldSyncProfile, string newSyncProfileName, bool enableNewSyncProfile);

        /// <summary>
        /// Default mappings are added in one call; the subtasks variant adds only when that mapping
        /// is absent, so repeated calls are expected.
        /// </summary>
        void AddDefaultMappings(SyncProfile profile);
        void AddDefaultSubtasksMappingIfAbsent(SyncProfile profile);
        /// <summary>
        /// Returns the created FieldMapping, so callers can attach value mappings to it.
        /// </summary>
        FieldMapping AddMapping(SyncProfile profile, string jiraField, string tfsField);
        void AddSynchronizationFilter(SyncProfile profile, SynchronizationFilter filter);
        void UpdateSynchronizationFilter(SyncProfile profile, SynchronizationFilter newFilter);
        /// <summary>
        /// Matching is set separately for each side, chosen by filterType.
        /// </summary>
        void UpdateSynchronizationFilterMatching(SyncProfile profile, FilterMatching filterMatching, FilterType filterType);
        /// <summary>
        /// These removals return a SyncProfile rather than void, which lets callers continue with
        /// the instance the service hands back.
        /// </summary>
        SyncProfile RemoveSynchronizationFilter(SyncProfile profile, int filterId);
        SyncProfile RemoveMapping(SyncProfile profile, int mappingId);
        void RemoveAllMappings(SyncProfile profile);
        /// <summary>
        /// allowDuplicates controls whether a repeated jira/tfs value pair is accepted.
        /// </summary>
        ValueMapping AddValueMappingToMapping(SyncProfile profile, FieldMapping fieldMapping, string jiraValue, string tfsValue, bool allowDuplicates);
        /// <summary>
        /// Removes several value mappings at once by id and returns the FieldMapping.
        /// </summary>
        FieldMapping RemoveValueMappingFromMapping(SyncProfile profile, FieldMapping fieldMapping, int[] ids);
        FieldMapping SetDefaultValueMapping(SyncProfile profile, FieldMapping fieldMapping, int valueMappingId);
        /// <summary>
        /// Mode and direction are plain ints here, not enums.
        /// </summary>
        void SetMappingMode(SyncProfile profile, FieldMapping fieldMapping, int mode);
        void SetMappingJiraDefault(SyncProfile profile, FieldMapping fieldMapping, string value);
        void SetMappingTfsDefault(SyncProfile profile, FieldMapping fieldMapping, string value);
        void SetMappingDirection(SyncProfile profile, FieldMapping fieldMapping, int direction);
        void UpdateMappingFields(SyncProfile profile, FieldMapping fieldMapping, string jiraFieldName, string tfsFieldName);

        void SetTfsListSeparator(SyncProfile profile, FieldMapping fieldMapping, bool useCustomSeparator);

        /// <summary>
        /// Forced synchronization is tracked per issue key and work item id, and
        /// MarkAllForForcedSynchronization covers the whole profile.
        /// </summary>
        bool IsMarkedForForcedSynchronization(SyncProfile profile, string issueKey, string workItemId);
        /// <summary>
        /// Errors can be cleared for one issue key and work item id, or all at once for the
        /// profile.
        /// </summary>
        void RemoveSynchronizationError(SyncProfile profile, string issueKey, string workItemId);
        void RemoveSynchronizationErrors(SyncProfile profile);

        // forced sync
        void MarkForForcedSynchronization(SyncProfile profile, string issueKey, string workItemId);
        void MarkAllForForcedSynchronization(SyncProfile profile);

        /// <summary>
        /// workItemId is nullable, so a call can name only an issue key; flags adjusts what is
        /// saved.
        /// </summary>
        void SaveSynchronizationOrError(SyncProfile profile, string issueKey, int? workItemId, Exceptions.SynchronizationException exception, SaveSynchronizationFlags flags);

        /// <summary>
        /// Returns a list, so one Jira check-ins scan config can match several profiles.
        /// </summary>
        IList<SyncProfile> GetMatchingProfilesFor(Domain.scan.JiraCheckinsScanConfig jiraCheckinsScanConfig);

        /// <summary>
        /// Context accessors; the generic one accepts any class implementing ISynchronizerContext,
        /// so its result can commit with SaveChanges and is IDisposable.
        /// </summary>
        SynchronizerDbContext GetContext();
        IApplicationSettingsContext GetApplicationSettingsContext();
        T GetContext<T>() where T : class, ISynchronizerContext;
    }
}
