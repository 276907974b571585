using System.Text.Json;

namespace TScoreWebService
{
    /// <summary>
    /// Extension methods for JsonElement to safely access properties with defaults
    /// </summary>
    public static class JsonElementExtensions
    {
        /// <summary>
        /// Gets a Double property with a default value if missing
        /// </summary>
        public static double GetDoubleOrDefault(this JsonElement element, string propertyName, double defaultValue = 0)
        {
            // Only a missing property falls back to the default; a property that is present but
            // null or not a number still makes GetDouble throw.
            if (element.TryGetProperty(propertyName, out var prop))
            {
                return prop.GetDouble();
            }
            return defaultValue;
        }

        /// <summary>
        /// Gets an Int32 property with a default value if missing
        /// </summary>
        public static int GetInt32OrDefault(this JsonElement element, string propertyName, int defaultValue = 0)
        {
            if (element.TryGetProperty(propertyName, out var prop))
            {
                // A present value must be a JSON number that fits in Int32, otherwise GetInt32
                // throws instead of returning the default.
                return prop.GetInt32();
            }
            return defaultValue;
        }

        /// <summary>
        /// Gets a String property with a default value if missing
        /// </summary>
        public static string GetStringOrDefault(this JsonElement element, string propertyName, string defaultValue = "")
        {
            if (element.TryGetProperty(propertyName, out var prop))
            {
                // A present JSON null also yields the default, but a present non-string value
                // makes GetString throw.
                return prop.GetString() ?? defaultValue;
            }
            return defaultValue;
        }
    }

}
