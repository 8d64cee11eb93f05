/*
 * Thin wrapper around Json.NET with default settings, so JsonProperty and DataMember names both
 * control the JSON mapping.
 */
namespace RalraRo.Rest.Json {
    using Newtonsoft.Json;

    public static class JsonTool {
        public static string Serialize(object value) {
            return JsonConvert.SerializeObject(value);
        }

        public static T Deserialize<T>(string value) {
            return JsonConvert.DeserializeObject<T>(value);
        }
    }
}
