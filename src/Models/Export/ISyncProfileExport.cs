/*
 * Read-only view of a sync profile for export. It carries connection settings for both TFS and
 * Jira, sync options, filter matching, the profile state, and the field mapping and filter
 * entities. Only getters are exposed, but the two lists are mutable List instances of domain
 * entities.
 */
using System;
using System.Collections.Generic;

namespace synchronizer.Models.Export
{
    public interface ISyncProfileExport
    {
        Guid Guid { get; }

        string Name { get; }

        string TfsUrl { get; }
        string TfsUser { get; }
        string TfsDomain { get; }

        string TfsCollection { get; }
        string TfsProject { get; }

        string TfsJiraCustomFieldName { get; }
        string TfsJiraReporter { get; }

        string JiraUrl { get; }
        string JiraUser { get; }

        string JiraProject { get; }

        string JiraTfsCustomFieldId { get; }

        bool HostedTfs { get; }

        bool UseTfsHistory { get; }
        bool OnDemandJira { get; }

        bool UseCustomAdUserProperty { get; }
        string CustomAdHost { get; }
        string CustomAdLogin { get; }
        string CustomAdIdentityType { get; }

        /// <summary>
        /// SyncInterval is a plain int, and its unit is not fixed by this contract.
        /// </summary>
        int SyncInterval { get; }

        /// <summary>
        /// These modes and directions are exported as raw ints rather than enums, so any numeric
        /// value can appear and consumers must interpret it themselves.
        /// </summary>
        int ErrorhandlingMode { get; }
        int AttachmentMappingMode { get; }
        int SyncDirection { get; }

        int CommentSyncDirection { get; }

        int SubtaskSyncDirection { get; }
        string TfsLinkTypeForSubtasks { get; }

        /// <summary>
        /// Jira and TFS filters each have their own matching rule.
        /// </summary>
        Domain.Entity.FilterMatching JiraFilterMatching { get; }
        Domain.Entity.FilterMatching TfsFilterMatching { get; }

        Domain.Entity.SyncProfileState State { get; }

        List<Domain.Entity.FieldMapping> FieldMappings { get; }
        List<Domain.Entity.SynchronizationFilter> SynchronizationFilters { get; }
    }
}
