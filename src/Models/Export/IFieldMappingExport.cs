/*
 * Read-only view of one mapping between a Jira field and a TFS field, with per-side defaults and
 * types, integer-coded mode and direction, and its list of value mappings.
 */
using System.Collections.Generic;
using synchronizer.Domain.Entity;

namespace synchronizer.Models.Export
{
    public interface IFieldMappingExport
    {
        string JiraField { get; }
        string TfsField { get; }

        string JiraDefaultValue { get; }
        string TfsDefaultValue { get; }

        string JiraType { get; }
        string JiraCustomFieldName { get; }

        string TfsType { get; }
        string TfsListSeparator { get; }

        /// <summary>
        /// Mode and direction are plain ints, so what each number means is settled outside this
        /// interface.
        /// </summary>
        int MappingMode { get; }
        int MappingDirection { get; }

        bool IgnoreIllegalStateTransitions { get; }

        List<ValueMapping> ValueMappings { get; }
    }
}
