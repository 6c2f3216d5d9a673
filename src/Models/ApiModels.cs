/*
 * Describes the JSON bodies exchanged with an enrollment API. Two request records carry the same
 * machine details and differ only in whether they send a token or an organization code; the
 * response carries the device credentials. JsonPropertyName attributes map each property to its
 * snake_case key.
 */
using System.Text.Json.Serialization;
using MelteNo.Core.Services;

namespace MelteNo.Core.Models;

public sealed record EnrollWithTokenApiRequest(
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("machine_name")] string MachineName,
    [property: JsonPropertyName("machine_fingerprint")] string MachineFingerprint,
    [property: JsonPropertyName("friendly_name")] string FriendlyName,
    [property: JsonPropertyName("os_version")] string OsVersion,
    [property: JsonPropertyName("app_version")] string AppVersion,
    [property: JsonPropertyName("core_version")] string CoreVersion,
    [property: JsonPropertyName("machine_metadata")] Dictionary<string, string>? MachineMetadata)
{
    /// <summary>
    /// Platform is not a constructor parameter, so it takes the value of
    /// PlatformCapabilities.Platform when the record is created; an init or with expression can
    /// replace it.
    /// </summary>
    [JsonPropertyName("platform")]
    public string Platform { get; init; } = PlatformCapabilities.Platform;
}

/// <summary>
/// Used for enrollment without an account, identified by organization code instead of a token.
/// </summary>
public sealed record AccountlessOrganizationEnrollmentApiRequest(
    [property: JsonPropertyName("organization_code")] string OrganizationCode,
    [property: JsonPropertyName("machine_name")] string MachineName,
    [property: JsonPropertyName("machine_fingerprint")] string MachineFingerprint,
    [property: JsonPropertyName("friendly_name")] string FriendlyName,
    [property: JsonPropertyName("os_version")] string OsVersion,
    [property: JsonPropertyName("app_version")] string AppVersion,
    [property: JsonPropertyName("core_version")] string CoreVersion,
    [property: JsonPropertyName("machine_metadata")] Dictionary<string, string>? MachineMetadata)
{
    [JsonPropertyName("platform")]
    public string Platform { get; init; } = PlatformCapabilities.Platform;
}

/// <summary>
/// The organization fields have default values, so they become null when the JSON omits them.
/// </summary>
public sealed record EnrollApiResponse(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("device_secret")] string DeviceSecret,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("created")] bool Created,
    [property: JsonPropertyName("organization_id")] string? OrganizationId = null,
    [property: JsonPropertyName("organization_name")] string? OrganizationName = null);
