/*
 * Flattens an AnomalyRecord into the anomaly JSON contract, copying values as they are and turning
 * the severity, status and baseline tier enums into lowercase strings.
 */
namespace MelteNo.Core.Services;

/// <summary>Anomaly JSON contract.</summary>
public sealed record AnomalyDto(
    string Id,
    DateTimeOffset Timestamp,
    DateTimeOffset StartedAt,
    DateTimeOffset? ResolvedAt,
    DateTimeOffset LastSeenAt,
    string Component,
    string Metric,
    string Key,
    string Unit,
    string? ProcessName,
    double ExpectedValue,
    double ActualValue,
    double DeviationPercent,
    string Severity,
    string Status,
    string BaselineTier,
    string? ResolvedReason,
    bool Synthetic,
    string Description)
{
    /// <summary>
    /// Timestamp repeats StartedAt, and Description is always empty from this mapping. Severity and
    /// Status are their enum names lowercased, so High becomes high, which clients must match
    /// exactly.
    /// </summary>
    public static AnomalyDto From(AnomalyRecord record) => new(
        record.Id,
        record.StartedAt,
        record.StartedAt,
        record.ResolvedAt,
        record.LastSeenAt,
        record.Component,
        record.Metric,
        record.Key,
        record.Unit,
        record.ProcessName,
        record.ExpectedValue,
        record.ActualValue,
        record.DeviationPercent,
        record.Severity.ToString().ToLowerInvariant(),
        record.Status.ToString().ToLowerInvariant(),
        TierName(record.BaselineTier),
        record.ResolvedReason,
        record.Synthetic,
        string.Empty);

    /// <summary>
    /// Any tier other than the three named here maps to hour_of_week, so a new tier value silently
    /// takes that name.
    /// </summary>
    public static string TierName(BaselineTier tier) => tier switch
    {
        MelteNo.Core.BaselineTier.AllHours => "all_hours",
        MelteNo.Core.BaselineTier.HourOfDay => "hour_of_day",
        MelteNo.Core.BaselineTier.DayTypeHour => "day_type_hour",
        _ => "hour_of_week",
    };
}
