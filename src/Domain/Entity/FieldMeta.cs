/*
 * Describes field metadata for both systems and the value/label pairs that list a field's allowed
 * values. FieldMeta holds the shared type, name and value lists. JiraFieldMeta adds custom-field
 * details and recognizes certain Jira custom field types by exact string comparison.
 * ValueWithLabel tests equality by Value but sorts by Label.
 */
using System;
using System.Collections.Generic;

namespace synchronizer.Domain.Entity
{
    public class FieldMeta
    {
        public List<ValueWithLabel> AllowedDefaultValuesWithLabels { get; set; }
        public List<ValueWithLabel> AllowedValues { get; set; }

        public string Type { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Exact, case-sensitive match on Type; a null Type gives false because Equals is called on
        /// the literal.
        /// </summary>
        public bool UserNameField
        {
            get { return "user".Equals(Type); }
        }
    }

    public class TfsFieldMeta : FieldMeta
    {
    }

    public class JiraFieldMeta : FieldMeta
    {
        public string CustomFieldName { get; set; }
        public bool HasCompoundValue { get; set; }
        public string CompoundValueAttributeName { get; set; }
        public bool HasChildValue { get; set; }
        public string ChildValueAttributeName { get; set; }
        public string ArrayItemsType { get; set; }
        public bool IsTimeTracking { get; set; }

        /// <summary>
        /// Each of these checks compares CustomFieldName with one fixed type key, exactly and
        /// case-sensitively, and a null name yields false.
        /// </summary>
        public bool IsCascadingSelectField
        {
            get { return "com.atlassian.jira.plugin.system.customfieldtypes:cascadingselect".Equals(CustomFieldName); }
        }

        public bool IsSprintField
        {
            get { return "com.pyxis.greenhopper.jira:gh-sprint".Equals(CustomFieldName); }
        }

        public bool IsEpicLinkField
        {
            get { return "com.pyxis.greenhopper.jira:gh-epic-link".Equals(CustomFieldName); }
        }

        public bool IsArrayType
        {
            get { return "array".Equals(Type); }
        }

        /// <summary>
        /// The value lists are new List instances, and because ValueWithLabel is a struct their
        /// items are copied as well, so editing the clone's lists leaves the original's lists
        /// untouched.
        /// </summary>
        public JiraFieldMeta Clone()
        {
            return new JiraFieldMeta
            {
                CustomFieldName = CustomFieldName,
                HasCompoundValue = HasCompoundValue,
                CompoundValueAttributeName = CompoundValueAttributeName,
                HasChildValue = HasChildValue,
                ChildValueAttributeName = ChildValueAttributeName,
                ArrayItemsType = ArrayItemsType,
                IsTimeTracking = IsTimeTracking,
                AllowedDefaultValuesWithLabels = AllowedDefaultValuesWithLabels != null ? new List<ValueWithLabel>(AllowedDefaultValuesWithLabels) : null,
                AllowedValues = AllowedValues != null ? new List<ValueWithLabel>(AllowedValues) : null,
                Type = Type,
                Name = Name
            };
        }
    }

    public struct ValueWithLabel : IEquatable<string>, IEquatable<ValueWithLabel>, IComparable<ValueWithLabel>
    {
        public string Value;
        public string Label;
        public string Group;

        /// <summary>
        /// Lets a plain string stand for a ValueWithLabel, using the string as both value and label
        /// with an empty group.
        /// </summary>
        public static implicit operator ValueWithLabel(string value)
        {
            return new ValueWithLabel(value, value);
        }
        public ValueWithLabel(string value) { Value = value; Label = value; Group = ""; }
        public ValueWithLabel(string value, string label) { Value = value; Label = label; Group = ""; }
        public ValueWithLabel(string value, string label, string group) { Value = value; Label = label; Group = group; }
        /// <summary>
        /// Equality looks at Value only, so items with the same value but different labels are
        /// equal, and List.Contains or IndexOf match by value.
        /// </summary>
        public bool Equals(string other) { return string.Equals(Value, other);  }
        public bool Equals(ValueWithLabel other) { return string.Equals(Value, other.Value); }
        /// <summary>
        /// Ordering uses Label with ordinal comparison, so uppercase comes before lowercase: "Zeta"
        /// sorts ahead of "alpha".
        /// </summary>
        public int CompareTo(ValueWithLabel other) { return string.Compare(Label, other.Label, StringComparison.Ordinal); }
    }
}
