/*
 * Drives AnomalyDetector with runs of equal per-minute values against fixed, mature all-hours
 * baselines, and checks when a case opens, at what severity, and when and why it closes. A
 * detector keeps its open cases between Process calls, so each test builds its own with Detector()
 * and continues a run by feeding later minutes.
 */
using MelteNo.Core.Services;

namespace MelteNo.Core.Tests;

public sealed class AnomalyDetectorTests
{
    private const long T0 = 1_741_597_200; // 2025-03-10 09:00 UTC
    private static readonly MetricSeries DiskWrite = MetricSeries.WriteOf("0");

    /// <summary>Mature all-hours baselines: CPU usually at 10% (line 25%), disk writes at 5 MB/s (line 25).</summary>
    private static AnomalyDetector Detector()
    {
        var baselines = new MetricBaselines(TimeZoneInfo.Utc);
        baselines.Load(new BaselineKey(MetricSeries.Cpu, BaselineTier.AllHours, 0), new BaselineStats(2000, 10, 4));
        baselines.Load(new BaselineKey(DiskWrite, BaselineTier.AllHours, 0), new BaselineStats(2000, 5, 1));
        return new AnomalyDetector(baselines);
    }

    /// <summary>
    /// Minute m is stamped T0 + 60·m seconds, so a batch from minute 11 carries on exactly where a
    /// batch of minutes 0–10 stopped.
    /// </summary>
    private static IReadOnlyList<AnomalyRecord> Feed(AnomalyDetector detector, MetricSeries series, int fromMinute, int minutes, double value)
        => detector.Process(Enumerable.Range(fromMinute, minutes)
            .Select(m => new MetricMinute(series, T0 + m * 60L, MetricAggregate.Of(value))).ToList());

    [Fact]
    public void A_case_opens_after_ten_minutes_over_the_line_at_the_severity_its_rule_allows()
    {
        var detector = Detector();
        // Minutes 0–10 at 95 return nothing; minute 11 then opens the case, dated back to minute
        // 0, with the baseline mean of 10 as its expected value.
        Assert.Empty(Feed(detector, MetricSeries.Cpu, 0, 11, 95));
        var cpu = Assert.Single(Feed(detector, MetricSeries.Cpu, 11, 1, 95));
        Assert.Equal((AnomalyStatus.Active, AnomalySeverity.High, 10d, 95d), (cpu.Status, cpu.Severity, cpu.ExpectedValue, cpu.ActualValue));
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(T0), cpu.StartedAt);

        // Far above its line, but a disk rule never goes past medium.
        Assert.Equal(AnomalySeverity.Medium, Assert.Single(Feed(detector, DiskWrite, 0, 12, 500)).Severity);
        // Just over the line for minutes is not a case.
        Assert.Empty(Feed(Detector(), MetricSeries.Cpu, 0, 9, 30).Concat(Feed(Detector(), MetricSeries.Cpu, 0, 12, 20)));
    }

    [Fact]
    public void A_series_that_goes_quiet_closes_as_stopped_monitoring_after_a_gap_or_on_restore()
    {
        var detector = Detector();
        var open = Feed(detector, MetricSeries.Cpu, 0, 12, 95).Single();

        // The series comes back at minute 43, 32 minutes after its last sample at minute 11, so
        // the case closes although 10 is a normal value, and it is resolved as of its last
        // sighting.
        var closed = Assert.Single(Feed(detector, MetricSeries.Cpu, 12 + 31, 1, 10));
        Assert.Equal((open.Id, AnomalyStatus.Resolved, "stopped_monitoring", open.LastSeenAt),
            (closed.Id, closed.Status, closed.ResolvedReason, closed.ResolvedAt!.Value));

        var restarted = Detector();
        restarted.Restore([open]);
        // After Restore, ResolveStale closes the case only once 30 minutes have passed since
        // LastSeenAt: 29 leaves it open, 30 resolves it.
        Assert.Empty(restarted.ResolveStale(open.LastSeenAt.AddMinutes(29)));
        Assert.Equal("stopped_monitoring", Assert.Single(restarted.ResolveStale(open.LastSeenAt.AddMinutes(30))).ResolvedReason);
    }
}
