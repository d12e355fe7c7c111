/*
 * Answers whether a TFS work item is synced as a Jira subtask by reading the sync profile's field
 * mappings. It finds the mapping for the subtask issue-type field and requires that mapping to use
 * value mapping. When a usable TFS default value is set, every item counts as a subtask; otherwise
 * only items whose type name matches a mapped TFS value do.
 */
using System.Linq;
using synchronizer.Domain.Entity;
using synchronizer.Mapping;
using synchronizer.Models.Tfs;

namespace synchronizer.Domain
{
    public class SynchronizationProfile
    {
        private readonly SyncProfile syncProfile;

        public SynchronizationProfile(SyncProfile syncProfile)
        {
            this.syncProfile = syncProfile;
        }

        public bool IsWorkItemMappedAsSubtask(TfsWorkItem tfsWorkItem)
        {
            var fieldMappingForSubtasks = GetFieldMappingForJiraName("###TFS4JIRA###.JIRA.subtask.issuetype");
            if (fieldMappingForSubtasks == null)
                return false;
            VerifyMappingModeIsSetToMapValues(fieldMappingForSubtasks);
            if (IsWorkItemTypeAsDefaultValueSet(fieldMappingForSubtasks)) return true;
            // Matching is an exact, case-sensitive string comparison: with a mapped TfsValue of
            // Task, type name Task matches but task does not.
            return fieldMappingForSubtasks.ValueMappings.Find(valueMapping => tfsWorkItem.TypeName.Equals(valueMapping.TfsValue)) != null;
        }

        private FieldMapping GetFieldMappingForJiraName(string name)
        {
            // If several mappings target the same Jira field, the first one in FieldMappings is
            // used.
            return syncProfile.FieldMappings.FirstOrDefault(m => name.Equals(m.JiraField));
        }

        private static void VerifyMappingModeIsSetToMapValues(FieldMapping fieldMappingForSubtasks)
        {
            if (fieldMappingForSubtasks.MappingMode != FieldMapping.MAPPING_MODE_VALUEMAP)
                throw new MappingException("Subtask mapping mode is set to \"Copy value\", please change it to \"Map values\"", fieldMappingForSubtasks);
        }

        private bool IsWorkItemTypeAsDefaultValueSet(FieldMapping fieldMappingForSubtasks)
        {
            // Both an empty default and the -skip- marker count as unset, so only a real value
            // makes every work item a subtask.
            return !string.IsNullOrEmpty(fieldMappingForSubtasks.TfsDefaultValue) && !"-skip-".Equals(fieldMappingForSubtasks.TfsDefaultValue);
        }
    }
}
