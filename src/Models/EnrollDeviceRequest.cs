/*
 * Carries two tokens, a display name and an optional organization code defaulting to null.
 */
namespace MelteNo.Core.Models;

public sealed record EnrollDeviceRequest(
    string IdToken,
    string InstallToken,
    string FriendlyName,
    string? OrganizationCode = null);
