/*
 * Reads key=value lines from a text file into a dictionary, either once in the constructor or
 * again on every get.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace synchronizer.Utils
{
    public class PropertyFileReader
    {
        private readonly string fileName;
        private readonly bool loadFileEveryTime;
        private IDictionary<string, string> props;
        
        public PropertyFileReader(string fileName, bool loadFileEveryTime = true)
        {
            this.fileName = fileName;
            this.loadFileEveryTime = loadFileEveryTime;

            // With loadFileEveryTime false the file is read here only, so later edits to it are
            // not seen.
            if (!loadFileEveryTime)
            {
                this.props = load();
            }
        }

        public string get(string propertyName)
        {
            if (loadFileEveryTime)
            {
                props = load();
            }

            // Unknown keys, including every key when the file is missing, return null.
            if (!props.ContainsKey(propertyName)) return null;

            return props[propertyName];
        }

        private IDictionary<string, string> load()
        {
            if (!File.Exists(fileName))
            {
                return new Dictionary<string, string>();
            }

            // The key is the text before the first '=', and the value rejoins the rest, so "a=b=c"
            // gives key "a", value "b=c". A line without '=' gets an empty value, duplicate keys
            // keep the last line, and spaces are not trimmed.
            return File.ReadAllLines(fileName)
                .GroupBy(row => row.Split('=')[0])
                .ToDictionary(
                    rows => rows.Key,
                    rows => string.Join("=", rows.Last().Split('=').Skip(1).ToArray()));
        }
    }
}
