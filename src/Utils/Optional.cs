/*
 * Wraps a value that may be absent. Get throws InvalidOperationException when the value is absent,
 * so check HasValue first; a stored null still counts as present.
 */
using System;

namespace synchronizer.Utils
{
    public class Optional<T>
    {
        private readonly T value;

        public bool HasValue { get; private set; }

        public Optional()
        {
        }

        public Optional(T value)
        {
            this.value = value;
            HasValue = true;
        }

        public T Get()
        {
            if (!HasValue)
            {
                throw new InvalidOperationException("Optional has no value");
            }
            return value;
        }
    }
}
