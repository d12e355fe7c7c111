/*
 * Converts a JIRA field value in JSON into a list of strings, using the field's metadata to decide
 * how. An array field is mapped element by element, and any other value is treated as a single
 * element. Each element becomes either a plain scalar string or, for compound fields, a named
 * attribute of an object, optionally joined with a child object's same attribute. Elements that
 * yield null are dropped, so the list can be empty.
 */
namespace synchronizer.Mapping
{
    using Domain.Entity;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class JiraValues
    {
        public static List<string> ExtractStringListFromJiraValue(JToken jiraValue, JiraFieldMeta fieldMeta)
        {
            if ("array".Equals(fieldMeta.Type) && jiraValue is JArray)
                return jiraValue.Select(val => ExtractStringFromSingleJiraValue(val, fieldMeta))
                    .Where(val => val != null)
                    .ToList();

            return new List<string> {ExtractStringFromSingleJiraValue(jiraValue, fieldMeta)}
                .Where(val => val != null)
                .ToList();
        }

        private static String ExtractStringFromSingleJiraValue(JToken jiraValue, JiraFieldMeta fieldMeta)
        {
            if (fieldMeta.HasCompoundValue)
            {
                if (!(jiraValue is JObject))
                    return null;

                if (jiraValue[fieldMeta.CompoundValueAttributeName] == null)
                    return null;

                String extractedString = jiraValue[fieldMeta.CompoundValueAttributeName].Value<String>();

                if (fieldMeta.HasChildValue && jiraValue[fieldMeta.ChildValueAttributeName] != null)
                    extractedString += " - " + jiraValue[fieldMeta.ChildValueAttributeName][fieldMeta.CompoundValueAttributeName].Value<String>();

                return extractedString;
            }
            else
            {
                if (!(jiraValue is JValue))
                    return null;

                return jiraValue.Value<String>();
            }
        }
    }
}
