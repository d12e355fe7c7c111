// Stand-in for System.DirectoryServices (not in Mono): a user's entry and its attributes from the AD users file.
using System.Collections.Generic;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        internal DirectoryEntry(IDictionary<string, object> attributes)
        {
            Properties = new PropertyCollection(attributes);
        }

        public PropertyCollection Properties { get; }

        public void Dispose()
        {
        }
    }

    public class PropertyCollection
    {
        private readonly IDictionary<string, object> attributes;

        internal PropertyCollection(IDictionary<string, object> attributes)
        {
            this.attributes = attributes;
        }

        // a missing attribute gives an empty collection (Value null), as the real one does
        public PropertyValueCollection this[string propertyName] =>
            new PropertyValueCollection(attributes.TryGetValue(propertyName, out var value) ? value : null);
    }

    public class PropertyValueCollection
    {
        internal PropertyValueCollection(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }
}
