using MelteNo.Core.Services;

namespace MelteNo.Core.Tests;

public sealed class MetricHistoryStoreTests : IDisposable
{
    private static readonly DateTimeOffset T = new(2025, 3, 10, 9, 0, 0, TimeSpan.Zero);
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void What_one_open_writes_the_next_open_reads_back()
    {
        var ts = T.ToUnixTimeSeconds();
        var anomaly = new AnomalyRecord("a1", "cpu.usage", "", "percent", "CPU", "app", 10, 95, 850,
            AnomalySeverity.High, AnomalyStatus.Active, T, null, T.AddMinutes(12), BaselineTier.AllHours, false, null);
        var bucket = (new BaselineKey(MetricSeries.Cpu, BaselineTier.HourOfDay, 9), new BaselineStats(200, 12.5, 3));
        using (var store = new MetricHistoryStore(_dir.File("metrics.db")))
        {
            Assert.True(store.Open());
            store.WriteTick(
                [new(MetricSeries.Cpu, ts, new MetricAggregate(2, 40, 1000, 10, 30)),
                 new(MetricSeries.Cpu, ts + 60, MetricAggregate.Of(60))],
                [anomaly], [], [bucket]);
            store.WriteProcessSamples(ts, [new ProcessSample("app", 5, 800, 900)]);
            store.WriteMeta("seeded", "office");
        }

        using var reopened = new MetricHistoryStore(_dir.File("metrics.db"));
        Assert.True(reopened.Open());
        Assert.Equal(new HourPoint("", ts, 100d / 3), Assert.Single(reopened.ReadHourMeans("cpu.usage", T)));
        Assert.Equal(anomaly, Assert.Single(reopened.ReadAnomalies(T)));
        Assert.Equal(bucket, Assert.Single(reopened.ReadBaselines()));
        Assert.Equal(new ProcessPoint(ts, "app", 800), Assert.Single(reopened.ReadProcessMemory(T)));
        Assert.Equal("office", reopened.ReadMeta("seeded"));
    }
}
