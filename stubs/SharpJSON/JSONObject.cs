// Stand-in for the SharpJSON library, which no package registry serves:
// only what the connectors call, built on System.Text.Json.
namespace SharpJSON
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text.Json;

    /// <summary>
    /// A JSON object: values are JSONObject, JSONArray, string, long, double, bool or null.
    /// </summary>
    public class JSONObject
    {
        /// <summary>
        /// Values by key.
        /// </summary>
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        /// <summary>
        /// Initializes a new instance of the <see cref="JSONObject"/> class.
        /// </summary>
        /// <param name="text">
        /// JSON text of an object.
        /// </param>
        public JSONObject(string text)
            : this(JsonDocument.Parse(text).RootElement)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="JSONObject"/> class.
        /// </summary>
        /// <param name="element">
        /// Parsed object.
        /// </param>
        internal JSONObject(JsonElement element)
        {
            foreach (JsonProperty property in element.EnumerateObject())
            {
                _values[property.Name] = FromElement(property.Value);
            }
        }

        /// <summary>
        /// Get a value.
        /// </summary>
        /// <param name="key">
        /// Key.
        /// </param>
        /// <returns>
        /// The value, null when the key is missing.
        /// </returns>
        public object Get(string key)
        {
            object value;
            return _values.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// Check for a key.
        /// </summary>
        /// <param name="key">
        /// Key.
        /// </param>
        /// <returns>
        /// True when the object holds the key.
        /// </returns>
        public bool ContainsKey(string key)
        {
            return _values.ContainsKey(key);
        }

        /// <summary>
        /// Get an object value; a value of another kind throws.
        /// </summary>
        /// <param name="key">
        /// Key.
        /// </param>
        /// <returns>
        /// The object, null when the key is missing.
        /// </returns>
        public JSONObject GetJSONObject(string key)
        {
            return (JSONObject)Get(key);
        }

        /// <summary>
        /// Get an array value; a value of another kind throws.
        /// </summary>
        /// <param name="key">
        /// Key.
        /// </param>
        /// <returns>
        /// The array, null when the key is missing.
        /// </returns>
        public JSONArray GetJSONArray(string key)
        {
            return (JSONArray)Get(key);
        }

        /// <summary>
        /// Get a string value; a value of another kind throws.
        /// </summary>
        /// <param name="key">
        /// Key.
        /// </param>
        /// <returns>
        /// The string, null when the key is missing.
        /// </returns>
        public string GetString(string key)
        {
            return (string)Get(key);
        }

        /// <summary>
        /// Get a number, or a string that holds one, as an int.
        /// </summary>
        /// <param name="key">
        /// Key.
        /// </param>
        /// <returns>
        /// The number.
        /// </returns>
        public int GetInt(string key)
        {
            return Convert.ToInt32(Get(key), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Convert a parsed value.
        /// </summary>
        /// <param name="element">
        /// Parsed value.
        /// </param>
        /// <returns>
        /// The value as this library holds it.
        /// </returns>
        internal static object FromElement(JsonElement element)
        {
            long number;
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    return new JSONObject(element);
                case JsonValueKind.Array:
                    return new JSONArray(element);
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    return element.TryGetInt64(out number) ? number : (object)element.GetDouble();
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return element.GetBoolean();
                default:
                    return null;
            }
        }
    }
}
