/*
 * Pairs a Jira value with a TFS value, optionally flagged as default, and can copy another mapping
 * under a new id.
 */
using synchronizer.Models.Export;
using System.ComponentModel.DataAnnotations;

namespace synchronizer.Domain.Entity
{
    [ExportAs(typeof(IValueMappingExport))]
    public class ValueMapping : IValueMappingExport
    {
        public int ValueMappingId { get; set; }
        public string JiraValue { get; set; }
        public string TfsValue { get; set; }
        public bool IsDefault { get; set; }

        public ValueMapping()
        {
        }

        /// <summary>
        /// Copies every field except the id, which the caller supplies.
        /// </summary>
        public ValueMapping(int id, ValueMapping that)
        {
            ValueMappingId = id;
            JiraValue = that.JiraValue;
            TfsValue = that.TfsValue;
            IsDefault = that.IsDefault;
        }
    }
}
