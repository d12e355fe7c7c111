/*
 * Pairs a value with its UTC creation time and reports age in whole seconds, truncated: 2.9
 * seconds gives 2.
 */
using System;

namespace synchronizer.Utils
{
    public class CachedObject<T>
    {
        public readonly DateTime UpdateTime;
        public readonly T Value;

        public CachedObject(T value)
        {
            UpdateTime = DateTime.UtcNow;
            Value = value;
        }

        public int GetCacheAgeInSeconds()
        {
            return (int)(DateTime.UtcNow - UpdateTime).TotalSeconds;
        }
    }
}
