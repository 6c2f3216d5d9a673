using MelteNo.Core.Services;

namespace MelteNo.Core.Tests;

public sealed class MetricMinuteAggregatorTests
{
    [Fact]
    public void A_minute_is_handed_back_whole_once_it_has_ended_and_only_once()
    {
        var clock = new TestClock(new DateTimeOffset(2025, 3, 10, 9, 0, 10, TimeSpan.Zero));
        var aggregator = new MetricMinuteAggregator(clock);
        aggregator.Record(MetricSeries.Cpu, 10);
        aggregator.Record(MetricSeries.Cpu, double.NaN);
        aggregator.Record(MetricSeries.Cpu, 30);
        Assert.Empty(aggregator.DrainCompleted());

        clock.Now = clock.Now.AddMinutes(1);
        aggregator.Record(MetricSeries.Cpu, 99);
        var minute = Assert.Single(aggregator.DrainCompleted());

        Assert.Equal(MetricMinuteAggregator.MinuteStart(clock.Now.AddMinutes(-1)), minute.MinuteStartUnixSeconds);
        Assert.Equal((2L, 20d, 10d, 30d), (minute.Aggregate.Count, minute.Aggregate.Mean, minute.Aggregate.Min, minute.Aggregate.Max));
        Assert.Empty(aggregator.DrainCompleted());
    }
}
