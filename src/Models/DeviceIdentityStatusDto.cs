/*
 * Declares an immutable record reporting enrollment state, machine and version details, and the
 * last check-in outcome.
 */
namespace MelteNo.Core.Models;

public sealed record DeviceIdentityStatusDto(
    bool Enrolled,
    string? DeviceId,
    string? FriendlyName,
    string? OrganizationId,
    string? OrganizationName,
    string? MachineName,
    string? MachineFingerprint,
    string? OsVersion,
    string? AppVersion,
    string? CoreVersion,
    DateTimeOffset? LastCheckInAt,
    string? LastCheckInStatus,
    string? LastError,
    bool SubscriptionInactive = false,
    bool EnrollmentRevoked = false);
