// Stand-in for the SharpJSON library, which no package registry serves:
// only what the connectors call, built on System.Text.Json.
namespace SharpJSON
{
    using System.Collections.Generic;
    using System.Text.Json;

    /// <summary>
    /// A JSON array.
    /// </summary>
    public class JSONArray
    {
        /// <summary>
        /// Values in order.
        /// </summary>
        private readonly List<object> _values = new List<object>();

        /// <summary>
        /// Initializes a new, empty instance of the <see cref="JSONArray"/> class.
        /// </summary>
        public JSONArray()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="JSONArray"/> class.
        /// </summary>
        /// <param name="element">
        /// Parsed array.
        /// </param>
        internal JSONArray(JsonElement element)
        {
            foreach (JsonElement item in element.EnumerateArray())
            {
                _values.Add(JSONObject.FromElement(item));
            }
        }

        /// <summary>
        /// Get the number of values.
        /// </summary>
        public int Length
        {
            get { return _values.Count; }
        }

        /// <summary>
        /// Get a value.
        /// </summary>
        /// <param name="index">
        /// Index.
        /// </param>
        /// <returns>
        /// The value.
        /// </returns>
        public object Get(int index)
        {
            return _values[index];
        }

        /// <summary>
        /// Get an object value; a value of another kind throws.
        /// </summary>
        /// <param name="index">
        /// Index.
        /// </param>
        /// <returns>
        /// The object.
        /// </returns>
        public JSONObject GetJSONObject(int index)
        {
            return (JSONObject)_values[index];
        }

        /// <summary>
        /// Add a value at the end.
        /// </summary>
        /// <param name="value">
        /// Value.
        /// </param>
        public void Add(object value)
        {
            _values.Add(value);
        }
    }
}
