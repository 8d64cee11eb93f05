/*
 * Droppoint payload that RestService sends when creating or updating, with only Name and SendEmail
 * filled, and parses from responses.
 */
namespace RalraRo.Rest.Json {
    using Newtonsoft.Json;

    public class Droppoint {
        [JsonProperty(PropertyName="id")]
        public long Id { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "url")]
        public string Url { get; set; }

        [JsonProperty(PropertyName="sendEmail")]
        public bool SendEmail { get; set; }
    }
}
