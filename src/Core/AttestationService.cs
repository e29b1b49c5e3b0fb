using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelbeTix.Core
{
    /// <summary>
    /// JSON model cho AttestationToken.
    /// </summary>
    public class AttestationTokenPayload
    {
        [JsonPropertyName("v")]
        public int Version { get; set; } = 1;

        [JsonPropertyName("ts")]
        public long Timestamp { get; set; }

        [JsonPropertyName("timestamp")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public long? TimestampLegacy { get; set; }

        [JsonPropertyName("nonce")]
        public string Nonce { get; set; } = "";

        [JsonPropertyName("sidecar_pid")]
        public int SidecarPid { get; set; }

        [JsonPropertyName("device_id")]
        public string DeviceId { get; set; } = "";

        [JsonPropertyName("asar_hash")]
        public string AsarHash { get; set; } = "";

        [JsonPropertyName("sidecar_ver")]
        public string SidecarVersion { get; set; } = "2.9.0";
    }

    /// <summary>
    /// JSON model cho AttestationResult từ sidecar.
    /// </summary>
    public class AttestationResult
    {
        [JsonPropertyName("token")]
        public string Token { get; set; } = "";

        [JsonPropertyName("timestamp")]
        public long Timestamp { get; set; }

        [JsonPropertyName("nonce")]
        public string Nonce { get; set; }

        [JsonPropertyName("asarHash")]
        public string AsarHash { get; set; } = "";

        [JsonPropertyName("deviceId")]
        public string DeviceId { get; set; } = "";

        [JsonPropertyName("device_id")]
        public string DeviceIdSnake { get; set; } = "";

        [JsonPropertyName("sidecarPid")]
        public int SidecarPid { get; set; }

        [JsonPropertyName("sidecarVersion")]
        public string SidecarVersion { get; set; } = "2.9.0";
    }
}
