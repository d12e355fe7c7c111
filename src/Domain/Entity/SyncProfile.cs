/*
 * Holds one Jira–TFS synchronization profile as an Entity Framework entity: connection settings,
 * schedule and direction values, initial-sync progress, and the child lists of mappings,
 * synchronizations, errors and filters. The enum and local-time properties are NotMapped views
 * over persisted int and UTC fields, so only the backing fields reach the database. The
 * constructors fill the child lists and reset initial-sync state. CopyFrom copies every scalar
 * setting but no child list, and Verify throws on the first missing connection setting.
 * InitializeInitialSyncProfile starts a one-direction initial sync, StopInitialSync marks it
 * stopped, and IsInitialSyncInProgress and GetInitialSyncDuration report on it.
 */
using synchronizer.Helpers;
using synchronizer.Services;
using synchronizer.Models.Export;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace synchronizer.Domain.Entity
{
    [ExportAs(typeof(ISyncProfileExport))]
    public class SyncProfile : ISyncProfileExport
    {
        public const bool isRelease = true;

        /// <summary>
        /// The direction constants are bit values: FROM_JIRA is 1 and FROM_TFS is 2, so
        /// SYNC_DIRECTION_BOTH is 2 | 1 = 3, with both bits set.
        /// </summary>
        public const int SYNC_DIRECTION_FROM_JIRA = 1;
        public const int SYNC_DIRECTION_FROM_TFS = 2;
        public const int SYNC_DIRECTION_BOTH = SYNC_DIRECTION_FROM_TFS | SYNC_DIRECTION_FROM_JIRA;

        /// <summary>
        /// Primary key; Empty uses Guid.Empty, and CopyFrom(guid, that) lets a copy take a
        /// different key.
        /// </summary>
        [Key]
        public Guid Guid { get; set; }
        public string Name { get; set; }
        public string TfsUrl { get; set; }
        public string TfsUser { get; set; }
        public string TfsDomain { get; set; }
        public string TfsPassword { get; set; }
        public string TfsCollection { get; set; }
        public string TfsProject { get; set; }
        public string TfsJiraCustomFieldName { get; set; }
        public string TfsJiraReporter { get; set; }
        public string JiraUrl { get; set; }
        public string JiraUser { get; set; }
        public string JiraPassword { get; set; }
        public string JiraProject { get; set; }
        public string JiraTfsCustomFieldId { get; set; }
        public bool HostedTfs { get; set; }
        public bool UseTfsHistory { get; set; }
        public bool OnDemandJira { get; set; }

        /// <summary>
        /// Progress is kept per direction: the Issues counters pair with the Jira-to-TFS times and
        /// the WorkItems counters with the TFS-to-Jira times, which is how
        /// InitializeInitialSyncProfile resets them.
        /// </summary>
        public DateTime InitialSyncStartedTime { get; set; }
        public DateTime InitialSyncTfsToJiraStartTimeUtc { get; set; }
        public DateTime InitialSyncTfsToJiraFinishTimeUtc { get; set; }
        public DateTime InitialSyncJiraToTfsStartTimeUtc { get; set; }
        public DateTime InitialSyncJiraToTfsFinishTimeUtc { get; set; }
        public int InitialSyncIssuesProcessed { get; set; }
        public int InitialSyncIssuesSynchronized { get; set; }
        public int InitialSyncIssuesErrors { get; set; }
        public int InitialSyncIssuesTotal { get; set; }
        public int InitialSyncWorkItemsProcessed { get; set; }
        public int InitialSyncWorkItemsSynchronized { get; set; }
        public int InitialSyncWorkItemsErrors { get; set; }
        public int InitialSyncWorkItemsTotal { get; set; }
        public bool InitialSyncErrorsLimitReached { get; set; }
        /// <summary>
        /// Stored as ints; InitialSyncMode and InitialSyncStatus cast them without a range check,
        /// so an unknown stored number yields an enum value with no named member.
        /// </summary>
        public int InitialSyncModeInt { get; set; }
        public int InitialSyncStatusInt { get; set; }
        [NotMapped]
        public InitialSynchronizationStatus InitialSyncStatus
        {
            get { return (InitialSynchronizationStatus) InitialSyncStatusInt; }
            set { InitialSyncStatusInt = (int) value; }
        }

        /// <summary>
        /// Unlike status and mode this enum is mapped directly, and in this class only
        /// InitializeInitialSyncProfile and CopyFrom set it.
        /// </summary>
        public SynchronizationDirection InitialSyncDirection { get; set; }

        public int JiraFilterMatchingInt { get; set; }
        public bool UseCustomAdUserProperty { get; set; }
        public string CustomAdHost { get; set; }
        public string CustomAdLogin { get; set; }
        public string CustomAdPassword { get; set; }
        public string CustomAdIdentityType { get; set; }
        public int ProfileWizardStep { get; set; }

        [NotMapped]
        public FilterMatching JiraFilterMatching
        {
            get { return (FilterMatching) JiraFilterMatchingInt; }
            set { JiraFilterMatchingInt = (int) value; }
        }
        public int TfsFilterMatchingInt { get; set; }

        /// <summary>
        /// Scan times are persisted in UTC; the LastAttemptedScan and LastSuccessfulScan wrappers
        /// convert to and from local time.
        /// </summary>
        public DateTime LastAttemptedScanUtc { get; set; }
        public DateTime LastSuccessfulScanUtc { get; set; }
        public int SyncInterval { get; set; }
        public int StateInt { get; set; }        
        public int ErrorhandlingMode { get; set; }
        public int AttachmentMappingMode { get; set; }
        /// <summary>
        /// These direction settings are raw ints with no enum wrapper and no range check in this
        /// class.
        /// </summary>
        public int SyncDirection { get; set; }
        public int CommentSyncDirection { get; set; }
        public int SubtaskSyncDirection { get; set; }
        public string TfsLinkTypeForSubtasks { get; set; }

        [NotMapped]
        public FilterMatching TfsFilterMatching
        {
            get { return (FilterMatching) TfsFilterMatchingInt; }
            set { TfsFilterMatchingInt = (int) value; }
        }

        /// <summary>
        /// The getter converts the stored UTC value with ToLocalTime; the setter stores
        /// value.ToUniversalTime(), which treats a value of Unspecified kind as local.
        /// </summary>
        [NotMapped]
        public DateTime InitialSyncTfsToJiraStartTime
        {
            get { return InitialSyncTfsToJiraStartTimeUtc.ToLocalTime(); }
            set { InitialSyncTfsToJiraStartTimeUtc = value.ToUniversalTime();}
        }

        [NotMapped]
        public DateTime InitialSyncTfsToJiraFinishTime
        {
            get { return InitialSyncTfsToJiraFinishTimeUtc.ToLocalTime(); }
            set { InitialSyncTfsToJiraFinishTimeUtc = value.ToUniversalTime();}
        }

        [NotMapped]
        public DateTime InitialSyncJiraToTfsStartTime
        {
            get { return InitialSyncJiraToTfsStartTimeUtc.ToLocalTime(); }
            set { InitialSyncJiraToTfsStartTimeUtc = value.ToUniversalTime();}
        }

        [NotMapped]
        public DateTime InitialSyncJiraToTfsFinishTime
        {
            get { return InitialSyncJiraToTfsFinishTimeUtc.ToLocalTime(); }
            set { InitialSyncJiraToTfsFinishTimeUtc = value.ToUniversalTime();}
        }

        [NotMapped]
        public InitialSynchronizationMode InitialSyncMode
        {
            get { return (InitialSynchronizationMode)InitialSyncModeInt; }
            set { InitialSyncModeInt = (int) value; }
        }

        [NotMapped]
        public DateTime LastAttemptedScan
        {
            get { return LastAttemptedScanUtc.ToLocalTime(); }
            set { LastAttemptedScanUtc = value.ToUniversalTime(); }
        }

        [NotMapped]
        public DateTime LastSuccessfulScan
        {
            get { return LastSuccessfulScanUtc.ToLocalTime(); }
            set { LastSuccessfulScanUtc = value.ToUniversalTime(); }
        }

        [NotMapped]
        public SyncProfileState State
        {
            get { return (SyncProfileState) StateInt; }
            set { StateInt = (int) value; }
        }

        [NotMapped]
        public string TfsWorkItemTypeField
        {
            get
            {
                // Takes the TfsField of the first mapping flagged IsIssueTypeMapping and falls
                // back to System.WorkItemType when none is flagged.
                FieldMapping typeMapping = FieldMappings.FirstOrDefault(mapping => mapping.IsIssueTypeMapping);
                return typeMapping != null ? typeMapping.TfsField : "System.WorkItemType";
            }
        }

        [NotMapped]
        public bool IsInitialSyncInProgress
        {
            get
            {
                // True only in the remove and create running phases; NeverStarted, StoppedManual
                // and every other status count as not running.
                return InitialSyncStatus == InitialSynchronizationStatus.RunningRemovePhase || 
                       InitialSyncStatus == InitialSynchronizationStatus.RunningCreatePhase;
            }
        }

        [NotMapped]
        public bool HasDefaultTfsWorkItemTypeField
        {
            // Also true when a type mapping exists whose TfsField is itself System.WorkItemType,
            // because only the resulting name is compared.
            get { return TfsWorkItemTypeField == "System.WorkItemType"; }
        }

        /// <summary>
        /// The child collections are virtual so Entity Framework can override them, and the
        /// constructors set each one to an empty list.
        /// </summary>
        public virtual List<FieldMapping> FieldMappings { get; set; }
        public virtual List<Synchronization> Synchronizations { get; set; }
        public virtual List<SynchronizationError> SynchronizationErrors { get; set; }
        public virtual List<SynchronizationFilter> SynchronizationFilters { get; set; }

        /// <summary>
        /// A single shared instance built through the Guid constructor, so it has empty lists and
        /// reset initial-sync fields like any new profile, and a change to it is seen by every user
        /// of Empty.
        /// </summary>
        public static readonly SyncProfile Empty = new SyncProfile(System.Guid.Empty);

        /// <summary>
        /// Creates the lists, resets initial-sync state, then stamps both scan times with now,
        /// which the wrappers store as UTC.
        /// </summary>
        public SyncProfile()
        {
            FieldMappings = new List<FieldMapping>();
            Synchronizations = new List<Synchronization>();
            SynchronizationErrors = new List<SynchronizationError>();
            SynchronizationFilters = new List<SynchronizationFilter>();
            InitInitialSyncFields();
            LastSuccessfulScan = DateTime.Now;
            LastAttemptedScan = DateTime.Now;
        }

        public SyncProfile(Guid guid) : this()
        {
            Guid = guid;
        }
        
        /// <summary>
        /// The lists start empty because CopyFrom copies only scalar settings, not mappings,
        /// synchronizations, errors or filters; InitInitialSyncFields is not needed, since CopyFrom
        /// overwrites every initial-sync field.
        /// </summary>
        public SyncProfile(Guid guid, SyncProfile that)
        {
            FieldMappings = new List<FieldMapping>();
            Synchronizations = new List<Synchronization>();
            SynchronizationErrors = new List<SynchronizationError>();
            SynchronizationFilters = new List<SynchronizationFilter>();
            CopyFrom(guid, that);
        }

        /// <summary>
        /// Keeps the source's key, so afterwards both objects carry the same Guid.
        /// </summary>
        public void CopyFrom(SyncProfile that)
        {
            CopyFrom(that.Guid, that);
        }

        /// <summary>
        /// Assigns every scalar property from that, which must not be null; time values pass
        /// through the local-time wrappers and are stored back as UTC.
        /// </summary>
        public void CopyFrom(Guid guid, SyncProfile that)
        {
            Guid = guid;
            Name = that.Name;
            TfsUrl = that.TfsUrl;
            TfsUser = that.TfsUser;
            TfsDomain = that.TfsDomain;
            TfsPassword = that.TfsPassword;
            TfsCollection = that.TfsCollection;
            TfsProject = that.TfsProject;
            TfsJiraCustomFieldName = that.TfsJiraCustomFieldName;
            TfsJiraReporter = that.TfsJiraReporter;
            JiraUrl = that.JiraUrl;
            JiraUser = that.JiraUser;
            JiraPassword = that.JiraPassword;
            JiraProject = that.JiraProject;
            JiraTfsCustomFieldId = that.JiraTfsCustomFieldId;
            HostedTfs = that.HostedTfs;
            UseTfsHistory = that.UseTfsHistory;
            SyncInterval = that.SyncInterval;
            State = that.State;
            LastAttemptedScan = that.LastAttemptedScan;
            LastSuccessfulScan = that.LastSuccessfulScan;
            SyncDirection = that.SyncDirection;
            CommentSyncDirection = that.CommentSyncDirection;
            SubtaskSyncDirection = that.SubtaskSyncDirection;
            TfsLinkTypeForSubtasks = that.TfsLinkTypeForSubtasks;
            AttachmentMappingMode = that.AttachmentMappingMode;
            OnDemandJira = that.OnDemandJira;
            InitialSyncStatus = that.InitialSyncStatus;
            InitialSyncStartedTime = that.InitialSyncStartedTime;
            InitialSyncIssuesProcessed = that.InitialSyncIssuesProcessed;
            InitialSyncIssuesSynchronized = that.InitialSyncIssuesSynchronized;
            InitialSyncIssuesTotal = that.InitialSyncIssuesTotal;
            InitialSyncWorkItemsProcessed = that.InitialSyncWorkItemsProcessed;
            InitialSyncWorkItemsSynchronized = that.InitialSyncWorkItemsSynchronized;
            InitialSyncWorkItemsTotal = that.InitialSyncWorkItemsTotal;
            InitialSyncIssuesErrors = that.InitialSyncIssuesErrors;
            InitialSyncWorkItemsErrors = that.InitialSyncWorkItemsErrors;
            InitialSyncTfsToJiraStartTime = that.InitialSyncTfsToJiraStartTime;
            InitialSyncTfsToJiraFinishTime = that.InitialSyncTfsToJiraFinishTime;
            InitialSyncJiraToTfsStartTime = that.InitialSyncJiraToTfsStartTime;
            InitialSyncJiraToTfsFinishTime = that.InitialSyncJiraToTfsFinishTime;
            InitialSyncErrorsLimitReached = that.InitialSyncErrorsLimitReached;
            InitialSyncMode = that.InitialSyncMode;
            UseCustomAdUserProperty = that.UseCustomAdUserProperty;
            CustomAdHost = that.CustomAdHost;
            CustomAdLogin = that.CustomAdLogin;
            CustomAdPassword = that.CustomAdPassword;
            CustomAdIdentityType = that.CustomAdIdentityType;
            ProfileWizardStep = that.ProfileWizardStep;
            JiraFilterMatchingInt = that.JiraFilterMatchingInt;
            TfsFilterMatchingInt = that.TfsFilterMatchingInt;
            InitialSyncDirection = that.InitialSyncDirection;
            ErrorhandlingMode = that.ErrorhandlingMode;
        }

        /// <summary>
        /// Returns initial-sync state to NeverStarted, with counters at 0, the limit flag false and
        /// the mode int 0; InitialSyncDirection is left unchanged.
        /// </summary>
        public void InitInitialSyncFields()
        {
            InitialSyncStatus = InitialSynchronizationStatus.NeverStarted;
            DateTime baseDateTime = DateTimeUtils.GetSqlCompactDefault();
            // InitialSyncStartedTime gets the base value as is, while the four direction times
            // below go through their local-time setters and are stored converted to UTC.
            InitialSyncStartedTime = baseDateTime;
            InitialSyncTfsToJiraStartTime = baseDateTime;
            InitialSyncTfsToJiraFinishTime = baseDateTime;
            InitialSyncJiraToTfsStartTime = baseDateTime;
            InitialSyncJiraToTfsFinishTime = baseDateTime;
            InitialSyncIssuesProcessed = 0;
            InitialSyncIssuesSynchronized = 0;
            InitialSyncIssuesErrors = 0;
            InitialSyncIssuesTotal = 0;
            InitialSyncWorkItemsProcessed = 0;
            InitialSyncWorkItemsSynchronized = 0;
            InitialSyncWorkItemsErrors = 0;
            InitialSyncWorkItemsTotal = 0;
            InitialSyncErrorsLimitReached = false;
            InitialSyncModeInt = 0;
        }

        public FieldMapping GetMappingById(int id)
        {
            // Returns null when no mapping has that id; with duplicate ids the first in list order
            // wins.
            return FieldMappings.FirstOrDefault(mapping => mapping.FieldMappingId == id);
        }
        
        public Synchronization GetLastSynchronizationFor(string issueKey, string workItemId)
        {
            // Matches both keys by exact string equality and returns the first match in list order
            // without sorting; null means no record.
            return Synchronizations.FirstOrDefault(sync => sync.IssueKey == issueKey && sync.WorkItemId == workItemId);
        }

        public IEnumerable<SynchronizationError> GetSynchronizationErrors(int limit = -1, int offset = 0)
        {
	        // Sorts newest first by TimestampUtc. With limit <= 0 the whole sorted list is
	        // returned and offset is ignored; otherwise one page is cut, e.g. 10 errors with limit
	        // 3 and offset 3 give the 4th to 6th newest, and an offset past the end gives an empty
	        // list.
	        List<SynchronizationError> errors = SynchronizationErrors.OrderByDescending(v => v.TimestampUtc).ToList();
	        if (limit <= 0)
	        {
		        return errors;
	        }
	        return errors.Skip(offset).Take(limit).ToList();
        }

        public SynchronizationError GetLastSynchronizationErrorFor(string issueKey, string workItemId)
        {
            // Also returns the first match in list order without sorting by time; a null key
            // matches only records whose key is also null.
            return SynchronizationErrors.FirstOrDefault(error => error.JiraIssueKey == issueKey && error.TfsWorkItemId == workItemId);
        }

        public void Verify()
        {
            // Checks run in a fixed order and the first failure throws, so each call reports one
            // problem at most.
            if (string.IsNullOrEmpty(Name))
            {
                throw new ArgumentException("Profile Name must not be empty");
            }
            // SyncInterval must be at least 1, so 0 and negative values fail.
            if (SyncInterval < 1)
            {
                throw new ArgumentException("Synchronization Interval must be a positive number");
            }
            if (string.IsNullOrEmpty(JiraUrl))
            {
                throw new ArgumentException("JIRA URL must not be empty");
            }
            if (string.IsNullOrEmpty(JiraUser))
            {
                throw new ArgumentException("JIRA User Login must not be empty");
            }
            // Passwords and TfsDomain only have to be non-null, so an empty string passes.
            if (JiraPassword == null)
            {
                throw new ArgumentException("JIRA Password must not be null");
            }
            if (string.IsNullOrEmpty(JiraProject))
            {
                throw new ArgumentException("JIRA Project must not be empty");
            }
            if (string.IsNullOrEmpty(JiraTfsCustomFieldId))
            {
                throw new ArgumentException("JIRA TFS Custom Field Name must not be empty");
            }
            if (string.IsNullOrEmpty(TfsUrl))
            {
                throw new ArgumentException("TFS URL must not be empty");
            }
            if (string.IsNullOrEmpty(TfsUser))
            {
                throw new ArgumentException("TFS User Login must not be empty");
            }
            if (TfsDomain == null)
            {
                throw new ArgumentException("TFS Domain must not be null");
            }
            if (TfsPassword == null)
            {
                throw new ArgumentException("TFS Password must not be null");
            }
            if (string.IsNullOrEmpty(TfsCollection))
            {
                throw new ArgumentException("TFS Project Collection must not be empty");
            }
            if (string.IsNullOrEmpty(TfsProject))
            {
                throw new ArgumentException("TFS Project must not be empty");
            }
            // The TFS custom field name may be empty only when UseTfsHistory is true.
            if (string.IsNullOrEmpty(TfsJiraCustomFieldName) && !UseTfsHistory)
            {
                throw new ArgumentException("TFS JIRA Custom Field Name must not be empty");
            }
        }

        public override string ToString()
        {
            // GetHashCode is not overridden in this class, so the number identifies the object
            // instance rather than its contents.
            return string.Format("{0}@{1}: name={2}, state={3}", GetType(), GetHashCode(), Name, State);
        }

        public void InitializeInitialSyncProfile(bool jiraToTfs, bool tfsToJira, DateTime startTime, DateTime endTime, InitialSynchronizationMode mode)
        {
            // Exactly one of jiraToTfs and tfsToJira must be true; both or neither throw.
            if ((jiraToTfs && tfsToJira) || (!jiraToTfs && !tfsToJira))
            {
                throw new ArgumentException(string.Format("Direction has to be defined, but got jiraToTfs: {0}, tfsToJira: {1}", jiraToTfs, tfsToJira));
            }

            // ResyncCreate begins in the remove phase, and every other mode starts directly in the
            // create phase.
            InitialSyncStatus = mode == InitialSynchronizationMode.ResyncCreate
                ? InitialSynchronizationStatus.RunningRemovePhase
                : InitialSynchronizationStatus.RunningCreatePhase;
            InitialSyncErrorsLimitReached = false;
            InitialSyncMode = mode;

            // Only the chosen direction's window and counters are reset, so the other direction
            // keeps its last figures; startTime and endTime pass through the local-time setters
            // and are stored as UTC.
            if (jiraToTfs)
            {
                InitialSyncJiraToTfsStartTime = startTime;
                InitialSyncJiraToTfsFinishTime = endTime;
                InitialSyncIssuesProcessed = 0;
                InitialSyncIssuesSynchronized = 0;
                InitialSyncIssuesErrors = 0;
                InitialSyncIssuesTotal = 0;
            }
            if (tfsToJira)
            {
                InitialSyncTfsToJiraStartTime = startTime;
                InitialSyncTfsToJiraFinishTime = endTime;
                InitialSyncWorkItemsProcessed = 0;
                InitialSyncWorkItemsSynchronized = 0;
                InitialSyncWorkItemsErrors = 0;
                InitialSyncWorkItemsTotal = 0;
            }
            // After the check above, exactly one of these two branches runs.
            if (jiraToTfs && !tfsToJira)
            {
                InitialSyncDirection = SynchronizationDirection.JiraToTfs;
            }
            if (!jiraToTfs && tfsToJira)
            {
                InitialSyncDirection = SynchronizationDirection.TfsToJira;
            }

            // Set directly in UTC, matching GetInitialSyncDuration, which subtracts it from
            // DateTime.UtcNow.
            InitialSyncStartedTime = DateTime.UtcNow;
        }

        public void StopInitialSync()
        {
            // Changes only the status; counters, times and mode stay as they were.
            InitialSyncStatus = InitialSynchronizationStatus.StoppedManual;
        }

        public TimeSpan GetInitialSyncDuration()
        {
            // Computed from the current time whatever the status, so after StopInitialSync the
            // value still grows.
            return DateTime.UtcNow - InitialSyncStartedTime;
        }
    }
}
