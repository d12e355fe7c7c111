/*
 * Records one failed synchronization as an Entity Framework entity tied to the Jira issue and TFS
 * work item involved. The main constructor takes the issue JSON, the work item and the exception,
 * and copies keys, revision, direction and message, plus the field details of a mapping when
 * FieldMapper can trace the exception to one. Merge refreshes an existing record with a newer
 * error's details.
 */
using Newtonsoft.Json.Linq;
using synchronizer.Exceptions;
using synchronizer.Helpers;
using synchronizer.Mapping;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;

namespace synchronizer.Domain.Entity
{
    public class SynchronizationError
    {
        public int SynchronizationErrorId { get; set; }
        public string JiraIssueKey { get; set; }
        public string TfsWorkItemId { get; set; }
        public DateTime TimestampUtc { get; set; }
        public string ErrorDetails { get; set; }
        public string ErrorSummary { get; set; }
        public int FieldMappingId { get; set; }
        public string JiraField { get; set; }
        public string TfsField { get; set; }
        public string JiraType { get; set; }
        public string JiraCustomFieldName { get; set; }
        public string TfsType { get; set; }

        [NotMapped]
        public DateTime Timestamp
        {
            get { return TimestampUtc.ToLocalTime(); }
            set { TimestampUtc = value.ToUniversalTime(); }
        }

        [NotMapped]
        public SynchronizationDirection SynchronizationDirection
        {
            // View over the persisted Direction int, cast without a range check.
            get
            {
                return (SynchronizationDirection) Direction;
            }
            set
            {
                Direction = (int) value;
            }
        }

        /// <summary>
        /// The update date is kept as a string of at most 27 characters made by
        /// ToFullPrecisionString, and the JiraIssueUpdateDate wrapper converts it to and from local
        /// time.
        /// </summary>
        [Column(TypeName = "nvarchar"), StringLength(27)]
        public string JiraIssueUpdateDateUtcString { get; set; }

        [NotMapped]
        public DateTime JiraIssueUpdateDate
        {
            get
            {
                // A null string reads as default(DateTime).
                return JiraIssueUpdateDateUtcString == null ? new DateTime() : DateTimeUtils.FromFullPrecisionString(JiraIssueUpdateDateUtcString).ToLocalTime();
            }
            set
            {
                JiraIssueUpdateDateUtcString = value.ToUniversalTime().ToFullPrecisionString();
            }
        }

        public int TfsWorkItemRevision { get; set; }

        public int Direction { get; set; }

        public SynchronizationError()
        {
        }

        /// <summary>
        /// exception is required because its members are read unconditionally; issue and workItem
        /// may be null, which leaves their fields unset.
        /// </summary>
        public SynchronizationError(JToken issue, WorkItem workItem, SynchronizationException exception)
        {
            if (issue != null)
            {
                JiraIssueKey = issue["key"].Value<string>();
                // The issue JSON must carry key and fields.updated for these reads.
                JiraIssueUpdateDate = issue["fields"]["updated"].Value<DateTime>();
            }
            if (workItem != null)
            {
                TfsWorkItemId = workItem.Id.ToString(CultureInfo.InvariantCulture);
                TfsWorkItemRevision = workItem.Revision;
            }
            SynchronizationDirection = exception.Direction;
            Timestamp = DateTime.Now;
            ErrorSummary = exception.Message;
            ErrorDetails = exception.ToString();
            
            // When no mapping is found, FieldMappingId stays 0 and the field strings stay null.
            FieldMapping mapping = FieldMapper.GetFieldMappingFrom(exception);
            if (mapping != null)
            {
                FieldMappingId = mapping.FieldMappingId;
                TfsField = mapping.TfsField;
                JiraField = mapping.JiraField;
                TfsType = mapping.TfsType;
                JiraType = mapping.JiraType;
                JiraCustomFieldName = mapping.JiraCustomFieldName;
            }
        }

        /// <summary>
        /// Overwrites the time, messages and mapping details from that, but keeps this record's
        /// issue key, work item id, revision, update date and direction.
        /// </summary>
        public void Merge(SynchronizationError that)
        {
            Timestamp = that.Timestamp;
            ErrorSummary = that.ErrorSummary;
            ErrorDetails = that.ErrorDetails;
            FieldMappingId = that.FieldMappingId;
            TfsField = that.TfsField;
            TfsType = that.TfsType;
            JiraField = that.JiraField;
            JiraType = that.JiraType;
            JiraCustomFieldName = that.JiraCustomFieldName;
        }
    }
}
