/*
 * Converts field values between TFS work items and Jira issue JSON, following the field mappings
 * stored in a sync profile. The public entry points first find the FieldMapping by its Jira or TFS
 * field name, and throw ArgumentException if there is none. They then branch on the mapping mode.
 * Value-map mode resolves values through the mapping's ValueMappings, with default-value
 * fallbacks. The convert, copy-last-path-part and no-conversion modes all go through ValueCaster
 * via an IntermediateFieldValue. Separate filter methods decide which mappings take part when an
 * item is created and when it is updated. The only shared state is the static logger.
 */
using System;
using System.Linq;
using synchronizer.Helpers;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;
using synchronizer.Services;
using synchronizer.Utils;
using log4net;

namespace synchronizer.Mapping
{
	public class FieldMapper
	{
		private readonly static ILog Log = LogManager.GetLogger(typeof(FieldMapper));

		/// <summary>
		/// Yields the Jira field names of every mapping that passes ShouldBeUsedForJiraIssue. The
		/// query is deferred, so the filter runs each time the result is enumerated.
		/// </summary>
		public static System.Collections.Generic.IEnumerable<string> GetJiraFieldsMapped(System.Collections.Generic.IEnumerable<FieldMapping> fieldMappings, bool forCreate)
		{
			return Enumerable.Select<synchronizer.Domain.Entity.FieldMapping, string>(Enumerable.Where<synchronizer.Domain.Entity.FieldMapping>(fieldMappings, (FieldMapping fieldMapping) => FieldMapper.ShouldBeUsedForJiraIssue(fieldMapping, forCreate)), (FieldMapping fieldMapping) => fieldMapping.JiraField);
		}

		/// <summary>
		/// MappingDirection is a bit set. A mapping without the to-Jira bit is never used. On
		/// create, any to-Jira mapping is used. On update, create-only mappings and two special
		/// field pairs are also left out. Example: a mapping with both the to-Jira and create-only
		/// bits returns true when forCreate is true and false when it is false.
		/// </summary>
		public static bool ShouldBeUsedForJiraIssue(FieldMapping fieldMapping, bool forCreate)
		{
			if ((fieldMapping.MappingDirection & FieldMapping.MAPPING_DIRECTION_TO_JIRA) == 0)
			{
				return false;
			}
			if (forCreate)
			{
				return true;
			}
			if ((fieldMapping.MappingDirection & FieldMapping.MAPPING_DIRECTION_FOR_CREATE_ONLY) != 0)
			{
				return false;
			}
			// Creator and reporter mappings are skipped on updates even when the create-only bit
			// is not set. Matching on either side of the pair is enough.
			if ("System.CreatedBy".Equals(fieldMapping.TfsField) || "reporter".Equals(fieldMapping.JiraField))
			{
				return false;
			}
			// The subtask issue-type pseudo-field is likewise applied only when an issue is
			// created.
			if ("###TFS4JIRA###.JIRA.subtask.System.WorkItemType".Equals(fieldMapping.TfsField) || "###TFS4JIRA###.JIRA.subtask.issuetype".Equals(fieldMapping.JiraField))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Same deferred projection as GetJiraFieldsMapped, but for the TFS side: it yields the TFS
		/// field names of mappings accepted by ShouldBeUsedForTFSWorkItem.
		/// </summary>
		public static System.Collections.Generic.IEnumerable<string> GetTfsFieldsMapped(System.Collections.Generic.List<FieldMapping> fieldMappings, bool forCreate)
		{
			return Enumerable.Select<synchronizer.Domain.Entity.FieldMapping, string>(Enumerable.Where<synchronizer.Domain.Entity.FieldMapping>(fieldMappings, (FieldMapping fieldMapping) => FieldMapper.ShouldBeUsedForTFSWorkItem(fieldMapping, forCreate)), (FieldMapping fieldMapping) => fieldMapping.TfsField);
		}

		/// <summary>
		/// Unlike the Jira side, this method has no exclusions for particular field names. It only
		/// requires the to-TFS bit, and it rejects create-only mappings on updates.
		/// </summary>
		public static bool ShouldBeUsedForTFSWorkItem(FieldMapping fieldMapping, bool forCreate)
		{
			if (!forCreate && (fieldMapping.MappingDirection & FieldMapping.MAPPING_DIRECTION_FOR_CREATE_ONLY) != 0)
			{
				return false;
			}
			if ((fieldMapping.MappingDirection & FieldMapping.MAPPING_DIRECTION_TO_TFS) != 0)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Chooses the subtask pseudo-field or the real issuetype field, reads the work item's type
		/// from the field the profile names, and maps that type to a Jira issue type. If fieldsMeta
		/// lacks the key, the dictionary indexer throws KeyNotFoundException.
		/// </summary>
		public static JToken GetJiraIssueType(Microsoft.TeamFoundation.Client.TfsTeamProjectCollection collection, bool subtaskType, synchronizer.Domain.Entity.SyncProfile syncProfile, System.Collections.Generic.Dictionary<string, JiraFieldMeta> fieldsMeta, WorkItem wi, bool allowSpecialValues = false)
		{
			FieldMapping fieldMappingForJiraName = FieldMapper.GetFieldMappingForJiraName(syncProfile.FieldMappings, (subtaskType ? "###TFS4JIRA###.JIRA.subtask.issuetype" : "issuetype"));
			JiraFieldMeta issueTypeMeta = fieldsMeta[(subtaskType ? "###TFS4JIRA###.JIRA.subtask.issuetype" : "issuetype")];
			if (allowSpecialValues)
			{
				// When special values are allowed, "-skip-" is added to the issue-type metadata's
				// allowed values before the mapping call, which receives that same metadata
				// object.
				issueTypeMeta.AllowedValues.Add("-skip-");
			}
			// Calling ToString on the field's Value throws if the work item's type field holds
			// null.
			string workItemType = wi.Fields[syncProfile.TfsWorkItemTypeField].Value.ToString();
			// No current Jira value is passed and noDefault is false, so in value-map mode the
			// mapping's TFS default can still apply.
			return FieldMapper.GetJiraMappedValueFor(syncProfile, collection, fieldMappingForJiraName, issueTypeMeta, workItemType, null, false);
		}

		public static string GetTfsIssueType(Microsoft.TeamFoundation.Client.TfsTeamProjectCollection collection, synchronizer.Domain.Entity.SyncProfile syncProfile, System.Collections.Generic.Dictionary<string, JiraFieldMeta> jiraFieldsMeta, JToken issue)
		{
			// The subtask flag comes from the issue's own issuetype object, so the issue JSON must
			// contain fields.issuetype.subtask.
			bool isSubtask = Newtonsoft.Json.Linq.Extensions.Value<bool>(issue["fields"]["issuetype"]["subtask"]);
			// Subtasks are looked up under the pseudo TFS field name; other issues use the
			// profile's work item type field.
			FieldMapping fieldMappingForTfsName = FieldMapper.GetFieldMappingForTfsName(syncProfile.FieldMappings, (isSubtask ? "###TFS4JIRA###.JIRA.subtask.System.WorkItemType" : syncProfile.TfsWorkItemTypeField));
			JiraFieldMeta issueTypeMeta = jiraFieldsMeta[(isSubtask ? "###TFS4JIRA###.JIRA.subtask.issuetype" : "issuetype")];
			// The null-conditional operator turns a null mapped value into a null string instead
			// of throwing.
			return FieldMapper.GetTfsMappedValueFor(syncProfile, collection, fieldMappingForTfsName, issueTypeMeta, issue["fields"]["issuetype"], null, false)?.ToString();
		}

		/// <summary>
		/// Returns an empty Optional when the mapping cannot apply, meaning the work item lacks the
		/// TFS field or the Jira field has no metadata. This keeps "not applicable" separate from a
		/// present value that maps to null.
		/// </summary>
		public static Optional<JToken> GetJiraFieldValueFromWorkItem(synchronizer.Domain.Entity.SyncProfile syncProfile, Microsoft.TeamFoundation.Client.TfsTeamProjectCollection collection, System.Collections.Generic.List<FieldMapping> fieldMappings, System.Collections.Generic.Dictionary<string, JiraFieldMeta> fieldsMeta, string fieldName, WorkItem wi, JToken currentJiraValue, bool noDefault = false)
		{
			FieldMapping fieldMappingForJiraName = FieldMapper.GetFieldMappingForJiraName(fieldMappings, fieldName);
			if (fieldMappingForJiraName.TfsField.Equals("defaultValue"))
			{
				// A mapping whose TFS side is the literal "defaultValue" always produces its
				// constant TfsDefaultValue. The work item, the metadata and the mapping mode are
				// not consulted.
				return new Optional<JToken>(new JValue(fieldMappingForJiraName.TfsDefaultValue));
			}
			if (!wi.Fields.Contains(fieldMappingForJiraName.TfsField) || !fieldsMeta.ContainsKey(fieldName))
			{
				return new Optional<JToken>();
			}
			Microsoft.TeamFoundation.WorkItemTracking.Client.Field tfsField = wi.Fields[fieldMappingForJiraName.TfsField];
			return new Optional<JToken>(FieldMapper.GetJiraMappedValueFor(syncProfile, collection, fieldMappingForJiraName, fieldsMeta[fieldName], tfsField.Value, currentJiraValue, noDefault));
		}

		/// <summary>
		/// Maps a value supplied by the caller rather than one read from a work item. There is no
		/// "defaultValue" shortcut and no check for missing metadata, so a missing fieldsMeta key
		/// throws.
		/// </summary>
		public static JToken GetJiraFieldValue(synchronizer.Domain.Entity.SyncProfile syncProfile, Microsoft.TeamFoundation.Client.TfsTeamProjectCollection collection, System.Collections.Generic.List<FieldMapping> fieldMappings, System.Collections.Generic.Dictionary<string, JiraFieldMeta> fieldsMeta, string fieldName, object value, JToken currentJiraValue, bool noDefault = false)
		{
			FieldMapping fieldMappingForJiraName = FieldMapper.GetFieldMappingForJiraName(fieldMappings, fieldName);
			return FieldMapper.GetJiraMappedValueFor(syncProfile, collection, fieldMappingForJiraName, fieldsMeta[fieldName], value, currentJiraValue, noDefault);
		}

		/// <summary>
		/// Reads the mapped Jira value out of the issue JSON and converts it for TFS. Pseudo-names
		/// are translated before the lookup, but metadata is still found under the mapping's
		/// original JiraField. Example: the JiraField "###TFS4JIRA###.JIRA.Status" reads
		/// issue.fields.status, yet uses the metadata entry keyed by the pseudo-name.
		/// </summary>
		public static object GetTfsFieldValueFromIssue(synchronizer.Domain.Entity.SyncProfile syncProfile, Microsoft.TeamFoundation.Client.TfsTeamProjectCollection collection, System.Collections.Generic.List<FieldMapping> fieldMappings, System.Collections.Generic.Dictionary<string, JiraFieldMeta> jiraFieldsMeta, string fieldName, JToken issue, object currentTfsValue, bool noDefault = false)
		{
			FieldMapping fieldMappingForTfsName = FieldMapper.GetFieldMappingForTfsName(fieldMappings, fieldName);
			string jiraFieldName = FieldMapper.ToJiraRealFieldName(fieldMappingForTfsName.JiraField);
			if (SyncProfileService.IsTimeTrackingField(jiraFieldName))
			{
				// Time-tracking attributes are not top-level issue fields; the whole timetracking
				// object is passed on for conversion.
				jiraFieldName = "timetracking";
			}
			// This runs after renaming, and none of the renamed values equal "defaultValue", so
			// only a mapping literally named that returns the constant.
			if (jiraFieldName.Equals("defaultValue"))
			{
				return fieldMappingForTfsName.JiraDefaultValue;
			}
			if (!jiraFieldsMeta.ContainsKey(fieldMappingForTfsName.JiraField))
			{
				return null;
			}
			// The JObject indexer gives null for a missing property, so an absent field reaches
			// the mapper as null.
			JToken jiraValue = issue["fields"][jiraFieldName];
			object tfsMappedValueFor = FieldMapper.GetTfsMappedValueFor(syncProfile, collection, fieldMappingForTfsName, jiraFieldsMeta[fieldMappingForTfsName.JiraField], jiraValue, currentTfsValue, noDefault);
			// For tree-path fields, an empty mapped result falls back to the root segment of the
			// current value rather than clearing the field. Example: current "Proj\Team\Sprint"
			// gives "Proj". If there is no current value, the result is null.
			if (fieldMappingForTfsName.TfsType.Equals("TreePath"))
			{
				if (tfsMappedValueFor == null || tfsMappedValueFor.ToString().Equals(""))
				{
					if (currentTfsValue == null)
					{
						return null;
					}
					return currentTfsValue.ToString().Split(new char[] { '\\' })[0];
				}
			}
			return tfsMappedValueFor;
		}

		/// <summary>
		/// A variant that takes the Jira value directly. It skips the pseudo-name translation, the
		/// time-tracking redirect, the "defaultValue" shortcut and the tree-path fallback of
		/// GetTfsFieldValueFromIssue.
		/// </summary>
		public static object GetTfsFieldValue(synchronizer.Domain.Entity.SyncProfile syncProfile, Microsoft.TeamFoundation.Client.TfsTeamProjectCollection collection, System.Collections.Generic.List<FieldMapping> fieldMappings, System.Collections.Generic.Dictionary<string, JiraFieldMeta> jiraFieldsMeta, string fieldName, JToken fieldValue, object currentTfsValue, bool noDefault = false)
		{
			FieldMapping fieldMappingForTfsName = FieldMapper.GetFieldMappingForTfsName(fieldMappings, fieldName);
			if (!jiraFieldsMeta.ContainsKey(fieldMappingForTfsName.JiraField))
			{
				return null;
			}
			return FieldMapper.GetTfsMappedValueFor(syncProfile, collection, fieldMappingForTfsName, jiraFieldsMeta[fieldMappingForTfsName.JiraField], fieldValue, currentTfsValue, noDefault);
		}

		/// <summary>
		/// Maps the internal status and resolution pseudo-field names to the real Jira field names.
		/// Any other name, including null, is returned unchanged.
		/// </summary>
		public static string ToJiraRealFieldName(string field)
		{
			if ("###TFS4JIRA###.JIRA.Status".Equals(field))
			{
				return "status";
			}
			if ("###TFS4JIRA###.JIRA.Resolution".Equals(field))
			{
				return "resolution";
			}
			return field;
		}

		/// <summary>
		/// Removes the "Seconds" suffix from the three time-tracking attribute names. Example:
		/// "timeSpentSeconds" becomes "timeSpent". Other names pass through unchanged.
		/// </summary>
		public static string ToJiraRealCompoundValueAttributeName(string name)
		{
			if ("originalEstimateSeconds".Equals(name))
			{
				return "originalEstimate";
			}
			if ("remainingEstimateSeconds".Equals(name))
			{
				return "remainingEstimate";
			}
			if ("timeSpentSeconds".Equals(name))
			{
				return "timeSpent";
			}
			return name;
		}

		/// <summary>
		/// Recovers the mapping carried by a MappingException. Any other exception type, or null,
		/// yields null.
		/// </summary>
		public static FieldMapping GetFieldMappingFrom(System.Exception exception)
		{
			MappingException mappingException = exception as MappingException;
			if (mappingException != null)
			{
				return mappingException.Mapping;
			}
			return null;
		}

		/// <summary>
		/// Dispatches on the mapping mode. The three non-value-map modes share one path, so any
		/// difference between them must live in ValueCaster. An unknown mode throws a
		/// MappingException that carries the mapping, which GetFieldMappingFrom can later extract.
		/// </summary>
		private static JToken GetJiraMappedValueFor(synchronizer.Domain.Entity.SyncProfile syncProfile, Microsoft.TeamFoundation.Client.TfsTeamProjectCollection collection, FieldMapping mapping, JiraFieldMeta jiraFieldMeta, object tfsValue, JToken currentJiraValue, bool noDefault = false)
		{
			int mappingMode = mapping.MappingMode;
			if (mappingMode == FieldMapping.MAPPING_MODE_VALUEMAP)
			{
				return FieldMapper.GetJiraMappedValueForTfsFieldFromValueMap(syncProfile, collection, mapping, jiraFieldMeta, tfsValue, currentJiraValue, noDefault);
			}
			if (mappingMode == FieldMapping.MAPPING_MODE_CONVERT_TYPES || mappingMode == FieldMapping.MAPPING_MODE_COPY_LAST_PATH_PART || mappingMode == FieldMapping.MAPPING_MODE_WITHOUT_CONVERSION)
			{
				// Conversion takes two steps. The TFS value is first normalised into an
				// IntermediateFieldValue and then shaped into a Jira token according to the field
				// metadata.
				IntermediateFieldValue intermediateValue = ValueCaster.TfsValueToIntermediateValue(syncProfile, collection, tfsValue, mapping, jiraFieldMeta);
				return ValueCaster.IntermediateValueToJiraValue(syncProfile, intermediateValue, mapping, jiraFieldMeta);
			}
			throw new MappingException(string.Concat("Mapping mode ", mapping.MappingMode, " not yet supported"), mapping);
		}

		/// <summary>
		/// Mirror of GetJiraMappedValueFor for the Jira-to-TFS direction, with the same mode
		/// dispatch and the same exception.
		/// </summary>
		private static object GetTfsMappedValueFor(synchronizer.Domain.Entity.SyncProfile syncProfile, Microsoft.TeamFoundation.Client.TfsTeamProjectCollection collection, FieldMapping mapping, JiraFieldMeta jiraFieldMeta, JToken jiraValue, object currentTfsValue, bool noDefault = false)
		{
			int mappingMode = mapping.MappingMode;
			if (mappingMode == FieldMapping.MAPPING_MODE_VALUEMAP)
			{
				return FieldMapper.GetTfsMappedValueForJiraFieldFromValueMap(syncProfile, collection, mapping, jiraFieldMeta, jiraValue, currentTfsValue, noDefault);
			}
			if (mappingMode == FieldMapping.MAPPING_MODE_CONVERT_TYPES || mappingMode == FieldMapping.MAPPING_MODE_COPY_LAST_PATH_PART || mappingMode == FieldMapping.MAPPING_MODE_WITHOUT_CONVERSION)
			{
				IntermediateFieldValue intermediateValue = ValueCaster.JiraValueToIntermediateValue(syncProfile, collection, jiraValue, mapping, jiraFieldMeta);
				return ValueCaster.IntermediateValueToTfsValue(syncProfile, intermediateValue, collection, mapping, jiraFieldMeta);
			}
			throw new MappingException(string.Concat("Mapping mode ", mapping.MappingMode, " not yet supported"), mapping);
		}

		/// <summary>
		/// The order of the steps matters. A missing map throws first. An empty TFS value then
		/// short-circuits to the default or an empty value. Next come the map lookup, the noDefault
		/// null, the default value, and the root tree-path case. Only then does the method throw
		/// with a message naming both fields.
		/// </summary>
		private static JToken GetJiraMappedValueForTfsFieldFromValueMap(synchronizer.Domain.Entity.SyncProfile syncProfile, Microsoft.TeamFoundation.Client.TfsTeamProjectCollection collection, FieldMapping mapping, JiraFieldMeta jiraFieldMeta, object tfsValue, JToken currentJiraValue, bool noDefault)
		{
			if (mapping.ValueMappings == null)
			{
				throw new MappingException("No value map available for mapping " + FieldMapper.DescribeMapping(mapping), mapping);
			}
			// A value whose ToString is empty counts the same as null here.
			if (tfsValue == null || string.IsNullOrEmpty(tfsValue.ToString()))
			{
				if (!noDefault && mapping.TfsDefaultValue != null)
				{
					// The "-empty-" sentinel stands for an explicit empty default and becomes a
					// null intermediate value.
					string tfsDefaultValue = (mapping.TfsDefaultValue == "-empty-" ? null : mapping.TfsDefaultValue);
					Log.Debug(string.Format("TFS default value: {0}", tfsDefaultValue));
					return ValueCaster.IntermediateValueToJiraValue(syncProfile, new IntermediateFieldValue(tfsDefaultValue), mapping, jiraFieldMeta);
				}
				// Even when noDefault is set, an empty TFS value yields a converted empty value,
				// not the null returned further down.
				return ValueCaster.IntermediateValueToJiraValue(syncProfile, new IntermediateFieldValue(), mapping, jiraFieldMeta);
			}
			// The current Jira value is reduced to its first text element to break ties between
			// several mappings. FirstOrDefault gives null when there are no elements.
			string currentJiraText = Enumerable.FirstOrDefault(ValueCaster.JiraValueToIntermediateValue(syncProfile, collection, currentJiraValue, mapping, jiraFieldMeta).Value);
			ValueMapping valueMapping = FieldMapper.GetValueMappingForTfsValue(mapping, tfsValue.ToString(), currentJiraText);
			Log.Debug(string.Format("Value mappings to use: {0}", valueMapping));
			if (valueMapping != null)
			{
				return ValueCaster.IntermediateValueToJiraValue(syncProfile, new IntermediateFieldValue(valueMapping.JiraValue), mapping, jiraFieldMeta);
			}
			if (noDefault)
			{
				return null;
			}
			if (mapping.TfsDefaultValue != null)
			{
				string tfsDefaultValue = (mapping.TfsDefaultValue == "-empty-" ? null : mapping.TfsDefaultValue);
				Log.Debug(string.Format("TFS default value: {0}", tfsDefaultValue));
				return ValueCaster.IntermediateValueToJiraValue(syncProfile, new IntermediateFieldValue(tfsDefaultValue), mapping, jiraFieldMeta);
			}
			// A tree path with no backslash is a root-level value, and it maps to an empty Jira
			// value instead of failing. Example: "Proj" splits into 1 part and is accepted;
			// "Proj\Team" splits into 2 and reaches the throw.
			if (mapping.TfsType.Equals("TreePath") && tfsValue.ToString().Split(new char[] { '\\' }).Length.Equals(1))
			{
				return ValueCaster.IntermediateValueToJiraValue(syncProfile, new IntermediateFieldValue(""), mapping, jiraFieldMeta);
			}
			throw new MappingException(string.Concat(new object[] { "Cannot determine JIRA ", mapping.JiraField, " field value: mapping mode is set to Map Values, no JIRA value is mapped for TFS value '", tfsValue, "' and no default value is selected. Add mapping for a given value, select default value or switch mapping type to Copy Values for (JIRA ", mapping.JiraField, " - TFS ", mapping.TfsField, ") field mapping." }), mapping);
		}

		/// <summary>
		/// Reverse of the method above. A Jira value with no text skips the lookup and goes
		/// straight to the default logic. Matched and default values are returned as raw strings,
		/// without ValueCaster conversion.
		/// </summary>
		private static object GetTfsMappedValueForJiraFieldFromValueMap(synchronizer.Domain.Entity.SyncProfile syncProfile, Microsoft.TeamFoundation.Client.TfsTeamProjectCollection collection, FieldMapping mapping, JiraFieldMeta jiraFieldMeta, JToken jiraValue, object currentTfsValue, bool noDefault)
		{
			if (mapping.ValueMappings == null)
			{
				throw new MappingException("No value map available for mapping " + FieldMapper.DescribeMapping(mapping), mapping);
			}
			string jiraText = Enumerable.FirstOrDefault(ValueCaster.JiraValueToIntermediateValue(syncProfile, collection, jiraValue, mapping, jiraFieldMeta).Value);
			if (jiraText != null)
			{
				// The current TFS value is turned into text so it can settle ties between several
				// mappings for the same Jira value.
				ValueMapping valueMappingForJiraValue = FieldMapper.GetValueMappingForJiraValue(mapping, jiraText, StringExtensions.NullableToString(currentTfsValue));
				if (valueMappingForJiraValue != null)
				{
					return valueMappingForJiraValue.TfsValue;
				}
			}
			if (noDefault)
			{
				return null;
			}
			if (mapping.JiraDefaultValue != null)
			{
				if (!(mapping.JiraDefaultValue == "-empty-"))
				{
					return mapping.JiraDefaultValue;
				}
				return null;
			}
			throw new MappingException(string.Concat(new string[] { "Cannot determine TFS ", mapping.TfsField, " field value: mapping mode is set to Map Values, no TFS value is mapped for JIRA value '", jiraText, "' and no default value is selected. Add mapping for a given value, select default value or switch mapping type to Copy Values for (JIRA ", mapping.JiraField, " - TFS ", mapping.TfsField, ") field mapping." }), mapping);
		}

		/// <summary>
		/// Selects one ValueMapping by exact, case-sensitive string match. One candidate is
		/// returned as is; none gives null. With several, the candidate whose Jira side equals the
		/// current Jira value wins, so the existing value is kept. Otherwise the first candidate
		/// flagged IsDefault is used, or null. Example: "Active" is mapped to "Open" and "Reopened"
		/// and the current value is "Reopened"; the result is "Reopened".
		/// </summary>
		public static ValueMapping GetValueMappingForTfsValue(FieldMapping fieldMapping, string tfsValue, string currentJiraValue)
		{
			Log.Debug(string.Format("Get value mapping for TFS '{0}' and current JIRA value '{1}'", tfsValue, currentJiraValue));
			System.Collections.Generic.List<ValueMapping> candidates = Enumerable.ToList(Enumerable.Where(fieldMapping.ValueMappings, (ValueMapping valueMapping) => valueMapping.TfsValue.Equals(tfsValue)));
			if (candidates.Count == 1)
			{
				return candidates[0];
			}
			// Because a count of one was handled above, this branch only catches zero candidates.
			if (candidates.Count <= 1)
			{
				return null;
			}
			ValueMapping mappingForCurrentValue = candidates.Find((ValueMapping valueMapping) => valueMapping.JiraValue.Equals(currentJiraValue));
			if (mappingForCurrentValue == null)
			{
				return candidates.Find((ValueMapping valueMapping) => valueMapping.IsDefault);
			}
			return mappingForCurrentValue;
		}

		/// <summary>
		/// Same selection rules as GetValueMappingForTfsValue with the two sides swapped. Here the
		/// current TFS value settles ties, and IsDefault is the fallback.
		/// </summary>
		public static ValueMapping GetValueMappingForJiraValue(FieldMapping fieldMapping, string jiraValue, string currentTfsValue)
		{
			System.Collections.Generic.List<ValueMapping> candidates = Enumerable.ToList(Enumerable.Where(fieldMapping.ValueMappings, (ValueMapping valueMapping) => valueMapping.JiraValue.Equals(jiraValue)));
			if (candidates.Count == 1)
			{
				return candidates[0];
			}
			if (candidates.Count <= 1)
			{
				return null;
			}
			ValueMapping mappingForCurrentValue = candidates.Find((ValueMapping valueMapping) => valueMapping.TfsValue.Equals(currentTfsValue));
			if (mappingForCurrentValue == null)
			{
				mappingForCurrentValue = candidates.Find((ValueMapping valueMapping) => valueMapping.IsDefault);
			}
			return mappingForCurrentValue;
		}

		/// <summary>
		/// True when any mapping names exactly this Jira field, whatever its direction or mode.
		/// </summary>
		public static bool IsJiraFieldMapped(System.Collections.Generic.IEnumerable<FieldMapping> mappings, string jiraFieldName)
		{
			return Enumerable.FirstOrDefault(Enumerable.Where(mappings, (FieldMapping m) => jiraFieldName.Equals(m.JiraField))) != null;
		}

		/// <summary>
		/// The first matching mapping wins when several share a Jira name. A miss throws
		/// ArgumentException, which reaches the callers of every public lookup method above.
		/// </summary>
		private static FieldMapping GetFieldMappingForJiraName(System.Collections.Generic.IEnumerable<FieldMapping> mappings, string name)
		{
			FieldMapping fieldMapping = Enumerable.FirstOrDefault(Enumerable.Where(mappings, (FieldMapping m) => name.Equals(m.JiraField)));
			if (fieldMapping == null)
			{
				throw new System.ArgumentException("No JIRA mapping for field \"" + name + "\"");
			}
			return fieldMapping;
		}

		/// <summary>
		/// TFS-name counterpart with the same first-match rule and the same ArgumentException on a
		/// miss.
		/// </summary>
		private static FieldMapping GetFieldMappingForTfsName(System.Collections.Generic.IEnumerable<FieldMapping> mappings, string name)
		{
			FieldMapping fieldMapping = Enumerable.FirstOrDefault(Enumerable.Where(mappings, (FieldMapping m) => name.Equals(m.TfsField)));
			if (fieldMapping == null)
			{
				throw new System.ArgumentException("No TFS mapping for field \"" + name + "\"");
			}
			return fieldMapping;
		}

		/// <summary>
		/// Builds an identifying label for error messages, for example "#7 (JIRA: priority, TFS:
		/// Microsoft.VSTS.Common.Priority)".
		/// </summary>
		private static string DescribeMapping(FieldMapping mapping)
		{
			return string.Concat(new object[] { "#", mapping.FieldMappingId, " (JIRA: ", mapping.JiraField, ", TFS: ", mapping.TfsField, ")" });
		}
	}
}
