/*
 * Adds two helpers to Dictionary: get-or-create by key, and a non-destructive merge.
 */
using System.Collections.Generic;
using System.Linq;

namespace synchronizer.Helpers
{
    public static class DictionaryExtensions
    {
        public static U GetOrInsertNew<T, U>(this Dictionary<T, U> dictionary, T key) where U : new()
        {
            if (dictionary.ContainsKey(key)) return dictionary[key];
            // The new value is stored before it is returned, so changes to a reference-type value
            // show up in the dictionary.
            var newValue = new U();
            dictionary[key] = newValue;
            return newValue;
        }

        public static Dictionary<T, U> Merge<T, U>(this Dictionary<T, U> dictionary,
            Dictionary<T, U> otherDictionary)
        {
            // Works on a copy, so neither input changes. On a duplicate key, the first
            // dictionary's value wins.
            var newDictionary = new Dictionary<T, U>(dictionary);
            foreach (var key in otherDictionary.Keys.Where(key => !newDictionary.ContainsKey(key)))
                newDictionary[key] = otherDictionary[key];
            return newDictionary;
        }
    }
}
