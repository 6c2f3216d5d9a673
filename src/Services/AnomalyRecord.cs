/*
 * Describes one anomaly as an immutable positional record holding its values, severity, status and
 * timestamps.
 */
namespace MelteNo.Core.Services;

/// <summary>
/// ProcessName, ResolvedAt and ResolvedReason may be null, and record equality compares all
/// seventeen members.
/// </summary>
public sealed record AnomalyRecord(
    string Id,
    string Metric,
    string Key,
    string Unit,
    string Component,
    string? ProcessName,
    double ExpectedValue,
    double ActualValue,
    double DeviationPercent,
    AnomalySeverity Severity,
    AnomalyStatus Status,
    DateTimeOffset StartedAt,
    DateTimeOffset? ResolvedAt,
    DateTimeOffset LastSeenAt,
    BaselineTier BaselineTier,
    bool Synthetic,
    string? ResolvedReason);
