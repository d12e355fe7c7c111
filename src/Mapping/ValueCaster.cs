/*
 * Field values travel in two pipelines. TFS to JIRA goes through TfsValueToIntermediateValue and
 * then IntermediateValueToJiraValue. JIRA to TFS goes through JiraValueToIntermediateValue and
 * then IntermediateValueToTfsValue. The intermediate form holds either a list of strings with the
 * raw source text or a resolved TFS user identity, and an empty instance stands for a missing
 * value. ToJiraItem shapes single JIRA items, and ParseNumber reads every number with the
 * invariant culture. Conversion problems surface as MappingException carrying the mapping, while
 * malformed dates or booleans surface as the framework's own parse exceptions.
 */
namespace synchronizer.Mapping
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Web;
    using Domain.Entity;
    using Microsoft.TeamFoundation.Client;
    using Newtonsoft.Json.Linq;
    using Services;

    /// <summary>
    /// Converts field values between TFS and JIRA through IntermediateFieldValue. The JIRA side is decided by the
    /// field's schema (JiraFieldMeta), the TFS side by the mapping's TFS field type and mapping mode.
    /// </summary>
    public static class ValueCaster
    {
        /// <summary>
        /// Null or empty input yields an empty value. User fields in convert mode are resolved to a
        /// TFS identity, falling back to the plain text when no identity is found. Copy-last-path
        /// mode keeps what follows the last backslash, so Project\Team\Area becomes Area. Array
        /// fields other than sprints are split into trimmed, non-empty items, while sprint and
        /// scalar fields keep the whole text.
        /// </summary>
        public static IntermediateFieldValue TfsValueToIntermediateValue(SyncProfile syncProfile, TfsTeamProjectCollection collection, object tfsValue, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            var raw = ToInvariantString(tfsValue);
            if (string.IsNullOrEmpty(raw))
            {
                return new IntermediateFieldValue();
            }
            if (fieldMeta.UserNameField && mapping.MappingMode == FieldMapping.MAPPING_MODE_CONVERT_TYPES)
            {
                var identity = TfsIdentityCaster.GetTfsUserIdentityFromDisplayName(syncProfile, collection, raw);
                return identity != null ? new IntermediateFieldValue(identity) : new IntermediateFieldValue(raw);
            }
            if (mapping.MappingMode == FieldMapping.MAPPING_MODE_COPY_LAST_PATH_PART)
            {
                raw = raw.Substring(raw.LastIndexOf('\\') + 1);
            }
            if (fieldMeta.IsArrayType && !fieldMeta.IsSprintField)
            {
                // Splitting uses the trimmed separator, so with "; " the text a; b;;c splits on ;
                // into a, b and c. A null separator becomes ",", and one made only of spaces falls
                // back to ", ".
                var separator = (mapping.TfsListSeparator ?? ", ").Trim();
                var values = raw.Split(new[] { separator.Length > 0 ? separator : ", " }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(value => value.Trim())
                    .Where(value => value.Length > 0)
                    .ToList();
                return new IntermediateFieldValue(values, raw);
            }
            return new IntermediateFieldValue(raw);
        }

        /// <summary>
        /// Empty strings are dropped first. User, sprint and time tracking fields return before the
        /// HTML conversion and the allowed-values check, so those checks never apply to them. The
        /// remaining values are converted one by one by ToJiraItem. Array fields become a JSON
        /// array, other fields take only the first item, and no values gives JSON null.
        /// </summary>
        public static JToken IntermediateValueToJiraValue(SyncProfile syncProfile, IntermediateFieldValue value, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            var values = (value.Value ?? new List<string>()).Where(v => !string.IsNullOrEmpty(v)).ToList();

            if (fieldMeta.UserNameField)
            {
                var login = value.TfsUserIdentity != null
                    ? TfsIdentityCaster.GetUserLoginFromTfsIdentity(syncProfile, value.TfsUserIdentity)
                    : values.FirstOrDefault();
                // When neither the identity nor the text gives a login, the result is
                // NullJiraJtoken rather than an object with an empty name.
                return string.IsNullOrEmpty(login) ? new TfsIdentityCaster.NullJiraJtoken() : new JObject(new JProperty("name", login));
            }
            if (fieldMeta.IsSprintField)
            {
                // Only the first value is sent. Without-conversion mode treats it as a sprint id
                // and other modes as a sprint name, and no value gives an empty string.
                return new JiraSprintsService.JiraSprintFieldValue(values.FirstOrDefault() ?? "",
                    mapping.MappingMode == FieldMapping.MAPPING_MODE_WITHOUT_CONVERSION ? JiraSprintsService.JiraSprintFieldValue.Type.SprintId : JiraSprintsService.JiraSprintFieldValue.Type.SprintName);
            }
            if (fieldMeta.IsTimeTracking)
            {
                var estimate = new JObject();
                if (values.Count > 0)
                {
                    // Hours become whole JIRA minutes with an m suffix: 1.5 gives 90 and "90m",
                    // and 0.01 gives 0.6, rounded to 1. With no value the estimate object stays
                    // empty.
                    var minutes = (long)Math.Round(ParseNumber(values[0], mapping) * 60);
                    estimate[FieldMapper.ToJiraRealCompoundValueAttributeName(fieldMeta.CompoundValueAttributeName)] = minutes.ToString(CultureInfo.InvariantCulture) + "m";
                }
                return estimate;
            }
            if (mapping.IsHtmlMapping && mapping.MappingMode != FieldMapping.MAPPING_MODE_WITHOUT_CONVERSION)
            {
                values = values.Select(HtmlToJiraMarkup).ToList();
            }

            // This check runs after HTML conversion, so the converted text is what must appear in
            // AllowedValues. The first value not listed throws, and a null AllowedValues disables
            // the check.
            foreach (var v in values.Where(v => fieldMeta.AllowedValues != null && !fieldMeta.AllowedValues.Contains(v)))
            {
                throw new MappingException("Value '" + v + "' is not allowed for JIRA field " + mapping.JiraField + " (" + fieldMeta.Name + ")", mapping);
            }

            var items = values.Select(v => ToJiraItem(v, mapping, fieldMeta)).ToList();
            if (fieldMeta.IsArrayType)
            {
                return new JArray(items);
            }
            // Scalar fields keep only the first converted item and ignore the rest.
            return items.Count > 0 ? items[0] : JValue.CreateNull();
        }

        /// <summary>
        /// A missing token or JSON null gives an empty value, and sprint fields go to
        /// SprintValueCaster. User fields in convert mode with at least one extracted login become
        /// a TFS identity. Everything else keeps the extracted strings plus the raw text: the plain
        /// string of a JValue, or the JSON text of an object or array.
        /// </summary>
        public static IntermediateFieldValue JiraValueToIntermediateValue(SyncProfile syncProfile, TfsTeamProjectCollection collection, JToken jiraValue, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            if (jiraValue == null || jiraValue.Type == JTokenType.Null)
            {
                return new IntermediateFieldValue();
            }
            if (fieldMeta.IsSprintField)
            {
                return new SprintValueCaster().JiraValueToIntermediateValue(jiraValue, mapping, fieldMeta);
            }
            var values = JiraValues.ExtractStringListFromJiraValue(jiraValue, fieldMeta);
            if (fieldMeta.UserNameField && mapping.MappingMode == FieldMapping.MAPPING_MODE_CONVERT_TYPES && values.Count > 0)
            {
                return new IntermediateFieldValue(TfsIdentityCaster.GetTfsUserIdentityFromLoginName(syncProfile, collection, values));
            }
            return new IntermediateFieldValue(values, jiraValue is JValue ? jiraValue.Value<string>() : jiraValue.ToString());
        }

        /// <summary>
        /// A resolved identity wins and returns its display name. Otherwise empty strings are
        /// dropped, and no values returns null. Time tracking, tree path, HTML and TFS type
        /// conversions are then tried in that order, and the first that applies produces the
        /// result.
        /// </summary>
        public static object IntermediateValueToTfsValue(SyncProfile syncProfile, IntermediateFieldValue value, TfsTeamProjectCollection collection, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            if (value.TfsUserIdentity != null)
            {
                return TfsIdentityCaster.GetUserDisplayNameFromTfsIdentity(value.TfsUserIdentity);
            }
            var values = (value.Value ?? new List<string>()).Where(v => !string.IsNullOrEmpty(v)).ToList();
            if (values.Count == 0)
            {
                return null;
            }
            // Array values are joined with the untrimmed separator, which defaults to ", ", so
            // items a and b become "a, b".
            var text = fieldMeta.IsArrayType ? string.Join(mapping.TfsListSeparator ?? ", ", values) : values[0];

            if (fieldMeta.IsTimeTracking)
            {
                // Dividing by 3600 turns a count of seconds into hours: 5400 gives 1.5.
                return ParseNumber(text, mapping) / 3600;
            }
            if (mapping.MappingMode == FieldMapping.MAPPING_MODE_COPY_LAST_PATH_PART && mapping.IsTreePathMapping)
            {
                // The short name is matched case-insensitively against the last segment of each
                // allowed tree path, and the first match wins, so Area matches Project\Team\Area.
                // No match throws MappingException.
                var path = TfsService.GetTreePathFieldAllowedValues(syncProfile, collection, mapping)
                    .Select(node => node.Value)
                    .FirstOrDefault(p => p.Substring(p.LastIndexOf('\\') + 1).Equals(text, StringComparison.OrdinalIgnoreCase));
                if (path == null)
                {
                    throw new MappingException("No TFS " + mapping.TfsField + " path ends with '" + text + "'", mapping);
                }
                return path;
            }
            if (mapping.IsHtmlMapping && mapping.MappingMode != FieldMapping.MAPPING_MODE_WITHOUT_CONVERSION)
            {
                // The text is HTML-encoded and each CRLF or LF becomes <br/>, so a<b followed by a
                // line break and c becomes a&lt;b<br/>c.
                return HttpUtility.HtmlEncode(text).Replace("\r\n", "\n").Replace("\n", "<br/>");
            }
            switch (mapping.TfsType)
            {
                case "Integer":
                    // Math.Round rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
                    return (int)Math.Round(ParseNumber(text, mapping));
                case "Double":
                    return ParseNumber(text, mapping);
                case "DateTime":
                    // The text is parsed with its offset and converted to local machine time; text
                    // without an offset is read as local time.
                    return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture).LocalDateTime;
                case "Boolean":
                    // bool.Parse accepts only true or false, ignoring case and surrounding spaces,
                    // and throws FormatException for anything else.
                    return bool.Parse(text);
                default:
                    return text;
            }
        }

        /// <summary>
        /// Order matters. Source line breaks become spaces so that only block-closing tags create
        /// new lines. Bold and italic tags become * and _, list items become "* " bullets, and only
        /// then are the other tags stripped. Finally entities are decoded, non-breaking spaces
        /// become spaces, and spaces around line breaks are removed, so
        /// &lt;p&gt;&lt;b&gt;Hi&lt;/b&gt;&amp;nbsp;there&lt;/p&gt; gives *Hi* there.
        /// </summary>
        public static string HtmlToJiraMarkup(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return "";
            }
            var text = Regex.Replace(html, "\\r?\\n", " ");
            text = Regex.Replace(text, "<br\\s*/?>|</p>|</div>|</li>|</h\\d>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, "</?(b|strong)(\\s[^>]*)?>", "*", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, "</?(i|em)(\\s[^>]*)?>", "_", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, "<li(\\s[^>]*)?>", "* ", RegexOptions.IgnoreCase);
            // This must run after the specific replacements above, or the tags they rely on would
            // already be gone.
            text = Regex.Replace(text, "<[^>]+>", "");
            text = HttpUtility.HtmlDecode(text).Replace('\u00a0', ' ');
            return Regex.Replace(text, "[ \\t]*\\n[ \\t]*", "\n").Trim();
        }

        /// <summary>
        /// Cascading fields split on the first " - ", so Parent - Child - Extra becomes a parent of
        /// Parent with a child of Child - Extra, and text without the separator yields no child.
        /// Compound fields wrap the whole text in one attribute. Other items are typed by the item
        /// type for arrays, or by the field type otherwise.
        /// </summary>
        private static JToken ToJiraItem(string value, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            if (fieldMeta.HasChildValue)
            {
                var parts = value.Split(new[] { " - " }, 2, StringSplitOptions.None);
                var cascade = new JObject(new JProperty(fieldMeta.CompoundValueAttributeName, parts[0]));
                if (parts.Length > 1)
                {
                    cascade[fieldMeta.ChildValueAttributeName] = new JObject(new JProperty(fieldMeta.CompoundValueAttributeName, parts[1]));
                }
                return cascade;
            }
            if (fieldMeta.HasCompoundValue)
            {
                return new JObject(new JProperty(fieldMeta.CompoundValueAttributeName, value));
            }
            var type = fieldMeta.IsArrayType ? fieldMeta.ArrayItemsType : fieldMeta.Type;
            switch (type)
            {
                case "number":
                    return new JValue(ParseNumber(value, mapping));
                case "date":
                    // The value is shifted to local time before the date is taken, so the day can
                    // differ from the one written in an input carrying another offset.
                    return new JValue(DateTimeOffset.Parse(value, CultureInfo.InvariantCulture).ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                case "datetime":
                    var date = DateTimeOffset.Parse(value, CultureInfo.InvariantCulture);
                    // This writes a millisecond timestamp that keeps the input's own offset with
                    // the colon removed, so an offset of +02:00 is written as +0200.
                    return new JValue(date.ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture) + date.ToString("zzz", CultureInfo.InvariantCulture).Replace(":", ""));
                default:
                    return new JValue(value);
            }
        }

        /// <summary>
        /// Uses the invariant culture with NumberStyles.Float, so 1.5 and 1e3 parse but 1,5 and
        /// 1,000 do not; those throw MappingException naming both fields.
        /// </summary>
        private static double ParseNumber(string value, FieldMapping mapping)
        {
            double number;
            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                throw new MappingException("'" + value + "' is not a number (JIRA " + mapping.JiraField + " - TFS " + mapping.TfsField + ")", mapping);
            }
            return number;
        }

        /// <summary>
        /// DateTimes become UTC text in the round-trip "o" format, independent of the server
        /// culture. Other values use the invariant culture, and null gives an empty string.
        /// </summary>
        private static string ToInvariantString(object value)
        {
            if (value is DateTime)
            {
                return ((DateTime)value).ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
