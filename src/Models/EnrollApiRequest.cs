/*
 * Shapes a machine's names, fingerprint, version strings and metadata map as JSON with snake_case
 * keys, and adds the platform as an extra init-only field.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using MelteNo.Core.Services;

namespace MelteNo.Core.Models;

/// <summary>
/// Platform is filled from PlatformCapabilities.Platform when the record is built, so callers need
/// not pass it, but an object initializer can override it; Deconstruct leaves it out.
/// </summary>
public sealed record EnrollApiRequest(
    [property: JsonPropertyName("machine_name")] string MachineName,
    [property: JsonPropertyName("machine_fingerprint")] string MachineFingerprint,
    [property: JsonPropertyName("friendly_name")] string FriendlyName,
    [property: JsonPropertyName("os_version")] string OsVersion,
    [property: JsonPropertyName("app_version")] string AppVersion,
    [property: JsonPropertyName("core_version")] string CoreVersion,
    [property: JsonPropertyName("machine_metadata")] Dictionary<string, string> MachineMetadata)
{
    /// <summary>Platform on the wire (PlatformCapabilities.Platform).</summary>
    [JsonPropertyName("platform")]
    public string Platform { get; init; } = PlatformCapabilities.Platform;
}
