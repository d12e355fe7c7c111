/*
 * Classifies a synchronization exception into one of a fixed set of analytics error labels by
 * searching its message for known phrases. Each label is a constant prefixed with "synchronization
 * error : ". GetErrorTypeName returns the first label whose phrases all match. When nothing
 * matches, it logs the message at debug level and falls back to UnknownError.
 */
using System;
using log4net;
using synchronizer.Helpers;

namespace synchronizer.Services.Analytics
{
    public class AnalyticsSynchronizationErrorType
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AnalyticsSynchronizationErrorType));

        /// <summary>
        /// Shared prefix, so every label reads like "synchronization error : bad request".
        /// </summary>
        private const string ActionName = "synchronization error : ";

        public const string UnknownError = ActionName + "unknown error";
        public const string JiraIssueNotFound = ActionName + "jira issue not found";
        public const string WorkItemHasNoHistoryOfStateTransitions = ActionName + "work item has no history of state transitions";
        public const string NoValueIsMapped = ActionName + "no value is mapped";
        public const string NoSprintInJira = ActionName + "there is no sprint in jira";
        public const string MethodNotAllowed = ActionName + "method not allowed";
        public const string BadGateway = ActionName + "bad gateway";
        public const string FieldInTfsDoesNotExist = ActionName + "custom field in tfs does not exist";
        public const string TreePathMappingValueNotAllowed = ActionName + "tree path mapping value not allowed";
        public const string BadRequest = ActionName + "bad request";
        public const string FieldValuesNotValid = ActionName + "field values not valid";
        public const string FieldValueIsNotAmongstAllowedValues = ActionName + "field value is not amongst allowed values";

        public static string GetErrorTypeName(Exception exception)
        {
            // Checks run in order and the first match wins, so a message containing phrases from
            // two groups gets the earlier label.
            var errorMessage = exception.Message.ToLowerInvariant();

            // All three phrases must appear; for example "JIRA issue X linked with TFS work item 5
            // not found" maps to JiraIssueNotFound.
            if (errorMessage.ContainsIgnoreCase("jira issue") &&
                errorMessage.ContainsIgnoreCase("linked with tfs work item") &&
                errorMessage.ContainsIgnoreCase("not found"))
            {
                return JiraIssueNotFound;
            }

            // A second wording for the same case, so both messages share one label.
            if (errorMessage.ContainsIgnoreCase("Issue Does Not Exist"))
            {
                return JiraIssueNotFound;
            }

            if (errorMessage.ContainsIgnoreCase("work item has no history of state transitions"))
            {
                return WorkItemHasNoHistoryOfStateTransitions;
            }

            // Both fragments must be present; a message with only the first falls through to the
            // later checks.
            if (errorMessage.ContainsIgnoreCase("mapping mode is set to map Values") &&
                errorMessage.ContainsIgnoreCase("and no default value is selected"))
            {
                return NoValueIsMapped;
            }

            if (errorMessage.ContainsIgnoreCase("trying to synchronize the sprint field in jira by sprint name, but there is no sprint in jira called"))
            {
                return NoSprintInJira;
            }

            // HTTP failures are recognized by the status code and reason text as they appear in
            // the message, e.g. "(405) method not allowed".
            if (errorMessage.ContainsIgnoreCase("(405) method not allowed"))
            {
                return MethodNotAllowed;
            }

            if (errorMessage.ContainsIgnoreCase("(502) bad gateway"))
            {
                return BadGateway;
            }

            if (errorMessage.ContainsIgnoreCase("a field definition") &&
                errorMessage.ContainsIgnoreCase("in the work item type definition file does not exist"))
            {
                return FieldInTfsDoesNotExist;
            }

            if (errorMessage.ContainsIgnoreCase("no treepath allowed value ending with") &&
                errorMessage.ContainsIgnoreCase("was found for field"))
            {
                return TreePathMappingValueNotAllowed;
            }

            // Requires the full "the remote server returned an error" wording, so a bare "(400)
            // bad request" does not match here.
            if (errorMessage.ContainsIgnoreCase("the remote server returned an error: (400) bad request"))
            {
                return BadRequest;
            }

            if (errorMessage.ContainsIgnoreCase("field values were not valid and could not be set"))
            {
                return FieldValuesNotValid;
            }

            if (errorMessage.ContainsIgnoreCase("is not amongst allowed values for field"))
            {
                return FieldValueIsNotAmongstAllowedValues;
            }
                
            // Unmatched messages are logged with their original casing before the generic label is
            // returned.
            Log.DebugFormat("The following error type is unknown for analytics: '{0}'",exception.Message);

            return UnknownError;
        }
    }
}
