/*
 * Response of the publish PUT; Publish reads only SharedLink.Url from it.
 */
namespace RalraRo.Rest.Json {
    using System.Runtime.Serialization;

    [DataContract]
    public class RestResult {
        [DataMemberAttribute(Name="id")]
        public long Id { get; protected set; }

        [DataMemberAttribute(Name = "sharedLink")]
        public PublishContent SharedLink { get; protected set; }
    }
}
