/*
 * Read-only export view of one synchronization filter: the field, the compared value, the side and
 * the operator.
 */
using synchronizer.Domain.Entity;

namespace synchronizer.Models.Export
{
    public interface ISynchronizationFilterExport
    {
        string FieldName { get; }
        string FieldId { get; }
        string FieldValue { get; }

        /// <summary>
        /// Type picks the Jira or TFS side, and Operator None is the zero default.
        /// </summary>
        Domain.Entity.FilterType Type { get; }

        Domain.Entity.FilterOperator Operator { get; }
    }
}
