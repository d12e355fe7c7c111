/*
 * Records that a Jira issue and a TFS work item were synchronized, together with when this
 * happened, the issue's update time and the work item revision at that moment. The two timestamps
 * are stored as UTC strings with a capped length. The unmapped DateTime properties convert to and
 * from those strings and expose local time. Merge copies only the time and revision data from
 * another record, leaving the id and both keys unchanged.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;
using System.Text;
using synchronizer.Helpers;

namespace synchronizer.Domain.Entity
{
    public class Synchronization
    {
        public int SynchronizationId { get; set; }
        public string IssueKey { get; set; }
        public string WorkItemId { get; set; }
        /// <summary>
        /// Capped at 27 characters; the text is produced by ToFullPrecisionString in the
        /// SynchronizationDate setter.
        /// </summary>
        [Column(TypeName = "nvarchar")]
        [StringLength(27)]
        public string SynchronizationDateUtcString { get; set; }

        [Column(TypeName = "nvarchar")]
        [StringLength(27)]
        public string JiraIssueUpdateDateUtcString { get; set; }
        public int TfsWorkItemRevision { get; set; }

        [NotMapped]
        public DateTime SynchronizationDate
        {
            // Reading parses the stored UTC text and converts it to local time; writing converts
            // to UTC first, so the column always holds UTC.
            get { return DateTimeUtils.FromFullPrecisionString(SynchronizationDateUtcString).ToLocalTime(); }
            set { SynchronizationDateUtcString = value.ToUniversalTime().ToFullPrecisionString(); }
        }

        [NotMapped]
        public DateTime JiraIssueUpdateDate
        {
            get { return DateTimeUtils.FromFullPrecisionString(JiraIssueUpdateDateUtcString).ToLocalTime(); }
            set { JiraIssueUpdateDateUtcString = value.ToUniversalTime().ToFullPrecisionString(); }
        }

        public Synchronization()
        {
        }

        public Synchronization(string jiraIssueKey, string tfsWorkItemId, DateTime timestamp, DateTime jiraIssueUpdateDate, int tfsWorkItemRevision)
        {
            IssueKey = jiraIssueKey;
            WorkItemId = tfsWorkItemId;
            // Assigned through the DateTime properties so that the string columns are filled with
            // UTC text.
            SynchronizationDate = timestamp;
            JiraIssueUpdateDate = jiraIssueUpdateDate;
            TfsWorkItemRevision = tfsWorkItemRevision;
        }

        public void Merge(Synchronization that)
        {
            SynchronizationDate = that.SynchronizationDate;
            JiraIssueUpdateDate = that.JiraIssueUpdateDate;
            TfsWorkItemRevision = that.TfsWorkItemRevision;
        }

        public override string ToString()
        {
            var result = new StringBuilder();
            // Both dates are printed from the local-time properties, not from the stored UTC
            // strings.
            result
                .Append("Synchronization [")
                .Append("SynchronizationId=").Append(SynchronizationId)
                .Append("; IssueKey=").Append(IssueKey)
                .Append("; WorkItemId=").Append(WorkItemId)
                .Append("; SynchronizationDate=").Append(SynchronizationDate.ToFullPrecisionString())
                .Append("; JiraIssueUpdateDate=").Append(JiraIssueUpdateDate.ToFullPrecisionString())
                .Append("; TfsWorkItemRevision=").Append(TfsWorkItemRevision)
                .Append("]");
            return result.ToString();
        }
    }
}
