using System.Collections.Generic;
using Microsoft.TeamFoundation.Framework.Client;
using System.Linq;

namespace synchronizer.Mapping
{
    /// <summary>
    /// Intermediate representation that supports mapping to/from JIRA/TFS specific formats.  The primary use for
    /// this conversion is for resolving TFS identities (usernames, display names) to jira usernames.  The intermediate
    /// field value was used when it was not clear if this need was required in TFS and in Jira. Now it might be better to have a more
    /// specific TFS segment converter for the user fields
    /// </summary>
    public class IntermediateFieldValue
    {
        /// <summary>
        /// Null only in the identity form; every other constructor sets a list.
        /// </summary>
        public List<string> Value { get; private set; }
        public string RawValue { get; private set; }
        public TeamFoundationIdentity TfsUserIdentity { get; private set; }

        public IntermediateFieldValue()
        {
            Value = new List<string>();
            RawValue = "";
        }

        /// <summary>
        /// The identity form leaves Value and RawValue null. ToString, Equals and GetHashCode
        /// handle that case.
        /// </summary>
        public IntermediateFieldValue(TeamFoundationIdentity tfsUserIdentity)
        {
            TfsUserIdentity = tfsUserIdentity;
        }

        public IntermediateFieldValue(string rawValue)
        {
            Value = new List<string>() { rawValue };
            RawValue = rawValue;
        }

        public IntermediateFieldValue(List<string> value)
        {
            Value = value;
            RawValue = "";
        }

        public IntermediateFieldValue(List<string> value, string rawValue)
        {
            Value = value;
            RawValue = rawValue;
        }

        public override string ToString()
        {
            return "IntermediateFieldValue([" + string.Join(", ", Value?.ToArray() ?? new string[0]) + "], " + RawValue + ")";
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            var other = obj as IntermediateFieldValue;
            if (other == null)
            {
                return false;
            }

            // When the other value is in identity form, only the identities are compared.
            if (other.Value == null)
            {
                return Equals(TfsUserIdentity, other.TfsUserIdentity);
            }
            else
            {
                string otherRawValue = other.RawValue != null ? other.RawValue : "";

                // A null RawValue counts as "". Item order matters, as SequenceEqual requires.
                return Value != null && Value.SequenceEqual(other.Value) && (RawValue ?? "").Equals(otherRawValue);
            }
        }

        public override int GetHashCode()
        {
            // The hash is seeded from RawValue and folds in the items with factor 31, so it is
            // order-sensitive like Equals.
            return Value == null ? (TfsUserIdentity?.GetHashCode() ?? 0) : Value.Aggregate((RawValue ?? "").GetHashCode(), (hash, item) => hash * 31 + (item ?? "").GetHashCode());
        }
    }
}
