using System;
using System.ComponentModel.DataAnnotations;

namespace callevo.Data.Entities
{
    /// <summary>
    /// Entity for storing client application settings
    /// </summary>
    public class Setting
    {
        /// <summary>
        /// Gets or sets the setting key
        /// </summary>
        [Key]
        [Required]
        [MaxLength(100)]
        public string Key { get; set; } = string.Empty;
        
        /// <summary>
        /// Gets or sets the setting value
        /// </summary>
        [MaxLength(1000)]
        public string? Value { get; set; }
        
        /// <summary>
        /// Gets or sets the value type (string, int, bool, etc)
        /// </summary>
        [Required]
        [MaxLength(50)]
        public string Type { get; set; } = "string";
        
        /// <summary>
        /// Gets or sets the last modified timestamp
        /// </summary>
        public DateTime Modified { get; set; } = DateTime.UtcNow;
        
        /// <summary>
        /// Gets the setting value converted to the specified type
        /// </summary>
        /// <typeparam name="T">The type to convert to</typeparam>
        /// <returns>The converted value</returns>
        public T? GetValue<T>()
        {
            // Null or empty Value returns default(T), whatever Type says: 0 for int, false for
            // bool, null for reference types.
            if (string.IsNullOrEmpty(Value))
                return default;
                
            try
            {
                // Type is matched case-insensitively. The (T)(object) cast throws when T differs
                // from the stored type, e.g. GetValue<long>() on an "int" row; the catch below
                // absorbs that. Parsing uses the current culture.
                return Type.ToLower() switch
                {
                    "bool" or "boolean" => (T)(object)bool.Parse(Value),
                       "integer" or "int" => (T)(object)int.Parse(Value),
                    "double" => (T)(object)double.Parse(Value),
                    "datetime" => (T)(object)DateTime.Parse(Value),
                    "string" => (T)(object)Value,
                    _ => default
                };
            }
            catch
            {
                // Parse failures, cast mismatches and unknown types all return default, which
                // looks the same as a missing value.
                return default;
            }
        }
        
        /// <summary>
        /// Sets the setting value from the specified type
        /// </summary>
        /// <typeparam name="T">The type to convert from</typeparam>
        /// <param name="value">The value to set</param>
        public void SetValue<T>(T? value)
        {
            // Null clears Value only; Type and Modified keep their previous contents.
            if (value == null)
            {
                Value = null;
                return;
            }
            
            // Any runtime type other than these four, e.g. long or float, is stored as "string".
            // Reading it back with a numeric T then hits the cast mismatch and yields default.
            Type = value.GetType().Name.ToLower() switch
            {
                "boolean" => "bool",
                "int32" => "int",
                "double" => "double",
                "datetime" => "datetime",
                _ => "string"
            };
            
            // value.ToString() and the Parse calls in GetValue both follow the current culture, so
            // doubles and dates round-trip only under the same culture.
            Value = value.ToString();
            Modified = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Returns a string representation of this setting
        /// </summary>
        /// <returns>A string in the format "Key: Value (Type)"</returns>
        public override string ToString()
        {
            // Null Value prints as nothing: "Volume:  (int)".
            return $"{Key}: {Value} ({Type})";
        }
    }
}
