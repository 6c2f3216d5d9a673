using MelteNo.Core.Models;

namespace MelteNo.Core.Services;

public sealed record LearningStatusDto(
    bool Complete,
    double MonitoredHours,
    double RequiredHours,
    double RemainingHours,
    DateTimeOffset? EstimatedReadyAt,
    string EstimateBasis);

public static class LearningPeriod
{
    /// <summary>
    /// The lowest usage share the estimate assumes, so a rarely monitored machine still gets a finite estimate.
    /// </summary>
    public const double MinimumUsageShare = 1.0 / 24.0;

    public static readonly TimeSpan Required = TimeSpan.FromHours(24);

    /// <summary>Below this much observed span, the usage share is not estimated and monitoring is assumed continuous.</summary>
    public static readonly TimeSpan MinimumSpanForUsageEstimate = TimeSpan.FromHours(6);

    public static LearningStatusDto Compute(MonitoringCoverage coverage, DateTimeOffset now)
    {
        var monitored = TimeSpan.FromMinutes(coverage.MonitoredMinutes);
        var remaining = monitored >= Required ? TimeSpan.Zero : Required - monitored;
        if (remaining == TimeSpan.Zero)
        {
            return new LearningStatusDto(true, Hours(monitored), Hours(Required), 0, null, "observed");
        }

        var observed = coverage.FirstMonitoredAt is { } first ? now - first : TimeSpan.Zero;
        // With under six hours since first monitoring, the share is too noisy, so the estimate
        // assumes continuous monitoring and reports "continuous".
        if (observed < MinimumSpanForUsageEstimate)
        {
            return new LearningStatusDto(false, Hours(monitored), Hours(Required), Hours(remaining), now + remaining, "continuous");
        }

        // Share of observed wall time that was monitored, e.g. 6 monitored hours over 12 observed
        // gives 0.5, so 18 remaining hours project to 36 hours from now.
        var usageShare = Math.Clamp(monitored / observed, MinimumUsageShare, 1.0);
        return new LearningStatusDto(false, Hours(monitored), Hours(Required), Hours(remaining), now + remaining / usageShare, "observed");
    }

    private static double Hours(TimeSpan value)
    {
        return Math.Round(value.TotalHours, 1);
    }
}
