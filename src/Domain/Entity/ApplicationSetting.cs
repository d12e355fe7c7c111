/*
 * Holds one named setting as a string key and string value, with the key as the entity's primary
 * key and a constructor that sets both.
 */
using System.ComponentModel.DataAnnotations;

namespace synchronizer.Domain.Entity
{
    public class ApplicationSetting
    {
        [Key]
        public string Key { get; set; }

        public string Value { get; set; }

        public ApplicationSetting()
        {
        }

        public ApplicationSetting(string key, string value)
        {
            Key = key;
            Value = value;
        }
    }
}
