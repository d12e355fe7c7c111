/*
 * Turns a Jira issue JSON token into its key and a map from each field name to a list of string
 * values. Field metadata is first widened so that real Jira field names also find their metadata.
 * Each field is then converted through that metadata, or kept as its raw JSON text in a one-item
 * list.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;
using synchronizer.Helpers;
using synchronizer.Mapping;

namespace synchronizer.Models {
    public class IssueModel {
        public string Key { get; set; }
        public Dictionary<string, IEnumerable<string>> Fields { get; set; }

        public IssueModel (JToken issue, Dictionary<string, JiraFieldMeta> jiraFieldsMeta) {
            var allJiraFieldsMeta = getAllJiraFieldsMeta (jiraFieldsMeta);

            Key = (string)issue["key"];
            Fields = new Dictionary<string, IEnumerable<string>> ();
            // A field with no metadata keeps its whole JSON text as one string, so a nested object
            // becomes a single entry rather than being split.
            foreach (JProperty field in issue["fields"]) {
                var values = allJiraFieldsMeta.ContainsKey (field.Name)
                    ? JiraValues.ExtractStringListFromJiraValue (field.Value, allJiraFieldsMeta [field.Name])
                    : new List<string> { field.Value.ToString () };

                Fields.Add (field.Name, values);
            }
        }

        private Dictionary<string, JiraFieldMeta> getAllJiraFieldsMeta (Dictionary<string, JiraFieldMeta> jiraFieldsMeta) {
            var allFields = new Dictionary<string, JiraFieldMeta> ();
            foreach (var kv in jiraFieldsMeta) {
                // An alias entry is added only when the mapped real name differs from the key, so
                // unchanged names are not added twice. Two keys that map to the same real name
                // would make Add throw.
                if (kv.Key != FieldMapper.ToJiraRealFieldName (kv.Key))
                    allFields.Add (FieldMapper.ToJiraRealFieldName (kv.Key), kv.Value);
            }
            return jiraFieldsMeta.Merge (allFields);
        }
    }
}
