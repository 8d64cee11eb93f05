/*
 * Holds the token response of the OAuth2 password grant that RestService requests; DataMember
 * names map the snake_case JSON fields, and ExpiresIn is used as seconds.
 */
namespace RalraRo.Rest.Json {
    using System.Runtime.Serialization;

    [DataContract]
    public class AuthenticationResult {
        [DataMemberAttribute(Name ="access_token")]
        public string AccessToken { get; set; }

        [DataMemberAttribute(Name = "token_type")]
        public string TokenType { get; set; }

        [DataMemberAttribute(Name = "expires_in")]
        public long ExpiresIn { get; set; }

        [DataMemberAttribute(Name = "scope")]
        public string Scope { get; set; }
    }
}
