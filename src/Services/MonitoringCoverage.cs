namespace MelteNo.Core.Services;

/// <summary>
/// How long the machine has been monitored, in minutes, and when monitoring was first recorded.
/// </summary>
public readonly record struct MonitoringCoverage(
    long MonitoredMinutes,
    DateTimeOffset? FirstMonitoredAt);
