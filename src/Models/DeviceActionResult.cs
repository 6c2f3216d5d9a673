namespace MelteNo.Core.Models;

/// <summary>
/// Outcome of a claim / completion POST (same HTTP surface as enroll device).
/// </summary>
public sealed record DeviceActionResult(
    bool Ok,
    DeviceIdentityStatusDto Status,
    string? Error = null,
    int? RateLimitedSeconds = null);
