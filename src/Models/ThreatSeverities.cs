/*
 * Lowercase severity strings from low up to severe, plus an unknown value.
 */
namespace MelteNo.Core.Models;

public static class ThreatSeverities
{
    public const string Low = "low";
    public const string Moderate = "moderate";
    public const string High = "high";
    public const string Severe = "severe";
    public const string Unknown = "unknown";
}
