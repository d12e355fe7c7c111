/*
 * Stores one synchronization filter: a field, a value to compare against, a filter type and an
 * operator. Both enums are persisted as the integer columns TypeInt and OperatorInt, and the
 * unmapped Type and Operator properties cast between them. Merge overwrites every field except
 * FilterId with the values of another filter.
 */
using synchronizer.Models.Export;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace synchronizer.Domain.Entity
{
    [ExportAs(typeof(ISynchronizationFilterExport))]
    public class SynchronizationFilter : ISynchronizationFilterExport
    {
        [Key]
        public int FilterId { get; set; }

        [DataMember]
        public string FieldName { get; set; }

        [DataMember]
        public string FieldId { get; set; }

        [DataMember]
        public string FieldValue { get; set; }

        public int TypeInt { get; set; }

        [NotMapped]
        [DataMember]
        public FilterType Type { get { return (FilterType)TypeInt; } set { TypeInt = (int)value; } }

        public int OperatorInt { get; set; }

        [NotMapped]
        [DataMember]
        public FilterOperator Operator { get { return (FilterOperator)OperatorInt; } set { OperatorInt = (int)value; } }

        public void Merge(SynchronizationFilter newFilter)
        {
            FieldName = newFilter.FieldName;
            FieldId = newFilter.FieldId;
            FieldValue = newFilter.FieldValue;
            Type = newFilter.Type;
            Operator = newFilter.Operator;
        }
    }
}
