/*
 * Stores and edits sync profiles in the database, along with their field mappings, value mappings,
 * filters, error records and sync records, and seeds profiles with default mappings built only
 * from values that both the JIRA and TFS sides report as allowed. Most public methods open a fresh
 * context from GetContext, reload the profile by Guid through GetProfileOrThrowAe (and a mapping
 * by id through GetMappingOrThrowAe), change that tracked copy and call SaveChanges before the
 * context is disposed. The SyncProfile a caller passes in is never attached itself; its Guid only
 * locates the stored row. The injected JiraService and TfsService supply field metadata and
 * allowed values, and SynchronizationService holds forced-synchronization marks, so these
 * properties must be set before the methods that use them run.
 */
using System;
using System.Linq;
using log4net;
using System.Collections.Generic;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Domain.scan;
using synchronizer.Exceptions;
using synchronizer.Mapping;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Newtonsoft.Json.Linq;
using System.Globalization;

namespace synchronizer.Services
{
    public class SyncProfileService : ISyncProfileService, IConfigured
    {
        private static readonly ILog Log                = LogManager.GetLogger(typeof(SyncProfileService));
        private const           string SUBTASK_TYPE_PREFIX="###TFS4JIRA###.JIRA.subtask.";

        /// <summary>
        /// JIRA field ids and custom field type keys, TFS field reference names and TFS field type
        /// names that mappings are built from; plain ids and the ###-prefixed ids are stored in
        /// FieldMapping.JiraField and TfsField alike.
        /// </summary>
        public const string JiraTextField                           = "com.atlassian.jira.plugin.system.customfieldtypes:textfield";
        public const string JiraTextAreaField                       = "com.atlassian.jira.plugin.system.customfieldtypes:textarea";
        public const string JiraStatusField                         = "###TFS4JIRA###.JIRA.Status";
        public const string JiraResolutionField                     = "###TFS4JIRA###.JIRA.Resolution";
        public const string JiraIssueTypeField                      = "issuetype";
        public const string JiraIssueTypeSubtaskField               = "###TFS4JIRA###.JIRA.subtask.issuetype";
        public const string JiraAssigneeField                       = "assignee";
        public const string JiraReporterField                       = "reporter";
        public const string JiraAttachmentField                     = "attachment";
        public const string JiraPriorityField                       = "priority";
        public const string JiraCascadingSelectField                = "com.atlassian.jira.plugin.system.customfieldtypes:cascadingselect";
        public const string JiraSprintField                         = "com.pyxis.greenhopper.jira:gh-sprint";
        public const string JiraEpicLinkField                       = "com.pyxis.greenhopper.jira:gh-epic-link";
        public const string TfsTagsField                            = "System.Tags";
        public const string TfsAreaPathField                        = "System.AreaPath";
        public const string TfsIterationPathField                   = "System.IterationPath";
        /// <summary>
        /// TfsStringFieldType is also the type AddDefaultValueMapping falls back to when a side has
        /// no metadata.
        /// </summary>
        public const string TfsTreePathFieldType                    = "TreePath";
        public const string TfsHtmlFieldType                        = "Html";
        public const string TfsStringFieldType                      = "String";
        public const string TfsPlainTextFieldType                   = "PlainText";

        /// <summary>
        /// The three time tracking ids are what IsTimeTrackingField tests; each is paired with a
        /// display name.
        /// </summary>
        public const string JiraTimeTrackingEstimatedField          = "timetrackingestimated";
        public const string JiraTimeTrackingEstimatedFieldName      = "Time Tracking Estimated";
        public const string JiraTimeTrackingRemainingField          = "timetrackingremaining";
        public const string JiraTimeTrackingRemainingFieldName      = "Time Tracking Remaining";
        public const string JiraTimeTrackingLoggedField             = "timetrackinglogged";
        public const string JiraTimeTrackingLoggedFieldName         = "Time Tracking Logged";

        public const string TfsStatusField                          = "System.State";
        public const string TfsResolutionField                      = "Microsoft.VSTS.Common.ResolvedReason";
        public const string TfsCreatedByField                       = "System.CreatedBy";

        public const string DefaultTfsWorkItemTypeField             = "System.WorkItemType";
        public const string TfsWorkItemTypeSubtaskField             = "###TFS4JIRA###.JIRA.subtask.System.WorkItemType";
        public const string TfsReasonField                          = "System.Reason";

        /// <summary>
        /// Reserved strings a value mapping can hold in place of an ordinary field value.
        /// </summary>
        public const string ValueMappingSkipSpecialValue            = "-skip-";
        public const string ValueMappingEmptySpecialValue           = "-empty-";
        public const string ValueMappingRaiseErrorSpecialValue      = "-error-";

        /// <summary>
        /// Injected collaborators: JiraService and TfsService answer metadata and work item or
        /// issue lookups, and SynchronizationService keeps the forced-sync marks; none is checked
        /// for null here.
        /// </summary>
        public ISchedulerService SchedulerService                   { get; set; }
        public ISynchronizationService SynchronizationService       { get; set; }
        public ITfsService TfsService                               { get; set; }
        public IJiraService JiraService                             { get; set; }

        /// <summary>
        /// Each call returns a new context that the caller owns and disposes, normally through a
        /// using block, so no tracked state survives between service calls.
        /// </summary>
        public SynchronizerDbContext GetContext()
        {
            return new SynchronizerDbContext();
        }

        public IApplicationSettingsContext GetApplicationSettingsContext()
        {
            return new SynchronizerDbContext();
        }

        /// <summary>
        /// Because of the "as" cast, this returns null when SynchronizerDbContext does not
        /// implement T rather than throwing.
        /// </summary>
        public T GetContext<T>() where T : class, ISynchronizerContext
        {
            return new SynchronizerDbContext() as T;
        }

        /// <summary>
        /// Empty body; present only to satisfy IConfigured.
        /// </summary>
        public void configured()
        {
        }

        /// <summary>
        /// Checks the stored copy of the profile (reloaded by Get), not the passed object, so a
        /// subtask mapping added since the caller loaded it is still seen and not added twice.
        /// </summary>
        public void AddDefaultSubtasksMappingIfAbsent(SyncProfile profile)
        {
            if (Get(profile.Guid).FieldMappings.Find(m => m.JiraField.Equals(JiraIssueTypeSubtaskField)) != null)
                return;

            // AddMapping would throw if either pseudo field were already mapped; the check above
            // keeps the normal path from reaching that.
            FieldMapping subtasksMapping    = AddMapping(profile, JiraIssueTypeSubtaskField, TfsWorkItemTypeSubtaskField);

            // Seeds one value pair, JIRA "Sub-task" to TFS "Task", with no allowed-values check.
            AddValueMappingToMapping(profile, subtasksMapping, "Sub-task", "Task");
        }

        /// <summary>
        /// Order matters: types first, then subtasks, statuses, priorities and plain fields.
        /// Exceptions from the type, subtask or status steps propagate and stop the later steps;
        /// priority and field steps swallow their own failures.
        /// </summary>
        public void AddDefaultMappings(SyncProfile profile)
        {
            AddTypesDefaultMappings(profile);
            AddDefaultSubtasksMappingIfAbsent(profile);
            AddStatusesDefaultMappings(profile);
            AddPrioritiesDefaultMappings(profile);
            AddFieldsDefaultMappings(profile);
        }

        /// <summary>
        /// Maps issue type to work item type and then adds the Bug, Task and New Feature to User
        /// Story pairs, each only when both allowed-value lists contain its values.
        /// </summary>
        private void AddTypesDefaultMappings(SyncProfile profile)
        {
            var mapping          = AddMapping(profile, JiraIssueTypeField, DefaultTfsWorkItemTypeField);
            var jiraAllowedTypes = JiraService.GetFieldMetadata(profile, mapping).AllowedValues;
            var tfsAllowedTypes  = TfsService.GetFieldMetadata(profile, mapping).AllowedValues;

            AddValueMappingToMappingIfValuesExist(profile, mapping, "Bug", "Bug", jiraAllowedTypes, tfsAllowedTypes);
            AddValueMappingToMappingIfValuesExist(profile, mapping, "Task", "Task", jiraAllowedTypes, tfsAllowedTypes);
            AddValueMappingToMappingIfValuesExist(profile, mapping, "New Feature", "User Story", jiraAllowedTypes, tfsAllowedTypes);

            // The JIRA-side default is set to a TFS value and checked against the TFS list, and
            // the TFS-side default is checked against the JIRA list; statuses below use the same
            // pairing.
            SetMappingJiraDefaultIfValueExists(profile, mapping, "Bug", tfsAllowedTypes);
            SetMappingTfsDefaultIfValueExists(profile, mapping, "Bug", jiraAllowedTypes);
        }

        /// <summary>
        /// Picks TFS state names from whichever process template the TFS list reflects, falling
        /// back where a name is absent.
        /// </summary>
        private void AddStatusesDefaultMappings(SyncProfile profile)
        {
            var mapping           = AddMapping(profile, JiraStatusField, TfsStatusField);
            var jiraAllowedValues = JiraService.GetFieldMetadata(profile, mapping).AllowedValues;
            var tfsAllowedValues  = TfsService.GetFieldMetadata(profile, mapping).AllowedValues;

            // Example: if TFS allows "New", JIRA "Open" maps to "New"; otherwise it maps to
            // "Active", and the pair is skipped if "Active" is also missing.
            AddValueMappingToMappingIfValuesExist(profile, mapping, "Open", tfsAllowedValues.Contains("New") ? "New" : "Active", jiraAllowedValues, tfsAllowedValues);
            // Likewise "Closed" maps to "Done" when TFS has "Done", else to "Closed".
            AddValueMappingToMappingIfValuesExist(profile, mapping, "Closed", tfsAllowedValues.Contains("Done") ? "Done" : "Closed", jiraAllowedValues, tfsAllowedValues);
            AddValueMappingToMappingIfValuesExist(profile, mapping, "In Progress", "In Progress", jiraAllowedValues, tfsAllowedValues);
            AddValueMappingToMappingIfValuesExist(profile, mapping, "Resolved", "Resolved", jiraAllowedValues, tfsAllowedValues);

            // Uses the same New/Active choice as the Open pair so the JIRA-side default agrees
            // with that mapping.
            SetMappingJiraDefaultIfValueExists(profile, mapping, tfsAllowedValues.Contains("New") ? "New" : "Active", tfsAllowedValues);
            SetMappingTfsDefaultIfValueExists(profile, mapping, "Open", jiraAllowedValues);
        }

        private void AddPrioritiesDefaultMappings(SyncProfile profile)
        {
            // Any failure here, including AddMapping throwing because the TFS severity field is
            // not present, is discarded so the remaining default steps still run.
            try
            {
                var mapping = AddMapping(profile, JiraPriorityField, "Microsoft.VSTS.Common.Severity");
                var jiraAllowedValues = JiraService.GetFieldMetadata(profile, mapping).AllowedValues;
                var tfsAllowedValues = TfsService.GetFieldMetadata(profile, mapping).AllowedValues;

                AddValueMappingToMappingIfValuesExist(profile, mapping, "Blocker", "1 - Critical", jiraAllowedValues, tfsAllowedValues);
                AddValueMappingToMappingIfValuesExist(profile, mapping, "Critical", "2 - High", jiraAllowedValues, tfsAllowedValues);
                AddValueMappingToMappingIfValuesExist(profile, mapping, "Major", "3 - Medium", jiraAllowedValues, tfsAllowedValues);
                AddValueMappingToMappingIfValuesExist(profile, mapping, "Minor", "4 - Low", jiraAllowedValues, tfsAllowedValues);
            }
            catch
            {
                // if we don't support the process type, we just swallow this exception becase we can't add priorities...
            }
        }

        private void AddFieldsDefaultMappings(SyncProfile profile)
        {
            // jiraFields is keyed by JIRA field id and tfsFields holds pairs whose Key is the TFS
            // reference name; AddMappingIfFieldsExist checks both before adding.
            var jiraFields = JiraService.GetCachedFieldsMetadata(profile);
            var tfsFields = TfsService.GetFieldNames(profile, true);

            // Each pair has its own try so one existing or failing mapping does not stop the next
            // pair.
            try
            {
                AddMappingIfFieldsExist(profile, "summary", "System.Title", jiraFields, tfsFields);
            }
            catch { }

            try
            {
                AddMappingIfFieldsExist(profile, "description", "System.Description", jiraFields, tfsFields);
            }
            catch { }

            try
            {
                AddMappingIfFieldsExist(profile, "environment", "Microsoft.VSTS.TCM.SystemInfo", jiraFields, tfsFields);
            }
            catch { }
        }

        /// <summary>
        /// Returns null when no profile has the Guid; the entity is read through a context disposed
        /// before the caller uses it.
        /// </summary>
        public SyncProfile Get(Guid guid)
        {
            using (var context = GetContext())
            {
                return GetInternal(context, guid);
            }
        }

        /// <summary>
        /// Static so the static helpers below can look a profile up in a context they already hold.
        /// </summary>
        public static SyncProfile GetInternal(SynchronizerDbContext context, Guid guid)
        {
            return context.Profiles.Where(p => p.Guid == guid).FirstOrDefault<SyncProfile>();
        }

        /// <summary>
        /// Inserts the profile as given, including any mappings or filters already attached to it,
        /// in one SaveChanges.
        /// </summary>
        public void Add(SyncProfile profile)
        {
            using (var context = GetContext())
            {
                context.Profiles.Add(profile);
                context.SaveChanges();
                Log.Info("Created profile \"" + profile.Name + "\"");
            }
        }

        public ICollection<SyncProfile> GetAll()
        {
            using (var context = GetContext())
            {
                // The query is deferred: the foreach runs it once, and the ToList below runs it
                // again against the same context.
                var result = from p in context.Profiles select p;
                foreach (SyncProfile profile in result)
                {
                    try
                    {
                        // Only enabled profiles get the subtask mapping backfilled on read; a
                        // failure for one profile is logged as a warning and does not stop the
                        // listing.
                        if (profile.State == SyncProfileState.Enabled)
                        {
                            AddDefaultSubtasksMappingIfAbsent(profile);
                        }
                    }
                    catch (Exception exception)
                    {
                        Log.Warn("Failed to add the default subtask mapping", exception);
                    }
                }
                return result.ToList();
            }
        }

        /// <summary>
        /// The field id "defaultValue" on either side selects the separate path that permits
        /// repeats and missing metadata on that side.
        /// </summary>
        public FieldMapping AddMapping(SyncProfile profile, string jiraField, string tfsField)
        {
            if (jiraField.Equals("defaultValue") || tfsField.Equals("defaultValue"))
                return AddDefaultValueMapping(profile, jiraField, tfsField);

            try
            {
                using (var context                                  = GetContext())
                {
                    // Works on the tracked profile from this context so the added mapping is
                    // saved; a missing profile throws ArgumentException, which is logged and
                    // rethrown below.
                    SyncProfile prof                                = GetProfileOrThrowAe(context, profile);
                    
                    // Each JIRA field and each TFS field may appear in at most one mapping of a
                    // profile; a match on either side rejects the new pair.
                    foreach (var existing                           in prof.FieldMappings)
                    {
                        if (existing.JiraField.Equals(jiraField))
                            throw new ArgumentException("Mapping for " + jiraField + " already exists");

                        if (existing.TfsField.Equals(tfsField))
                            throw new ArgumentException("Mapping for " + tfsField + " already exists");
                    }

                    FieldMapping mapping                            = new FieldMapping {
                        JiraField   = jiraField,
                        TfsField    = tfsField
                    };

                    Log.Debug("calling JiraService.GetFieldMetadata()...");
                    // Both metadata calls get the unsaved mapping so they can look up the field on
                    // their side; a null answer aborts before anything is saved.
                    JiraFieldMeta jiraFieldMetadata                 = JiraService.GetFieldMetadata(profile, mapping);
                    if (jiraFieldMetadata == null)
                    {
                        throw new Exception("Error getting available fields data from JIRA");
                    }

                    Log.Debug("calling TfsService.GetFieldMetadata()...");
                    TfsFieldMeta tfsFieldMetadata                   = TfsService.GetFieldMetadata(profile, mapping);
                    if (tfsFieldMetadata == null)
                    {
                        throw new Exception("Error getting available fields data from TFS");
                    }

                    mapping.JiraType                                = jiraFieldMetadata.Type;
                    mapping.JiraCustomFieldName                     = jiraFieldMetadata.CustomFieldName;
                    mapping.TfsType                                 = tfsFieldMetadata.Type;

                    // A JIRA field with an allowed-values list is switched to value-map mode
                    // unless both sides are user-name fields, where names pass through directly.
                    if (jiraFieldMetadata.AllowedValues != null)
                    {
                        if (!jiraFieldMetadata.UserNameField || !tfsFieldMetadata.UserNameField)
                            mapping.MappingMode = FieldMapping.MAPPING_MODE_VALUEMAP;
                    }

                    // Direction is narrowed when a side cannot receive the value: not writable to
                    // TFS gives TO_JIRA, not writable to JIRA gives TO_TFS. If both checks fail,
                    // the second assignment wins and the result is TO_TFS.
                    if (!mapping.IsMappableToTfs())
                    {
                        mapping.MappingDirection = FieldMapping.MAPPING_DIRECTION_TO_JIRA;
                    }

                    if (!mapping.IsMappableToJira(jiraFieldMetadata))
                    {
                        mapping.MappingDirection = FieldMapping.MAPPING_DIRECTION_TO_TFS;
                    }

                    // The create-only flag is OR-ed onto whichever direction was chosen, so the
                    // direction value is a bit set rather than a single choice.
                    if (mapping.IsMappableOnlyOnCreate(jiraFieldMetadata))
                    {
                        mapping.MappingDirection |= FieldMapping.MAPPING_DIRECTION_FOR_CREATE_ONLY;
                    }

                    prof.FieldMappings.Add(mapping);
                    context.SaveChanges();

                    return mapping;
                }
            }
            catch (Exception e)
            {
                Log.Debug(e.Message, e);

                Log.Error("Mapping for fields [" + jiraField + " <-> " + tfsField + "] cannot be added.");

                // Every failure, including the duplicate and null-metadata cases above, is logged
                // with the field pair and then passed on to the caller.
                throw e;
            }
        }

        /// <summary>
        /// Handles mappings where one side is the literal "defaultValue" and not a real field;
        /// metadata is skipped or tolerated for that side.
        /// </summary>
        private FieldMapping AddDefaultValueMapping(SyncProfile profile, string jiraField, string tfsField)
        {
            try
            {
                using (var context = GetContext())
                {
                    var prof = GetProfileOrThrowAe(context, profile);

                    foreach (var existing in prof.FieldMappings)
                    {
                        // The duplicate check ignores the side that is "defaultValue", so several
                        // such mappings can exist while the real field on the other side stays
                        // unique.
                        if (existing.JiraField.Equals(jiraField) && !jiraField.Equals("defaultValue"))
                            throw new ArgumentException("Mapping for " + jiraField + " already exists");

                        if (existing.TfsField.Equals(tfsField) && !tfsField.Equals("defaultValue"))
                            throw new ArgumentException("Mapping for " + tfsField + " already exists");
                    }

                    var mapping = new FieldMapping
                    {
                        JiraField = jiraField,
                        TfsField = tfsField
                    };

                    Log.Debug("calling JiraService.GetFieldMetadata()...");
                    JiraFieldMeta jiraFieldMetadata = JiraService.GetFieldMetadata(profile, mapping);
                    
                    // A null JIRA answer is only an error when the JIRA side is a real field;
                    // otherwise the type falls back to the string type on the next line.
                    if (jiraFieldMetadata == null && !jiraField.Equals("defaultValue"))
                        throw new Exception("Error getting available fields data from JIRA");

                    mapping.JiraType = jiraFieldMetadata == null ? TfsStringFieldType : jiraFieldMetadata.Type;

                    Log.Debug("calling TfsService.GetFieldMetadata()...");
                    var tfsFieldMetadata = (TfsFieldMeta)null;
                    // TFS metadata is not requested at all for the placeholder side, leaving
                    // tfsFieldMetadata null and TfsType set to the string type.
                    if (!tfsField.Equals("defaultValue"))
                    {
                        tfsFieldMetadata = TfsService.GetFieldMetadata(profile, mapping);
                        if (tfsFieldMetadata == null)
                            throw new Exception("Error getting available fields data from TFS");
                    }

                    mapping.TfsType = tfsFieldMetadata == null ? TfsStringFieldType : tfsFieldMetadata.Type;
                    // Always value-map mode. Direction flows away from the placeholder side: TFS
                    // placeholder gives TO_JIRA, otherwise TO_TFS, which includes the case where
                    // only JIRA is the placeholder.
                    mapping.MappingMode = FieldMapping.MAPPING_MODE_VALUEMAP;

                    if (tfsField.Equals("defaultValue"))
                        mapping.MappingDirection = FieldMapping.MAPPING_DIRECTION_TO_JIRA;
                    else
                        mapping.MappingDirection = FieldMapping.MAPPING_DIRECTION_TO_TFS;

                    prof.FieldMappings.Add(mapping);
                    context.SaveChanges();

                    return mapping;
                }
            }
            catch (Exception e)
            {
                Log.Debug(e.Message, e);

                Log.Error("Mapping for fields [" + jiraField + " <-> " + tfsField + "] cannot be added.");

                throw e;
            }
        }

        /// <summary>
        /// Appends the filter to the stored profile's collection; it is not checked against
        /// existing filter ids.
        /// </summary>
        public void AddSynchronizationFilter(SyncProfile profile, SynchronizationFilter filter)
        {
            using (var context = GetContext())
            {
                GetProfileOrThrowAe(context, profile).SynchronizationFilters.Add(filter);
                context.SaveChanges();
            }
        }

        public void UpdateSynchronizationFilter(SyncProfile profile, SynchronizationFilter newFilter)
        {
            using (var context = GetContext())
            {
                var prof = GetProfileOrThrowAe(context, profile);
                // Matches on FilterId; when no filter matches, nothing changes but SaveChanges
                // still runs without error.
                var existingFilter = prof.SynchronizationFilters.FirstOrDefault(filter => filter.FilterId == newFilter.FilterId);

                if (existingFilter != null)
                    existingFilter.Merge(newFilter);

                context.SaveChanges();
            }
        }

        public void UpdateSynchronizationFilterMatching(SyncProfile profile, FilterMatching filterMatching, FilterType filterType)
        {
            using (var context = GetContext())
            {
                var prof = GetProfileOrThrowAe(context, profile);

                // Only the JIRA and TFS filter types set a matching mode; any other FilterType
                // value leaves the profile unchanged.
                if (filterType.Equals(FilterType.Jira))
                    prof.JiraFilterMatching = filterMatching;
                else if (filterType.Equals(FilterType.Tfs))
                    prof.TfsFilterMatching = filterMatching;

                context.SaveChanges();
            }
        }

        public SyncProfile RemoveSynchronizationFilter(SyncProfile profile, int filterId)
        {
            using (var context = GetContext())
            {
                var prof = GetProfileOrThrowAe(context, profile);

                // The Where is lazy, and the loop returns on its first match, so the collection is
                // changed only once and never read again after that. Removal happens both on the
                // context set and on the profile collection.
                var filters = prof.SynchronizationFilters.Where(filter => filter.FilterId == filterId);

                foreach (var filter in filters)
                {
                    context.SynchronizationFilters.Remove(filter);
                    prof.SynchronizationFilters.Remove(filter);
                    context.SaveChanges();

                    return prof;
                }

                // Reached only when no filter has the id.
                throw new ArgumentException("No such filter exists");
            }
        }

        /// <summary>
        /// Returns null without touching the profile unless the JIRA id is a key of jiraFields and
        /// some TFS pair has tfsField as its Key; otherwise AddMapping's rules and exceptions
        /// apply.
        /// </summary>
        public FieldMapping AddMappingIfFieldsExist(SyncProfile profile, string jiraField, string tfsField, Dictionary<string, JiraFieldMeta> jiraFields, List<KeyValuePair<string, string>> tfsFields)
        {
            if (jiraFields.ContainsKey(jiraField) && tfsFields.Exists(pair => pair.Key.Equals(tfsField)))
            {
                return AddMapping(profile, jiraField, tfsField);
            }

            return null;
        }

        public SyncProfile RemoveMapping(SyncProfile profile, int mappingId)
        {
            using (var context = GetContext())
            {
                var prof = GetProfileOrThrowAe(context, profile);

                // Same first-match-and-return pattern as RemoveSynchronizationFilter; the value
                // mappings are deleted before their parent mapping so none are left behind.
                var mappings = prof.FieldMappings.Where(mapping => mapping.FieldMappingId == mappingId);

                foreach (var mapping in mappings)
                {
                    DeleteValueMappings(context, mapping);
                    context.FieldMappings.Remove(mapping);
                    prof.FieldMappings.Remove(mapping);
                    context.SaveChanges();

                    return prof;
                }

                throw new ArgumentException("No such mapping exists");
            }
        }

        public void RemoveAllMappings(SyncProfile profile)
        {
            using (var context = GetContext())
            {
                var prof = GetProfileOrThrowAe(context, profile);

                // ToArray takes a snapshot because the loop removes from FieldMappings while going
                // through it; all deletions are saved together.
                foreach (var mapping in prof.FieldMappings.ToArray())
                {
                    DeleteValueMappings(context, mapping);
                    context.FieldMappings.Remove(mapping);
                    prof.FieldMappings.Remove(mapping);
                }

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Without allowDuplicates, a pair whose JIRA value or TFS value already appears in this
        /// mapping is rejected, since either side repeating would make that value ambiguous.
        /// </summary>
        public ValueMapping AddValueMappingToMapping(SyncProfile profile, FieldMapping fieldMapping, string jiraValue, string tfsValue, bool allowDuplicates = false)
        {
            using (var context = GetContext())
            {
                var mapping = GetMappingOrThrowAe(GetProfileOrThrowAe(context, profile), fieldMapping);

                if (!allowDuplicates && mapping.ValueMappings.Where(vm => vm.JiraValue.Equals(jiraValue) || vm.TfsValue.Equals(tfsValue)).FirstOrDefault() != null)
                    throw new ArgumentException("Value exists for this mapping");

                var valueMapping = new ValueMapping { JiraValue = jiraValue, TfsValue = tfsValue };
                mapping.ValueMappings.Add(valueMapping);

                // The lazy query includes the new pair plus every pair sharing its JIRA or TFS
                // value. Example: with duplicates allowed, adding ("Bug","Defect") beside
                // ("Bug","Bug") yields two matches, and if neither is default the first becomes
                // default.
                var mergedValueMappings = mapping.ValueMappings.Where(vmapping => vmapping.JiraValue.Equals(jiraValue) || vmapping.TfsValue.Equals(tfsValue));
                setDefaultValueInMergedValueMappings(mergedValueMappings);

                context.SaveChanges();

                return valueMapping;
            }
        }

        /// <summary>
        /// Skips silently and returns null when either value is missing from its side's allowed
        /// list.
        /// </summary>
        private ValueMapping AddValueMappingToMappingIfValuesExist(SyncProfile profile, FieldMapping fieldMapping, string jiraValue, string tfsValue, List<ValueWithLabel> jiraAllowedValues, List<ValueWithLabel> tfsAllowedValues)
        {
            if (jiraAllowedValues.Contains(jiraValue) && tfsAllowedValues.Contains(tfsValue))
            {
                return AddValueMappingToMapping(profile, fieldMapping, jiraValue, tfsValue);
            }

            return null;
        }

        /// <summary>
        /// Keeps a single default among pairs that share a value: a group of two or more with no
        /// default gets its first member marked, and a group of exactly one has its flag cleared,
        /// since it needs no tie-break.
        /// </summary>
        private void setDefaultValueInMergedValueMappings(IEnumerable<ValueMapping> mergedValueMappings)
        {
            if (mergedValueMappings.Count() > 1)
            {
                if (mergedValueMappings.All(vmapping => !vmapping.IsDefault))
                {
                    mergedValueMappings.First().IsDefault = true;
                    return;
                }
            }

            if (mergedValueMappings.Count() == 1)
            {
                // All stops after the first element because the assignment yields false, but with
                // exactly one element that first element is the only one.
                mergedValueMappings.All(vmapping => vmapping.IsDefault = false);
            }
        }

        /// <summary>
        /// Ids that are not in this mapping are ignored; an empty id array removes nothing and the
        /// default fix-up runs on an empty group.
        /// </summary>
        public FieldMapping RemoveValueMappingFromMapping(SyncProfile profile, FieldMapping fieldMapping, int[] ids)
        {
            using (var context = GetContext())
            {
                var mapping = GetMappingOrThrowAe(GetProfileOrThrowAe(context, profile), fieldMapping);

                var removedJiraValues = new List<string>();
                var removedTfsValues = new List<string>();

                // ToList copies the collection so pairs can be removed from it while looping.
                foreach (var valueMapping in mapping.ValueMappings.ToList().Where(vmapping => ids.Contains(vmapping.ValueMappingId)))
                {
                    removedJiraValues.Add(valueMapping.JiraValue);
                    removedTfsValues.Add(valueMapping.TfsValue);
                    context.ValueMappings.Remove(valueMapping);
                    mapping.ValueMappings.Remove(valueMapping);
                }

                // The pairs that remain and shared a value with a removed pair get their default
                // flag rebalanced. Example: removing the default of two "Bug" pairs leaves one
                // pair, whose flag is then cleared.
                var mergedValueMappings = mapping.ValueMappings.Where(vmapping => removedJiraValues.Contains(vmapping.JiraValue) || removedTfsValues.Contains(vmapping.TfsValue));
                setDefaultValueInMergedValueMappings(mergedValueMappings);

                context.SaveChanges();

                return mapping;
            }
        }

        public FieldMapping SetDefaultValueMapping(SyncProfile profile, FieldMapping fieldMapping, int valueMappingId)
        {
            using (var context = GetContext())
            {
                var mapping = GetMappingOrThrowAe(GetProfileOrThrowAe(context, profile), fieldMapping);

                // First throws when no pair in this mapping has the id.
                var newDefaultValueMapping = mapping.ValueMappings.First(vmapping => vmapping.ValueMappingId == valueMappingId);

                // Clears the flag on every pair sharing the chosen pair's JIRA or TFS value, the
                // chosen one included, before setting it, so that group ends with exactly one
                // default.
                foreach (var valueMapping in mapping.ValueMappings.Where(vmapping => vmapping.JiraValue.Equals(newDefaultValueMapping.JiraValue) || vmapping.TfsValue.Equals(newDefaultValueMapping.TfsValue)))
                {
                    valueMapping.IsDefault = false;
                }

                newDefaultValueMapping.IsDefault = true;

                context.SaveChanges();

                return mapping;
            }
        }

        /// <summary>
        /// Stores the mode as given without checking it against the field metadata.
        /// </summary>
        public void SetMappingMode(SyncProfile profile, FieldMapping fieldMapping, int mode)
        {
            using (var context = GetContext())
            {
                GetMappingOrThrowAe(GetProfileOrThrowAe(context, profile), fieldMapping).MappingMode = mode;

                context.SaveChanges();
            }
        }

        public void SetMappingJiraDefault(SyncProfile profile, FieldMapping fieldMapping, string value)
        {
            using (var context = GetContext())
            {
                // An empty string is stored as null so "no default" has one representation.
                GetMappingOrThrowAe(GetProfileOrThrowAe(context, profile), fieldMapping).JiraDefaultValue = string.IsNullOrEmpty(value) ? null : value;

                context.SaveChanges();
            }
        }

        private void SetMappingJiraDefaultIfValueExists(SyncProfile profile, FieldMapping fieldMapping, string value, ICollection<ValueWithLabel> allowedValues)
        {
            if (allowedValues.Contains(value))
            {
                SetMappingJiraDefault(profile, fieldMapping, value);
            }
        }

        public void SetMappingTfsDefault(SyncProfile profile, FieldMapping fieldMapping, string value)
        {
            using (var context = GetContext())
            {
                // Same empty-to-null rule as the JIRA-side default.
                GetMappingOrThrowAe(GetProfileOrThrowAe(context, profile), fieldMapping).TfsDefaultValue = string.IsNullOrEmpty(value) ? null : value;

                context.SaveChanges();
            }
        }

        private void SetMappingTfsDefaultIfValueExists(SyncProfile profile, FieldMapping fieldMapping, string value, ICollection<ValueWithLabel> allowedValues)
        {
            if (allowedValues.Contains(value))
            {
                SetMappingTfsDefault(profile, fieldMapping, value);
            }
        }

        public void SetMappingDirection(SyncProfile profile, FieldMapping fieldMapping, int direction)
        {
            using (var context = GetContext())
            {
                // Replaces the whole direction value, including any create-only bit AddMapping
                // set.
                GetMappingOrThrowAe(GetProfileOrThrowAe(context, profile), fieldMapping).MappingDirection = direction;

                context.SaveChanges();
            }
        }

        public void SetTfsListSeparator(SyncProfile profile, FieldMapping fieldMapping, bool useCustomSeparator)
        {
            using (var context = GetContext())
            {
                var mapping = GetMappingOrThrowAe(GetProfileOrThrowAe(context, profile), fieldMapping);
                // The custom choice writes ";" and the other writes ", " (comma then space).
                if (useCustomSeparator)
                    mapping.TfsListSeparator = ";";
                else
                    mapping.TfsListSeparator = ", ";

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Both names are checked first against the cached JIRA metadata and the TFS field list,
        /// before any context opens; only the two names are then replaced, while stored types, mode
        /// and direction stay as they were and no duplicate check is made.
        /// </summary>
        public void UpdateMappingFields(SyncProfile profile, FieldMapping fieldMapping, String jiraFieldName, String tfsFieldName)
        {
            JiraFieldMeta jiraField;
            JiraService.GetCachedFieldsMetadata(profile).TryGetValue(jiraFieldName, out jiraField);
            var tfsFieldExists = TfsService.GetFieldNames(profile, true).Exists(field => field.Key == tfsFieldName);

            if (jiraField == null)
            {
                throw new Exception("Could not find JIRA field: " + jiraFieldName);
            }
            if (!tfsFieldExists)
            {
                throw new Exception("Could not find TFS field: " + tfsFieldName);
            }

            using (var context = GetContext())
            {
                var mapping = GetMappingOrThrowAe(GetProfileOrThrowAe(context, profile), fieldMapping);
                mapping.JiraField = jiraFieldName;
                mapping.TfsField = tfsFieldName;

                context.SaveChanges();

            }
        }

        public void Save(SyncProfile prof)
        {
            using (var context = GetContext())
            {
                // Copies the caller's values onto the tracked stored profile through CopyFrom, so
                // only what CopyFrom carries is saved.
                var profile = GetInternal(context, prof.Guid);

                if (profile == null)
                    throw new ArgumentException("No such profile");

                profile.CopyFrom(prof);

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Builds a new profile under a new Guid with both scan dates set to now, the given name
        /// and the chosen state, and then calls InitInitialSyncFields on it.
        /// </summary>
        public SyncProfile CreateNewSyncProfileBasedOnExisting(SyncProfile syncProfile, string newSyncProfileName, bool enableNewSyncProfile)
        {
            using (var context = GetContext())
            {
                var prof = GetProfileOrThrowAe(context, syncProfile);

                var newSyncProf = new SyncProfile(Guid.NewGuid(), prof) { LastSuccessfulScan = DateTime.Now, LastAttemptedScan = DateTime.Now,
                    Name = newSyncProfileName, State = enableNewSyncProfile ? SyncProfileState.Enabled : SyncProfileState.Disabled };

                newSyncProf.InitInitialSyncFields();

                // Field and value mappings are copied into new objects built with id 0, and
                // filters are merged into fresh ones, so the copy does not share mapping or filter
                // objects with the source.
                foreach (var mapping in prof.FieldMappings)
                {
                    var newMapping = new FieldMapping(0, mapping);
                    foreach (var vmapping in mapping.ValueMappings)
                    {
                        newMapping.ValueMappings.Add(new ValueMapping(0, vmapping));
                    }
                    newSyncProf.FieldMappings.Add(newMapping);
                }

                foreach (var sourceFilter in prof.SynchronizationFilters)
                {
                    var filter = new SynchronizationFilter();
                    filter.Merge(sourceFilter);
                    newSyncProf.SynchronizationFilters.Add(filter);
                }

                context.Profiles.Add(newSyncProf);
                context.SaveChanges();

                return newSyncProf;
            }
        }
        /// <summary>
        /// Lets the methods below change one tracked profile and save it without repeating the
        /// context handling.
        /// </summary>
        private delegate void ModifySyncProfileDelegate(SyncProfile profile);

        /// <summary>
        /// Loads the stored profile (throwing ArgumentException if it is gone), runs the change,
        /// then saves once.
        /// </summary>
        private void ModifyProfile(SyncProfile profile, ModifySyncProfileDelegate modifySyncProfileDelegate)
        {
            using (var context = GetContext())
            {
                var prof = GetProfileOrThrowAe(context, profile);

                modifySyncProfileDelegate(prof);

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Caches are cleared only after SaveChanges succeeds, so a failed delete leaves them in
        /// place.
        /// </summary>
        public void Delete(SyncProfile profile)
        {
            using (var context = GetContext())
            {
                var prof = GetProfileOrThrowAe(context, profile);

                context.Profiles.Remove(prof);
                context.SaveChanges();
                Log.Info("Deleted profile \"" + prof.Name + "\"");

                JiraService.JiraSprintsService.InvalidateCache(profile);
                JiraService.ClearFieldsMetadataCache(profile);
            }
        }

        public void SetEnabled(SyncProfile profile, bool enabled)
        {
            ModifyProfile(profile, prof =>
            {
                prof.State = enabled ? SyncProfileState.Enabled : SyncProfileState.Disabled;
                Log.Info((enabled ? "Enabled" : "Disabled") + " profile \"" + prof.Name + "\"");
            });
            if (!enabled)
            {
                // re-create cache on next "enabled" scan 
                JiraService.ClearFieldsMetadataCache(profile);
            }
        }

        /// <summary>
        /// The attempted date always moves; the successful date moves to the same value only when
        /// wasSuccessful is true.
        /// </summary>
        public void UpdateLastScanDates(SyncProfile profile, DateTime lastAttemptedScanDate, bool wasSuccessful)
        {
            ModifyProfile(profile, prof =>
            {
                prof.LastAttemptedScan = lastAttemptedScanDate;
                if (wasSuccessful)
                {
                    prof.LastSuccessfulScan = lastAttemptedScanDate;
                }
            });
        }

        /// <summary>
        /// Builds the error record from the issue, work item and exception and stores it on the
        /// tracked profile through ModifyProfile.
        /// </summary>
        private void SaveSynchronizationError(SyncProfile profile, JToken issue, WorkItem workItem, SynchronizationException exception)
        {
            var error = new SynchronizationError(issue, workItem, exception);
            ModifyProfile(profile, prof => SaveSynchronizationError(prof, error));
        }

        /// <summary>
        /// At most one error per JIRA key and TFS id pair gets a new row: a later error for a pair
        /// that already has one is merged into it.
        /// </summary>
        private static void SaveSynchronizationError(SyncProfile profile, SynchronizationError synchronizationError)
        {
            var error = profile.GetLastSynchronizationErrorFor(synchronizationError.JiraIssueKey,
                                                               synchronizationError.TfsWorkItemId);
            if (error != null)
            {
                error.Merge(synchronizationError);
            }
            else
            {
                profile.SynchronizationErrors.Add(synchronizationError);
            }
            Log.Debug(String.Format("Saving synchronization error for JIRA issue / TFS work item pair {0}, {1}",
                                    synchronizationError.JiraIssueKey, synchronizationError.TfsWorkItemId));
        }


        /// <summary>
        /// Matches on either the issue key or the work item id; a null argument disables that test,
        /// so passing both null removes nothing. Errors are removed from the context set only.
        /// </summary>
        public void RemoveSynchronizationError(SyncProfile profile, string issueKey, string workItemId)
        {
            using (var context = GetContext())
            {
                var prof = GetProfileOrThrowAe(context, profile);

                var synchronizationErrors = prof.SynchronizationErrors.Where(e => (issueKey != null && e.JiraIssueKey == issueKey) || (workItemId != null && e.TfsWorkItemId == workItemId)).ToList();
                foreach (var error in synchronizationErrors)
                {
                    context.SynchronizationErrors.Remove(error);
                }
                context.SaveChanges();
            }
        }

        public void RemoveSynchronizationErrors(SyncProfile profile)
        {
            using (var context = GetContext())
            {
                var prof = GetProfileOrThrowAe(context, profile);

                var synchronizationErrors = prof.SynchronizationErrors.ToList();
                foreach (var error in synchronizationErrors)
                {
                    context.SynchronizationErrors.Remove(error);
                }
                context.SaveChanges();
            }
        }

        /// <summary>
        /// True when either the issue or the work item is marked; the profile is not reloaded.
        /// </summary>
        public bool IsMarkedForForcedSynchronization(SyncProfile profile, string issueKey, string workItemId)
        {
            return SynchronizationService.IsIssueMarkedForForcedSynchronization(profile.Guid, issueKey) ||
                   SynchronizationService.IsWorkItemMarkedForForcedSynchronization(profile.Guid, workItemId);
        }

        public void MarkForForcedSynchronization(SyncProfile profile, string issueKey, string workItemId)
        {
            using (var context = GetContext())
            {
                // Prunes the identity cache for the profile's TFS collection before marking, even
                // when both keys are null.
                TfsIdentityCaster.Cache.prune(profile.TfsCollection);

                // The lookup only confirms the profile still exists; a missing profile throws
                // before any mark is made.
                var prof = GetProfileOrThrowAe(context, profile);

                if (issueKey != null)
                {
                    SynchronizationService.MarkIssueForForcedSynchronization(prof.Guid, issueKey);
                }
                if (workItemId != null)
                {
                    SynchronizationService.MarkWorkItemForForcedSynchronization(prof.Guid, workItemId);
                }
            }
        }

        /// <summary>
        /// Marks every issue key and work item id found in the profile's stored errors; the errors
        /// themselves are kept.
        /// </summary>
        public void MarkAllForForcedSynchronization(SyncProfile profile)
        {
            using (var context = GetContext())
            {
                var prof = GetProfileOrThrowAe(context, profile);

                var synchronizationErrors = prof.SynchronizationErrors.ToList();
                foreach (var error in synchronizationErrors)
                {
                    if (error.JiraIssueKey != null)
                    {
                        SynchronizationService.MarkIssueForForcedSynchronization(prof.Guid, error.JiraIssueKey);
                    }
                    if (error.TfsWorkItemId != null)
                    {
                        SynchronizationService.MarkWorkItemForForcedSynchronization(prof.Guid, error.TfsWorkItemId);
                    }
                }
            }
        }

        /// <summary>
        /// Looks up by Guid inside the caller's context so the returned profile is tracked and its
        /// changes are saved by that context's SaveChanges.
        /// </summary>
        private static SyncProfile GetProfileOrThrowAe(SynchronizerDbContext context, SyncProfile profile)
        {
            var prof = GetInternal(context, profile.Guid);

            if (prof == null)
                throw new ArgumentException("No such profile");

            return prof;
        }

        /// <summary>
        /// Finds the mapping by FieldMappingId within the already loaded profile, so a mapping id
        /// from another profile is rejected with ArgumentException.
        /// </summary>
        private static FieldMapping GetMappingOrThrowAe(SyncProfile prof, FieldMapping fieldMapping)
        {
            FieldMapping mapping = prof.FieldMappings.Where(m => m.FieldMappingId == fieldMapping.FieldMappingId).FirstOrDefault();

            if (mapping == null)
                throw new ArgumentException("No such mapping");

            return mapping;
        }

        /// <summary>
        /// Removes each value mapping from the context through a ToList copy, then empties the
        /// mapping's own collection.
        /// </summary>
        private static void DeleteValueMappings(SynchronizerDbContext context, FieldMapping mapping)
        {
            foreach (var valueMapping in mapping.ValueMappings.ToList())
            {
                context.ValueMappings.Remove(valueMapping);
            }
            mapping.ValueMappings.Clear();
        }

        /// <summary>
        /// Completes a JIRA key and TFS id pair from whichever half is known, loads both objects,
        /// and then records a synchronization, an error or both according to flags.
        /// </summary>
        public void SaveSynchronizationOrError(SyncProfile profile, string issueKey, int? workItemId, SynchronizationException exception, SaveSynchronizationFlags flags)
        {
            Log.Debug(String.Format("Saving synchronization or error in profile '{0}' for issue {1} and work item {2}", profile.Name, issueKey, workItemId));
            if (issueKey == null && workItemId == null)
                return;

            WorkItem item = null;
            JToken issue = null;

            // With only a work item id, the issue key is read from the work item; if the item
            // cannot be loaded the key stays null.
            if (issueKey == null)
            {
                item = TfsService.GetWorkItem(workItemId.GetValueOrDefault());
                if (item != null)
                {
                    issueKey = TfsService.GetJiraIssueKeyFromWorkItem(item, profile);
                }
            }
            else if (!workItemId.HasValue)
            {
                issue = JiraService.GetIssue(issueKey);
                if (issue != null)
                {
                    JToken customField = issue["fields"][profile.JiraTfsCustomFieldId];
                    if (customField != null && !string.IsNullOrEmpty(customField.ToString()))
                    {
                        workItemId = customField.Value<int>();
                    }
                }
            }
            // Loads whatever is still missing, reusing objects fetched above. Example: key null
            // and id 42 loads item 42 above, derives its key, and fetches the issue here. When
            // both halves were given, both are fetched here.
            issue = issue ?? (String.IsNullOrEmpty(issueKey) ? null : JiraService.GetIssue(issueKey));
            item = item ?? (workItemId == null ? null : TfsService.GetWorkItem(workItemId.GetValueOrDefault()));

            // The flags are independent, so a single call may save both a sync record and an
            // error.
            if (flags.HasFlag(SaveSynchronizationFlags.SaveSynchronization))
            {
                SaveSynchronization(profile, issue, item);
            }
            if (flags.HasFlag(SaveSynchronizationFlags.SaveError))
            {
                SaveSynchronizationError(profile, issue, item, exception);
            }
        }

        /// <summary>
        /// A record needs both sides; with either missing nothing is stored.
        /// </summary>
        private static void SaveSynchronization(SyncProfile profile, JToken issue, WorkItem workItem)
        {
            if (issue == null || workItem == null)
                return;

            // Records the issue key, the work item id as an invariant-culture string, the current
            // time, the issue's "updated" time and the work item revision.
            var synchronization = new Synchronization(issue["key"].Value<string>(),
                                                      workItem.Id.ToString(CultureInfo.InvariantCulture),
                                                      DateTime.Now,
                                                      issue["fields"]["updated"].Value<DateTime>(),
                                                      workItem.Revision);

            SaveSynchronization(profile, synchronization);
        }

        /// <summary>
        /// Opens its own context directly because a static method cannot call the instance
        /// GetContext.
        /// </summary>
        private static void SaveSynchronization(SyncProfile profile, Synchronization synchronization)
        {
            using (var context = new SynchronizerDbContext())
            {
                var prof = GetProfileOrThrowAe(context, profile);

                // Keeps one record per issue and work item pair by merging into the last one when
                // it exists.
                var oldsync = prof.GetLastSynchronizationFor(synchronization.IssueKey, synchronization.WorkItemId);
                if (oldsync != null)
                {
                    oldsync.Merge(synchronization);
                }
                else
                {
                    prof.Synchronizations.Add(synchronization);
                }

                Log.Debug("Saving synchronization " + synchronization);
                context.SaveChanges();
            }
        }

        public IList<SyncProfile> GetMatchingProfilesFor(JiraCheckinsScanConfig jiraCheckinsScanConfig)
        {
            var profiles = new Dictionary<Guid, SyncProfile>();
            // GetAll also backfills subtask mappings on enabled profiles as a side effect of this
            // read.
            var candidates = from syncProfile in GetAll()
                             where syncProfile.State == SyncProfileState.Enabled
                             where WithoutTrailingSlashes(jiraCheckinsScanConfig.JiraUrl).ToLowerInvariant().Equals(WithoutTrailingSlashes(syncProfile.JiraUrl).ToLowerInvariant())
                             from repo in jiraCheckinsScanConfig.RepoConfigs
                             select new { syncProfile, repo };

            var matches = from c in candidates
                          where c.repo.Enabled
                          where WithoutTrailingSlashes(c.repo.Url).ToLowerInvariant().Equals(WithoutTrailingSlashes(c.syncProfile.TfsUrl).ToLowerInvariant())
                          let collection = TfsService.GetProjectCollection(c.syncProfile, c.syncProfile.TfsCollection)
                          where collection != null
                          where c.repo.Collection.ToLowerInvariant().Equals(collection.Value.Value.ToLowerInvariant())
                          select c.syncProfile;

            // Keyed by Guid so a profile matched by several repo configs appears once in the
            // result.
            foreach (var syncProfile in matches)
            {
                profiles[syncProfile.Guid] = syncProfile;
            }
            Log.DebugFormat("There are {0} matching profiles for JIRA {1}", profiles.Count, jiraCheckinsScanConfig.JiraUrl);
            return new List<SyncProfile>(profiles.Values);
        }
        
        /// <summary>
        /// Trims whitespace first and then strips every trailing slash, so "a// " becomes "a" and
        /// "///" becomes an empty string.
        /// </summary>
        private static string WithoutTrailingSlashes(string url)
        {
            var result = url.Trim();
            while (result.EndsWith("/"))
            {
                result = result.Substring(0, result.Length - 1);
            }
            return result;
        }

        /// <summary>
        /// Compares against the three time tracking ids with exact, case-sensitive equality.
        /// </summary>
        public static bool IsTimeTrackingField(string field)
        {
            return field == JiraTimeTrackingEstimatedField ||
                field == JiraTimeTrackingLoggedField ||
                field == JiraTimeTrackingRemainingField;
        }
    }
}
