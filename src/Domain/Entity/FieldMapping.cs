/*
 * Describes how one field is carried between a Jira issue and a TFS work item: the field on each
 * side, their types, default values, a list separator, and a mode and a direction taken from the
 * integer constants, plus attached value mappings. The copy constructor clones the settings under
 * a new id but starts with an empty value mapping list. The mappability checks compare field names
 * and types against fixed strings and read flags from the supplied Jira field metadata. They
 * decide whether the mapping may be written to either side, or only when an issue is created. The
 * NotMapped properties are computed on each read and are not stored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;
using synchronizer.Models.Export;

namespace synchronizer.Domain.Entity
{
    [ExportAs(typeof(IFieldMappingExport))]
    public class FieldMapping : IFieldMappingExport
    {
        /// <summary>
        /// Mode values are distinct powers of two (1, 2, 4, 8), so they could be combined in one
        /// int; the default constructor stores only MAPPING_MODE_CONVERT_TYPES.
        /// </summary>
        public const int MAPPING_MODE_CONVERT_TYPES = 1;
        public const int MAPPING_MODE_VALUEMAP = 2;
        public const int MAPPING_MODE_COPY_LAST_PATH_PART = 4;
        public const int MAPPING_MODE_WITHOUT_CONVERSION = 8;

        /// <summary>
        /// BOTH (3) equals TO_JIRA | TO_TFS, and each ONCE value equals FOR_CREATE_ONLY (4) plus
        /// the matching direction, e.g. ONCE_TO_TFS is 4 + 2 = 6 and ONCE_BOTH is 4 + 3 = 7.
        /// </summary>
        public const int MAPPING_DIRECTION_TO_JIRA = 1;
        public const int MAPPING_DIRECTION_TO_TFS = 2;
        public const int MAPPING_DIRECTION_BOTH = 3;
        public const int MAPPING_DIRECTION_FOR_CREATE_ONLY = 4;
        public const int MAPPING_DIRECTION_ONCE_TO_JIRA = 5;
        public const int MAPPING_DIRECTION_ONCE_TO_TFS = 6;
        public const int MAPPING_DIRECTION_ONCE_BOTH = 7;

        public int FieldMappingId { get; set; }
        public string JiraField { get; set; }
        public string TfsField { get; set; }
        public string JiraDefaultValue { get; set; }
        public string TfsDefaultValue { get; set; }
        public string JiraType { get; set; }
        public string JiraCustomFieldName { get; set; }
        public string TfsType { get; set; }
        /// <summary>
        /// Initialised to a comma and a space; the copy constructor overwrites it with the source's
        /// value, even when that value is null.
        /// </summary>
        public string TfsListSeparator { get; set; } = ", ";
        public int MappingMode { get; set; }
        public int MappingDirection { get; set; }
        public bool IgnoreIllegalStateTransitions { get; set; }
        public virtual List<ValueMapping> ValueMappings { get; set; }

        /// <summary>
        /// A new mapping converts types, syncs in both directions and starts with an empty value
        /// mapping list, so ValueMappings is not null after this constructor.
        /// </summary>
        public FieldMapping()
        {
            ValueMappings = new List<ValueMapping>();
            MappingMode = MAPPING_MODE_CONVERT_TYPES;
            MappingDirection = MAPPING_DIRECTION_BOTH;
            IgnoreIllegalStateTransitions = false;
        }

        /// <summary>
        /// copy with new id
        /// </summary>
        public FieldMapping(int id, FieldMapping that)
        {
            FieldMappingId = id;
            JiraField = that.JiraField;
            TfsField = that.TfsField;
            JiraDefaultValue = that.JiraDefaultValue;
            TfsDefaultValue = that.TfsDefaultValue;
            JiraType = that.JiraType;
            JiraCustomFieldName = that.JiraCustomFieldName;
            TfsType = that.TfsType;
            TfsListSeparator = that.TfsListSeparator;
            MappingMode = that.MappingMode;
            MappingDirection = that.MappingDirection;
            IgnoreIllegalStateTransitions = that.IgnoreIllegalStateTransitions;
            // Value mappings are not copied, so the clone holds none of the source's entries.
            ValueMappings = new List<ValueMapping>();
        }

        public bool IsMappableToTfs()
        {
            // Only the TFS created-by field is refused; any other field, including a null
            // TfsField, counts as mappable to TFS.
            if ("System.CreatedBy".Equals(TfsField))
            {
                return false;
            }
            return true;
        }

        public bool IsMappableToJira(JiraFieldMeta jiraFieldMeta)
        {
            // Without metadata the Jira field is treated as not mappable; with metadata, only
            // cascading select fields are refused.
            if (jiraFieldMeta == null)
            {
                return false;
            }
            return !jiraFieldMeta.IsCascadingSelectField;
        }

        /// <summary>
        /// Cannot be set in JIRA after IssueKey.
        /// </summary>
        public bool IsMappableOnlyOnCreate(JiraFieldMeta jiraFieldMeta)
        {
            // An issue type mapping is create-only whatever the metadata says; any other mapping
            // is create-only only when non-null metadata marks it as an epic link field.
            if (IsIssueTypeMapping)
            {
                return true;
            }
            return jiraFieldMeta != null && jiraFieldMeta.IsEpicLinkField;
        }

        [NotMapped]
        public bool IsTreePathMapping
        {
            get
            {
                return "TreePath".Equals(TfsType);
            }
        }

        [NotMapped]
        public bool IsStatusMapping
        {
            get
            {
                // Both sides must match: the TFS System.State field paired with this marker string
                // in place of a Jira field name.
                return "System.State".Equals(TfsField) && "###TFS4JIRA###.JIRA.Status".Equals(JiraField);
            }
        }

        [NotMapped]
        public bool IsIssueTypeMapping
        {
            get
            {
                return "issuetype".Equals(JiraField);
            }
        }

        [NotMapped]
        public bool IsTextMapping
        {
            get
            {
                // String and PlainText both count as text; Html is checked separately, so an Html
                // mapping is not a text mapping.
                return "String".Equals(TfsType) || "PlainText".Equals(TfsType);
            }
        }

        [NotMapped]
        public bool IsHtmlMapping
        {
            get
            {
                return "Html".Equals(TfsType);
            }
        }

        public override string ToString()
        {
            // ValueMappings goes through List's own ToString, which prints the type name rather
            // than the entries.
            return $"FieldMapping = {nameof(FieldMappingId)}: '{FieldMappingId}'," +
                   $" {nameof(JiraField)}: '{JiraField}'," +
                   $" {nameof(TfsField)}: '{TfsField}'," +
                   $" {nameof(JiraDefaultValue)}: '{JiraDefaultValue}'," +
                   $" {nameof(TfsDefaultValue)}: '{TfsDefaultValue}'," +
                   $" {nameof(JiraType)}: '{JiraType}'," +
                   $" {nameof(JiraCustomFieldName)}: '{JiraCustomFieldName}'," +
                   $" {nameof(TfsType)}: '{TfsType}'," +
                   $" {nameof(TfsListSeparator)}: '{TfsListSeparator}'," +
                   $" {nameof(MappingMode)}: '{MappingMode}'," +
                   $" {nameof(MappingDirection)}: '{MappingDirection}'," +
                   $" {nameof(IgnoreIllegalStateTransitions)}: '{IgnoreIllegalStateTransitions}'," +
                   $" {nameof(ValueMappings)}: '{ValueMappings}'," +
                   $" {nameof(IsTreePathMapping)}: '{IsTreePathMapping}'," +
                   $" {nameof(IsStatusMapping)}: '{IsStatusMapping}'," +
                   $" {nameof(IsIssueTypeMapping)}: '{IsIssueTypeMapping}'," +
                   $" {nameof(IsTextMapping)}: '{IsTextMapping}'," +
                   $" {nameof(IsHtmlMapping)}: '{IsHtmlMapping}'";
        }
    }
}
