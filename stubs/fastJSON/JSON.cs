// Stand-in for the fastJSON library: only the members the project calls, handed on to Newtonsoft.Json.
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace fastJSON
{
    /// <summary>
    /// Settings read by the project (Formatter's indent width).
    /// </summary>
    public sealed class JSONParameters
    {
        public byte FormatterIndentSpaces = 3;
    }

    public static class JSON
    {
        public static JSONParameters Parameters = new JSONParameters();

        /// <summary>
        /// Public fields and properties, as fastJSON writes them: enums by name, Guids as strings,
        /// and a reference loop is left out instead of throwing.
        /// </summary>
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Converters = { new StringEnumConverter() }
        };

        public static string ToJSON(object obj)
        {
            return JsonConvert.SerializeObject(obj, settings);
        }

        public static T ToObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, settings);
        }
    }
}
