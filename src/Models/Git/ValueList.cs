/*
 * A generic wrapper pairing a count with a sequence of values of type T. Count is set on its own
 * and is not computed from Value.
 */
using System.Collections.Generic;

namespace synchronizer.Models.Git
{
    public class ValueList<T>
    {
        public int Count { get; set; }
        public IEnumerable<T> Value { get; set; }
    }
}
