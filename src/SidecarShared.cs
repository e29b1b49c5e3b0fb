/*
 * Defines the JSON shapes exchanged over a named pipe between the Electron process and the
 * sidecar, and a source-generated serializer context that covers them. Incoming IpcCommand objects
 * carry an action string plus optional fields, and outgoing IpcMessage objects carry a type string
 * plus optional fields. Each property has a fixed JSON name and order, so serialized output lists
 * fields in the same sequence every time. The context's WhenWritingNull setting leaves unset
 * nullable fields out of the JSON.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using WelbeTix.Core;

namespace WelbeTix;

// ═══════════════════════════════════════════════════════════════════════════
//  Named pipe IPC protocol
// ═══════════════════════════════════════════════════════════════════════════

/// <summary>
/// Command sent from Electron → Sidecar via the named pipe.
///
/// Both snake_case ("device_id") and camelCase ("deviceId") device-ID fields
/// are accepted.
/// </summary>
internal class IpcCommand
{
    /// <summary>
    /// Defaults to an empty string, so a command without "action" deserializes to "" instead of
    /// null.
    /// </summary>
    [JsonPropertyName("action")]
    [JsonPropertyOrder(0)]
    public string Action { get; set; } = "";

    [JsonPropertyName("nonce")]
    [JsonPropertyOrder(1)]
    public string? Nonce { get; set; }

    /// <summary>
    /// Both spellings bind to separate properties, so either or both may be set after
    /// deserialization, and a reader must check each one.
    /// </summary>
    [JsonPropertyName("device_id")]
    [JsonPropertyOrder(2)]
    public string? DeviceId { get; set; }

    [JsonPropertyName("deviceId")]
    [JsonPropertyOrder(3)]
    public string? DeviceIdCamel { get; set; }

    [JsonPropertyName("asarPath")]
    [JsonPropertyOrder(4)]
    public string? AsarPath { get; set; }

    /// <summary>
    /// Kept as a raw JsonElement so the payload can be parsed later according to Action; it is null
    /// when "data" is absent.
    /// </summary>
    [JsonPropertyName("data")]
    [JsonPropertyOrder(5)]
    public JsonElement? Data { get; set; }
}

/// <summary>
/// Message sent from Sidecar → Electron via the named pipe.
///
/// The Win32Error field carries the raw Win32 error code of a failed call.
/// </summary>
internal class IpcMessage
{
    [JsonPropertyName("type")]
    [JsonPropertyOrder(0)]
    public string Type { get; set; } = "";

    [JsonPropertyName("event")]
    [JsonPropertyOrder(1)]
    public string? Event { get; set; }

    [JsonPropertyName("key")]
    [JsonPropertyOrder(2)]
    public string? Key { get; set; }

    [JsonPropertyName("owner")]
    [JsonPropertyOrder(3)]
    public string? Owner { get; set; }

    /// <summary>
    /// Nullable, so a message without a process ID omits "pid" entirely instead of writing 0.
    /// </summary>
    [JsonPropertyName("pid")]
    [JsonPropertyOrder(4)]
    public uint? Pid { get; set; }

    /// <summary>
    /// Only written when set, because null values are skipped by the context options.
    /// </summary>
    [JsonPropertyName("win32Error")]
    [JsonPropertyOrder(5)]
    public int? Win32Error { get; set; }

    [JsonPropertyName("trusted")]
    [JsonPropertyOrder(6)]
    public bool? Trusted { get; set; }

    /// <summary>
    /// Optional human-readable diagnostic.
    /// </summary>
    [JsonPropertyName("desc")]
    [JsonPropertyOrder(7)]
    public string? Desc { get; set; }

    [JsonPropertyName("message")]
    [JsonPropertyOrder(8)]
    public string? Message { get; set; }

    [JsonPropertyName("success")]
    [JsonPropertyOrder(9)]
    public bool? Success { get; set; }

    [JsonPropertyName("data")]
    [JsonPropertyOrder(10)]
    public JsonElement? Data { get; set; }

    /// <summary>
    /// A nested object is serialized inline under "vmData" through the same context.
    /// </summary>
    [JsonPropertyName("vmData")]
    [JsonPropertyOrder(11)]
    public VmCheckData? VmData { get; set; }
}

/// <summary>
/// Carries the result of a virtual-machine or remote-session check. Its fields are non-nullable, so
/// false, "" and empty values are always written.
/// </summary>
internal class VmCheckData
{
    [JsonPropertyName("isVm")]
    [JsonPropertyOrder(0)]
    public bool IsVm { get; set; }

    [JsonPropertyName("isRemote")]
    [JsonPropertyOrder(1)]
    public bool IsRemote { get; set; }

    [JsonPropertyName("vmType")]
    [JsonPropertyOrder(2)]
    public string VmType { get; set; } = "";

    /// <summary>
    /// Starts as an empty list, so it serializes as [] when no indicator was added.
    /// </summary>
    [JsonPropertyName("indicators")]
    [JsonPropertyOrder(3)]
    public List<string> Indicators { get; set; } = [];
}

internal class OverlayEventData
{
    /// <summary>
    /// Stored as a 64-bit integer, which holds a window handle on both 32-bit and 64-bit processes.
    /// </summary>
    [JsonPropertyName("hwnd")]
    [JsonPropertyOrder(0)]
    public long Hwnd { get; set; }

    [JsonPropertyName("pid")]
    [JsonPropertyOrder(1)]
    public uint Pid { get; set; }

    [JsonPropertyName("owner")]
    [JsonPropertyOrder(2)]
    public string Owner { get; set; } = "";

    [JsonPropertyName("exePath")]
    [JsonPropertyOrder(3)]
    public string ExePath { get; set; } = "";

    [JsonPropertyName("className")]
    [JsonPropertyOrder(4)]
    public string ClassName { get; set; } = "";

    /// <summary>
    /// Non-nullable, so a zero style is still written, unlike the optional fields of IpcMessage.
    /// </summary>
    [JsonPropertyName("exStyle")]
    [JsonPropertyOrder(5)]
    public int ExStyle { get; set; }

    [JsonPropertyName("displayAffinity")]
    [JsonPropertyOrder(6)]
    public uint DisplayAffinity { get; set; }

    [JsonPropertyName("win32Error")]
    [JsonPropertyOrder(7)]
    public int Win32Error { get; set; }

    [JsonPropertyName("reason")]
    [JsonPropertyOrder(8)]
    public string Reason { get; set; } = "";
}

internal class RefreshAsarData
{
    /// <summary>
    /// Defaults to "", so the key is present even when no hash was computed.
    /// </summary>
    [JsonPropertyName("asarHash")]
    [JsonPropertyOrder(0)]
    public string AsarHash { get; set; } = "";
}

[JsonSerializable(typeof(IpcMessage))]
[JsonSerializable(typeof(IpcCommand))]
[JsonSerializable(typeof(VmCheckData))]
[JsonSerializable(typeof(OverlayEventData))]
[JsonSerializable(typeof(RefreshAsarData))]
[JsonSerializable(typeof(List<string>))]
[JsonSerializable(typeof(AttestationResult))]
[JsonSerializable(typeof(AttestationTokenPayload))]
[JsonSerializable(typeof(JsonElement))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, WriteIndented = false)]
internal partial class IpcJsonContext : JsonSerializerContext;
