/*
 * Models for folder and file lookups and for publish settings. ElementInfo comes back from GetInfo
 * with a nested ParentInfo, and ElementInfoPath comes back from GetPath. PublishContent is the
 * body Publish sends, the result of GetPublish, and the sharedLink inside RestResult.
 */
namespace RalraRo.Rest.Json {
    using System.Runtime.Serialization;
    using Newtonsoft.Json;
    #region REST-ElementInfo

    [DataContract]
    public class ElementInfoPath {
        /// <summary>
        /// Protected setters leave these values read-only to outside callers.
        /// </summary>
        [DataMemberAttribute(Name = "id")]
        public long Id { get; protected set; }

        [DataMemberAttribute(Name = "name")]
        public string Name { get; protected set; }

        [DataMemberAttribute(Name = "path")]
        public string Path { get; protected set; }
    }

    [DataContract]
    public class ElementInfo {
        [DataMemberAttribute(Name = "id")]
        public long Id { get; protected set; }

        [DataMemberAttribute(Name = "name")]
        public string Name { get; protected set; }

        [DataMemberAttribute(Name = "parent")]
        public ParentInfo Parent { get; protected set; }
    }

    [DataContract]
    public class ParentInfo {
        [DataMemberAttribute(Name = "id")]
        public long Id { get; protected set; }

        [DataMemberAttribute(Name = "name")]
        public string Name { get; protected set; }
    }

    [DataContract]
    public class PublishContent {
        /// <summary>
        /// Publish sets this true only when a non-blank password is given; otherwise it stays false
        /// and Password stays null.
        /// </summary>
        [DataMemberAttribute(Name = "passwordEnabled")]
        public bool PasswordEnabled { get; set; }

        [DataMemberAttribute(Name = "password")]
        public string Password { get; set; }

        /// <summary>
        /// Epoch milliseconds rather than a DateTime; Publish leaves it null when no expiration
        /// date is given.
        /// </summary>
        [DataMemberAttribute(Name = "expirationDate")]
        public long? ExpirationDate { get; set; }

        [DataMemberAttribute(Name = "url")]
        public string Url { get; set; }
    }
    #endregion
}
