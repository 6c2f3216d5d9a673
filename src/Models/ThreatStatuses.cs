/*
 * Lowercase threat status strings: detected, cleaned, quarantined, removed, allowed and blocked,
 * plus an unknown value for any other status.
 */
namespace MelteNo.Core.Models;

public static class ThreatStatuses
{
    public const string Detected = "detected";
    public const string Cleaned = "cleaned";
    public const string Quarantined = "quarantined";
    public const string Removed = "removed";
    public const string Allowed = "allowed";
    public const string Blocked = "blocked";
    public const string Unknown = "unknown";
}
