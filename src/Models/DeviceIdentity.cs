/*
 * Declares an immutable record pairing a device id and secret with optional organization details.
 */
namespace MelteNo.Core.Models;

public sealed record DeviceIdentity(
    string DeviceId,
    string DeviceSecret,
    string? FriendlyName = null,
    string? OrganizationId = null,
    string? OrganizationName = null);
