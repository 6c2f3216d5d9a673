using MelteNo.Core.Services;

namespace MelteNo.Core.Tests;

public sealed class MetricHistoryRecorderServiceTests : IDisposable
{
    private static readonly DateTimeOffset Start = new(2025, 3, 10, 9, 0, 0, TimeSpan.Zero);
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void Aggregated_minutes_open_an_anomaly_that_notifies_once_and_resolves()
    {
        var clock = new TestClock(Start);
        var aggregator = new MetricMinuteAggregator(clock);
        using var store = new MetricHistoryStore(_dir.File("metrics.db"));
        // A mature all-hours baseline: CPU usually at 10% (sigma 2), so the line sits at 25%.
        var baselines = new MetricBaselines(TimeZoneInfo.Utc);
        baselines.Load(new BaselineKey(MetricSeries.Cpu, BaselineTier.AllHours, 0), new BaselineStats(2000, 10, 4));
        using var recorder = new MetricHistoryRecorderService(aggregator, store, clock, baselines: baselines);
        var center = new NotificationCenter(clock);
        var changes = new List<(AnomalyRecord? Before, AnomalyRecord After)>();
        recorder.AnomalyChanged += center.OnAnomaly;
        recorder.AnomalyChanged += (before, after) => changes.Add((before, after));
        recorder.OpenStore();

        for (var minute = 0; minute < 30; minute++)
        {
            clock.Now = Start.AddMinutes(minute).AddSeconds(30);
            aggregator.Record(MetricSeries.Cpu, minute < 15 ? 95 : 10);
            clock.Now = Start.AddMinutes(minute + 1).AddSeconds(2);
            recorder.Tick();
        }

        var opened = changes.First().After;
        Assert.Null(changes.First().Before);
        Assert.Equal((AnomalyStatus.Active, AnomalySeverity.High, "CPU"), (opened.Status, opened.Severity, opened.Component));
        var resolved = Assert.Single(recorder.GetAnomalies());
        Assert.Equal((opened.Id, AnomalyStatus.Resolved, "returned_to_normal"), (resolved.Id, resolved.Status, resolved.ResolvedReason));
        // The five-minute average first falls under the line on the fifth quiet minute.
        Assert.Equal(Start.AddMinutes(19), resolved.ResolvedAt);
        Assert.Equal(resolved, Assert.Single(store.ReadAnomalies(Start)));
        // Every tick counts its own minute, and the last one is still filling.
        Assert.Equal(29, recorder.GetCoverage().MonitoredMinutes);
        var note = Assert.Single(center.GetPending());
        Assert.Equal(("anomaly", "cpu.usage", "anomalies"), (note.Source, note.Kind, note.Page));
    }

    [Fact]
    public void A_history_that_cannot_be_opened_leaves_the_recorder_running_and_drained()
    {
        File.WriteAllText(_dir.File("blocker"), "");
        var clock = new TestClock(Start);
        var aggregator = new MetricMinuteAggregator(clock);
        using var store = new MetricHistoryStore(Path.Combine(_dir.File("blocker"), "metrics.db"));
        using var recorder = new MetricHistoryRecorderService(aggregator, store, clock);

        recorder.OpenStore();
        aggregator.Record(MetricSeries.Cpu, 50);
        clock.Now = Start.AddMinutes(1);
        recorder.Tick();

        Assert.False(recorder.IsAvailable);
        Assert.NotNull(recorder.UnavailableReason);
        Assert.Empty(aggregator.DrainCompleted());
    }
}
