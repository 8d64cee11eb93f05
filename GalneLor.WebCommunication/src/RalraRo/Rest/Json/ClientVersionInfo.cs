/*
 * Carries the server's verdict on a client version, returned by CheckWindowsClientVersion, with
 * its expiry sent as epoch milliseconds.
 */
namespace RalraRo.Rest.Json {
    using GalneLor.Common.Tools;
    using System;
    using Newtonsoft.Json;

    public enum ClientVersionState {
        OK, DEPRECATED, INVALID
    }

    public class ClientVersionInfo {
        [JsonProperty(PropertyName="state")]
        public ClientVersionState State { get; set; }

        [JsonProperty(PropertyName = "expireDate")]
        public long? ExpireDateLong { get; set; }

        /// <summary>
        /// Ignored by Json.NET so only ExpireDateLong is mapped; recomputed through DateTimeTools
        /// on every read.
        /// </summary>
        [JsonIgnore]
        public DateTime? ExpirationDate {
            get {
                return DateTimeTools.EpochMillisecondsToDateTime(this.ExpireDateLong);
            }
        }
    }
}
