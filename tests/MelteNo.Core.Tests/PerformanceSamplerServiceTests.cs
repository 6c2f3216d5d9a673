/*
 * Runs the sampler on a fixed test clock with a latency probe that always answers 12.5. It then
 * checks the chart history, whose CPU and memory points stay null here, and the minute aggregator
 * the sampler feeds.
 */
using MelteNo.Core.Services;

namespace MelteNo.Core.Tests;

public sealed class PerformanceSamplerServiceTests
{
    [Fact]
    public async Task Samples_fill_the_chart_history_and_feed_the_metric_history()
    {
        var clock = new TestClock(new DateTimeOffset(2025, 3, 10, 9, 0, 10, TimeSpan.Zero));
        var aggregator = new MetricMinuteAggregator(clock);
        using var sampler = new PerformanceSamplerService(new CpuPerformanceOptions(), _ => Task.FromResult<double?>(12.5), aggregator);

        sampler.SampleCpuOnce();
        sampler.SampleCpuOnce();
        await sampler.ProbeLatencyOnceAsync();

        var history = sampler.GetHistory(60);
        Assert.True(history.Available);
        Assert.Equal(2, history.Timestamps.Count);
        // Off Windows and macOS neither CPU nor memory is read: the points carry no value, not 0.
        Assert.All(history.CpuPercent, Assert.Null);
        Assert.All(history.MemoryPercent, Assert.Null);
        Assert.False(sampler.GetLatest().CpuAvailable);
        // Moving the clock a minute on closes the minute of the probe, so it can be drained. Only
        // the latency series has such a minute, with mean 12.5 from its single probe.
        clock.Now = clock.Now.AddMinutes(1);
        Assert.Equal((MetricSeries.Latency, 12.5), aggregator.DrainCompleted().Select(m => (m.Series, m.Aggregate.Mean)).Single());
    }
}
