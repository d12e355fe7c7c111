/*
 * Converts a JIRA sprint field, which holds an array of sprint entries, into one intermediate
 * value. Entries are parsed in order, either from JSON objects or from strings with
 * comma-separated key=value pairs inside brackets. The first sprint that is not closed wins;
 * otherwise the last one parsed is used. The result holds the sprint id as text when the mapping
 * mode is without conversion, and the sprint name otherwise. A non-array value or an empty array
 * yields an empty value, while unrecognised entry types and unparseable strings throw.
 */
namespace synchronizer.Mapping
{
    using Models;
    using Newtonsoft.Json.Linq;
    using Domain.Entity;
    using log4net;
    using System;
    using System.Linq;

    public class SprintValueCaster
    {
        public IntermediateFieldValue JiraValueToIntermediateValue(JToken jiraValue, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            if (jiraValue is JArray)
            {
                var highestPrioritySprint = GetFirstNotClosedSprintOrLastClosed((JArray)jiraValue);
                if (highestPrioritySprint != null)
                    return new IntermediateFieldValue(mapping.MappingMode == FieldMapping.MAPPING_MODE_WITHOUT_CONVERSION ? highestPrioritySprint.Id.ToString() : highestPrioritySprint.Name);
            }

            return new IntermediateFieldValue();
        }

        private static JiraGhSprint GetFirstNotClosedSprintOrLastClosed(JArray jArrayFieldValue)
        {
            JiraGhSprint singleSprintFormatted = null;
            // The loop stops at the first open sprint. If all sprints are closed, the variable
            // keeps the last element, so [closed A, closed B] yields B, and an empty array yields
            // null.
            foreach (JToken singleSprintJToken in jArrayFieldValue)
            {
                singleSprintFormatted = ExtractSprintFromSomeJTokenFieldValue(singleSprintJToken);
                if (!singleSprintFormatted.IsClosed())
                    break;
            }
            return singleSprintFormatted;
        }

        private static JiraGhSprint ExtractSprintFromSomeJTokenFieldValue(JToken singleSprintJToken)
        {
            switch (singleSprintJToken.Type)
            {
                case JTokenType.Object:
                    return ExtractSprintFromJObject(singleSprintJToken as JObject);

                case JTokenType.String:
                    return ExtractSprintFromString(singleSprintJToken.Value<string>());

                default:
                    Log.Debug($"Not recognized sprint value: ({singleSprintJToken})");
                    // Only objects and strings are accepted here; any other token type aborts the
                    // whole conversion.
                    throw new Exception($"Could not extract sprint from JIRA issue. JIRA has returned JToken of type: {singleSprintJToken.Type}.");
            }
        }

        private static JiraGhSprint ExtractSprintFromJObject(JObject jObject)
        {
            return JiraGhSprint.FromJToken(jObject);
        }

        private static JiraGhSprint ExtractSprintFromString(String sprintString)
        {
            int startIndex = sprintString.IndexOf('[') + 1;
            int endIndex = sprintString.LastIndexOf(']');

            if (AreStartAndEndMarkersPresent(startIndex, endIndex))
            {
                // For example, the text "x[id=5,name=S1,state=ACTIVE]" splits inside the brackets
                // into three fields, giving id 5, name S1 and state ACTIVE.
                string[] allFields = sprintString.Substring(startIndex, endIndex - startIndex).Split(',');
                var id = TryGetSprintFieldValue(allFields, "id=");
                var name = TryGetSprintFieldValue(allFields, "name=");
                var state = TryGetSprintFieldValue(allFields, "state=");

                if (id != null && name != null && state != null)
                {
                    return new JiraGhSprint(Int32.Parse(id), name, state);
                }
            }
            throw new Exception($"Error parsing JIRA sprint from string value: ({sprintString})");
        }

        private static bool AreStartAndEndMarkersPresent(int startIndex, int endIndex)
        {
            return (startIndex != -1) && (endIndex != -1) && (endIndex > startIndex);
        }

        private static String TryGetSprintFieldValue(string[] allFields, string fieldMarker)
        {
            // This matches on the first field that starts with the marker. A marker with nothing
            // after it counts as absent.
            var sprintFieldWithPossibleValue = allFields.FirstOrDefault(x => x.StartsWith(fieldMarker));
            if (sprintFieldWithPossibleValue != null && (sprintFieldWithPossibleValue.Length > fieldMarker.Length))
                return sprintFieldWithPossibleValue.Substring(fieldMarker.Length);

            return null;
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(SprintValueCaster));
    }
}
